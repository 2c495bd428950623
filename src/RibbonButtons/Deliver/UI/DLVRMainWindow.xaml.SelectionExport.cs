/*
 * Runs the window's saved-snapshot rename and delete actions, its schedule-list click and
 * selection handling, and the start of a formatted export with an optional snapshot comparison.
 * Any work that touches the Revit document is queued on _apiEventHandler and runs only after
 * _apiEvent.Raise() is accepted. Results come back to the UI thread through
 * Dispatcher.BeginInvoke, where the manager window, progress status and logs are updated. Schedule
 * selection comes from _checkedSchedules first and from ScheduleList's selection second. The
 * export path stores its settings in _pendingExportContext before either starting the export or
 * handing off to comparison preparation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.Tables;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRMainWindow : Window
    {
        /// <summary>
        /// Asks for a new name, checks it, marks the manager busy, then queues a rename followed by
        /// a fresh snapshot list for the same schedule and profile. The outcome is applied back on
        /// the UI thread: on success the manager shows the reloaded list; on failure the error is
        /// logged, the manager is refreshed and an info dialog is shown.
        /// </summary>
        private void RenameSnapshotFromManager(
            DLVRSnapshotManagerRequest request,
            DLVRSnapshotListItem snapshot,
            DLVRSnapshotManagerWindow manager)
        {
            const string operationName = "snapshot-rename";
            if (snapshot == null)
            {
                return;
            }

            var newName = string.Empty;
            // A cancelled prompt returns before anything is logged or set busy, so there is
            // nothing to undo.
            if (!TryPromptSnapshotName(
                    _loc.T("DLVR_RenameSnapshot", "Rename snapshot"),
                    snapshot.SnapshotName,
                    out newName))
            {
                return;
            }

            // Validation also runs before the busy state, so a rejected name leaves the manager
            // usable.
            if (!ValidateSnapshotNameForRename(request, snapshot, newName))
            {
                return;
            }

            var token = operationName;
            DLVRLogService.OperationStart(
                token,
                $"snapshotId={snapshot.SnapshotId}, scheduleUid={request?.ScheduleUniqueId}, newName='{newName}'");

            // From here on, every failure path must call SetBusy(false). The missing-event check,
            // the queued callback and the rejected Raise each do this.
            manager?.SetBusy(true);
            StartOperationProgressNow(_loc.T("DLVR_Status_SnapshotRenaming", "Renaming snapshot..."));

            if (_apiEventHandler == null || _apiEvent == null)
            {
                manager?.SetBusy(false);
                FailOperationWithLog(
                    operationName,
                    request,
                    null,
                    "Deliver API event is not initialized.",
                    null,
                    snapshot?.SnapshotId);
                return;
            }

            // The lambda runs later, inside the Revit API context, when the external event
            // executes. It captures snapshot, newName, request and manager from this call.
            _apiEventHandler.Enqueue(_ =>
            {
                List<DLVRSnapshotListItem> reloaded;
                string error;
                var renamed = _snapshotStorageService.TryRenameSnapshot(
                    _document,
                    snapshot.SnapshotId,
                    newName,
                    out error);
                // The list is reloaded whether or not the rename succeeded. Its success flag and
                // error are discarded, so reloaded can be null; the log line below guards this
                // with "?? 0".
                _snapshotStorageService.TryListSnapshots(
                    _document,
                    request.ScheduleUniqueId,
                    request.ExportProfileId,
                    out reloaded,
                    out var _);

                // BeginInvoke posts the UI update without waiting, so the Revit handler returns
                // straight away. WPF controls are only touched on the dispatcher thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    manager?.SetBusy(false);
                    if (renamed)
                    {
                        manager?.SetItems(reloaded);
                        // The snapshot count is updated from the reloaded list before the schedule
                        // filter is re-applied at the end of this branch.
                        UpdateSnapshotCountFromRepository(request, reloaded, "SnapshotCountUpdated");
                        FinishOperationProgress(
                            _loc.T("DLVR_Status_SnapshotRenamed", "Snapshot renamed."), true);
                        DLVRLogService.OperationSuccess(operationName, "snapshotId=" + snapshot.SnapshotId);
                        DLVRLogService.Info(
                            $"SnapshotListReloaded | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | count={reloaded?.Count ?? 0}");
                        ApplyScheduleFilter();
                        return;
                    }

                    FailOperationWithLog(
                        operationName,
                        request,
                        null,
                        error,
                        null,
                        snapshot?.SnapshotId);
                    // On failure the reloaded list is not used. The manager is refreshed through
                    // RefreshSnapshotManagerItems instead.
                    RefreshSnapshotManagerItems(request, manager);
                    DLVRDialogService.ShowInfo(
                        this,
                        _loc,
                        _currentThemeMode,
                        _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                        _loc.T("SavedSnapshots.RenameFailed", _loc.T("DLVR_Status_OperationFailedSeeLog", "Operation failed. See log for details.")),
                        "deliver.saved-snapshots.rename-failed",
                        "Deliver/SavedSnapshots/RenameFailed");
                }));
            });

            // If Raise is not accepted, the busy state is cleared and the failure is logged. The
            // action already enqueued is not removed here.
            var raiseResult = _apiEvent.Raise();
            if (raiseResult != ExternalEventRequest.Accepted)
            {
                manager?.SetBusy(false);
                FailOperationWithLog(
                    operationName,
                    request,
                    null,
                    "ExternalEvent.Raise was not accepted.",
                    null,
                    snapshot?.SnapshotId);
            }
        }

        /// <summary>
        /// Follows the same busy, queue, raise and dispatcher sequence as the rename. The
        /// difference is that a yes/no confirmation replaces the name prompt, and TryDeleteSnapshot
        /// replaces the rename.
        /// </summary>
        private void RemoveSnapshotFromManager(
            DLVRSnapshotManagerRequest request,
            DLVRSnapshotListItem snapshot,
            DLVRSnapshotManagerWindow manager)
        {
            const string operationName = "snapshot-delete";
            if (snapshot == null)
            {
                return;
            }

            // ShowChoice returns the key of the chosen option, and only "yes" (in any case)
            // continues. A closed dialog that returns null fails string.Equals, so nothing is
            // deleted.
            if (!string.Equals(
                    DLVRDialogService.ShowChoice(
                        this,
                        _loc,
                        _currentThemeMode,
                        _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                        _loc.T("SavedSnapshots.ConfirmDelete", _loc.T("DLVR_ConfirmSnapshotDeletion", "Confirm snapshot deletion")),
                        new[]
                        {
                            new DLVRDialogOption
                            {
                                Key = "yes",
                                Text = _loc.T("Common.Yes", _loc.T("DLVR_Yes", "Yes")),
                                IsDefault = true,
                                IsPrimary = true
                            },
                            new DLVRDialogOption
                            {
                                Key = "no",
                                Text = _loc.T("Common.No", _loc.T("DLVR_No", "No")),
                                IsCancel = true
                            }
                        },
                        "deliver.saved-snapshots.confirm-delete",
                        "Deliver/SavedSnapshots/ConfirmDelete"),
                    "yes",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DLVRLogService.OperationStart(
                operationName,
                "snapshotId=" + snapshot.SnapshotId + ", scheduleUid=" + request?.ScheduleUniqueId);

            manager?.SetBusy(true);
            StartOperationProgressNow(_loc.T("DLVR_Status_SnapshotRemoving", "Removing snapshot..."));

            if (_apiEventHandler == null || _apiEvent == null)
            {
                manager?.SetBusy(false);
                FailOperationWithLog(
                    operationName,
                    request,
                    null,
                    "Deliver API event is not initialized.",
                    null,
                    snapshot?.SnapshotId);
                return;
            }

            _apiEventHandler.Enqueue(_ =>
            {
                List<DLVRSnapshotListItem> reloaded;
                string error;
                // The delete runs before the relist, so a successful delete is already missing
                // from reloaded.
                var removed = _snapshotStorageService.TryDeleteSnapshot(_document, snapshot.SnapshotId, out error);
                _snapshotStorageService.TryListSnapshots(
                    _document,
                    request.ScheduleUniqueId,
                    request.ExportProfileId,
                    out reloaded,
                    out var _);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    manager?.SetBusy(false);
                    if (removed)
                    {
                        manager?.SetItems(reloaded);
                        UpdateSnapshotCountFromRepository(request, reloaded, "SnapshotCountUpdated");
                        FinishOperationProgress(
                            _loc.T("DLVR_Status_SnapshotRemoved", "Snapshot removed."), true);
                        DLVRLogService.OperationSuccess(operationName, "snapshotId=" + snapshot.SnapshotId);
                        DLVRLogService.Info(
                            $"SnapshotListReloaded | schedule='{request.ScheduleName}' | scheduleUid={request.ScheduleUniqueId} | count={reloaded?.Count ?? 0}");
                        ApplyScheduleFilter();
                        return;
                    }

                    FailOperationWithLog(
                        operationName,
                        request,
                        null,
                        error,
                        null,
                        snapshot?.SnapshotId);
                    RefreshSnapshotManagerItems(request, manager);
                    DLVRDialogService.ShowInfo(
                        this,
                        _loc,
                        _currentThemeMode,
                        _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                        _loc.T("SavedSnapshots.DeleteFailed", _loc.T("DLVR_Status_OperationFailedSeeLog", "Operation failed. See log for details.")),
                        "deliver.saved-snapshots.delete-failed",
                        "Deliver/SavedSnapshots/DeleteFailed");
                }));
            });

            var raiseResult = _apiEvent.Raise();
            if (raiseResult != ExternalEventRequest.Accepted)
            {
                manager?.SetBusy(false);
                FailOperationWithLog(
                    operationName,
                    request,
                    null,
                    "ExternalEvent.Raise was not accepted.",
                    null,
                    snapshot?.SnapshotId);
            }
        }

        /// <summary>
        /// Works only when the row is a FrameworkElement bound to a DLVRScheduleSelectionItem.
        /// Otherwise the event is left unhandled for default processing.
        /// </summary>
        private void ScheduleRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement row))
            {
                return;
            }

            var item = row.DataContext as DLVRScheduleSelectionItem;
            if (item == null)
            {
                return;
            }

            HandleScheduleItemClick(item, e);
        }

        /// <summary>
        /// Group headers toggle expansion. Items that are neither headers nor schedules return
        /// without setting Handled, so the list's own handling still applies to them. Schedule
        /// clicks are marked handled so that SelectScheduleItem alone decides the selection.
        /// </summary>
        private void HandleScheduleItemClick(DLVRScheduleSelectionItem item, MouseButtonEventArgs e)
        {
            if (item.IsGroupHeader)
            {
                ToggleGroupExpanded(item);
                e.Handled = true;
                return;
            }

            if (!item.IsSchedule)
            {
                return;
            }

            SelectScheduleItem(item);
            e.Handled = true;

            // In a double click, the second click again runs SelectScheduleItem with ClickCount 2,
            // and then the schedule is opened.
            if (e.ClickCount >= 2)
            {
                OpenSchedule(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Changes Revit's active view to the clicked schedule through the external event. Nothing
        /// is queued if the item is not a schedule, no ViewSchedule resolves, or the event objects
        /// are missing.
        /// </summary>
        private void OpenSchedule(DLVRScheduleSelectionItem clickedItem)
        {
            if (clickedItem == null || !clickedItem.IsSchedule)
            {
                return;
            }

            var schedule = clickedItem.Schedule;
            if (schedule == null)
            {
                var element = _document.GetElement(clickedItem.Schedule?.Id ?? ElementId.InvalidElementId);
                schedule = element as ViewSchedule;
            }

            if (schedule == null)
            {
                return;
            }

            if (_apiEventHandler == null || _apiEvent == null)
            {
                return;
            }

            // Setting ActiveView switches Revit's view in the Revit API context, and the highlight
            // flags are recomputed afterward on the UI thread so only the schedule now active is marked.
            _apiEventHandler.Enqueue(_ =>
            {
                _uiDocument.ActiveView = schedule;
                Dispatcher.BeginInvoke(new Action(RefreshActiveScheduleHighlight));
            });
            // The Raise result is ignored here. No busy state or progress was started, so there is
            // nothing to reset if Raise is not accepted.
            _apiEvent.Raise();
        }

        /// <summary>
        /// Recomputes IsActiveSchedule for each visible schedule item and skips null and
        /// non-schedule entries. This lets a previously active schedule lose its highlight.
        /// </summary>
        private void RefreshActiveScheduleHighlight()
        {
            foreach (var item in _visibleScheduleItems.Where(item => item?.IsSchedule == true))
            {
                item.IsActiveSchedule = TablesScheduleResolver.IsActiveSchedule(_document, item.Schedule);
            }
        }

        /// <summary>
        /// The modifier keys are read when the click is handled. Shift takes precedence over Ctrl,
        /// and a plain click replaces the whole selection with the clicked item.
        /// </summary>
        private void SelectScheduleItem(DLVRScheduleSelectionItem item)
        {
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            if (shift)
            {
                // In a multi-select list, SelectedItem is the first selected item, so it acts as
                // the anchor of a Shift range.
                var current = ScheduleList.SelectedItem as DLVRScheduleSelectionItem;
                if (current == null || ReferenceEquals(current, item))
                {
                    ScheduleList.SelectedItem = item;
                }
                else
                {
                    // Cast throws if any list entry is not a DLVRScheduleSelectionItem. The range
                    // covers both ends inclusively.
                    var items = ScheduleList.Items.Cast<DLVRScheduleSelectionItem>().ToList();
                    var indexCurrent = items.IndexOf(current);
                    var indexClicked = items.IndexOf(item);
                    var start = Math.Min(indexCurrent, indexClicked);
                    var end = Math.Max(indexCurrent, indexClicked);

                    ScheduleList.SelectedItems.Clear();
                    // Example: with items [Header, A, B, Header2, C], anchor A (index 1) and
                    // clicked C (index 4), the range is 1..4. That selects A, B and C and skips
                    // Header2.
                    for (int i = start; i <= end; i++)
                    {
                        var candidate = items[i];
                        if (candidate.IsSchedule)
                        {
                            ScheduleList.SelectedItems.Add(candidate);
                        }
                    }
                }
            }
            else if (ctrl)
            {
                // Ctrl toggles only the clicked item and leaves the rest of the selection as it
                // is.
                if (ScheduleList.SelectedItems.Contains(item))
                {
                    ScheduleList.SelectedItems.Remove(item);
                }
                else
                {
                    ScheduleList.SelectedItems.Add(item);
                }
            }
            else
            {
                ScheduleList.SelectedItems.Clear();
                ScheduleList.SelectedItems.Add(item);
            }

            // The clicked item is scrolled into view and focus moves to the list so keyboard
            // navigation continues from it.
            ScheduleList.ScrollIntoView(item);
            ScheduleList.Focus();
        }

        /// <summary>
        /// Keeps headers and other non-schedule rows out of the selection, however they were added.
        /// Removing them inside the handler raises SelectionChanged again, but that pass has
        /// nothing left to remove.
        /// </summary>
        private void ScheduleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var added in e.AddedItems.OfType<DLVRScheduleSelectionItem>()
                         .Where(i => !i.IsSchedule)
                         .ToList())
            {
                ScheduleList.SelectedItems.Remove(added);
            }

            foreach (var removed in e.RemovedItems.OfType<DLVRScheduleSelectionItem>()
                         .Where(i => !i.IsSchedule)
                         .ToList())
            {
                ScheduleList.SelectedItems.Remove(removed);
            }

            // Bulk action buttons are updated after the clean-up, so their state reflects schedule
            // items only.
            UpdateBulkActionButtonsState();
        }

        /// <summary>
        /// Checked schedules take priority. If even one is checked, the list selection is ignored
        /// entirely. Entries in _checkedSchedules whose value is false are not counted.
        /// </summary>
        private IReadOnlyList<ElementId> CollectSelectedSchedules()
        {
            var checkedIds = _checkedSchedules
                .Where(kv => kv.Value)
                .Select(kv => new ElementId(kv.Key))
                .ToList();
            if (checkedIds.Count > 0)
            {
                return checkedIds;
            }

            // Falls back to the list selection and keeps only schedule items that have a resolved
            // Schedule.
            return ScheduleList.SelectedItems
                .OfType<DLVRScheduleSelectionItem>()
                .Where(i => i.IsSchedule && i.Schedule != null)
                .Select(i => i.Schedule.Id)
                .ToList();
        }

        /// <summary>
        /// Decides the export mode, gathers compare contexts and snapshot requests, and stores them
        /// in _pendingExportContext. It then either starts the export directly or hands off to
        /// comparison preparation.
        /// </summary>
        private void ExportFormattedButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selected = CollectSelectedSchedules();
            if (selected.Count == 0)
            {
                DLVRDialogService.ShowInfo(
                    this,
                    _loc,
                    _currentThemeMode,
                    _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                    _loc.T("feature.formatted_export.select_single", "Select at least one schedule."),
                    "deliver.export.no-schedule-selected",
                    "Deliver/Export/NoScheduleSelected");
                return;
            }

            var flowLocale = ToFlowLocale(_loc.LoadedLocale);
            FormattedExportMode mode;
            // A single schedule always exports as SingleSchedule, with no mode dialog.
            if (selected.Count == 1)
            {
                mode = FormattedExportMode.SingleSchedule;
            }
            else
            {
                // Flow localization is loaded for the chosen locale before the multi-schedule
                // dialog is shown.
                FlowLocalization.Load(flowLocale);
                var choice = DLVRDialogService.ShowChoice(
                    this,
                    _loc,
                    _currentThemeMode,
                    _loc.T("Deliver.ExportModeDialog.Title", _loc.T("feature.multi_export_title", "Rezim exportu")),
                        _loc.T(
                            "Deliver.ExportModeDialog.Message",
                            _loc.T("feature.multi_export_prompt", "How would you like to export?")),
                    new[]
                    {
                        new DLVRDialogOption
                        {
                            Key = "single_file",
                            Text = _loc.T("Deliver.ExportModeDialog.SingleFile", _loc.T("feature.multi_export_single_file", "Jeden soubor")),
                            IsDefault = true,
                            IsPrimary = true
                        },
                        new DLVRDialogOption
                        {
                            Key = "multiple_files",
                            Text = _loc.T("Deliver.ExportModeDialog.MultipleFiles", _loc.T("feature.multi_export_multiple_files", "Vice souboru"))
                        },
                        new DLVRDialogOption
                        {
                            Key = "cancel",
                            Text = _loc.T("Common.Cancel", _loc.T("feature.multi_export_cancel", "Zrusit")),
                            IsCancel = true
                        }
                    },
                    "deliver.export.mode.selection",
                    "Deliver/Export/ModeSelection");
                // A null or empty choice (the dialog closed) or "cancel" aborts with no export
                // context stored.
                if (string.IsNullOrEmpty(choice) || choice == "cancel")
                {
                    return;
                }

                // Only "multiple_files" maps to MultiFile. "single_file", or any other key that is
                // not cancel, maps to MultiSheet.
                mode = choice == "multiple_files"
                    ? FormattedExportMode.MultiFile
                    : FormattedExportMode.MultiSheet;
            }

            var selectedItems = ResolveSelectedScheduleItems(selected);
            // Comparison applies only to schedule items that have compare mode both enabled and
            // checked.
            var compareEnabledItems = selectedItems
                .Where(item => item != null && item.IsSchedule && item.IsCompareModeEnabled && item.IsCompareModeChecked)
                .ToList();
            var compareContextsByScheduleKey = new Dictionary<long, PendingCompareContext>();
            if (compareEnabledItems.Count > 0)
            {
                // A false result means the snapshot selection dialog was not confirmed, and the
                // whole export is abandoned before any context is stored.
                if (!TryBuildCompareContexts(compareEnabledItems, out compareContextsByScheduleKey))
                {
                    return;
                }
            }
            // Snapshot requests are gathered from every selected item, not only the compare items.
            var snapshotRequests = selectedItems
                .Select(item => item?.SnapshotManagerRequest)
                .Where(request => request != null)
                .ToList();

            // The context is stored before comparison preparation begins. It is cleared again if
            // preparation cannot start.
            _pendingExportContext = new PendingExportContext
            {
                ScheduleIds = selected,
                Locale = flowLocale,
                Mode = mode,
                SnapshotRequests = snapshotRequests,
                CompareContextsByScheduleKey = compareContextsByScheduleKey
            };

            // When comparisons are present, the export is not started from this method. The method
            // returns after BeginPrepareComparison, whatever that call returns.
            if (compareContextsByScheduleKey.Count > 0)
            {
                if (!BeginPrepareComparison(
                        compareContextsByScheduleKey,
                        selected,
                        mode,
                        flowLocale))
                {
                    _pendingExportContext = null;
                }

                return;
            }

            StartFormattedExportInternal(selected, mode, flowLocale);
        }

        /// <summary>
        /// Builds one row per compare item that has a request with a non-blank schedule UID and a
        /// snapshot list that loads; all other items are skipped. Returns false only when the
        /// selection dialog is shown and not confirmed. The output is keyed by ScheduleKey, and
        /// rows without a key or without a selected snapshot are left out.
        /// </summary>
        private bool TryBuildCompareContexts(
            IReadOnlyList<DLVRScheduleSelectionItem> compareEnabledItems,
            out Dictionary<long, PendingCompareContext> compareContextsByScheduleKey)
        {
            compareContextsByScheduleKey = new Dictionary<long, PendingCompareContext>();
            if (compareEnabledItems == null || compareEnabledItems.Count == 0)
            {
                return true;
            }

            var rows = new List<CompareSnapshotSelectionRow>();
            var hasMultiChoice = false;
            foreach (var item in compareEnabledItems)
            {
                var request = item?.SnapshotManagerRequest;
                if (request == null || string.IsNullOrWhiteSpace(request.ScheduleUniqueId))
                {
                    continue;
                }

                if (!_snapshotStorageService.TryListSnapshots(
                        _document,
                        request.ScheduleUniqueId,
                        request.ExportProfileId,
                        out var snapshots,
                        out var listError))
                {
                    DLVRLogService.Warn($"Compare snapshot list failed for '{item?.Name}': {listError}");
                    continue;
                }

                // Snapshots are sorted newest first, so the first mapped entry becomes the default
                // choice.
                var ordered = (snapshots ?? new List<DLVRSnapshotListItem>())
                    .OrderByDescending(item => item.CreatedAtUtc)
                    .ToList();
                var mapped = ordered
                    .Select(item => BuildSnapshotSelectionItem(item))
                    .ToList();

                // The dialog is needed only when some schedule has zero or two or more snapshots.
                // Example: two schedules with exactly one snapshot each skip the dialog and use
                // those snapshots.
                if (ordered.Count != 1)
                {
                    hasMultiChoice = true;
                }

                // This default ID is used only in the log line. It is empty when the schedule has
                // no snapshots.
                var defaultSnapshotId = mapped.FirstOrDefault()?.SnapshotId ?? string.Empty;
                DLVRLogService.Info(
                    $"CompareSnapshotDialogSource | scheduleId={item?.Schedule?.Id?.Value} | schedule='{item?.Name}' | snapshotCount={mapped.Count} | defaultSnapshotId='{defaultSnapshotId}'");
                foreach (var snapshot in mapped)
                {
                    DLVRLogService.Info(
                        $"CompareSnapshotDialogSourceItem | schedule='{item?.Name}' | snapshotId='{snapshot.SnapshotId}' | snapshotName='{snapshot.SnapshotName}' | createdAt='{(snapshot.CreatedAt?.ToString("o") ?? "unknown")}'");
                }

                // A schedule with no snapshots gets a warning and a null SelectedSnapshot. Unless
                // the dialog assigns one, it is skipped below.
                rows.Add(new CompareSnapshotSelectionRow
                {
                    ScheduleItem = item,
                    ScheduleName = item?.Name ?? string.Empty,
                    Snapshots = mapped,
                    SelectedSnapshot = mapped.FirstOrDefault(),
                    Warning = ordered.Count == 0
                        ? _loc.T("DLVR_Compare_NoSnapshot", "No stored snapshot found for this schedule/profile. Create snapshot first.")
                        : string.Empty
                });
            }

            // If every item was skipped, the result is true with an empty dictionary, so the
            // export goes ahead without comparison.
            if (rows.Count == 0)
            {
                return true;
            }

            // GetValueOrDefault turns a null dialog result into false, which is treated as a
            // cancel.
            if (hasMultiChoice && !ShowMultiScheduleSnapshotSelectionDialog(rows).GetValueOrDefault())
            {
                return false;
            }

            foreach (var row in rows)
            {
                if (row.ScheduleItem?.ScheduleKey == null)
                {
                    continue;
                }

                if (row.SelectedSnapshot == null)
                {
                    DLVRLogService.Warn($"Compare skipped for '{row.ScheduleName}': no snapshot selected.");
                    continue;
                }

                // The indexer overwrites an existing entry, so if two rows share a ScheduleKey the
                // later row wins.
                compareContextsByScheduleKey[row.ScheduleItem.ScheduleKey.Value] = new PendingCompareContext
                {
                    Request = row.ScheduleItem.SnapshotManagerRequest,
                    SnapshotId = row.SelectedSnapshot.SnapshotId
                };
            }

            return true;
        }
    }
}
