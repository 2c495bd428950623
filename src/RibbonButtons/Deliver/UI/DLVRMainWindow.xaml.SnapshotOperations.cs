/*
 * Finishes Deliver exports for the main window and creates and exports saved schedule snapshots.
 * OnExportCompleted reads the pending export context and logs the outcome. On success it applies
 * compare formatting, waits for each exported workbook to settle and opens it, then prompts to
 * save a snapshot and ends the progress display. AddSnapshotFromManager queues Revit API work on
 * an external event that lists stored snapshots, builds and saves a new one, and relists to
 * confirm it persisted, rolling it back if it is missing. UI changes are posted back through the
 * Dispatcher. ExportSnapshotFromRepository loads a stored snapshot and writes it to the chosen
 * file on a background task, and ReportSnapshotExportFailure is its shared error path.
 */
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRMainWindow
    {
        /// <summary>
        /// Runs when the formatted export handler reports completion. A null result is replaced by
        /// a fatal failure, so the rest of the method can read IsSuccess, IsCancelled and Status
        /// without null checks.
        /// </summary>
        private void OnExportCompleted(object? sender, DLVRFormattedExportCompletedEventArgs e)
        {
            var exportResult = e.Result;

            if (exportResult == null)
            {
                exportResult = FormattedExportResult.FatalFailure("Unknown export failure.");
            }

            // The field is copied to a local because it is set to null at the end of this method.
            // Every later step reads this local copy.
            var pendingContext = _pendingExportContext;

            if (exportResult.IsSuccess)
            {
                DLVRLogService.OperationSuccess("formatted-export");
                DLVRLogService.OperationSuccess("export");
            }
            else if (exportResult.IsCancelled)
            {
                DLVRLogService.Info("Export cancelled by user.");
            }
            else
            {
                DLVRLogService.Warn(
                    $"Formatted export completed with failure status. status={exportResult.Status}, message='{exportResult.Message}', files={exportResult?.ExportedFiles?.Count ?? 0}");

                // Only the first selected schedule's name goes into the log. With no pending
                // context an empty id list is passed, which gives an empty name.
                var firstSchedule = ResolveSelectedScheduleItems(pendingContext?.ScheduleIds ?? Array.Empty<ElementId>()).FirstOrDefault()?.Name ?? string.Empty;

                DLVRLogService.Warn(
                    $"Export completed with failure status. mode={pendingContext?.Mode}, requestedSchedules={pendingContext?.ScheduleIds?.Count ?? 0}, currentSchedule='{firstSchedule}', workbookPath='{exportResult?.WorkbookPath}', debugEnabled={_formattedExportHandler?.LastIncludeDebugSheets}");
            }

            if (exportResult.IsSuccess)
            {
                // The file list comes from the handler's last run, not from the event result. Null
                // becomes an empty array, so the loop below does nothing.
                var exportedFiles = _formattedExportHandler.LastExportedFiles ?? Array.Empty<string>();
                // Compare formatting is applied to the written files before they are opened. Its
                // failures come back as a list and are only logged, so they never turn a
                // successful export into a failure.
                var compareFormattingFailures = ApplyCompareFormattingForExportedFiles(
                    pendingContext,
                    exportResult,
                    exportedFiles);

                if (compareFormattingFailures.Count > 0)
                {
                    foreach (var failure in compareFormattingFailures)
                    {
                        DLVRLogService.Warn($"CompareFormattingFailure | {failure}");
                    }
                }

                if (exportedFiles.Count > 0)
                {
                    foreach (var file in exportedFiles)
                    {
                        var cloudSynced = FormattedExportFileHelper.IsCloudSyncedPath(file);
                        // Cloud-synced paths get longer waits: a 25000 ms timeout, a 500 ms
                        // stability delay and a 1000 ms pause afterwards. Local paths use 15000,
                        // 400 and 500 ms.
                        var timeoutMs = cloudSynced ? 25000 : 15000;
                        var stableDelayMs = cloudSynced ? 500 : 400;
                        var postStableDelayMs = cloudSynced ? 1000 : 500;

                        DLVRLogService.Info($"Deliver Excel open requested: '{file}'.");
                        DLVRLogService.Info($"Deliver Excel stability wait: path='{file}', cloudSynced={cloudSynced}, timeoutMs={timeoutMs}, stableDelayMs={stableDelayMs}, postStableDelayMs={postStableDelayMs}.");

                        try
                        {
                            // Waits on the calling thread using these timings. Any exception it
                            // throws goes to the catch below, so this file is not opened.
                            FormattedExportFileHelper.WaitUntilFileIsStableAndWritable(
                                file,
                                timeoutMs,
                                stableDelayMs);

                            DLVRLogService.Info($"Deliver Excel stable file check passed: '{file}'.");
                            // An extra pause after the stability check, before the file is handed
                            // to the shell.
                            System.Threading.Thread.Sleep(postStableDelayMs);

                            // UseShellExecute makes the operating system open the file with the
                            // application tied to its extension instead of running it as a
                            // program.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = file,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the wait, the sleep or the open ends up here. The
                            // loop goes on with the next file, so several failed files produce one
                            // dialog each.
                            DLVRLogService.Warn($"Deliver Excel auto-open failed or opened read-only: '{file}' | {ex.Message}");

                            DLVRDialogService.ShowInfo(
                                this,
                                _loc,
                                _currentThemeMode,
                                _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                                "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.",
                                "deliver.export.excel-open-readonly",
                                "Deliver/Export/ExcelOpenReadOnly");
                        }
                    }
                }

                // Reached only on success, after every open attempt, and receives the captured
                // context.
                PromptSaveSnapshotAfterExport(pendingContext);
            }

            // The status text checks success first, then cancellation, then falls back to the
            // generic failure, in the same order as the logging branches above.
            var message = exportResult.IsSuccess
                ? _loc.T("DLVR_Status_ExportDone", "Export complete.")
                : exportResult.IsCancelled
                    ? _loc.T("feature.progress.export.cancelled", "Export cancelled.")
                    : _loc.T("DLVR_Status_ExportFailed", "Export failed.");

            FinishOperationProgress(message, exportResult.IsSuccess);
            // Cleared last, so that a later completion event does not reuse this export's context.
            _pendingExportContext = null;
        }

        /// <summary>
        /// Adds a named snapshot for the schedule in the request. createMode changes only the
        /// status text and the logged operation name. On the calling thread it marks the manager
        /// busy, starts progress, queues the work and raises the external event.
        /// </summary>
        private void AddSnapshotFromManager(
            DLVRSnapshotManagerRequest request,
            DLVRSnapshotManagerWindow manager,
            string snapshotName,
            bool createMode)
        {
            manager?.SetBusy(true);
            StartOperationProgressNow(createMode
                ? _loc.T("DLVR_Status_SnapshotCreating", "Creating snapshot...")
                : _loc.T("DLVR_Status_SnapshotAdding", "Adding snapshot..."));

            // The handler captures this variable, not its value. It is assigned here, before
            // Raise, so the handler sees the final operation name.
            string? operationName = createMode ? "deliver.snapshot.create" : "deliver.snapshot.add";

            // The lambda runs later in the external event handler, not at this point. UI changes
            // inside it are posted through Dispatcher.
            _apiEventHandler.Enqueue(actionApp =>
            {
                // These are declared outside the try block so that the catch block's debug dump
                // can report whatever state was reached before the failure.
                List<DLVRSnapshotListItem>? beforeList = null;
                List<DLVRSnapshotListItem>? afterList = null;
                var savedFilePath = string.Empty;
                DLVRExportSnapshot? snapshot = null;

                try
                {
                    // A null request, a null id or InvalidElementId is rejected before any storage
                    // access.
                    if (request == null || request.ScheduleId == null || request.ScheduleId == ElementId.InvalidElementId)
                    {
                        throw new InvalidOperationException("Invalid schedule selection.");
                    }

                    // This first listing is best effort: its return value and error are ignored,
                    // and the list is used only for the debug dump.
                    _snapshotStorageService.TryListSnapshots(
                        _document!,
                        request.ScheduleUniqueId,
                        request.ExportProfileId,
                        out beforeList,
                        out _);

                    var schedule = _document?.GetElement(request.ScheduleId) as ViewSchedule;
                    if (schedule == null)
                    {
                        throw new InvalidOperationException("Schedule not found.");
                    }

                    snapshot = _snapshotBuildService.BuildSnapshot(
                        _document!,
                        schedule,
                        request.PrintFormat,
                        request.Orientation);

                    // A snapshot with no rows is rejected before saving, so nothing is written for
                    // an empty schedule.
                    if (snapshot?.Rows == null || snapshot.Rows.Count == 0)
                    {
                        throw new InvalidOperationException("Schedule has no exportable data.");
                    }

                    if (!_snapshotStorageService.SaveNamedSnapshot(_document!, snapshot, snapshotName, out savedFilePath, out var saveError))
                    {
                        throw new InvalidOperationException(saveError);
                    }

                    // Relisting from storage confirms the save. If the reload fails, the operation
                    // throws even though SaveNamedSnapshot reported success.
                    if (!_snapshotStorageService.TryListSnapshots(
                            _document!,
                            request.ScheduleUniqueId,
                            request.ExportProfileId,
                            out afterList,
                            out var reloadError))
                    {
                        throw new InvalidOperationException(reloadError);
                    }

                    // Snapshot ids are compared case-insensitively. If the new id is absent, the
                    // snapshot is deleted and the operation fails instead of leaving a stored
                    // entry that the list does not show.
                    var persistedItem = afterList.Any(item =>
                        string.Equals(item.SnapshotId, snapshot.SnapshotId, StringComparison.OrdinalIgnoreCase));
                    if (!persistedItem)
                    {
                        // The rollback error is only logged. The exception thrown next is the same
                        // whether or not the delete worked.
                        _snapshotStorageService.TryDeleteSnapshot(_document!, snapshot.SnapshotId, out var rollbackError);
                        DLVRLogService.Warn(
                            $"SnapshotAddRolledBack | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | snapshotId={snapshot.SnapshotId} | rollbackError={rollbackError}");
                        throw new InvalidOperationException("Snapshot was persisted but could not be reloaded from repository.");
                    }

                    // Debug dumps are written only when debug sheets are enabled for export.
                    // Errors from the dump are logged and do not fail the operation.
                    if (IsDebugSheetsEnabledForExport())
                    {
                        WriteSnapshotOperationDebugDump(request, beforeList, afterList, savedFilePath, snapshot, null);

                        var debugDumpService = new DLVRDebugSnapshotDumpService();
                        // The trace records the request fields and the before and after lists. A
                        // null list becomes an empty array.
                        var dumpResult = debugDumpService.WriteSnapshotCreationTraceDump(
                            snapshot,
                            savedFilePath,
                            new
                            {
                                CreatedAtUtc = DateTime.UtcNow,
                                ScheduleName = request?.ScheduleName,
                                ScheduleUniqueId = request?.ScheduleUniqueId,
                                ScheduleId = request?.ScheduleId?.Value,
                                ExportProfileId = request?.ExportProfileId,
                                PrintFormat = request?.PrintFormat,
                                Orientation = request?.Orientation.ToString(),
                                SnapshotName = snapshotName,
                                SnapshotsDirectory = DeliverPaths.SnapshotsDirectory,
                                SnapshotsBefore = beforeList?
                                    .Select(item => new
                                    {
                                        item.SnapshotId,
                                        item.SnapshotName,
                                        item.CreatedAtUtc,
                                        item.ScheduleUniqueId
                                    })
                                    .ToArray() ?? Array.Empty<object>(),
                                SnapshotsAfter = afterList?
                                    .Select(item => new
                                    {
                                        item.SnapshotId,
                                        item.SnapshotName,
                                        item.CreatedAtUtc,
                                        item.ScheduleUniqueId
                                    })
                                    .ToArray() ?? Array.Empty<object>(),
                                SnapshotIdsAfter = afterList?
                                    .Select(item => item.SnapshotId)
                                    .ToArray() ?? Array.Empty<string>()
                            });

                        if (!string.IsNullOrWhiteSpace(dumpResult.FolderPath))
                        {
                            DLVRLogService.Info($"Deliver snapshot debug dump written to: {dumpResult.FolderPath}");
                        }

                        foreach (var dumpError in dumpResult.Errors)
                        {
                            DLVRLogService.Warn($"Deliver snapshot debug dump error: {dumpError}");
                        }
                    }

                    // UI changes are posted asynchronously to the window's dispatcher, so the
                    // external event handler does not wait for them.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        manager?.SetBusy(false);
                        manager?.SetItems(afterList);
                        // The count shown comes from afterList, the list reloaded from the
                        // repository.
                        UpdateSnapshotCountFromRepository(request, afterList, "SnapshotCountUpdated");

                        FinishOperationProgress(_loc.T("DLVR_Status_SnapshotCreated", "Snapshot created."), true);

                        DLVRLogService.OperationSuccess(operationName, $"snapshotId={snapshot.SnapshotId}, scheduleUid={request.ScheduleUniqueId}, rowCount={snapshot.Rows.Count}");
                        DLVRLogService.Info($"SnapshotAddSucceeded | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | snapshotId={snapshot.SnapshotId} | count={afterList.Count}");
                        DLVRLogService.Info($"SnapshotListReloaded | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | count={afterList.Count}");

                        ApplyScheduleFilter();
                    }));
                }
                catch (Exception ex)
                {
                    // The failure dump includes the exception and whichever of the lists, path and
                    // snapshot were filled before the error.
                    if (IsDebugSheetsEnabledForExport())
                    {
                        WriteSnapshotOperationDebugDump(request, beforeList, afterList, savedFilePath, snapshot, ex);
                    }

                    DLVRLogService.OperationFailure(operationName, ex, request?.ScheduleName, request?.ScheduleUniqueId, request?.ScheduleId?.Value.ToString(), "Snapshot creation failed.");
                    DLVRLogService.Info($"SnapshotAddFailed | schedule='{request?.ScheduleName}' | scheduleUid={request?.ScheduleUniqueId} | storagePath={DeliverPaths.SnapshotsDirectory} | phase=add");

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        manager?.SetBusy(false);
                        // The manager list is reloaded from storage here, because afterList may
                        // still be null at this point.
                        RefreshSnapshotManagerItems(request, manager);
                        FinishOperationProgress(_loc.T("DLVR_Status_OperationFailedSeeLog", "Operation failed. See log for details."), false);

                        DLVRDialogService.ShowInfo(
                            this,
                            _loc,
                            _currentThemeMode,
                            _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                            _loc.T("SavedSnapshots.SaveFailed", _loc.T("DLVR_SnapshotCreateFailed", "Snapshot creation failed.")),
                            "deliver.saved-snapshots.save-failed",
                            "Deliver/SavedSnapshots/SaveFailed");
                    }));
                }
            });

            // If the raise is not accepted, the queued action has not been started by this call.
            // The busy state is cleared and the operation is failed and logged here.
            if (_apiEvent.Raise() != ExternalEventRequest.Accepted)
            {
                manager?.SetBusy(false);
                FailOperationWithLog(operationName, request, null, "ExternalEvent.Raise was not accepted.");
            }
        }

        /// <summary>
        /// Exports one stored snapshot to dialog.FileName. When cancelled it returns at once and
        /// does not change the manager's busy flag. Loading the snapshot and reading the style
        /// settings run synchronously; only the file write runs on a background task.
        /// </summary>
        private void ExportSnapshotFromRepository(
            DLVRSnapshotManagerWindow manager,
            DLVRSnapshotListItem item,
            string title,
            SaveFileDialog dialog,
            bool archive,
            bool cancelled)
        {
            if (cancelled)
            {
                return;
            }

            try
            {
                // A failed load becomes an exception, so it is reported through the outer catch.
                if (!_snapshotStorageService.TryLoadSnapshotById(_document!, item.SnapshotId, out var snapshot, out var loadError))
                {
                    throw new InvalidDataException(loadError);
                }

                var settings = DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(_document!, out _, false);

                // The async lambda handles its own exceptions. Because it starts from a dispatcher
                // callback, the code after await resumes on the UI thread, where the dialog and
                // SetBusy run.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        // The export runs on the thread pool, so the window stays responsive while
                        // the file is written.
                        await Task.Run(() =>
                            new DLVRSnapshotExportService().Export(snapshot, item, settings, dialog.FileName, archive));

                        DLVRLogService.OperationSuccess("snapshot-export", "snapshotId=" + item.SnapshotId);

                        DLVRDialogService.ShowInfo(
                            manager,
                            _loc,
                            _currentThemeMode,
                            title,
                            _loc.T("SavedSnapshots.ExportSucceeded", "Export byl uložen.") + "\n" + dialog.FileName,
                            "deliver.saved-snapshots.export-success",
                            "Deliver/SavedSnapshots/ExportSuccess");
                    }
                    catch (Exception ex)
                    {
                        ReportSnapshotExportFailure(manager, item, title, ex);
                    }
                    finally
                    {
                        // Clears the busy flag after either outcome. On failure
                        // ReportSnapshotExportFailure has already cleared it once.
                        manager.SetBusy(false);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Load or settings errors are posted to the dispatcher, so the failure dialog is
                // shown from the UI thread.
                Dispatcher.BeginInvoke(new Action(() => ReportSnapshotExportFailure(manager, item, title, ex)));
            }
        }

        /// <summary>
        /// Shared failure path for snapshot export. It clears busy, logs the snapshot id with the
        /// exception and shows a localized dialog owned by the manager window.
        /// </summary>
        private void ReportSnapshotExportFailure(
            DLVRSnapshotManagerWindow manager,
            DLVRSnapshotListItem item,
            string title,
            Exception exception)
        {
            manager.SetBusy(false);
            DLVRLogService.Error("Snapshot export failed: snapshotId=" + item.SnapshotId, exception);

            DLVRDialogService.ShowInfo(
                manager,
                _loc,
                _currentThemeMode,
                title,
                _loc.T("SavedSnapshots.ExportFailed", "Export se nezdařil. Snapshot může být nedostupný nebo poškozený, případně nelze zapsat cílový soubor. Podrobnosti najdete v protokolu."),
                "deliver.saved-snapshots.export-failed",
                "Deliver/SavedSnapshots/ExportFailed");
        }
    }
}
