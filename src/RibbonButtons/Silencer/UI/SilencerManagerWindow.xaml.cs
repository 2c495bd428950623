/*
 * Runs the Silencer manager window. It reads a snapshot from the Silencer state store, turns
 * discovered dialogs and the active project's saved rules into display items, and writes the
 * user's choices back to the store. Every change path ends in ReloadFromStateSafe: button clicks,
 * combo selections, search text and settings. That method rebuilds both lists from a fresh
 * snapshot and sets _suppressUiEvents so that handlers fired during the rebuild do nothing.
 * Discovered dialogs are searched, limited to a time window and sorted. Saved rules are limited to
 * the active project key and then filtered by search text and enabled state. The window closes
 * itself when the license runtime reports a block, and it drops that subscription on Closed.
 */
using Autodesk.Revit.UI;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Shared.UI;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ComboBox = System.Windows.Controls.ComboBox;

namespace AlnoRex.RibbonButtons.Silencer.UI
{
    public partial class SilencerManagerWindow : Window
    {
        /// <summary>
        /// Read-only view model for one row of the discovered-dialogs list. All values are computed
        /// once in the constructor, so a change in the store shows up only when ReloadFromState
        /// builds new items.
        /// </summary>
        private sealed class DiscoveredDialogItem
        {
            public DiscoveredDialogItem(DiscoveredDialog source, SavedDialogRule matchedRule, AlnoRexLocalization loc)
            {
                // A null localization falls back to the Czech "silencer" resources, so the loc.T
                // calls below never run on null.
                loc = loc ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "silencer");
                Id = source?.Id ?? string.Empty;
                // Blank source fields become "(none)" so the row never shows empty cells; a null
                // source gives "(none)" for every text field and an empty Id.
                FriendlyName = string.IsNullOrWhiteSpace(source?.FriendlyName) ? "(none)" : source.FriendlyName;
                DialogId = string.IsNullOrWhiteSpace(source?.DialogId) ? "(none)" : source.DialogId;
                ArgsType = string.IsNullOrWhiteSpace(source?.ArgsType) ? "(none)" : source.ArgsType;
                NormalizedMessage = string.IsNullOrWhiteSpace(source?.NormalizedMessage) ? "(none)" : source.NormalizedMessage;
                LatestRawMessage = string.IsNullOrWhiteSpace(source?.LatestRawMessage) ? "(none)" : source.LatestRawMessage;
                // The latest raw message is preferred over the normalized one. For example, raw ""
                // and normalized "x" gives "x", while raw "y" gives "y" whatever the normalized
                // text is; only when both are blank does the row show "(none)".
                string messageForDisplay = !string.IsNullOrWhiteSpace(source?.LatestRawMessage)
                    ? source.LatestRawMessage
                    : source?.NormalizedMessage ?? string.Empty;
                DisplayMessage = !string.IsNullOrWhiteSpace(messageForDisplay)
                    ? DialogMessageNormalizer.ToUserFacingMessage(messageForDisplay)
                    : "(none)";
                MessagePreview = DisplayMessage;
                SeenCount = source?.SeenCount ?? 0;
                FirstSeenUtcText = FormatUtc(source?.FirstSeenUtc);
                LastSeenUtcText = FormatUtc(source?.LastSeenUtc);
                // The saved result code decides which known button gets the check mark. An
                // explicit DefaultResultCode on the rule wins. Otherwise the mapper derives a code
                // from DefaultAction. With no rule, or when the mapping fails, it stays null and
                // no button is marked.
                int? savedResultCode = null;
                if (matchedRule != null)
                {
                    if (matchedRule.DefaultResultCode.HasValue)
                    {
                        savedResultCode = matchedRule.DefaultResultCode.Value;
                    }
                    else if (SilencerActionMapper.TryMapActionToResultCode(matchedRule.DefaultAction, out int ruleResultCode))
                    {
                        savedResultCode = ruleResultCode;
                    }
                }

                // The "Saved: ..." badge depends only on whether a rule matched, not on whether a
                // result code could be derived above.
                if (matchedRule != null)
                {
                    string actionLabel = SilencerActionMapper.ToDisplayLabel(matchedRule.DefaultAction);
                    SavedActionLabel = loc.T("silencer.saved_prefix", "Saved: ") + actionLabel;
                    SavedActionVisibility = Visibility.Visible;
                }
                else
                {
                    SavedActionLabel = string.Empty;
                    SavedActionVisibility = Visibility.Collapsed;
                }

                KnownButtons = BuildChoices(source, savedResultCode);
                // Both visibility flags come from the same count, so exactly one of the button
                // panel and the "no buttons" text is visible.
                HasKnownButtons = KnownButtons.Count > 0;
                HasKnownButtonsVisibility = HasKnownButtons ? Visibility.Visible : Visibility.Collapsed;
                NoKnownButtonsVisibility = HasKnownButtons ? Visibility.Collapsed : Visibility.Visible;
                // The store is queried once per listed dialog on every reload, keyed by this
                // item's Id.
                ManualDecisionStats stats = SilencerStateStore.GetManualDecisionStats(Id);
                NoKnownButtonsText = loc.T("silencer.no_buttons", "No buttons detected yet");
                DetailsHeader = loc.T("silencer.details", "Details");
                ManualDecisionSummary = BuildManualDecisionSummary(stats, loc);
            }

            public string Id { get; }
            public string FriendlyName { get; }
            public string DialogId { get; }
            public string ArgsType { get; }
            public string NormalizedMessage { get; }
            public string LatestRawMessage { get; }
            public string DisplayMessage { get; }
            public string MessagePreview { get; }
            public string SavedActionLabel { get; }
            public Visibility SavedActionVisibility { get; }
            public int SeenCount { get; }
            public string FirstSeenUtcText { get; }
            public string LastSeenUtcText { get; }
            public bool HasKnownButtons { get; }
            public Visibility HasKnownButtonsVisibility { get; }
            public Visibility NoKnownButtonsVisibility { get; }
            public string NoKnownButtonsText { get; }
            public string DetailsHeader { get; }
            public List<DiscoveredActionChoice> KnownButtons { get; }
            public string ManualDecisionSummary { get; }

            /// <summary>
            /// Builds the button choices in source order. Null entries and None actions are
            /// skipped, and only the first option for each action is kept. A choice is selected
            /// when its result code equals the saved one. For example, buttons [OK/1, OK/5,
            /// Cancel/2] with saved code 2 give two choices, OK/1 and Cancel/2, with Cancel
            /// checked. Matching is by result code, so a rule whose code fits none of the kept
            /// options leaves every choice unchecked.
            /// </summary>
            private static List<DiscoveredActionChoice> BuildChoices(DiscoveredDialog source, int? savedResultCode)
            {
                List<DiscoveredActionChoice> result = new List<DiscoveredActionChoice>();
                foreach (SilencerButtonOption option in source?.KnownButtons ?? Enumerable.Empty<SilencerButtonOption>())
                {
                    if (option == null || option.Action == SilencerDialogAction.None)
                    {
                        continue;
                    }

                    // Deduplication compares the enum action, so a second button mapped to the
                    // same action is dropped even if its label or result code differs.
                    if (result.Any(x => x.Action == option.Action))
                    {
                        continue;
                    }

                    bool selected = savedResultCode.HasValue &&
                        option.ResultCode.HasValue &&
                        option.ResultCode.Value == savedResultCode.Value;

                    // DiscoveredId travels with each choice because DiscoveredActionButton_Click
                    // reads it from the button Tag to know which dialog the rule is for.
                    result.Add(new DiscoveredActionChoice
                    {
                        DiscoveredId = source.Id,
                        Action = option.Action,
                        Label = ToUiActionLabel(option.Action, option.Label),
                        ResultCode = option.ResultCode,
                        IsSelected = selected
                    });
                }

                return result;
            }

            /// <summary>
            /// Summarizes the manual decision counts. With no stats, a non-positive Total, or no
            /// choices, it returns the "no manual decisions" text. Otherwise it finds the highest
            /// count, and every key with that count is a leader.
            /// </summary>
            private static string BuildManualDecisionSummary(ManualDecisionStats stats, AlnoRexLocalization loc)
            {
                if (stats == null || stats.Total <= 0 || stats.Choices == null || stats.Choices.Count == 0)
                {
                    return loc.T("silencer.no_manual_decisions", "No manual decisions yet.");
                }

                int max = stats.Choices.Max(x => x.Value);
                List<string> leaders = stats.Choices.Where(x => x.Value == max).Select(x => x.Key).ToList();
                // Several leaders produce a tie line. For example, {OK:2, Cancel:2} gives "Tie:
                // OK, Cancel (2x)", with the names in the dictionary's enumeration order.
                if (leaders.Count > 1)
                {
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        loc.T("silencer.manual_tie", "Tie: {0} ({1}x)"),
                        string.Join(", ", leaders),
                        max.ToString(CultureInfo.InvariantCulture));
                }

                string action = leaders[0];
                // The percentage is the leader's count over stats.Total, not over the sum of the
                // choices, rounded half away from zero. For example, {OK:3, Cancel:1} with Total 4
                // gives 75%, and 1 of 8 gives 12.5, which becomes 13%.
                int percent = (int)Math.Round(max * 100.0 / Math.Max(stats.Total, 1), MidpointRounding.AwayFromZero);
                return string.Format(
                    CultureInfo.InvariantCulture,
                    loc.T("silencer.manual_most_common", "Most common manual choice: {0} ({1}x / {2}%)"),
                    action,
                    max.ToString(CultureInfo.InvariantCulture),
                    percent.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Picks the label shown for a button. A blank raw label, or one containing "AlnoRex.",
            /// "RibbonButtons." or "Silence" in any case, is replaced by the mapper's display label
            /// for the action. Any other label is shown trimmed.
            /// </summary>
            private static string ToUiActionLabel(SilencerDialogAction action, string rawLabel)
            {
                if (string.IsNullOrWhiteSpace(rawLabel))
                {
                    return SilencerActionMapper.ToDisplayLabel(action);
                }

                string label = rawLabel.Trim();
                if (label.IndexOf("AlnoRex.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("RibbonButtons.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("Silence", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SilencerActionMapper.ToDisplayLabel(action);
                }

                return label;
            }
        }

        /// <summary>
        /// Pairs an enum value with localized text for the filter and sort combo boxes. The boxes
        /// bind through DisplayMemberPath and SelectedValuePath, and ToString covers any other text
        /// rendering.
        /// </summary>
        private sealed class DiscoverUiOption<T>
        {
            public DiscoverUiOption(T value, string display)
            {
                Value = value;
                Display = display ?? string.Empty;
            }

            public T Value { get; }
            public string Display { get; }

            public override string ToString()
            {
                return Display ?? string.Empty;
            }
        }

        /// <summary>
        /// View model for one saved-rule row. Only SelectedActionOption and DefaultAction raise
        /// PropertyChanged. Every other value is fixed at construction and is refreshed only when
        /// ReloadFromState builds new items.
        /// </summary>
        private sealed class SavedRuleItem : INotifyPropertyChanged
        {
            private SilencerDialogAction _defaultAction;
            private int? _defaultResultCode;
            private SilencerActionOption _selectedActionOption;

            public SavedRuleItem(SavedDialogRule source, AlnoRexLocalization loc)
            {
                loc = loc ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "silencer");
                Id = source?.Id ?? string.Empty;
                // A null source gives a disabled rule with empty Id and name, which the toggle and
                // delete handlers would pass to the store as-is.
                IsEnabled = source?.IsEnabled ?? false;
                FriendlyName = source?.FriendlyName ?? string.Empty;
                PatternPreview = string.IsNullOrWhiteSpace(source?.NormalizedMessagePattern)
                    ? "(none)"
                    : source.NormalizedMessagePattern;
                _defaultAction = source?.DefaultAction ?? SilencerDialogAction.None;
                _defaultResultCode = source?.DefaultResultCode;
                SeenCount = source?.SeenCount ?? 0;
                TriggeredCount = source?.TriggeredCount ?? 0;
                // "-" stands for a rule that has never triggered.
                LastTriggeredUtcText = source?.LastTriggeredUtc.HasValue == true ? FormatUtc(source.LastTriggeredUtc.Value) : "-";
                ActionLabel = loc.T("silencer.action", "Action:");
                ToggleRuleText = loc.T("silencer.toggle_rule", "Disable/Enable");
                DeleteText = loc.T("silencer.delete", "Delete");
                // BuildActionOptions always returns at least the three fallback entries, so
                // HasActionOptions is always true and the selection below is never null.
                ActionOptions = BuildActionOptions(source);
                HasActionOptions = ActionOptions.Count > 0;

                // The combo starts on the option whose Id equals the id of the rule's action. If
                // none matches, it starts on the first option, so a rule whose action is missing
                // from the list appears set to that first option.
                string selectedId = SilencerActionMapper.ToActionId(_defaultAction);
                _selectedActionOption = ActionOptions.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.Ordinal))
                                        ?? ActionOptions.FirstOrDefault();
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Id { get; }
            public bool IsEnabled { get; }
            public string FriendlyName { get; }
            public string PatternPreview { get; }
            public int SeenCount { get; }
            public int TriggeredCount { get; }
            public string LastTriggeredUtcText { get; }
            public List<SilencerActionOption> ActionOptions { get; }
            public string ActionLabel { get; }
            public string ToggleRuleText { get; }
            public string DeleteText { get; }
            public bool HasActionOptions { get; }
            /// <summary>
            /// Plain storage with no change notification. RuleActionComboBox_SelectionChanged
            /// updates it after a successful store write so the next unchanged-selection check
            /// compares against the stored value.
            /// </summary>
            public int? DefaultResultCode
            {
                get => _defaultResultCode;
                set => _defaultResultCode = value;
            }

            public SilencerActionOption SelectedActionOption
            {
                get => _selectedActionOption;
                set
                {
                    // The check uses reference equality, so assigning a different instance with
                    // the same Id still raises PropertyChanged.
                    if (ReferenceEquals(_selectedActionOption, value))
                    {
                        return;
                    }

                    _selectedActionOption = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedActionOption)));
                }
            }

            public SilencerDialogAction DefaultAction
            {
                get => _defaultAction;
                set
                {
                    if (_defaultAction == value)
                    {
                        return;
                    }

                    _defaultAction = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultAction)));
                }
            }

            /// <summary>
            /// Builds the combo entries from the rule's known buttons. Null entries and None
            /// actions are skipped, and duplicates are found by the mapped action id string
            /// (ordinal), keeping the first. Each entry keeps its button's result code so a
            /// selection can store both action and code.
            /// </summary>
            private static List<SilencerActionOption> BuildActionOptions(SavedDialogRule source)
            {
                List<SilencerActionOption> result = new List<SilencerActionOption>();
                foreach (SilencerButtonOption option in source?.KnownButtons ?? Enumerable.Empty<SilencerButtonOption>())
                {
                    if (option == null || option.Action == SilencerDialogAction.None)
                    {
                        continue;
                    }

                    string id = SilencerActionMapper.ToActionId(option.Action);
                    if (result.Any(x => string.Equals(x.Id, id, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    result.Add(new SilencerActionOption
                    {
                        Id = id,
                        DisplayName = ToUiActionLabel(option.Action, option.Label),
                        ResultCode = option.ResultCode
                    });
                }

                // A rule with no usable known buttons gets a fixed set of three options with fixed
                // result codes and bilingual display names, so the combo is never empty.
                if (result.Count == 0)
                {
                    result.Add(new SilencerActionOption { Id = "close", DisplayName = "Close / Zavřít", ResultCode = 8 });
                    result.Add(new SilencerActionOption { Id = "ok", DisplayName = "OK", ResultCode = 1 });
                    result.Add(new SilencerActionOption { Id = "cancel", DisplayName = "Cancel / Storno", ResultCode = 2 });
                }

                return result;
            }

            /// <summary>
            /// Same label rule as the discovered-item version: blank labels, or ones containing the
            /// add-in fragments or "Silence", fall back to the mapper label.
            /// </summary>
            private static string ToUiActionLabel(SilencerDialogAction action, string rawLabel)
            {
                if (string.IsNullOrWhiteSpace(rawLabel))
                {
                    return SilencerActionMapper.ToDisplayLabel(action);
                }

                string label = rawLabel.Trim();
                if (label.IndexOf("AlnoRex.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("RibbonButtons.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("Silence", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SilencerActionMapper.ToDisplayLabel(action);
                }

                return label;
            }
        }

        /// <summary>
        /// One entry in a saved rule's action combo. Id is the string parsed by
        /// SilencerActionMapper.TryParseActionId, and ResultCode is stored with the action when the
        /// entry is picked.
        /// </summary>
        private sealed class SilencerActionOption
        {
            public string Id { get; set; } = "none";
            public string DisplayName { get; set; } = string.Empty;
            public int? ResultCode { get; set; }

            /// <summary>
            /// A blank DisplayName falls back to the type name, so the combo never renders an empty
            /// entry.
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrWhiteSpace(DisplayName))
                {
                    return DisplayName;
                }

                return base.ToString();
            }
        }

        /// <summary>
        /// One clickable button on a discovered-dialog row, carried in the button Tag. IsSelected
        /// is fixed when the list is built, so CheckVisibility does not notify and changes only
        /// after a reload.
        /// </summary>
        private sealed class DiscoveredActionChoice
        {
            public string DiscoveredId { get; set; } = string.Empty;
            public SilencerDialogAction Action { get; set; }
            public string Label { get; set; } = string.Empty;
            public int? ResultCode { get; set; }
            public bool IsSelected { get; set; }

            public Visibility CheckVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Time windows for the discovered list. ThisSession uses the open history session, and the
        /// minute values are measured back from the moment of filtering.
        /// </summary>
        private enum DiscoveredFilterMode
        {
            All,
            ThisSession,
            Last5Minutes,
            Last15Minutes,
            Last60Minutes
        }

        /// <summary>
        /// Sort orders for the discovered list. Each one has a secondary key, applied in
        /// ApplyDiscoveredFilterAndSort.
        /// </summary>
        private enum DiscoveredSortMode
        {
            LastSeenDesc,
            LastSeenAsc,
            NameAsc,
            NameDesc,
            SeenCountDesc,
            SeenCountAsc
        }

        private AlnoRexLocalization _loc;
        /// <summary>
        /// The automatic locale passed to the settings resolver and settings window. It is fixed to
        /// Czech in the constructor.
        /// </summary>
        private AlnoRexLocale _autoLocale;
        private readonly ObservableCollection<DiscoveredDialogItem> _discoveredItems = new ObservableCollection<DiscoveredDialogItem>();
        private readonly ObservableCollection<SavedRuleItem> _savedRuleItems = new ObservableCollection<SavedRuleItem>();
        /// <summary>
        /// True while ReloadFromState runs. UI handlers check it so that selection and text changes
        /// caused by rebuilding the lists are not treated as user input.
        /// </summary>
        private bool _suppressUiEvents;
        /// <summary>
        /// Prevents nested reloads when a handler fired during a reload asks for another one.
        /// </summary>
        private bool _isReloading;
        /// <summary>
        /// Set while a rule action change is being applied, so selection events raised by updating
        /// the item do not run the handler again.
        /// </summary>
        private bool _isHandlingRuleActionChange;
        /// <summary>
        /// Resolved again on every reload. Rule creation and the saved-rule filter use its
        /// ProjectKey, with an empty string when it is null.
        /// </summary>
        private ActiveProjectInfo _activeProject;
        private readonly UIApplication _uiApplication;
        private DiscoveredFilterMode _discoveredFilterMode = DiscoveredFilterMode.All;
        private DiscoveredSortMode _discoveredSortMode = DiscoveredSortMode.LastSeenDesc;
        /// <summary>
        /// Makes sure the automatic update check runs only for the first Loaded event.
        /// </summary>
        private bool _autoUpdateCheckStarted;

        /// <summary>
        /// The order matters. InitializeComponent must run before any named control is touched, and
        /// _loc must be loaded before localized texts and option lists are built. The list
        /// ItemsSource bindings are set before the first reload fills the collections. Any failure
        /// is logged and rethrown, so the caller never receives a half-built window.
        /// </summary>
        public SilencerManagerWindow(UIApplication uiApplication)
        {
            try
            {
                _uiApplication = uiApplication;
                SilencerDiagnostics.WriteInfo("SilencerManagerWindow.ctor", "InitializeComponent begin.");
                InitializeComponent();
                _autoLocale = AlnoRexLocale.Czech;
                _loc = AlnoRexLocalization.Load(
                    SilencerUiSettings.ResolveLocale(_autoLocale),
                    "silencer");
                // The help router gets a lambda, not a value, so it reads whatever locale _loc
                // holds after a settings change.
                ArcDialogHelpRouter.Attach(this, () => AlnoRexLocaleResolver.ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech));
                ApplyThemeFromRevit();
                TrySetWindowIcon();
                ApplyLocalizedTexts();
                // The mode combo holds boxed SilencerMode values, which is why ReloadFromState can
                // select state.Mode directly and the handler can pattern-match SelectedItem.
                GlobalModeComboBox.ItemsSource = Enum.GetValues(typeof(SilencerMode));
                // These English strings are compared by MatchesSavedFilter, so they are not
                // localized here.
                SavedFilterComboBox.ItemsSource = new[] { "All", "Enabled", "Disabled" };
                SavedFilterComboBox.SelectedIndex = 0;
                RebuildDiscoveredFilterOptions();
                RebuildDiscoveredSortOptions();
                // Applied after RebuildDiscovered*Options has set SelectedValuePath, so the enum
                // value is matched against each option's Value.
                DiscoveredFilterComboBox.SelectedValue = DiscoveredFilterMode.All;
                DiscoveredSortComboBox.SelectedValue = DiscoveredSortMode.LastSeenDesc;
                DiscoveredSearchBox.Text = string.Empty;
                SavedSearchBox.Text = string.Empty;
                DiscoveredListBox.ItemsSource = _discoveredItems;
                SavedRulesListBox.ItemsSource = _savedRuleItems;
                // The license runtime event is accessed through the type, so it is static and
                // would keep this window alive; SilencerManagerWindow_Closed removes the handler.
                ArcLicenseRuntime.RuntimeBlocked += OnRuntimeLicenseBlocked;
                Loaded += SilencerManagerWindow_Loaded;
                Closed += SilencerManagerWindow_Closed;
                // First fill of both lists from the store; errors are logged inside, so the
                // constructor still completes.
                ReloadFromStateSafe("ctor");
                SilencerDiagnostics.WriteInfo("SilencerManagerWindow.ctor", "Initialize complete.");
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.ctor", ex);
                throw;
            }
        }

        /// <summary>
        /// Wraps ReloadFromState with the re-entry guard and UI event suppression. Exceptions are
        /// logged with the calling source name and not rethrown, so a failing reload can leave the
        /// lists partly filled. The finally block always clears both flags, even after a failure.
        /// </summary>
        private void ReloadFromStateSafe(string source)
        {
            if (_isReloading)
            {
                return;
            }

            try
            {
                _isReloading = true;
                _suppressUiEvents = true;
                ReloadFromState();
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.ReloadFromStateSafe[" + (source ?? "unknown") + "]", ex);
            }
            finally
            {
                _suppressUiEvents = false;
                _isReloading = false;
            }
        }

        private void ReloadFromState()
        {
            // The whole rebuild works from one snapshot, so both lists and the mode combo reflect
            // the same state.
            SilencerState state = SilencerStateStore.GetSnapshot();
            ListeningStatusText.Text = SilencerDialogLogger.IsStarted
                ? _loc.T("silencer.listening.active", "Listening: active")
                : _loc.T("silencer.listening.inactive", "Listening: inactive");

            // The handler is detached while the mode is set from state, so the programmatic
            // selection is never written back to the store or re-applied to the logger.
            GlobalModeComboBox.SelectionChanged -= GlobalModeComboBox_SelectionChanged;
            GlobalModeComboBox.SelectedItem = state.Mode;
            GlobalModeComboBox.SelectionChanged += GlobalModeComboBox_SelectionChanged;

            _activeProject = SilencerProjectContext.ResolveActiveProject(_uiApplication);
            // A project counts as configured when its key is non-blank and some profile has the
            // same key, ignoring case. A null project or a blank key always means unconfigured.
            bool hasConfiguredProfile = !string.IsNullOrWhiteSpace(_activeProject?.ProjectKey) && (state.ProjectProfiles ?? new List<ProjectSilencerProfile>())
                .Any(x => string.Equals(x.ProjectKey, _activeProject.ProjectKey, StringComparison.OrdinalIgnoreCase));
            bool isProfileEnabled = hasConfiguredProfile &&
                                    SilencerStateStore.IsProjectProfileEnabled(_activeProject.ProjectKey);
            ProjectLabel.Text = BuildProjectStatusText(_activeProject, hasConfiguredProfile, isProfileEnabled);
            UpdateModeWarning(state.Mode, _activeProject.ProjectKey);

            // Both collections are cleared and refilled rather than diffed, so selection and
            // scroll position in the lists are not kept across reloads.
            _discoveredItems.Clear();
            string discoveredSearch = (DiscoveredSearchBox.Text ?? string.Empty).Trim();
            DateTime? currentSessionStartUtc = DetermineCurrentSessionStartUtc();
            IEnumerable<DiscoveredDialog> discoveredDialogs = ApplyDiscoveredFilterAndSort(
                state.DiscoveredDialogs ?? Enumerable.Empty<DiscoveredDialog>(),
                currentSessionStartUtc,
                discoveredSearch);
            List<SavedDialogRule> allSavedRules = state.SavedRules ?? new List<SavedDialogRule>();
            foreach (DiscoveredDialog dialog in discoveredDialogs)
            {
                // A dialog shows a saved badge only for a rule that both comes from this dialog id
                // (ordinal) and belongs to the active project key (ignoring case). Rules of other
                // projects never mark it.
                SavedDialogRule matchedRule = allSavedRules.FirstOrDefault(r =>
                    string.Equals(r.SourceDiscoveredDialogId, dialog.Id, StringComparison.Ordinal) &&
                    string.Equals(r.ProjectKey, _activeProject?.ProjectKey ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                _discoveredItems.Add(new DiscoveredDialogItem(dialog, matchedRule, _loc));
            }
            _savedRuleItems.Clear();
            string savedSearch = (SavedSearchBox.Text ?? string.Empty).Trim();
            string filter = SavedFilterComboBox.SelectedItem as string ?? "All";
            IEnumerable<SavedDialogRule> savedRules = state.SavedRules ?? Enumerable.Empty<SavedDialogRule>();
            // Computed the same way as hasConfiguredProfile above and used only for the visibility
            // switch at the end.
            bool hasProjectProfile = !string.IsNullOrWhiteSpace(_activeProject?.ProjectKey) &&
                (state.ProjectProfiles ?? new List<ProjectSilencerProfile>())
                .Any(x => string.Equals(x.ProjectKey, _activeProject.ProjectKey, StringComparison.OrdinalIgnoreCase));
            // Saved rules are limited to the active project, then searched and filtered, and
            // listed newest first. Each rule is ordered by LastSeenUtc, falling back to CreatedUtc
            // for rules never seen.
            foreach (SavedDialogRule rule in savedRules
                .Where(x => string.Equals(x.ProjectKey, _activeProject?.ProjectKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .Where(x => MatchesSavedSearch(x, savedSearch))
                .Where(x => MatchesSavedFilter(x, filter))
                .OrderByDescending(x => x.LastSeenUtc ?? x.CreatedUtc))
            {
                _savedRuleItems.Add(new SavedRuleItem(rule, _loc));
            }

            // Without a project profile the saved list is hidden and the empty-state text shown
            // instead, even if matching rules were loaded into the collection.
            SavedRulesListBox.Visibility = hasProjectProfile ? Visibility.Visible : Visibility.Collapsed;
            SavedRulesEmptyStateText.Visibility = hasProjectProfile ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Runs the automatic update prompt once per window. The method is async void, so
        /// exceptions would otherwise escape to the dispatcher; they are caught and logged here.
        /// </summary>
        private async void SilencerManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_autoUpdateCheckStarted)
            {
                return;
            }

            _autoUpdateCheckStarted = true;
            try
            {
                // Yielding lets the Loaded handler return first, so the check continues on a later
                // dispatcher turn after the window has finished loading.
                await System.Threading.Tasks.Task.Yield();
                await ArcAutoUpdateUiService.CheckAndPromptOnOpenAsync(
                    this,
                    _loc.LoadedLocale,
                    System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.Loaded", ex);
            }
        }
        /// <summary>
        /// A null dialog never matches. A blank search matches every dialog. Otherwise the search
        /// text must occur, ignoring case, in at least one of five text fields.
        /// </summary>
        private static bool MatchesDiscoveredSearch(DiscoveredDialog dialog, string search)
        {
            if (dialog == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            return Contains(dialog.FriendlyName, search) ||
                   Contains(dialog.DialogId, search) ||
                   Contains(dialog.ArgsType, search) ||
                   Contains(dialog.NormalizedMessage, search) ||
                   Contains(dialog.LatestRawMessage, search);
        }

        /// <summary>
        /// Same rule as the discovered search, over the rule's four text fields; a null rule never
        /// matches.
        /// </summary>
        private static bool MatchesSavedSearch(SavedDialogRule rule, string search)
        {
            if (rule == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            return Contains(rule.FriendlyName, search) ||
                   Contains(rule.DialogId, search) ||
                   Contains(rule.ArgsType, search) ||
                   Contains(rule.NormalizedMessagePattern, search);
        }

        /// <summary>
        /// "Enabled" and "Disabled" are compared ignoring case. Any other value, including "All" or
        /// a null selection, lets every non-null rule through.
        /// </summary>
        private static bool MatchesSavedFilter(SavedDialogRule rule, string filter)
        {
            if (rule == null)
            {
                return false;
            }

            if (string.Equals(filter, "Enabled", StringComparison.OrdinalIgnoreCase))
            {
                return rule.IsEnabled;
            }

            if (string.Equals(filter, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                return !rule.IsEnabled;
            }

            return true;
        }

        /// <summary>
        /// Substring test ignoring case. A blank source or probe always returns false, and the
        /// probe is trimmed first, so " ok " finds "OK".
        /// </summary>
        private static bool Contains(string source, string probe)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(probe))
            {
                return false;
            }

            return source.IndexOf(probe.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Applies the search first, then the time window, then the sort. The result is a deferred
        /// query that ReloadFromState enumerates once.
        /// </summary>
        private IEnumerable<DiscoveredDialog> ApplyDiscoveredFilterAndSort(
            IEnumerable<DiscoveredDialog> discovered,
            DateTime? currentSessionStartUtc,
            string discoveredSearch)
        {
            IEnumerable<DiscoveredDialog> filtered = discovered.Where(x => MatchesDiscoveredSearch(x, discoveredSearch));
            // Captured once so every dialog is compared against the same cutoff. For example,
            // Last5Minutes at 10:20 keeps dialogs with LastSeenUtc at or after 10:15.
            DateTime now = DateTime.Now;
            switch (_discoveredFilterMode)
            {
                case DiscoveredFilterMode.ThisSession:
                    // Without an open history session, ThisSession shows nothing rather than
                    // everything.
                    if (currentSessionStartUtc.HasValue)
                    {
                        filtered = filtered.Where(x => x.LastSeenUtc >= currentSessionStartUtc.Value);
                    }
                    else
                    {
                        filtered = Enumerable.Empty<DiscoveredDialog>();
                    }

                    break;
                case DiscoveredFilterMode.Last5Minutes:
                    filtered = filtered.Where(x => x.LastSeenUtc >= now.AddMinutes(-5));
                    break;
                case DiscoveredFilterMode.Last15Minutes:
                    filtered = filtered.Where(x => x.LastSeenUtc >= now.AddMinutes(-15));
                    break;
                case DiscoveredFilterMode.Last60Minutes:
                    filtered = filtered.Where(x => x.LastSeenUtc >= now.AddMinutes(-60));
                    break;
                default:
                    break;
            }

            // Every sort has a tiebreaker so equal keys keep a stable, readable order. Name sorts
            // use current-culture comparison ignoring case, and null names sort as empty strings.
            // The default is newest first, then by name.
            switch (_discoveredSortMode)
            {
                case DiscoveredSortMode.LastSeenAsc:
                    return filtered.OrderBy(x => x.LastSeenUtc).ThenBy(x => x.FriendlyName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
                case DiscoveredSortMode.NameAsc:
                    return filtered.OrderBy(x => x.FriendlyName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.LastSeenUtc);
                case DiscoveredSortMode.NameDesc:
                    return filtered.OrderByDescending(x => x.FriendlyName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.LastSeenUtc);
                case DiscoveredSortMode.SeenCountDesc:
                    return filtered.OrderByDescending(x => x.SeenCount).ThenByDescending(x => x.LastSeenUtc);
                case DiscoveredSortMode.SeenCountAsc:
                    return filtered.OrderBy(x => x.SeenCount).ThenByDescending(x => x.LastSeenUtc);
                default:
                    return filtered.OrderByDescending(x => x.LastSeenUtc).ThenBy(x => x.FriendlyName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Picks the newest history session, by start time, that has no end time, and returns its
        /// start. It returns null when no session is open.
        /// </summary>
        private DateTime? DetermineCurrentSessionStartUtc()
        {
            return DialogHistoryService.GetSessions()
                .OrderByDescending(x => x.UtcStart)
                .FirstOrDefault(x => !x.UtcEnd.HasValue)
                ?.UtcStart;
        }

        /// <summary>
        /// Replacing ItemsSource drops the current selection, so callers set SelectedValue again
        /// afterwards. The constructor and ApplyLocalizedTexts both do this.
        /// </summary>
        private void RebuildDiscoveredFilterOptions()
        {
            DiscoveredFilterComboBox.ItemsSource = new[]
            {
                new DiscoverUiOption<DiscoveredFilterMode>(DiscoveredFilterMode.All, _loc.T("silencer.discovered.filter_all", "All")),
                new DiscoverUiOption<DiscoveredFilterMode>(DiscoveredFilterMode.ThisSession, _loc.T("silencer.discovered.filter_session", "This session")),
                new DiscoverUiOption<DiscoveredFilterMode>(DiscoveredFilterMode.Last5Minutes, _loc.T("silencer.discovered.filter_last_5m", "Last 5 minutes")),
                new DiscoverUiOption<DiscoveredFilterMode>(DiscoveredFilterMode.Last15Minutes, _loc.T("silencer.discovered.filter_last_15m", "Last 15 minutes")),
                new DiscoverUiOption<DiscoveredFilterMode>(DiscoveredFilterMode.Last60Minutes, _loc.T("silencer.discovered.filter_last_60m", "Last 60 minutes"))
            };
            // nameof keeps the binding paths in step with the DiscoverUiOption property names.
            DiscoveredFilterComboBox.DisplayMemberPath = nameof(DiscoverUiOption<DiscoveredFilterMode>.Display);
            DiscoveredFilterComboBox.SelectedValuePath = nameof(DiscoverUiOption<DiscoveredFilterMode>.Value);
        }

        private void RebuildDiscoveredSortOptions()
        {
            DiscoveredSortComboBox.ItemsSource = new[]
            {
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.LastSeenDesc, _loc.T("silencer.discovered.sort_last_desc", "Last seen (newest)")),
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.LastSeenAsc, _loc.T("silencer.discovered.sort_last_asc", "Last seen (oldest)")),
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.NameAsc, _loc.T("silencer.discovered.sort_name_asc", "Name (A-Z)")),
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.NameDesc, _loc.T("silencer.discovered.sort_name_desc", "Name (Z-A)")),
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.SeenCountDesc, _loc.T("silencer.discovered.sort_seen_desc", "Occurrences (most)")),
                new DiscoverUiOption<DiscoveredSortMode>(DiscoveredSortMode.SeenCountAsc, _loc.T("silencer.discovered.sort_seen_asc", "Occurrences (least)"))
            };
            DiscoveredSortComboBox.DisplayMemberPath = nameof(DiscoverUiOption<DiscoveredSortMode>.Display);
            DiscoveredSortComboBox.SelectedValuePath = nameof(DiscoverUiOption<DiscoveredSortMode>.Value);
        }

        /// <summary>
        /// Updates the status chip's colors and text by priority. Off comes first, then Discovery,
        /// then an unreliable project identity, then a disabled project profile. Only a reliable
        /// identity with an enabled profile reaches the auto-resolve state.
        /// </summary>
        private void UpdateModeWarning(SilencerMode globalMode, string projectKey)
        {
            bool identityReliable = _activeProject?.Identity != null && _activeProject.Identity.IsReliable;
            // Queried before the checks even though only the last two branches use it; a null
            // project key is passed through to the store as-is.
            bool profileEnabled = SilencerStateStore.IsProjectProfileEnabled(projectKey);

            if (globalMode == SilencerMode.Off)
            {
                ModeWarningChip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF225D85"));
                ModeWarningChip.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2A739F"));
                ModeWarningChipText.Text = _loc.T("silencer.mode_warning.off", "Off: Silencer is completely disabled.");
                return;
            }

            if (globalMode == SilencerMode.Discovery)
            {
                // The Discovery, unreliable-identity and disabled-profile states share one color
                // pair, and only their texts differ.
                ModeWarningChip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF7A5A14"));
                ModeWarningChip.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9A751F"));
                ModeWarningChipText.Text = _loc.T("silencer.mode_warning.discovery", "Discovery: dialogs are captured, never auto-clicked.");
                return;
            }

            if (!identityReliable)
            {
                ModeWarningChip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF7A5A14"));
                ModeWarningChip.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9A751F"));
                ModeWarningChipText.Text = _loc.T("silencer.mode_warning.on_unreliable_project", "On: project identity is not reliable, listen only.");
                return;
            }

            if (!profileEnabled)
            {
                ModeWarningChip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF7A5A14"));
                ModeWarningChip.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9A751F"));
                ModeWarningChipText.Text = _loc.T("silencer.mode_warning.on_profile_disabled", "On: project profile is disabled, listen only.");
                return;
            }

            // Only this state means dialogs may be answered automatically, and it gets its own
            // color pair.
            ModeWarningChip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8A2A2A"));
            ModeWarningChip.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFA33636"));
            ModeWarningChipText.Text = _loc.T("silencer.mode_warning.on_profile_enabled", "On: auto-resolve is enabled for this project.");
        }

        /// <summary>
        /// Handles a click on a discovered dialog's button, whose Tag carries the choice. It makes
        /// three store writes in order: a rule for the active project, a history entry marked as
        /// resolved by the user, and a manual decision for the current session. It then reloads so
        /// the saved badge and decision summary update. If one write throws, the later ones are
        /// skipped and the error is only logged.
        /// </summary>
        private void DiscoveredActionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Button button) || !(button.Tag is DiscoveredActionChoice action))
                {
                    return;
                }

                SilencerDiagnostics.WriteInfo(
                    "SilencerManagerWindow.DiscoveredActionButton_Click",
                    "Click discoveredId=" + (action.DiscoveredId ?? "(null)") +
                    " action=" + action.Action +
                    " resultCode=" + (action.ResultCode.HasValue
                        ? action.ResultCode.Value.ToString(CultureInfo.InvariantCulture)
                        : "null"));

                // A null active project creates the rule under an empty project key, which matches
                // the empty key ReloadFromState uses for a null project.
                SilencerStateStore.CreateOrUpdateRuleFromDiscovered(_activeProject?.ProjectKey ?? string.Empty, action.DiscoveredId, action.Action, action.ResultCode, DateTime.Now);
                // The entry is flagged as a known dialog resolved by the user, and MatchedRuleId
                // holds the discovered dialog id. ChosenResult is the button label as shown.
                DialogHistoryService.RecordDialog(new DialogHistoryEntry
                {
                    UtcTimestamp = DateTime.Now,
                    LocalTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    Mode = SilencerStateStore.GetMode(),
                    SourceEvent = "UserAction",
                    DialogId = action.DiscoveredId ?? string.Empty,
                    NormalizedMessage = "(manual action from Discovered dialogs list)",
                    RawMessage = "(manual action from Silencer Manager)",
                    ResolvedBy = DialogResolvedBy.User,
                    ChosenResult = action.Label ?? string.Empty,
                    MatchedRuleId = action.DiscoveredId ?? string.Empty,
                    KnownDialog = true
                });
                // Only the dialog id, the label and the session id carry data; the four empty
                // strings fill the remaining parameters.
                SilencerStateStore.RecordManualDecision(
                    action.DiscoveredId,
                    action.Label,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    DialogHistoryService.CurrentSessionId,
                    DateTime.Now);

                ReloadFromStateSafe("DiscoveredActionButton_Click");
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.DiscoveredActionButton_Click", ex);
            }
        }

        /// <summary>
        /// Applies an action chosen in a saved rule's combo. It ignores calls during reloads or
        /// while already handling a change, and calls whose sender, DataContext or selected item
        /// are not the expected types. Ids that the mapper cannot parse are ignored too.
        /// </summary>
        private void RuleActionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_suppressUiEvents || _isHandlingRuleActionChange)
                {
                    return;
                }

                if (!(sender is ComboBox comboBox) || !(comboBox.DataContext is SavedRuleItem item))
                {
                    return;
                }

                if (!(comboBox.SelectedItem is SilencerActionOption selectedOption))
                {
                    return;
                }

                if (!SilencerActionMapper.TryParseActionId(selectedOption.Id, out SilencerDialogAction mappedAction))
                {
                    return;
                }

                // The flag is set before the unchanged check so the finally block clears it on
                // every path after this point. It blocks the property updates below from
                // re-entering through selection events.
                _isHandlingRuleActionChange = true;
                // Skips the store write when neither the action nor the result code changed.
                // DropDownClosed also calls this handler, so a dropdown closed without a change
                // writes nothing.
                if (item.DefaultAction == mappedAction && item.DefaultResultCode == selectedOption.ResultCode)
                {
                    return;
                }

                SilencerDiagnostics.WriteInfo(
                    "SilencerManagerWindow.RuleActionComboBox_SelectionChanged",
                    "RuleId=" + (item.Id ?? "(null)") +
                    " action=" + mappedAction +
                    " resultCode=" + (selectedOption.ResultCode.HasValue
                        ? selectedOption.ResultCode.Value.ToString(CultureInfo.InvariantCulture)
                        : "null"));

                SilencerStateStore.SetRuleAction(item.Id, mappedAction, selectedOption.ResultCode);

                // The item is updated only after SetRuleAction succeeds, so a failed write leaves
                // the item showing its old values.
                item.DefaultAction = mappedAction;
                item.DefaultResultCode = selectedOption.ResultCode;
                item.SelectedActionOption = selectedOption;
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.RuleActionComboBox_SelectionChanged", ex);
            }
            finally
            {
                _isHandlingRuleActionChange = false;
            }
        }

        /// <summary>
        /// Re-runs the selection logic when the dropdown closes. The event args are passed as null,
        /// which the handler never reads.
        /// </summary>
        private void RuleActionComboBox_DropDownClosed(object sender, EventArgs e)
        {
            RuleActionComboBox_SelectionChanged(sender, null);
        }

        /// <summary>
        /// Flips the rule's enabled state based on the item's IsEnabled, which is fixed at the last
        /// reload, then reloads so the row shows the new state.
        /// </summary>
        private void ToggleRuleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_suppressUiEvents)
                {
                    return;
                }

                if (!(sender is Button button) || !(button.Tag is SavedRuleItem item))
                {
                    return;
                }

                SilencerDiagnostics.WriteInfo(
                    "SilencerManagerWindow.ToggleRuleButton_Click",
                    "RuleId=" + (item.Id ?? "(null)") +
                    " targetEnabled=" + (!item.IsEnabled));
                SilencerStateStore.SetRuleEnabled(item.Id, !item.IsEnabled);
                ReloadFromStateSafe("ToggleRuleButton_Click");
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.ToggleRuleButton_Click", ex);
            }
        }

        /// <summary>
        /// Deletes the rule by Id and reloads; there is no confirmation step.
        /// </summary>
        private void DeleteRuleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_suppressUiEvents)
                {
                    return;
                }

                if (!(sender is Button button) || !(button.Tag is SavedRuleItem item))
                {
                    return;
                }

                SilencerDiagnostics.WriteInfo("SilencerManagerWindow.DeleteRuleButton_Click", "RuleId=" + (item.Id ?? "(null)"));
                SilencerStateStore.DeleteRule(item.Id);
                ReloadFromStateSafe("DeleteRuleButton_Click");
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.DeleteRuleButton_Click", ex);
            }
        }

        /// <summary>
        /// Applies a user-chosen global mode in order: store the mode, let the dialog logger apply
        /// it, update the chip, then reload. The reload also sets the chip again from the stored
        /// mode.
        /// </summary>
        private void GlobalModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_suppressUiEvents)
                {
                    return;
                }

                // SelectedItem is a boxed SilencerMode because the combo was filled from
                // Enum.GetValues; anything else is ignored.
                if (GlobalModeComboBox.SelectedItem is SilencerMode mode)
                {
                    SilencerDiagnostics.WriteInfo("SilencerManagerWindow.GlobalModeComboBox_SelectionChanged", "Mode=" + mode);
                    SilencerStateStore.SetMode(mode);
                    SilencerDialogLogger.ApplyGlobalMode(_uiApplication);
                    UpdateModeWarning(mode, _activeProject?.ProjectKey);
                    ReloadFromStateSafe("GlobalModeComboBox_SelectionChanged");
                }
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.GlobalModeComboBox_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Each keystroke triggers a full reload; the search text is read inside ReloadFromState.
        /// </summary>
        private void DiscoveredSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            ReloadFromStateSafe("DiscoveredSearchBox_TextChanged");
        }

        private void SavedSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            ReloadFromStateSafe("SavedSearchBox_TextChanged");
        }

        private void SavedFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            ReloadFromStateSafe("SavedFilterComboBox_SelectionChanged");
        }

        /// <summary>
        /// A selected value that is not a filter mode falls back to All, for example null while the
        /// option list is being replaced.
        /// </summary>
        private void DiscoveredFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            _discoveredFilterMode = DiscoveredFilterComboBox.SelectedValue is DiscoveredFilterMode mode
                ? mode
                : DiscoveredFilterMode.All;
            ReloadFromStateSafe("DiscoveredFilterComboBox_SelectionChanged");
        }

        /// <summary>
        /// Falls back to newest-first when the selected value is not a sort mode.
        /// </summary>
        private void DiscoveredSortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            _discoveredSortMode = DiscoveredSortComboBox.SelectedValue is DiscoveredSortMode mode
                ? mode
                : DiscoveredSortMode.LastSeenDesc;
            ReloadFromStateSafe("DiscoveredSortComboBox_SelectionChanged");
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ReloadFromStateSafe("RefreshButton_Click");
        }

        /// <summary>
        /// Removes all discovered dialogs from the store, then reloads the now-empty list.
        /// </summary>
        private void ClearDiscoveredButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SilencerStateStore.ClearDiscoveredDialogs();
                ReloadFromStateSafe("ClearDiscoveredButton_Click");
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.ClearDiscoveredButton_Click", ex);
            }
        }

        /// <summary>
        /// Opens history modally with this window as owner, so the manager is blocked until it
        /// closes.
        /// </summary>
        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var historyWindow = new SilencerHistoryWindow { Owner = this };
                historyWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.HistoryButton_Click", ex);
            }
        }

        /// <summary>
        /// Toggles the menu popup; each menu item handler closes it before opening its window.
        /// </summary>
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutPopup.IsOpen = !AboutPopup.IsOpen;
        }

        /// <summary>
        /// Opens settings modally. Only a true result reloads the localization from the window's
        /// effective locale and reapplies theme, icon, texts and lists. A failure is logged and
        /// reported in a warning box that uses the current, possibly old, localization.
        /// </summary>
        private void Settings_button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AboutPopup.IsOpen = false;
                var settingsWindow = new SilencerSettingsWindow(
                    this,
                    _loc,
                    SilencerUiSettings.Store,
                    _autoLocale);
                bool? result = settingsWindow.ShowDialog();
                if (result == true)
                {
                    _loc = AlnoRexLocalization.Load(settingsWindow.EffectiveLocale, "silencer");
                    ApplyThemeFromRevit();
                    TrySetWindowIcon();
                    ApplyLocalizedTexts();
                    ReloadFromStateSafe("Settings_button_Click");
                }
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.Settings_button_Click", ex);
                MessageBox.Show(
                    this,
                    _loc.T("settings.open_failed", "Failed to open settings."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The about window gets the app description from CreateAppUiInfo and the shared settings
        /// store.
        /// </summary>
        private void AboutMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            AboutPopup.IsOpen = false;
            var aboutWindow = new AboutWindow(this, CreateAppUiInfo(), _loc, SilencerUiSettings.Store);
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// async void like the Loaded handler, so failures of the manual update check are caught
        /// and logged here instead of reaching the dispatcher.
        /// </summary>
        private async void CheckUpdatesMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            AboutPopup.IsOpen = false;
            try
            {
                string localeSuffix = AlnoRexLocaleResolver.ToFileSuffix(_loc.LoadedLocale);
                await AboutWindow.RunManualUpdateCheckAsync(this, _loc, localeSuffix, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerManagerWindow.CheckUpdatesMenuItem_Click", ex);
            }
        }

        private void FeedbackMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            AboutPopup.IsOpen = false;
            var feedbackWindow = new FeedbackWindow(this, _loc, SilencerUiSettings.Store, CreateAppUiInfo());
            feedbackWindow.ShowDialog();
        }

        private void LicenseMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            AboutPopup.IsOpen = false;
            var licenseWindow = new LicenseWindow(this, _loc, SilencerUiSettings.Store);
            licenseWindow.ShowDialog();
        }

        /// <summary>
        /// Describes this app to the shared about and feedback windows. The icon path follows the
        /// current theme mode, and app data and logs point to the same root folder.
        /// </summary>
        private AppUiInfo CreateAppUiInfo()
        {
            AlnoRexThemeMode currentThemeMode = SilencerUiSettings.GetThemeMode();

            return new AppUiInfo
            {
                AppId = "silencer",
                AppName = "Silencer",
                AppDisplayName = _loc.T("silencer.app_title", "AlnoRex Silencer"),
                AppDescription = _loc.T(
                    "silencer.app_description",
                    "Dialog history and controlled automatic response manager for Revit."),
                Version = AppUiInfo.ResolveInformationalVersion(),
                Author = "Alex Morgan | Torvirel",
                IconPath = SilencerIconService.GetThemeAwarePngPath(currentThemeMode),
                AppDataFolder = SilencerPaths.RootDirectory,
                LogsFolder = SilencerPaths.RootDirectory,
                ThirdPartyNoticesFileName = "THIRD_PARTY_NOTICES_SILENCER.md",
                ThirdPartyLibraries = new List<ThirdPartyLibraryInfo>
                {
                    new ThirdPartyLibraryInfo
                    {
                        Name = "System.Text.Json",
                        Version = "8.0.5",
                        License = "MIT",
                        WebsiteUrl = "https://github.com/dotnet/runtime"
                    }
                }
            };
        }

        /// <summary>
        /// Pushes localized strings into all static controls. The custom title bar text copies
        /// Title. The filter and sort option lists are rebuilt in the new language, and their
        /// selections are restored from the stored modes because replacing ItemsSource clears them.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("silencer.window_title", "Silencer Manager");
            WindowTitleText.Text = Title;
            VersionInfoLabel.Text = "v1.6.2 | Alex Morgan | Torvirel";
            Settings_button.Content = _loc.T("feature.settings_button", "Settings");
            AboutButton.Content = _loc.T("feature.about_button", "About");
            AboutMenuItemText.Text = _loc.T("feature.menu_about", "About");
            CheckUpdatesMenuItemText.Text = _loc.T("feature.menu_check_updates", "Check for updates");
            FeedbackMenuItemText.Text = _loc.T("feature.menu_feedback", "Feedback");
            LicenseMenuItemText.Text = _loc.T("feature.menu_license", "License");
            ModeLabel.Text = _loc.T("silencer.mode.label", "Global mode");
            RefreshButton.Content = _loc.T("silencer.refresh", "Refresh");
            HistoryButton.Content = _loc.T("silencer.history", "History");
            DiscoveredDialogsTitleText.Text = _loc.T("silencer.discovered.title", "Discovered dialogs");
            DiscoveredFilterLabelText.Text = _loc.T("silencer.discovered.filter.label", "Filter");
            DiscoveredSortLabelText.Text = _loc.T("silencer.discovered.sort.label", "Sort");
            ClearDiscoveredButton.Content = _loc.T("silencer.clear", "Clear");
            SavedRulesTitleText.Text = _loc.T("silencer.saved.title", "Saved rules");
            SavedRulesEmptyStateText.Text = _loc.T("silencer.saved.empty_project_profile", "This project has no Silencer profile. Dialogs will be recorded only.");
            RebuildDiscoveredFilterOptions();
            RebuildDiscoveredSortOptions();
            DiscoveredFilterComboBox.SelectedValue = _discoveredFilterMode;
            DiscoveredSortComboBox.SelectedValue = _discoveredSortMode;
        }

        /// <summary>
        /// Lets the custom title bar move the window; DragMove is only valid while the left button
        /// is pressed.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Removing the handler from the static event means a closed window is no longer referenced
        /// by it and no longer receives block notifications.
        /// </summary>
        private void SilencerManagerWindow_Closed(object sender, EventArgs e)
        {
            ArcLicenseRuntime.RuntimeBlocked -= OnRuntimeLicenseBlocked;
        }

        /// <summary>
        /// Close is posted through the dispatcher so the window is closed on its own thread
        /// whichever thread raised the event. Any exception while posting is swallowed.
        /// </summary>
        private void OnRuntimeLicenseBlocked(ArcLicenseDashboardStatus status)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() => Close()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the theme chosen in the Silencer settings to this window's resources; it runs
        /// again after settings change.
        /// </summary>
        private void ApplyThemeFromRevit()
        {
            AlnoRexThemeService.Apply(
                Resources,
                SilencerUiSettings.GetThemeMode(),
                true);
        }

        /// <summary>
        /// If loading the theme-aware icon fails, the window shows no icon instead of failing to
        /// open.
        /// </summary>
        private void TrySetWindowIcon()
        {
            try
            {
                Icon = SilencerIconService.LoadThemeAwareWindowIcon(SilencerUiSettings.GetThemeMode());
            }
            catch
            {
                Icon = null;
            }
        }

        /// <summary>
        /// Formats with the invariant culture as "yyyy-MM-dd HH:mm:ss" and no time zone suffix; a
        /// missing value becomes "-".
        /// </summary>
        private static string FormatUtc(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "-";
            }

            return value.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Chooses the project status text by priority. An unreliable or missing identity reads as
        /// unknown, even when a profile exists. Otherwise the text is unconfigured, configured but
        /// disabled, or configured and active.
        /// </summary>
        private string BuildProjectStatusText(ActiveProjectInfo project, bool hasConfiguredProfile, bool isProfileEnabled)
        {
            string prefix = _loc.T("silencer.project.label", "Project") + ": ";

            if (project?.Identity == null || !project.Identity.IsReliable)
            {
                return prefix + _loc.T("silencer.project.status_unknown", "unknown project");
            }

            if (!hasConfiguredProfile)
            {
                return prefix + _loc.T("silencer.project.status_unconfigured", "unconfigured project");
            }

            if (!isProfileEnabled)
            {
                return prefix + _loc.T("silencer.project.status_configured_disabled", "configured but disabled");
            }

            return prefix + _loc.T("silencer.project.status_configured_active", "configured and active");
        }
    }
}
