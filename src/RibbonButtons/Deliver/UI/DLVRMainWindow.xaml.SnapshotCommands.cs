/*
 * Opens and feeds the saved-snapshot manager window for one schedule. A button's `Tag` carries a
 * `DLVRSnapshotManagerRequest`. The schedule is looked up by element id, then by unique id, and
 * the request is updated in place with the current id, unique id and name. The manager's callbacks
 * are wired to this window's add, rename, export and remove methods. Listing runs inside a Revit
 * external event: work is queued on `_apiEventHandler`, `_apiEvent.Raise` is called, and the
 * results are posted back through the `Dispatcher` to fill the manager, update counts and reapply
 * the list filter.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.Tables;

namespace AlnoRex.RibbonButtons.Deliver.UI;

public partial class DLVRMainWindow
{
    private void SavedSnapshotsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The property pattern accepts only a `Button` whose `Tag` is a request; anything else is
        // ignored.
        if (sender is not System.Windows.Controls.Button { Tag: DLVRSnapshotManagerRequest request })
            return;

        var schedule = ResolveScheduleForRequest(request);
        if (schedule == null)
        {
            DLVRLogService.Warn(
                $"Saved snapshots manager not opened: invalid schedule. schedule='{request.ScheduleName}', scheduleUid={request.ScheduleUniqueId}, scheduleId={request.ScheduleId?.Value}");
            DLVRDialogService.ShowInfo(
                this,
                _loc,
                _currentThemeMode,
                _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                _loc.T("SavedSnapshots.InvalidSchedule", _loc.T("DLVR_CreateSnapshot_NoneSelected", "Select a valid schedule first.")),
                "deliver.saved-snapshots.invalid-schedule",
                "Deliver/SavedSnapshots/InvalidSchedule");
            return;
        }

        // The request is rewritten with the resolved values so that later callbacks and log lines
        // use the schedule's current name and ids.
        request.ScheduleId = schedule.Id;
        request.ScheduleUniqueId = schedule.UniqueId;
        request.ScheduleName = schedule.Name;

        OpenSnapshotManager(request);
    }

    /// <summary>
    /// Returns null when the request is null, or when neither lookup finds a `ViewSchedule`.
    /// </summary>
    private ViewSchedule? ResolveScheduleForRequest(DLVRSnapshotManagerRequest request)
    {
        if (request == null)
            return null;

        // The id lookup is skipped for null or invalid ids. It also falls through when the element
        // at that id is not a `ViewSchedule`.
        if (request.ScheduleId != null && request.ScheduleId != ElementId.InvalidElementId)
        {
            if (_document?.GetElement(request.ScheduleId) is ViewSchedule byId)
                return byId;
        }

        if (string.IsNullOrWhiteSpace(request.ScheduleUniqueId) || _document == null)
            return null;

        // The fallback scans every `ViewSchedule` in the document and compares `UniqueId`
        // case-sensitively. The first match wins.
        return new FilteredElementCollector(_document)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .FirstOrDefault(schedule => string.Equals(
                schedule?.UniqueId,
                request.ScheduleUniqueId,
                StringComparison.Ordinal));
    }

    private void OpenSnapshotManager(DLVRSnapshotManagerRequest request)
    {
        // A unique id is required here even though `ResolveScheduleForRequest` could succeed by
        // element id alone.
        if (request == null || string.IsNullOrWhiteSpace(request.ScheduleUniqueId))
            return;

        var schedule = ResolveScheduleForRequest(request);
        if (schedule == null)
        {
            DLVRDialogService.ShowInfo(
                this,
                _loc,
                _currentThemeMode,
                _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                _loc.T("SavedSnapshots.InvalidSchedule", _loc.T("DLVR_CreateSnapshot_NoneSelected", "Select a valid schedule first.")),
                "deliver.saved-snapshots.invalid-schedule",
                "Deliver/SavedSnapshots/InvalidSchedule");
            return;
        }

        request.ScheduleId = schedule.Id;
        request.ScheduleUniqueId = schedule.UniqueId;
        request.ScheduleName = schedule.Name;

        DLVRLogService.Info($"Snapshot manager opened: schedule='{request.ScheduleName}', scheduleUid={request.ScheduleUniqueId}, scheduleId={request.ScheduleId?.Value}");

        var manager = new DLVRSnapshotManagerWindow(this, _loc, request.ScheduleName, _currentThemeMode);
        // Each callback captures this request and manager. Export passes archive false for the
        // schedule workbook and true for the full snapshot archive.
        manager.AddSnapshotRequested = () => AddSnapshotFromManager(request, manager);
        manager.RenameSnapshotRequested = item => RenameSnapshotFromManager(request, item, manager);
        manager.ExportScheduleRequested = item => ExportSnapshotFromManager(item, manager, archive: false);
        manager.ExportSnapshotRequested = item => ExportSnapshotFromManager(item, manager, archive: true);
        manager.RemoveSnapshotRequested = item => RemoveSnapshotFromManager(request, item, manager);

        // `Show` is modeless, so the window appears first and its list fills later, when the
        // queued external event completes.
        manager.Show();
        RefreshSnapshotManagerItems(request, manager);
        manager.Activate();
    }

    private void RefreshSnapshotManagerItems(
        DLVRSnapshotManagerRequest request,
        DLVRSnapshotManagerWindow? manager)
    {
        if (manager == null || request == null)
            return;

        var operationName = "snapshot-manager-list";

        // Used for failures before the external event runs. It clears the busy state that was set
        // just below and records the failure.
        void FailUi(string message)
        {
            manager.SetBusy(false);
            FailOperationWithLog(operationName, request, null, message);
        }

        manager.SetBusy(true);
        DLVRLogService.OperationStart(operationName, $"schedule='{request.ScheduleName}', scheduleUid={request.ScheduleUniqueId}, profile={request.ExportProfileId}");
        StartOperationProgressNow(_loc.T("DLVR_Status_SnapshotLoading", "Loading saved snapshots..."));

        if (_apiEventHandler == null || _apiEvent == null)
        {
            FailUi("Deliver API event is not initialized.");
            return;
        }

        // The lambda runs only when Revit handles the raised external event. Its results are
        // posted back with `BeginInvoke` because the manager and list are WPF objects owned by the
        // window's dispatcher.
        _apiEventHandler.Enqueue(_ =>
        {
            var loaded = _snapshotStorageService.TryListSnapshots(
                _document,
                request.ScheduleUniqueId,
                request.ExportProfileId,
                out var snapshots,
                out var error);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                manager.SetBusy(false);
                // On failure the manager keeps its previous items, and the user sees only a
                // generic message pointing to the log.
                if (!loaded)
                {
                    FailOperationWithLog(operationName, request, null, error);
                    DLVRDialogService.ShowInfo(
                        this,
                        _loc,
                        _currentThemeMode,
                        _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                        _loc.T("DLVR_Status_OperationFailedSeeLog", "Operation failed. See log for details."),
                        "deliver.saved-snapshots.list-failed",
                        "Deliver/SavedSnapshots/ListFailed");
                    return;
                }

                // The mismatch is logged before the items and cached counts are replaced, then the
                // filter is reapplied so list rows can show the new count.
                LogSnapshotCountMismatchIfNeeded(request, snapshots);
                manager.SetItems(snapshots);
                UpdateSnapshotCountFromRepository(request, snapshots, "SnapshotCountUpdated");
                FinishOperationProgress(_loc.T("DLVR_Status_SnapshotReady", "Saved snapshots loaded."), success: true);
                DLVRLogService.OperationSuccess(operationName, $"count={snapshots?.Count ?? 0}, scheduleUid={request.ScheduleUniqueId}");
                DLVRLogService.Info($"SnapshotListReloaded | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | count={snapshots?.Count ?? 0}");
                ApplyScheduleFilter();
            }));
        });

        // If Revit does not accept the raise, the busy state is cleared and the operation is
        // marked failed.
        var raiseResult = _apiEvent.Raise();
        if (raiseResult != ExternalEventRequest.Accepted)
        {
            FailUi("ExternalEvent.Raise was not accepted.");
        }
    }

    private void AddSnapshotFromManager(
        DLVRSnapshotManagerRequest request,
        DLVRSnapshotManagerWindow? manager)
    {
        // A cancelled prompt or a name that fails validation ends the action without saving.
        var suggestedName = BuildSuggestedSnapshotName(request);
        if (!TryPromptSnapshotName(_loc.T("DLVR_AddSnapshot", "Add snapshot"), suggestedName, out var snapshotName))
            return;

        if (!ValidateSnapshotNameForSave(request, snapshotName))
            return;

        // The overload with `createMode: true` performs the save.
        AddSnapshotFromManager(request, manager, snapshotName, createMode: true);
    }

    private void ExportSnapshotFromManager(
        DLVRSnapshotListItem? item,
        DLVRSnapshotManagerWindow? manager,
        bool archive)
    {
        if (item == null)
            return;

        // The title and file type depend on `archive`: a ZIP for the full snapshot, an XLSX for
        // the schedule export.
        var title = _loc.T(archive ? "SavedSnapshots.ExportAll" : "SavedSnapshots.ExportSchedule", archive ? "Export snapshotu (všech dat)" : "Export výkazu");
        // The default name combines the schedule name, the snapshot name and the local creation
        // time in yyyy-MM-dd_HH-mm-ss form. It is passed through `SanitizeFileName` first.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = archive ? "ZIP (*.zip)|*.zip" : "Excel (*.xlsx)|*.xlsx",
            DefaultExt = archive ? ".zip" : ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = FormattedExportPathService.GetDefaultExportDirectory(),
            FileName = FormattedExportPathService.SanitizeFileName($"{item.ScheduleName}_{item.SnapshotName}_{item.CreatedAtUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}")
        };

        // The manager may be null, in which case the dialog has no owner. Anything other than a
        // confirmed file choice cancels.
        if (dialog.ShowDialog(manager) != true)
            return;

        // The manager is marked busy before the export starts.
        manager?.SetBusy(true);
        ExportSnapshotFromRepository(manager, item, title, dialog, archive, cancelled: false);
    }
}
