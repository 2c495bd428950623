/*
 * Main Flow window: it lists schedules, starts editable exports and imports, hands formatted
 * export off to Deliver, and opens the settings and About menus. The list is built in two steps:
 * LoadSchedules resolves the visible set from the "only opened" flag and the sort mode, then
 * ApplyScheduleFilter narrows it by the search text. The checkbox, the reload button, the sort
 * toggle, the settings dialog and the active-schedule tracker all feed into that path. Export runs
 * through FeatureExportProcessor and import through an external event. Both report to
 * OnOperationProgress and read the shared _cancelRequested flag. Controls disabled by
 * StartOperation come back only with a terminal progress report, or with a rejected import
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.RibbonButtons.Shared.ModuleHandoff;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Shared.UI;
using AlnoRex.Tables;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    /// <summary>
    /// Flow main window: schedule list, editable export, import, formatted-export hand-off to
    /// Deliver, settings and the About menu. It is built inside FlowMain.Execute, in the Revit API
    /// context, so every external event and Revit subscription is created in the constructor.
    /// </summary>
    public partial class FeatureUI : Window
    {
        private readonly Document _document;
        private readonly UIDocument _uiDocument;
        /// <summary>
        /// Replaced when the settings dialog changes the language. Every visible text is looked up
        /// through it with a key and an English or Czech fallback.
        /// </summary>
        private FlowLocalization _loc;
        /// <summary>
        /// This is the full schedule set, passed in or re-read by ReloadSchedules.
        /// _visibleSchedules is its subset after the "only opened" filter and sorting, and the list
        /// shows that subset further filtered by the search text.
        /// </summary>
        private IList<ViewSchedule> _schedules;
        private IList<ViewSchedule> _visibleSchedules = new List<ViewSchedule>();
        private readonly TablesScheduleResolver _scheduleResolver;
        /// <summary>
        /// UpdateSortModeToggle can force this back to alphabetical when browser organization is
        /// unavailable.
        /// </summary>
        private AlnoRex.Tables.ScheduleSortMode _sortMode;

        private readonly FeatureExportProcessor _exportProcessor;
        private readonly ExternalEvent _importEvent;
        private readonly FlowActiveScheduleTracker _activeScheduleTracker;
        private readonly DLVRUiApiEventHandler _dlvrApiHandler;
        private readonly ExternalEvent _dlvrApiEvent;
        private readonly Deliver.FormattedExport.FormattedExportEventHandler _formattedExportHandler;
        private readonly ExternalEvent _formattedExportEvent;

        /// <summary>
        /// Read by both the export and the import through their cancellation probes.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Set only through SetOperationRunning. ApplyLocalizedTexts, UpdateSortModeToggle and
        /// UpdateExportButtons read it so that no control they refresh becomes enabled
        /// mid-operation.
        /// </summary>
        private bool _isOperationRunning;
        /// <summary>
        /// Set once the usage session start has completed. The Closed handler stops the session
        /// only when this is true.
        /// </summary>
        private bool _usageSessionStarted;
        /// <summary>
        /// Keeps the update check on open to a single run per window.
        /// </summary>
        private bool _autoUpdateCheckStarted;

        public FeatureUI(IList<ViewSchedule> schedules, Document doc, UIDocument uiDoc, FlowLocalization localization)
        {
            // InitializeComponent must run first, because every named control used below is
            // created by it.
            InitializeComponent();
            _document = doc;
            _uiDocument = uiDoc;
            // A null localization falls back to English.
            _loc = localization ?? FlowLocalization.Load(FlowLocale.English);
            _schedules = schedules ?? new List<ViewSchedule>();

            // The processor receives the loaded locale now; later language changes reach it
            // through SetLocale.
            _exportProcessor = new FeatureExportProcessor(doc, _loc.LoadedLocale);
            _exportProcessor.ProgressChanged += OnOperationProgress;
            // The probe is a lambda over the field rather than a copied value, so later writes to
            // _cancelRequested are seen by a running export.
            _exportProcessor.SetCancellationProbe(() => _cancelRequested);

            // The import handler reports through the same progress method and reads the same flag
            // as the export.
            _importEvent = ExternalEvent.Create(new FlowImportEventHandler(doc, OnOperationProgress, () => _cancelRequested));
            // uiDoc must be non-null here, because its Application is dereferenced.
            _activeScheduleTracker = new FlowActiveScheduleTracker(uiDoc.Application, doc, OnActiveScheduleChanged);

            // Prepared here, in the API context, for the formatted-export hand-off to Deliver.
            _dlvrApiHandler = new DLVRUiApiEventHandler();
            _dlvrApiEvent = ExternalEvent.Create(_dlvrApiHandler);
            _formattedExportHandler = new Deliver.FormattedExport.FormattedExportEventHandler();
            _formattedExportEvent = ExternalEvent.Create(_formattedExportHandler);

            _scheduleResolver = new TablesScheduleResolver();
            // The stored sort mode is converted by enum name through ToTablesSortMode.
            _sortMode = ToTablesSortMode(FlowSettingsStore.GetScheduleSortMode());
            AlnoRexThemeService.Apply(Resources, FlowAppUiSettingsStore.ToSharedTheme(FlowSettingsStore.GetThemeMode()));

            // ApplyLocalizedTexts calls UpdateSortModeToggle, which may reset _sortMode to
            // alphabetical. That correction has to happen before LoadSchedules sorts the list.
            ApplyLocalizedTexts();
            // The checkbox state comes from its initial XAML value.
            LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
            // The first refresh always publishes, so the active schedule is selected at once.
            _activeScheduleTracker.Refresh();

            // These handlers are subscribed last, after all fields they use are set.
            Loaded += FeatureUI_Loaded;
            Closed += FeatureUI_Closed;
        }

        private async void FeatureUI_Loaded(object sender, RoutedEventArgs e)
        {
            ArcLogger.Action("Flow window opened.");
            // ConfigureAwait(true) resumes on the UI thread, which the flag writes and the update
            // prompt owned by this window need.
            await ArcLicenseRuntime.StartUsageSessionAsync().ConfigureAwait(true);
            _usageSessionStarted = true;
            if (_autoUpdateCheckStarted)
                return;

            _autoUpdateCheckStarted = true;
            try
            {
                // The update check receives the locale's file suffix to pick localized content.
                // Its failures are only logged, so opening the window never fails because of it.
                await ArcAutoUpdateUiService.CheckAndPromptOnOpenAsync(
                    this,
                    _loc,
                    FlowLocaleResolver.ToFileSuffix(_loc.LoadedLocale),
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Flow auto update check failed: " + ex.Message);
            }
        }

        private void FeatureUI_Closed(object sender, EventArgs e)
        {
            ArcLogger.Action("Flow window closed.");
            // A queued import that runs after closing sees the cancellation and rolls back.
            _cancelRequested = true;
            // The export processor gets its own cancel request, alongside the shared flag.
            _exportProcessor.RequestCancel();
            // Unsubscribing stops late export reports from updating controls of the closed window.
            _exportProcessor.ProgressChanged -= OnOperationProgress;
            _activeScheduleTracker.Dispose();
            if (_usageSessionStarted)
            {
                _usageSessionStarted = false;
                // The stop call is fire-and-forget: its task is discarded and not awaited.
                _ = ArcLicenseRuntime.StopUsageSessionAsync();
            }
        }

        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("feature.window_title", "AlnoRex");
            TitleBarText.Text = Title;
            SearchLabel.Text = _loc.T("feature.search_label", "Search:");
            ActiveScheduleCheckBox.Content = _loc.T("feature.only_opened", "Only opened schedules");
            ReloadSchedulesButton.ToolTip = _loc.T("feature.reload_schedules", "Reload schedules");
            Settings_button.Content = _loc.T("feature.settings_button", "Settings");
            AboutButton.Content = _loc.T("feature.about_button", "About");
            AboutMenuItemText.Text = _loc.T("feature.menu_about", "About");
            CheckUpdatesMenuItemText.Text = _loc.T("feature.menu_check_updates", "Check for updates");
            FeedbackMenuItemText.Text = _loc.T("feature.menu_feedback", "Feedback");
            LicenseMenuItemText.Text = _loc.T("feature.menu_license", "License");
            UpdateSortModeToggle();
            // The idle text is written only when nothing is running, so a language change during
            // an operation keeps the current status.
            if (!_isOperationRunning)
                ProgressStatusText.Text = _loc.T("feature.progress.idle", "Připraveno.");
        }

        /// <summary>
        /// Conversion is by member name. A FlowScheduleSortMode name with no counterpart in the
        /// Tables enum becomes Alphabetical.
        /// </summary>
        private static AlnoRex.Tables.ScheduleSortMode ToTablesSortMode(FlowScheduleSortMode mode)
        {
            return Enum.TryParse(mode.ToString(), out AlnoRex.Tables.ScheduleSortMode sortMode)
                ? sortMode
                : AlnoRex.Tables.ScheduleSortMode.Alphabetical;
        }

        private void LoadSchedules(bool onlyOpened)
        {
            // The resolver receives the full set, the filter flag and the sort mode. Search text
            // is applied separately so that typing does not redo this step.
            _visibleSchedules = _scheduleResolver.ResolveVisibleSchedules(_document, _uiDocument, _schedules, onlyOpened, _sortMode);
            ApplyScheduleFilter();
        }

        private void ApplyScheduleFilter()
        {
            // UpdateExportButtons runs after the list is replaced, so the buttons match whatever
            // selection remains.
            ScheduleList.ItemsSource = _scheduleResolver.FilterSchedules(_document, _visibleSchedules, SearchBox.Text, _sortMode);
            UpdateExportButtons();
        }

        private void ReloadSchedules()
        {
            // Invalidate is called before GetSchedules so the schedules are read anew, for example
            // after an import renamed some of them.
            _scheduleResolver.Invalidate(_document);
            _schedules = _scheduleResolver.GetSchedules(_document);
            LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
        }

        /// <summary>
        /// Browser order is offered only when the document's browser organization can be read;
        /// otherwise the list falls back to alphabetical order.
        /// </summary>
        private void UpdateSortModeToggle()
        {
            // Checked against the full schedule set, not just the visible one.
            bool canUseBrowser = _scheduleResolver.SortService.CanUseBrowserOrganization(_document, _schedules);
            if (!canUseBrowser)
                _sortMode = AlnoRex.Tables.ScheduleSortMode.Alphabetical;

            bool isBrowser = _sortMode == AlnoRex.Tables.ScheduleSortMode.BrowserOrganization;
            SortModeToggleButton.IsChecked = isBrowser;
            // Disabled when browser order cannot be used or an operation is running.
            SortModeToggleButton.IsEnabled = canUseBrowser && !_isOperationRunning;
            SortModeToggleButton.Content = isBrowser
                ? _loc.T("feature.sort.browser_short", "Revit")
                : _loc.T("feature.sort.alphabetical_short", "ABC");
            SortModeToggleButton.ToolTip = isBrowser
                ? _loc.T("feature.sort.browser_tooltip", "By Revit settings")
                : _loc.T("feature.sort.alphabetical_tooltip", "ABC");
        }

        private void UpdateExportButtons()
        {
            bool hasSelection = ScheduleList.SelectedItems.Count > 0;
            // Both export buttons need at least one selected schedule and no running operation.
            ExportButton.IsEnabled = hasSelection && !_isOperationRunning;
            ExportFormattedButton.IsEnabled = hasSelection && !_isOperationRunning;
        }

        private List<ViewSchedule> GetSelectedSchedules()
        {
            return ScheduleList.SelectedItems.OfType<ViewSchedule>().ToList();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has its own title bar, so dragging is started here, only while the left
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyScheduleFilter();
        }

        private void ActiveSchedule_Checked(object sender, RoutedEventArgs e)
        {
            LoadSchedules(true);
        }

        private void ActiveSchedule_Unchecked(object sender, RoutedEventArgs e)
        {
            LoadSchedules(false);
        }

        private void ReloadSchedulesButton_Click(object sender, RoutedEventArgs e)
        {
            ReloadSchedules();
        }

        private void SortModeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // WPF has already flipped IsChecked by the time this handler runs, so the new state is
            // read from it.
            _sortMode = SortModeToggleButton.IsChecked == true
                ? AlnoRex.Tables.ScheduleSortMode.BrowserOrganization
                : AlnoRex.Tables.ScheduleSortMode.Alphabetical;
            UpdateSortModeToggle();
            // The value saved is the one after UpdateSortModeToggle's correction, stored as the
            // enum name.
            FlowSettings.Instance.ScheduleSortMode = _sortMode.ToString();
            FlowSettings.Instance.Save();
            LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
        }

        private void ScheduleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateExportButtons();
        }

        /// <summary>
        /// Called by the tracker with the active schedule's id value, or null when no schedule of
        /// this document is active.
        /// </summary>
        private void OnActiveScheduleChanged(long? scheduleId)
        {
            // With the "only opened" filter on, the list is rebuilt first so that a newly opened
            // schedule is present before it is searched for.
            if (ActiveScheduleCheckBox.IsChecked == true)
                LoadSchedules(true);

            if (scheduleId == null)
                return;

            // Only the current Items are searched, after the search filter, so a schedule hidden
            // by the search text is not selected. Ids are compared through GetElementIdKey.
            var activeSchedule = ScheduleList.Items
                .OfType<ViewSchedule>()
                .FirstOrDefault(schedule => TablesScheduleResolver.GetElementIdKey(schedule.Id) == scheduleId.Value);
            if (activeSchedule != null)
            {
                ScheduleList.SelectedItem = activeSchedule;
                // Selecting the schedule raises SelectionChanged, which refreshes the export
                // buttons.
                ScheduleList.ScrollIntoView(activeSchedule);
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedSchedules = GetSelectedSchedules();
            if (selectedSchedules.Count == 0)
                return;

            // Itemized is the fallback when neither the type nor the material option is checked.
            FlowExportAggregationMode aggregationMode = TypeExportRadio.IsChecked == true
                ? FlowExportAggregationMode.TypeAggregated
                : MaterialExportRadio.IsChecked == true
                    ? FlowExportAggregationMode.MaterialAggregated
                    : FlowExportAggregationMode.Itemized;
            bool typeExport = aggregationMode == FlowExportAggregationMode.TypeAggregated;
            bool materialExport = aggregationMode == FlowExportAggregationMode.MaterialAggregated;

            // Material mode only fits material takeoffs; the user decides what happens to the rest.
            if (materialExport && selectedSchedules.Any(schedule => FlowScheduleModeDetector.Detect(schedule) != FlowScheduleMode.MaterialTakeoff))
            {
                var decision = MaterialExportMixedSelectionDialog.ShowDialog(_loc, this);
                if (decision == MaterialExportMixedSelectionDecision.Cancel)
                    return;

                // For example, with three schedules of which one is a takeoff, ExportMaterialOnly
                // exports that one in material mode. The other non-cancel choice exports all three
                // with material mode turned off.
                if (decision == MaterialExportMixedSelectionDecision.ExportMaterialOnly)
                    selectedSchedules = selectedSchedules.Where(schedule => FlowScheduleModeDetector.Detect(schedule) == FlowScheduleMode.MaterialTakeoff).ToList();
                else
                    materialExport = false;
            }

            // The processor receives schedule names, not ids.
            var names = selectedSchedules.Select(schedule => schedule.Name).ToList();
            var exportMode = MultiScheduleExportMode.SeparateFiles;
            // Only a multi-schedule export asks for the file layout. A single schedule always uses
            // SeparateFiles, and dismissing the dialog aborts the export.
            if (names.Count > 1)
            {
                var modeDialog = new ExportModeSelectionDialog(_loc) { Owner = this };
                if (modeDialog.ShowDialog() != true)
                    return;

                if (modeDialog.Result == ExportModeChoice.SingleFile)
                    exportMode = MultiScheduleExportMode.SingleWorkbook;
            }

            ArcLogger.Action($"Flow export requested: schedules={names.Count}, mode={aggregationMode}, multi={exportMode}");
            // StartOperation runs before Process, so the cancel flag is cleared and the controls
            // are locked before the first progress report.
            StartOperation();
            _exportProcessor.Process(names, typeExport, materialExport, exportMode);
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            ArcLogger.Action("Flow import requested.");
            StartOperation();
            ExternalEventRequest request = _importEvent.Raise();
            // Accepted and Pending both mean the handler will run and later send a terminal
            // report. Any other result means no report will come, so the controls are unlocked
            // here.
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                ArcLogger.Warn($"Flow import request rejected: {request}.");
                SetOperationRunning(false);
            }
        }

        private void CancelOperationButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only requests a stop; the controls stay locked until a terminal report
            // arrives.
            _cancelRequested = true;
            _exportProcessor.RequestCancel();
        }

        private void ExportFormattedButton_Click(object sender, RoutedEventArgs e)
        {
            // The Deliver hand-off works with element ids, unlike the Flow export, which uses
            // names.
            var selectedIds = GetSelectedSchedules().Select(schedule => schedule.Id).ToList();
            if (selectedIds.Count == 0)
            {
                MessageBox.Show(
                    this,
                    _loc.T("feature.formatted_export.select_single", "Select at least one schedule."),
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // On success Deliver is open with the selection checked and this window is closed.
            new ArcFlowToDeliverHandoffService().TryRedirectFormattedExportToDeliver(
                _uiDocument.Application,
                this,
                selectedIds,
                _loc,
                _dlvrApiHandler,
                _dlvrApiEvent,
                _formattedExportHandler,
                _formattedExportEvent);
        }

        /// <summary>
        /// Clearing the flag first keeps a cancel from an earlier run from stopping the new one.
        /// The progress bar stays indeterminate until the first determinate report.
        /// </summary>
        private void StartOperation()
        {
            _cancelRequested = false;
            SetOperationRunning(true);
            OperationProgressBar.IsIndeterminate = true;
        }

        private void SetOperationRunning(bool running)
        {
            // The flag is set before UpdateSortModeToggle and UpdateExportButtons run below,
            // because both read it.
            _isOperationRunning = running;
            SearchBox.IsEnabled = !running;
            ActiveScheduleCheckBox.IsEnabled = !running;
            ReloadSchedulesButton.IsEnabled = !running;
            ScheduleList.IsEnabled = !running;
            ItemizedExportRadio.IsEnabled = !running;
            TypeExportRadio.IsEnabled = !running;
            MaterialExportRadio.IsEnabled = !running;
            ImportButton.IsEnabled = !running;
            Settings_button.IsEnabled = !running;
            AboutButton.IsEnabled = !running;
            // The cancel button is visible only while an operation is running.
            CancelOperationButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            UpdateSortModeToggle();
            UpdateExportButtons();
        }

        private void OnOperationProgress(FlowOperationProgress progress)
        {
            if (progress == null)
                return;

            string text = _loc.T(progress.MessageKey, progress.FallbackMessage);
            try
            {
                // Placeholders are {0} for Current, {1} for Total and {2} for Detail. For example,
                // "Exporting {0}/{1}" with 2 and 5 becomes "Exporting 2/5".
                text = string.Format(text, progress.Current, progress.Total, progress.Detail);
            }
            catch (FormatException)
            {
                // A translation with other placeholders is shown as it is.
            }

            ProgressStatusText.Text = text;
            OperationProgressBar.IsIndeterminate = progress.IsIndeterminate;
            if (!progress.IsIndeterminate)
                OperationProgressBar.Value = progress.Total > 0 ? 100d * progress.Current / progress.Total : 0d;

            // Only terminal reports unlock the controls; intermediate reports just update the text
            // and bar.
            if (!progress.IsTerminal)
                return;

            OperationProgressBar.IsIndeterminate = false;
            SetOperationRunning(false);
            // An import may have renamed schedules or changed what they show.
            if (progress.Operation == FlowOperationKind.Import)
                ReloadSchedules();
        }

        private void Settings_button_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new FlowSettingsWindow(
                this,
                _loc,
                FlowLocaleResolver.FromRevitLanguage(_uiDocument.Application.Application.Language));
            // Cancelling the dialog, or getting no result, leaves the window unchanged.
            if (settingsWindow.ShowDialog() != true || settingsWindow.AppliedSettings == null)
                return;

            FlowSettingsApplyResult applied = settingsWindow.AppliedSettings;
            if (applied.LanguageChanged)
            {
                _loc = FlowLocalization.Load(applied.EffectiveLocale);
                // The export processor needs the new locale as well, because it was given the old
                // one at construction.
                _exportProcessor.SetLocale(applied.EffectiveLocale);
            }

            _sortMode = ToTablesSortMode(applied.ScheduleSortMode);
            AlnoRexThemeService.Apply(Resources, FlowAppUiSettingsStore.ToSharedTheme(applied.ThemeMode));
            // The texts are refreshed before LoadSchedules, so UpdateSortModeToggle can correct
            // the new sort mode before the list uses it.
            ApplyLocalizedTexts();
            LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu is configured against AboutButton each time, just before it opens.
            FlowMenuStyler.ConfigureDropdown(AboutMenu, AboutButton);
            AboutMenu.IsOpen = true;
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow(this, AlnoRexBuildInfo.Version, AlnoRexBuildInfo.Author, _loc).ShowDialog();
        }

        private async void CheckUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread of this owning window.
            await AboutWindow.RunManualUpdateCheckAsync(
                this,
                _loc,
                FlowLocaleResolver.ToFileSuffix(_loc.LoadedLocale),
                CancellationToken.None).ConfigureAwait(true);
        }

        private void FeedbackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Like the About and License windows, this opens modally, owned by this window.
            new FeedbackWindow(this, _loc).ShowDialog();
        }

        private void LicenseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            new LicenseWindow(this, _loc).ShowDialog();
        }
    }
}
