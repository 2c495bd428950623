/*
 * Compares a schedule's current state with its latest stored snapshot and shows the result in a
 * dialog. Execute is a WPF command that queues the work on a Revit external-event handler and
 * raises the event. Loading the baseline, reading the schedule and comparing therefore run later,
 * in the Revit API context, and not on the UI thread. Every dialog, for success or failure, is
 * sent back to the owner window's dispatcher with BeginInvoke. When local settings turn on debug
 * files, a comparison dump is also written and logged.
 */
using System;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Input;

namespace AlnoRex.RibbonButtons.Deliver.Commands
{
    /// <summary>
    /// Carries what the compare needs from the UI. ScheduleId finds the live view, ScheduleUniqueId
    /// looks up stored snapshots, and print format, orientation and intent control how rows are
    /// built and paired.
    /// </summary>
    public sealed class DLVRCompareScheduleRequest
    {
        public ElementId ScheduleId { get; set; }
        public string ScheduleUniqueId { get; set; }
        public string ScheduleName { get; set; }
        public string PrintFormat { get; set; }
        public DLVROrientation Orientation { get; set; }
        public DLVRComparisonIntent ComparisonIntent { get; set; }
        public DLVRCompareStatus CompareStatus { get; set; }
        public string BlockReason { get; set; }
    }

    /// <summary>
    /// The snapshot services are created once per command and kept for its lifetime. The captured
    /// Document ties each command to one open model.
    /// </summary>
    public sealed class DLVRCompareScheduleCommand : ICommand
    {
        private readonly DLVRLocalization _localization;
        private readonly Window _owner;
        private readonly Document _document;
        private readonly DLVRUiApiEventHandler _apiEventHandler;
        private readonly ExternalEvent _apiEvent;
        private readonly DLVRSnapshotStorageService _storageService;
        private readonly DLVRSnapshotBuildService _currentBuilder;
        private readonly DLVRSnapshotComparisonService _comparisonService;

        public DLVRCompareScheduleCommand(
            DLVRLocalization localization,
            Window owner,
            Document document,
            DLVRUiApiEventHandler apiEventHandler,
            ExternalEvent apiEvent)
        {
            _localization = localization;
            _owner = owner;
            _document = document;
            _apiEventHandler = apiEventHandler;
            _apiEvent = apiEvent;
            _storageService = new DLVRSnapshotStorageService();
            _currentBuilder = new DLVRSnapshotBuildService(null);
            _comparisonService = new DLVRSnapshotComparisonService();
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Returns true for any request object; whether the handler and event exist is checked in
        /// Execute.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return parameter is DLVRCompareScheduleRequest;
        }

        public void Execute(object parameter)
        {
            if (!(parameter is DLVRCompareScheduleRequest request))
            {
                return;
            }
            // Without the handler and the event the Revit API context cannot be reached, so the
            // request is dropped without a message.
            if (_apiEventHandler is null || _apiEvent is null)
            {
                return;
            }

            // The lambda captures request and runs when Revit processes the raised event.
            // Exceptions inside it are caught below, so a failed compare shows a message instead
            // of escaping into the event handler.
            _apiEventHandler.Enqueue(application =>
            {
                // If localization is missing or returns null, a fixed default title is used.
                string title = _localization?.T("DLVR_MainWindow_Title", "AlnoRex Deliver") ?? "AlnoRex Deliver";
                try
                {
                    // Two cases are kept apart. A false return means loading failed, with the
                    // service's message; a true return with a null baseline means no snapshot
                    // exists yet.
                    if (!_storageService.TryLoadLatestSnapshot(_document, request.ScheduleUniqueId, out var baseline, out var loadMessage))
                    {
                        ShowInfo(
                            title,
                            "Snapshot load failed: " + loadMessage,
                            "deliver.compare.snapshot-load-failed",
                            "Deliver/Compare/SnapshotLoadFailed");
                        return;
                    }
                    if (baseline is null)
                    {
                        ShowInfo(
                            title,
                            "No stored snapshot found for this schedule/profile. Create snapshot first.",
                            "deliver.compare.no-snapshot",
                            "Deliver/Compare/NoSnapshot");
                        return;
                    }

                    // The live view is fetched by ElementId when the event runs, and the null
                    // check covers a schedule that is no longer present.
                    var schedule = _document.GetElement(request.ScheduleId) as Autodesk.Revit.DB.ViewSchedule;
                    if (schedule is null)
                    {
                        ShowInfo(
                            title,
                            "Selected schedule was not found.",
                            "deliver.compare.schedule-not-found",
                            "Deliver/Compare/ScheduleNotFound");
                        return;
                    }

                    // The current snapshot uses the request's print format and orientation. The
                    // comparison intent then decides how rows are paired, as BuildModeMessage
                    // explains to the user.
                    var current = _currentBuilder.BuildSnapshot(_document, schedule, request.PrintFormat, request.Orientation);
                    var result = _comparisonService.Compare(baseline, current, request.ComparisonIntent);
                    var settings = new DeliverLocalSettingsService();
                    // Debug dumps are written only when settings load and the flag is true. A
                    // failed load or null settings counts as off.
                    bool debugEnabled = settings.TryLoad(out var localSettings) && (localSettings?.ExportWithDebugFiles ?? false);
                    if (debugEnabled)
                    {
                        var debugDumpService = new DLVRDebugSnapshotDumpService();
                        var dump = debugDumpService.WriteComparisonDump(baseline, current, result);
                        if (!string.IsNullOrWhiteSpace(dump.FolderPath))
                        {
                            DLVRLogService.Info("Deliver compare debug dump written to: " + dump.FolderPath);
                        }
                        // Dump errors are logged as warnings and do not stop the result dialog
                        // from opening.
                        foreach (var error in dump.Errors)
                        {
                            DLVRLogService.Warn("Deliver compare debug dump error: " + error);
                        }
                    }
                    string modeMessage = BuildModeMessage(request.ComparisonIntent);

                    // The result window is created on the UI thread. BeginInvoke returns at once,
                    // so the external-event callback does not wait for the modal dialog to close.
                    _owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var dialog = new DLVRCompareResultWindow(
                            title,
                            result,
                            modeMessage)
                        {
                            Owner = _owner
                        };
                        dialog.ShowDialog();
                    }));
                }
                catch (Exception ex)
                {
                    DLVRLogService.Error("Deliver compare failed.", ex);
                    ShowInfo(
                        title,
                        "Compare failed: " + ex.Message,
                        "deliver.compare.failed",
                        "Deliver/Compare/Failed");
                }
            });
            _apiEvent.Raise();
        }

        /// <summary>
        /// Lets the owner make WPF query CanExecute again.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private string LocalizeOrientation(DLVROrientation orientation)
        {
            return orientation == DLVROrientation.Landscape
                ? _localization?.T("DLVR_Orientation_Landscape", "Landscape")
                : _localization?.T("DLVR_Orientation_Portrait", "Portrait");
        }

        /// <summary>
        /// Gives the user the pairing rule. ElementAudit pairs rows only by element identity. The
        /// other intent pairs by identity first and then by matching row data, so a copied element
        /// may show as Changed.
        /// </summary>
        private static string BuildModeMessage(DLVRComparisonIntent intent)
        {
            return intent == DLVRComparisonIntent.ElementAudit
                ? "Comparison mode: Revit element audit.\nRows are paired strictly by Revit element identity. Copied or recreated elements are shown as Added/Deleted even if their visible data is similar."
                : "Comparison mode: Delivered data comparison.\nRows are paired by Revit identity first, then by matching delivered row data. If an element was copied or recreated but represents the same delivered row, it may be shown as Changed instead of Added/Deleted.";
        }

        /// <summary>
        /// This runs from the Revit API callback, not the UI thread, so every info dialog goes
        /// through the owner's dispatcher. The theme is always Auto.
        /// </summary>
        private void ShowInfo(
            string title,
            string message,
            string dialogId,
            string uiPath)
        {
            _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                DLVRDialogService.ShowInfo(
                    _owner,
                    _localization,
                    AlnoRexThemeMode.Auto,
                    title,
                    message,
                    dialogId,
                    uiPath);
            }));
        }
    }
}
