/*
 * Hosts the Deliver schedule window in Revit: it lists the project's schedules, keeps per-schedule
 * check, compare and print-format state, and rebuilds the visible list whenever loading, filtering
 * or grouping changes. The constructor wires the services, loads project and local settings,
 * applies the theme and localized texts, and then calls LoadSchedules. LoadSchedules prunes and
 * seeds the state dictionaries and refreshes the snapshot, print-setting and browser caches. It
 * then calls ApplyScheduleFilter, which builds display items through BuildDisplayItems,
 * CreateScheduleItem and CreateGroupHeader. Because items are recreated on every rebuild, lasting
 * state lives in dictionaries keyed by the schedule's long element key or its UniqueId. Item
 * change events write back into those dictionaries.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Shared.UI;
using AlnoRex.Licensing;
using AlnoRex.Tables;
using AlnoRex.Utils;
using ClosedXML.Excel;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Media;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using InputKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRMainWindow : Window
    {
        private readonly Document _document;
        private readonly UIDocument _uiDocument;
        private DLVRLocalization _loc;
        private readonly TablesScheduleResolver _scheduleResolver;
        private readonly ScheduleGroupingService _scheduleGroupingService;
        private readonly ScheduleSortService _scheduleSortService;
        private readonly DLVRScheduleComparisonEligibilityService _eligibilityService;
        private readonly DLVRSnapshotStorageService _snapshotStorageService;
        private readonly DLVRSnapshotBuildService _snapshotBuildService;
        private readonly DLVRSnapshotComparisonService _snapshotComparisonService;
        private readonly DeliverSnapshotDiagnosticExportService _snapshotDiagnosticExportService;
        private readonly DLVRCompareExcelFormattingService _compareExcelFormattingService;
        private readonly DeliverProjectSettingsService _projectSettingsService;
        private readonly DeliverLocalSettingsService _localSettingsService;
        private DeliverLocalSettings _localSettings;
        private readonly DeliverAppUiSettingsStore _deliverUiSettingsStore;
        private DLVRProjectSettings _loadedProjectSettings;
        private readonly DLVRUiApiEventHandler _apiEventHandler;
        private readonly ExternalEvent _apiEvent;
        private readonly FormattedExportEventHandler _formattedExportHandler;
        private ExternalEvent _formattedExportEvent;
        /// <summary>
        /// Checkbox state per schedule key, kept outside the items so it survives each rebuild of
        /// the list; LoadSchedules drops keys for schedules that are no longer visible and seeds
        /// new ones with false.
        /// </summary>
        private readonly Dictionary<long, bool> _checkedSchedules = new Dictionary<long, bool>();
        /// <summary>
        /// Compare toggle per schedule key, written back from each item's PropertyChanged;
        /// LoadSchedules only adds missing keys here and, unlike the checked state, does not prune
        /// them.
        /// </summary>
        private readonly Dictionary<long, bool> _compareModeBySchedule = new Dictionary<long, bool>();
        /// <summary>
        /// Expanded or collapsed state per group key, compared ordinally; ExpandGroupsForSchedules
        /// writes true into it during a search, and that stays after the search text is cleared.
        /// </summary>
        private readonly Dictionary<string, bool> _groupExpandedState = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Browser entry per schedule key; its GroupPath lists group names from the outermost group
        /// inward and drives header building and expansion.
        /// </summary>
        private readonly Dictionary<long, ScheduleBrowserItem> _browserItemsByScheduleKey = new Dictionary<long, ScheduleBrowserItem>();
        /// <summary>
        /// Stored print format and orientation per schedule UniqueId, rebuilt from project settings
        /// for the visible schedules only.
        /// </summary>
        private readonly Dictionary<string, DLVRSchedulePrintSetting> _schedulePrintSettingByScheduleUniqueId = new Dictionary<string, DLVRSchedulePrintSetting>(StringComparer.Ordinal);
        /// <summary>
        /// Not readonly because RefreshSnapshotCounts replaces the whole dictionary rather than
        /// clearing it.
        /// </summary>
        private Dictionary<string, int> _snapshotCountByScheduleUniqueId = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// When false, browser-organization mode falls back to the flat, ungrouped list.
        /// </summary>
        private bool _browserOrganizationAvailable;
        private bool _isOperationInProgress;
        private CancellationTokenSource? _progressHideCts;
        private bool _hideProgressPendingUserAction;
        /// <summary>
        /// Delay used before the progress display goes back to idle.
        /// </summary>
        private readonly TimeSpan _progressHideDelay = TimeSpan.FromSeconds(2);
        private double _lastProgressPercent;
        private Storyboard _progressWaveStoryboard;
        private LinearGradientBrush _progressWaveBrush;
        private bool _isProgressWaveRunning;
        private bool _usageSessionStarted;
        private bool _autoUpdateCheckStarted;
        private IList<ViewSchedule> _viewSchedules;
        private List<ViewSchedule> _visibleSchedules = new List<ViewSchedule>();
        private ObservableCollection<DLVRScheduleSelectionItem> _visibleScheduleItems = new ObservableCollection<DLVRScheduleSelectionItem>();
        private ScheduleSortMode _currentSortMode;
        private AlnoRexThemeMode _currentThemeMode;
        private PendingExportContext _pendingExportContext;

        /// <summary>
        /// Order matters: InitializeComponent must run first because later steps set named
        /// controls, and project settings and sort mode must be ready before LoadSchedules, since
        /// item creation reads both.
        /// </summary>
        public DLVRMainWindow(
            IList<ViewSchedule> schedules,
            Document document,
            UIDocument uiDocument,
            DLVRLocalization localization,
            DLVRUiApiEventHandler apiEventHandler,
            ExternalEvent apiEvent,
            DeliverLocalSettingsService localSettingsService,
            DeliverLocalSettings localSettings,
            IReadOnlyList<ElementId> initiallyCheckedScheduleIds = null,
            FormattedExportEventHandler formattedExportHandler = null,
            ExternalEvent formattedExportEvent = null)
        {
            InitializeComponent();
            _document = document;
            _uiDocument = uiDocument;
            // With no localization given, English texts are loaded so _loc is never null
            // afterwards.
            _loc = localization ?? DLVRLocalization.Load(AlnoRexLocale.English);
            // ToList gives the window its own list, so later changes to the caller's list do not
            // alter what the window resolves from.
            _viewSchedules = schedules?.ToList() ?? new List<ViewSchedule>();
            _scheduleResolver = new TablesScheduleResolver();
            _scheduleGroupingService = _scheduleResolver.GroupingService;
            _scheduleSortService = _scheduleResolver.SortService;
            _eligibilityService = new DLVRScheduleComparisonEligibilityService();
            _snapshotStorageService = new DLVRSnapshotStorageService();
            _snapshotBuildService = new DLVRSnapshotBuildService();
            _snapshotComparisonService = new DLVRSnapshotComparisonService();
            _snapshotDiagnosticExportService = new DeliverSnapshotDiagnosticExportService();
            _compareExcelFormattingService = new DLVRCompareExcelFormattingService();
            _projectSettingsService = new DeliverProjectSettingsService();
            _localSettingsService = localSettingsService ?? new DeliverLocalSettingsService();
            // A missing local settings object is replaced by defaults, and both paths go through
            // Normalize before use.
            _localSettings = DeliverLocalSettingsService.Normalize(localSettings ?? DeliverLocalSettingsService.CreateDefault());
            _deliverUiSettingsStore = new DeliverAppUiSettingsStore(_localSettingsService, _localSettings);
            _apiEventHandler = apiEventHandler;
            _apiEvent = apiEvent;
            _formattedExportHandler = formattedExportHandler ?? new FormattedExportEventHandler();
            // The Completed subscription applies to a caller-supplied handler as well as to a
            // newly created one.
            _formattedExportHandler.Completed += OnFormattedExportCompleted;
            // An ExternalEvent is created for the handler only when the caller passes none.
            _formattedExportEvent = formattedExportEvent ?? ExternalEvent.Create(_formattedExportHandler);

            // Preselected schedules are marked checked before loading; null ids are skipped, and
            // LoadSchedules later removes any that are not visible.
            if (initiallyCheckedScheduleIds != null)
            {
                foreach (var scheduleId in initiallyCheckedScheduleIds.Where(id => id != null))
                    _checkedSchedules[GetElementIdKey(scheduleId)] = true;
            }

            // On success the loaded settings prime the formatted-export session cache.
            if (_projectSettingsService.TryLoad(_document, out _loadedProjectSettings, out string projectSettingsMessage))
            {
                DLVRLogService.Info("Deliver project settings loaded successfully.");
                DeliverFormattedExportSettingsStore.PrimeSessionCache(_document, _loadedProjectSettings);
            }
            else
            {
                // On failure the message is logged and empty default settings take their place, so
                // later code such as CreateScheduleItem always has a settings object and the cache
                // is still primed.
                DLVRLogService.Warn($"Deliver project settings load failed: {projectSettingsMessage}");
                _loadedProjectSettings = new DLVRProjectSettings();
                DeliverFormattedExportSettingsStore.PrimeSessionCache(_document, _loadedProjectSettings);
            }
            // Resolved before LoadSchedules, which passes it to the resolver and reads it in
            // BuildDisplayItems.
            _currentSortMode = ResolveInitialSortMode();
            _currentThemeMode = DeliverLocalSettingsService.ResolveTheme(_localSettings);
            // Pushes the locally configured output folder into the shared FlowSettings instance as
            // the default save directory.
            FlowSettings.Instance.DefaultSaveDirectory = _localSettings.DefaultOutputDirectory;
            AlnoRexThemeService.Apply(Resources, _currentThemeMode);

            TrySetWindowIcon();
            ArcDialogHelpRouter.Attach(
                this,
                () => AlnoRexLocaleResolver.ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech),
                "deliver.main.window",
                "Deliver/MainWindow");
            ApplyLocalizedTexts();
            // Shows the cleaned file path when PathName is non-null; if that is null or cleaning
            // yields null, it falls back to the document title and then to an empty string.
            FileNameLabel.Text = (document?.PathName != null ? AlnoRex.Utils.FileName.CleanFileName(document.PathName) : null) ?? document?.Title ?? string.Empty;
            UpdateVersionInfoFooter();

            // The first load follows the current state of the "only opened" checkbox.
            LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);

            StateChanged += (_, _) => UpdateTitleBarButtons();
            // Every mouse or key press anywhere in the window reaches
            // DLVRMainWindow_PreviewUserAction before the target control handles it.
            PreviewMouseDown += DLVRMainWindow_PreviewUserAction;
            PreviewKeyDown += DLVRMainWindow_PreviewUserAction;
            ResetProgressToIdle();
            ConfigureProgressBarVisuals();
            // Work that needs the shown window, such as sizing against the working area and the
            // update prompt, waits for Loaded.
            Loaded += DLVRMainWindow_Loaded;
            Closed += DLVRMainWindow_Closed;
        }

        /// <summary>
        /// As an async void event handler, exceptions thrown outside the try block are not returned
        /// to any caller, so only the update check is guarded. ConfigureAwait(true) resumes on the
        /// UI thread, which the later calls need.
        /// </summary>
        private async void DLVRMainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AdjustStartupSizeToWorkingArea();
            DLVRLogService.Info("Deliver window opened.");
            DLVRLogService.Info($"Deliver local settings loaded: theme={_localSettings.Theme}, grouping={_localSettings.DefaultListSorting}, language={_localSettings.Language}, defaultDir='{_localSettings.DefaultOutputDirectory}'.");
            await ArcLicenseRuntime.StartUsageSessionAsync().ConfigureAwait(true);
            _usageSessionStarted = true;
            // The auto-update check runs at most once per window even if Loaded fires again.
            if (_autoUpdateCheckStarted)
            {
                return;
            }

            _autoUpdateCheckStarted = true;
            // A failing update check is only logged, so the window stays usable.
            try
            {
                await ArcAutoUpdateUiService.CheckAndPromptOnOpenAsync(
                    this,
                    _loc.LoadedLocale,
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn("Deliver auto update check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the licensing usage session only if Loaded managed to start it.
        /// </summary>
        private void DLVRMainWindow_Closed(object sender, EventArgs e)
        {
            DLVRLogService.Info("Deliver window closed.");
            if (_usageSessionStarted)
            {
                // The flag is cleared before the fire-and-forget stop call, so a repeated Closed
                // cannot stop the session twice.
                _usageSessionStarted = false;
                _ = ArcLicenseRuntime.StopUsageSessionAsync();
            }
        }

        /// <summary>
        /// Sets every visible label, tooltip and menu text from _loc, using the English literal as
        /// the fallback when a key is missing.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver");
            WindowTitleText.Text = Title;
            AppTitleText.Text = _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver");
            SearchLabel.Text = _loc.T("feature.search_label", "Search:");
            ActiveScheduleCheckBox.Content = _loc.T("feature.only_opened", "Only opened schedules");
            ReloadSchedulesButton.ToolTip = _loc.T("feature.reload_schedules", "Reload schedules");
            DeselectSchedulesButton.Content = _loc.T("Deliver.Main.DeselectSchedules", "Deselect schedules");
            DeselectSchedulesButton.ToolTip = _loc.T("Deliver.Main.DeselectSchedules.Tooltip", "Clears all selected schedule checkboxes.");
            DeselectCompareButton.Content = _loc.T("Deliver.Main.DeselectCompare", "Deselect compare");
            DeselectCompareButton.ToolTip = _loc.T("Deliver.Main.DeselectCompare.Tooltip", "Turns off compare for all schedules.");
            ExportFormattedButton.Content = _loc.T("DLVR_ExportFormatted", "Export formatted");
            ExportFormattedButton.ToolTip = _loc.T("DLVR_ExportFormatted_Tooltip", "Export selected schedule(s) to a formatted Excel file");
            Settings_button.Content = _loc.T("feature.settings_button", "Settings");
            AboutButton.Content = _loc.T("feature.about_button", "About");
            AboutMenuItemText.Text = _loc.T("feature.menu_about", "About");
            CheckUpdatesMenuItemText.Text = _loc.T("feature.menu_check_updates", "Check for updates");
            FeedbackMenuItemText.Text = _loc.T("feature.menu_feedback", "Feedback");
            LicenseMenuItemText.Text = _loc.T("feature.menu_license", "License");
            UpdateSortModeToggle();
            // The progress area is reset only when idle, so running-operation text is not
            // overwritten.
            if (!_isOperationInProgress)
                ResetProgressToIdle();
            UpdateBulkActionButtonsState();
        }

        /// <summary>
        /// Example of the pruning: checked {10:true, 20:true} with visible keys {20, 30} becomes
        /// {20:true, 30:false}, while compare state keeps key 10 and gains 30:false.
        /// </summary>
        private void LoadSchedules(bool onlyOpened)
        {
            _visibleSchedules = _scheduleResolver
                .ResolveVisibleSchedules(_document, _uiDocument, _viewSchedules, onlyOpened, _currentSortMode)
                .ToList();

            var visibleKeys = new HashSet<long>(_visibleSchedules.Select(schedule => GetElementIdKey(schedule.Id)));
            var staleKeys = _checkedSchedules.Keys.Where(key => !visibleKeys.Contains(key)).ToList();
            foreach (var staleKey in staleKeys)
                _checkedSchedules.Remove(staleKey);

            foreach (var visibleKey in visibleKeys)
            {
                if (!_checkedSchedules.ContainsKey(visibleKey))
                    _checkedSchedules[visibleKey] = false;
                if (!_compareModeBySchedule.ContainsKey(visibleKey))
                    _compareModeBySchedule[visibleKey] = false;
            }

            // These refreshes must come before ApplyScheduleFilter because CreateScheduleItem
            // reads the snapshot counts and print settings they fill.
            RefreshSnapshotCounts();
            RefreshSchedulePreferenceCache();
            RefreshBrowserSnapshotCache();
            ApplyScheduleFilter();
        }

        /// <summary>
        /// Rebuilds the shown list from the in-memory visible schedules and the trimmed search
        /// text, without querying the document again.
        /// </summary>
        private void ApplyScheduleFilter()
        {
            var searchText = (SearchBox.Text ?? string.Empty).Trim();
            var filteredSchedules = FilterVisibleSchedulesInMemory(searchText);

            // While searching in browser mode, the groups of every match are expanded first, so
            // matches are not hidden under collapsed headers.
            if (!string.IsNullOrWhiteSpace(searchText)
                && _currentSortMode == ScheduleSortMode.BrowserOrganization
                && _browserOrganizationAvailable)
            {
                ExpandGroupsForSchedules(filteredSchedules);
            }

            // A fresh collection and fresh items are created on each call; lasting state is taken
            // from the dictionaries.
            _visibleScheduleItems = new ObservableCollection<DLVRScheduleSelectionItem>(
                BuildDisplayItems(filteredSchedules));
            ScheduleList.ItemsSource = _visibleScheduleItems;
            UpdateBulkActionButtonsState();
        }

        /// <summary>
        /// Builds display items with group headers for Browser Organization mode.
        /// Each group appears only once and all its schedules follow hierarchically.
        /// </summary>
        private IEnumerable<DLVRScheduleSelectionItem> BuildDisplayItems(IList<ViewSchedule> schedules)
        {
            // Empty or null input gives an empty list rather than null.
            var items = new List<DLVRScheduleSelectionItem>();
            if (schedules == null || schedules.Count == 0)
                return items;

            // For non-browser sort modes, just return schedules as-is
            if (_currentSortMode != ScheduleSortMode.BrowserOrganization || !_browserOrganizationAvailable)
            {
                // In flat mode every schedule gets indent 0 and no headers are added.
                items.AddRange(schedules.Select(s => CreateScheduleItem(s, 0)));
                return items;
            }

            // When a group is collapsed, only that group's header is shown and its
            // children (both sub-groups and schedules) are hidden.
            // For each schedule, headers shared with the previous schedule's path are not repeated.

            var previousPath = new List<string>();
            
            // Relies on the schedules arriving in browser order, because headers are only added
            // where a path differs from the previous schedule's path. Example with all groups
            // expanded: A [X,Y] yields headers X and Y and then A at indent 2; B [X,Y] adds only
            // B; C [X,Z] adds header Z and then C.
            foreach (var schedule in schedules)
            {
                var scheduleKey = GetElementIdKey(schedule.Id);
                // A schedule without a browser entry or with an empty path goes at the root with
                // indent 0. previousPath is cleared so the next grouped schedule repeats all of
                // its headers.
                if (!_browserItemsByScheduleKey.TryGetValue(scheduleKey, out var browserItem) || browserItem.GroupPath.Count == 0)
                {
                    previousPath.Clear();
                    items.Add(CreateScheduleItem(schedule, 0));
                    continue;
                }

                // Find how deep we are shared with previous schedule
                int sharedPathLength = GetSharedPathLength(previousPath, browserItem.GroupPath);
                // The collapsed level is checked along the whole path, not just the part that
                // still needs headers.
                int collapsedLevel = FindFirstCollapsedLevel(browserItem.GroupPath);

                // If the shallowest collapsed group lies within the shared part, its header was
                // already shown. Example with X collapsed: A [X,Y] shows header X only; B [X,Y]
                // and C [X,Z] have collapsed level 0 below shared length 2 or 1 and add nothing.
                if (collapsedLevel >= 0 && collapsedLevel < sharedPathLength)
                {
                    // A collapsed parent group of this schedule already has a shown header.
                    // Hide this schedule entirely.
                    previousPath = browserItem.GroupPath.ToList(); // Track path for next iteration
                    continue;
                }

                // Add any new headers down to the first collapsed one
                bool scheduleHidden = false;
                // When the collapsed level is at or beyond the shared length, this loop reaches
                // it, emits that header as the last one and sets scheduleHidden.
                for (int level = sharedPathLength; level < browserItem.GroupPath.Count; level++)
                {
                    var groupKey = BuildGroupKey(browserItem.GroupPath, level);
                    bool isExpanded = IsGroupExpanded(groupKey);
                    items.Add(CreateGroupHeader(browserItem.GroupPath[level], level, groupKey, isExpanded));
                    
                    if (!isExpanded)
                    {
                        // This group is collapsed, everything after it is hidden
                        scheduleHidden = true;
                        break;
                    }
                }

                // Add the schedule ONLY if no ancestor is collapsed
                if (!scheduleHidden && collapsedLevel < 0)
                {
                    // Indent equals path depth, so the schedule sits one level below its deepest
                    // header.
                    items.Add(CreateScheduleItem(schedule, browserItem.GroupPath.Count));
                }

                // ToList copies the path; keeping a reference instead would let
                // previousPath.Clear() empty the cached GroupPath of a browser item.
                previousPath = browserItem.GroupPath.ToList();
            }

            return items;
        }

        private DLVRScheduleSelectionItem CreateScheduleItem(ViewSchedule schedule, int indentLevel)
        {
            var scheduleKey = GetElementIdKey(schedule.Id);
            // Eligibility is evaluated with a null second argument and then adjusted from the
            // cached snapshot count.
            var eligibility = _eligibilityService.Evaluate(schedule, null);
            var snapshotCount = GetSnapshotCountForSchedule(schedule.UniqueId);
            // A schedule with at least one stored snapshot is promoted from NoSnapshot to
            // Comparable; other statuses are kept.
            if (snapshotCount > 0 && eligibility.Status == DLVRCompareStatus.NoSnapshot)
                eligibility.Status = DLVRCompareStatus.Comparable;

            // Starts from the project's default format, validated against the enabled formats, and
            // the project's default orientation.
            var selectedPrintFormat = _projectSettingsService.ResolveValidFormatOrDefault(
                _loadedProjectSettings,
                _loadedProjectSettings?.DefaultPaperFormat);
            var selectedOrientation = _loadedProjectSettings?.DefaultPaperOrientation;
            var hasStoredPrintSetting = _schedulePrintSettingByScheduleUniqueId.TryGetValue(schedule.UniqueId, out var printSetting);
            var usedStoredFormatFallback = false;
            if (hasStoredPrintSetting)
            {
                // A stored setting overrides both defaults; its orientation is used even when
                // null.
                selectedPrintFormat = _projectSettingsService.ResolveValidFormatOrDefault(
                    _loadedProjectSettings,
                    printSetting?.FormatId);
                // Example: a stored "A3" that is no longer enabled resolves to another format, the
                // case-insensitive comparison fails, and the flag marks the stored value as stale.
                usedStoredFormatFallback = !string.Equals(selectedPrintFormat, printSetting?.FormatId, StringComparison.OrdinalIgnoreCase);
                selectedOrientation = printSetting?.Orientation;
            }

            var item = new DLVRScheduleSelectionItem(
                schedule.Name,
                scheduleKey,
                schedule: schedule,
                isChecked: _checkedSchedules.TryGetValue(scheduleKey, out var isChecked) && isChecked,
                isGroupHeader: false,
                indentLevel: indentLevel,
                groupKey: null,
                isGroupExpanded: true,
                availableFormats: _projectSettingsService.GetEnabledFormats(_loadedProjectSettings),
                orientationOptions: GetOrientationOptions(),
                selectedFormat: selectedPrintFormat,
                selectedOrientation: selectedOrientation,
                loc: _loc,
                eligibility: eligibility,
                isCompareModeChecked: _compareModeBySchedule.TryGetValue(scheduleKey, out var isCompareChecked)
                                      && isCompareChecked,
                snapshotCount: snapshotCount,
                isActive: TablesScheduleResolver.IsActiveSchedule(_document, schedule));

            // Keeps the dictionaries in sync with user edits so the state survives the next
            // rebuild; the HasValue check skips items without a schedule key.
            item.PropertyChanged += (_, args) =>
            {
                if (args?.PropertyName == nameof(DLVRScheduleSelectionItem.IsCompareModeChecked))
                {
                    if (item.ScheduleKey.HasValue)
                        _compareModeBySchedule[item.ScheduleKey.Value] = item.IsCompareModeChecked;
                }

                // A format or orientation change is saved immediately through
                // PersistScheduleExportPreference.
                if (args?.PropertyName == nameof(DLVRScheduleSelectionItem.SelectedPrintFormat)
                    || args?.PropertyName == nameof(DLVRScheduleSelectionItem.SelectedOrientationOption))
                {
                    PersistScheduleExportPreference(item);
                }
            };

            // A stale stored format is replaced with the resolved one as soon as the item is
            // built.
            if (usedStoredFormatFallback)
                PersistScheduleExportPreference(item);

            return item;
        }

        /// <summary>
        /// Blank ids, missing entries and negative stored counts all read as 0.
        /// </summary>
        private int GetSnapshotCountForSchedule(string scheduleUniqueId)
        {
            if (string.IsNullOrWhiteSpace(scheduleUniqueId))
                return 0;

            return _snapshotCountByScheduleUniqueId.TryGetValue(scheduleUniqueId, out var value)
                ? Math.Max(0, value)
                : 0;
        }

        /// <summary>
        /// Replaces the count cache with the storage result in one assignment.
        /// </summary>
        private void RefreshSnapshotCounts()
        {
            if (_snapshotStorageService.TryGetSnapshotCountsBySchedule(
                _document,
                out var counts,
                out var error))
            {
                _snapshotCountByScheduleUniqueId = counts;
                return;
            }

            // On failure every count reads 0, and a warning is logged only when the error text is
            // not blank.
            _snapshotCountByScheduleUniqueId = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(error))
                DLVRLogService.Warn($"Loading snapshot counts failed: {error}");
        }

        /// <summary>
        /// Only visible schedules with a non-blank UniqueId and a stored setting get an entry; the
        /// rest fall back to project defaults in CreateScheduleItem.
        /// </summary>
        private void RefreshSchedulePreferenceCache()
        {
            _schedulePrintSettingByScheduleUniqueId.Clear();
            foreach (var schedule in _visibleSchedules ?? Enumerable.Empty<ViewSchedule>())
            {
                if (schedule == null || string.IsNullOrWhiteSpace(schedule.UniqueId))
                    continue;

                if (_projectSettingsService.TryGetSchedulePrintSetting(
                    _document,
                    schedule,
                    _loadedProjectSettings,
                    out var printSetting)
                    && printSetting != null)
                {
                    _schedulePrintSettingByScheduleUniqueId[schedule.UniqueId] = printSetting;
                }
            }
        }

        /// <summary>
        /// Creates a group header display item for Browser Organization mode.
        /// </summary>
        private DLVRScheduleSelectionItem CreateGroupHeader(string name, int indentLevel, string groupKey, bool isExpanded)
        {
            // Headers have no schedule key or schedule, start unchecked and get empty format and
            // orientation lists.
            return new DLVRScheduleSelectionItem(
                name: name,
                scheduleKey: null,
                schedule: null,
                isChecked: false,
                isGroupHeader: true,
                indentLevel: indentLevel,
                groupKey: groupKey,
                isGroupExpanded: isExpanded,
                availableFormats: Array.Empty<string>(),
                orientationOptions: Array.Empty<DLVROrientationOption>(),
                selectedFormat: null,
                selectedOrientation: null,
                loc: _loc);
        }

        /// <summary>
        /// A new localized array is built on each call, so each item gets its own option objects in
        /// the current language.
        /// </summary>
        private IReadOnlyList<DLVROrientationOption> GetOrientationOptions()
        {
            return new[]
            {
                new DLVROrientationOption
                {
                    Value = DLVROrientation.Portrait,
                    DisplayName = _loc.T("DLVR_Orientation_Portrait", "Portrait")
                },
                new DLVROrientationOption
                {
                    Value = DLVROrientation.Landscape,
                    DisplayName = _loc.T("DLVR_Orientation_Landscape", "Landscape")
                }
            };
        }

        /// <summary>
        /// Ensures all parent groups of the given schedules are expanded.
        /// </summary>
        private void ExpandGroupsForSchedules(IList<ViewSchedule> schedules)
        {
            // A null list is tolerated, and every level of each match's path is marked expanded,
            // including its deepest group.
            foreach (var schedule in schedules ?? Array.Empty<ViewSchedule>())
            {
                if (_browserItemsByScheduleKey.TryGetValue(GetElementIdKey(schedule.Id), out var browserItem))
                {
                    // Expand all path nodes for this schedule
                    for (int i = 0; i < browserItem.GroupPath.Count; i++)
                    {
                        var key = BuildGroupKey(browserItem.GroupPath, i);
                        _groupExpandedState[key] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first (shallowest) collapsed level in a group path.
        /// Returns -1 if no level is collapsed.
        /// </summary>
        private int FindFirstCollapsedLevel(IList<string> path)
        {
            if (path == null)
                return -1;

            for (int level = 0; level < path.Count; level++)
            {
                var groupKey = BuildGroupKey(path, level);
                if (!IsGroupExpanded(groupKey))
                {
                    return level; // This is the first collapsed level
                }
            }

            return -1; // All levels are expanded
        }
    }
}
