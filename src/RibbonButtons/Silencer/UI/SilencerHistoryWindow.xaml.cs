/*
 * Shows the saved dialog-resolution history. Sessions from DialogHistoryService are listed newest
 * first in a combo box, and choosing one binds its entries to the list. The entries are ordered by
 * index, passed through the chosen filter and turned into view models with badges and colours. The
 * constructor applies the theme and the localized texts, builds the filter options, then loads the
 * sessions. The resulting session selection sets _selectedSession, which binding, the batch
 * summary, copy and export all read. When opened from the overlay with a batch id, the window
 * starts on the current-batch filter and shows that batch's summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Silencer.UI
{
    public partial class SilencerHistoryWindow : System.Windows.Window
    {
        private readonly AlnoRexLocalization _loc;
        /// <summary>
        /// Shared by copy and export, so both produce the same indented JSON.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Kept sorted newest first by LoadSessions; the selection handler finds sessions in it by
        /// SessionId, not by position.
        /// </summary>
        private List<SilencerSessionHistory> _sessions = new List<SilencerSessionHistory>();
        /// <summary>
        /// Null until a session is selected, and whenever the selected item matches no loaded
        /// session; every action that reads it returns early on null.
        /// </summary>
        private SilencerSessionHistory? _selectedSession;
        /// <summary>
        /// Read by ApplyFilter; written by the constructor, by the CurrentBatch guard in
        /// RebuildHistoryFilterOptions and by the filter combo box handler.
        /// </summary>
        private HistoryFilter _filter;
        private readonly string _preferredSessionId;
        private readonly string _preferredBatchId;
        private readonly bool _openFromOverlay;
        /// <summary>
        /// Stored in the same normalized form as the list previews, so the match in
        /// TryApplyPreferredMessageFocus compares like with like.
        /// </summary>
        private readonly string _preferredMessageFocus;
        /// <summary>
        /// True once the focus has been applied, or from the start when there is nothing to focus.
        /// Later rebinds after a filter or session change therefore never move the user's
        /// selection.
        /// </summary>
        private bool _preferredMessageFocusApplied;

        /// <summary>
        /// Each value has one branch in ApplyFilter. CurrentBatch is only offered when the window
        /// is opened from the overlay with a non-blank batch id.
        /// </summary>
        private enum HistoryFilter
        {
            All = 0,
            Auto = 1,
            User = 2,
            Last5Minutes = 3,
            Last15Minutes = 4,
            Last60Minutes = 5,
            CurrentBatch = 6
        }

        /// <summary>
        /// With empty preferences, the window starts on the All filter and the newest session and
        /// focuses no message.
        /// </summary>
        public SilencerHistoryWindow()
            : this(string.Empty, string.Empty, false, string.Empty)
        {
        }

        /// <summary>
        /// Null arguments become empty strings, so later checks need only IsNullOrWhiteSpace.
        /// </summary>
        public SilencerHistoryWindow(string preferredSessionId, string preferredBatchId, bool openFromOverlay, string preferredMessageFocus)
        {
            InitializeComponent();
            _preferredSessionId = preferredSessionId ?? string.Empty;
            _preferredBatchId = preferredBatchId ?? string.Empty;
            _openFromOverlay = openFromOverlay;
            // Uses the same condition that RebuildHistoryFilterOptions uses to add the
            // CurrentBatch option, so the starting filter is always one that is offered.
            _filter = _openFromOverlay && !string.IsNullOrWhiteSpace(_preferredBatchId)
                ? HistoryFilter.CurrentBatch
                : HistoryFilter.All;
            _preferredMessageFocus = DialogMessageNormalizer.ToUserFacingMessage(preferredMessageFocus);
            _preferredMessageFocusApplied = string.IsNullOrWhiteSpace(_preferredMessageFocus);

            var uiLocale = SilencerUiSettings.ResolveLocale(AlnoRexLocale.Czech);
            _loc = AlnoRexLocalization.Load(uiLocale, "silencer");
            // The locale is passed as a lambda, so the help router reads _loc's locale when it is
            // invoked rather than now.
            ArcDialogHelpRouter.Attach(this, () => AlnoRexLocaleResolver.ToKbLocale(_loc.LoadedLocale), null, null);

            // Theme and texts come before the filter options and sessions, so the combo boxes are
            // filled with localized labels.
            ApplyThemeFromSettings();
            ApplyLocalizedTexts();
            RebuildHistoryFilterOptions();
            LoadSessions();
        }

        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("silencer.history.window_title", "Silencer History");
            TitleBarText.Text = Title;
            SessionLabelText.Text = _loc.T("silencer.history.session", "Session");
            FilterLabelText.Text = _loc.T("silencer.history.filter", "Filter");
            CopySelectedButton.Content = _loc.T("silencer.history.copy_selected", "Copy selected");
            CopySessionButton.Content = _loc.T("silencer.history.copy_session", "Copy session");
            ExportSessionButton.Content = _loc.T("silencer.history.export_json", "Export session JSON");
            EntriesHintText.Text = _loc.T("silencer.history.entries_hint", "Entries are shown in exact appearance order.");
            // Rebuilt here so the filter labels follow the texts just loaded. The constructor also
            // calls this directly, so it runs twice at startup.
            RebuildHistoryFilterOptions();
        }

        private void RebuildHistoryFilterOptions()
        {
            var options = new List<FilterOption>
            {
                new FilterOption(HistoryFilter.All, _loc.T("silencer.history.filter_all", "All")),
                new FilterOption(HistoryFilter.Auto, _loc.T("silencer.history.filter_auto", "Auto-resolved")),
                new FilterOption(HistoryFilter.User, _loc.T("silencer.history.filter_user", "User-resolved")),
                new FilterOption(HistoryFilter.Last5Minutes, _loc.T("silencer.history.filter_last_5m", "Last 5 minutes")),
                new FilterOption(HistoryFilter.Last15Minutes, _loc.T("silencer.history.filter_last_15m", "Last 15 minutes")),
                new FilterOption(HistoryFilter.Last60Minutes, _loc.T("silencer.history.filter_last_60m", "Last 60 minutes"))
            };
            if (_openFromOverlay && !string.IsNullOrWhiteSpace(_preferredBatchId))
            {
                options.Add(new FilterOption(HistoryFilter.CurrentBatch, _loc.T("silencer.history.filter_current_batch", "Current batch")));
            }

            FilterComboBox.ItemsSource = options;
            FilterComboBox.DisplayMemberPath = "Display";
            FilterComboBox.SelectedValuePath = "Filter";
            // Falls back to All when CurrentBatch was not added above, so SelectedValue always
            // names an item in the list.
            if (_filter == HistoryFilter.CurrentBatch &&
                (!_openFromOverlay || string.IsNullOrWhiteSpace(_preferredBatchId)))
            {
                _filter = HistoryFilter.All;
            }

            // Setting this can raise FilterComboBox_SelectionChanged before any session is
            // selected; BindEntries then only clears the list.
            FilterComboBox.SelectedValue = _filter;
        }

        private void LoadSessions()
        {
            _sessions = DialogHistoryService.GetSessions()
                .OrderByDescending(x => x.UtcStart)
                .ToList();
            // The first session without an end time in the newest-first list is the newest open
            // one; it is labelled as current.
            var currentSessionId = _sessions.FirstOrDefault(x => !x.UtcEnd.HasValue)?.SessionId;

            SessionComboBox.ItemsSource = _sessions.Select(x => new SessionVm
            {
                SessionId = x.SessionId,
                Display = BuildSessionDisplay(x, currentSessionId)
            }).ToList();

            if (SessionComboBox.Items.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(_preferredSessionId))
                {
                    // ItemsSource is the List<SessionVm> assigned just above. An unknown preferred
                    // id falls back to index 0, the newest session.
                    var preferredIndex = ((List<SessionVm>)SessionComboBox.ItemsSource)
                        .FindIndex(x => string.Equals(x.SessionId, _preferredSessionId, StringComparison.Ordinal));
                    SessionComboBox.SelectedIndex = preferredIndex >= 0 ? preferredIndex : 0;
                }
                else
                {
                    SessionComboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Returns the localized word for current when the session is the open one, otherwise the
        /// local start time to the second, for example 14:03:07 as HH:mm:ss.
        /// </summary>
        private string BuildSessionDisplay(SilencerSessionHistory session, string currentSessionId)
        {
            var label = session.UtcStart.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (string.Equals(session.SessionId, currentSessionId, StringComparison.Ordinal))
            {
                return _loc.T("silencer.history.current", "current");
            }

            return label;
        }

        private void SessionComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var vm = SessionComboBox.SelectedItem as SessionVm;
            // A null selection gives a null id, which matches no session whose id is set, so
            // _selectedSession becomes null and the list is cleared.
            _selectedSession = _sessions.FirstOrDefault(x => string.Equals(x.SessionId, vm?.SessionId, StringComparison.Ordinal));
            UpdateBatchSummary();
            BindEntries();
        }

        private void BindEntries()
        {
            // Also guards the early binds raised while the filter combo box is set up, before any
            // session is loaded.
            if (_selectedSession == null)
            {
                EntriesListBox.ItemsSource = null;
                return;
            }

            var entries = _selectedSession.Entries.OrderBy(x => x.Index);
            var filtered = ApplyFilter(entries);

            // The theme is resolved on every bind, so rebinding picks up a changed theme setting
            // for the entry colours.
            var isDark = AlnoRexThemeService.ResolveIsDark(SilencerUiSettings.GetThemeMode());
            // Materialized once, so the instance chosen by TryApplyPreferredMessageFocus is the
            // same object the list box holds.
            var mapped = filtered
                .Select(x => ToEntryVm(x, isDark))
                .ToList();
            EntriesListBox.ItemsSource = mapped;
            if (!_preferredMessageFocusApplied)
            {
                TryApplyPreferredMessageFocus(mapped);
            }
            // Also called by the session handler before binding; running it again here keeps the
            // summary current after a filter change.
            UpdateBatchSummary();
        }

        /// <summary>
        /// Selects and scrolls to the first entry whose preview matches the preferred message.
        /// Nothing happens when the list is empty or no entry matches.
        /// </summary>
        private void TryApplyPreferredMessageFocus(List<EntryVm> items)
        {
            if (_preferredMessageFocusApplied || string.IsNullOrWhiteSpace(_preferredMessageFocus) || items == null || items.Count == 0)
            {
                return;
            }

            // An exact, case-insensitive match wins over a substring match. For a focus of "Save
            // failed", a preview of "Save failed" is chosen before an earlier "Save failed: disk
            // full".
            var match = items.FirstOrDefault(x => string.Equals(x.MessagePreview ?? string.Empty, _preferredMessageFocus, StringComparison.OrdinalIgnoreCase))
                        ?? items.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.MessagePreview) && x.MessagePreview.IndexOf(_preferredMessageFocus, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match == null)
            {
                return;
            }

            // The flag is set only on success, so a message absent under the current filter is
            // tried again on the next bind.
            _preferredMessageFocusApplied = true;
            EntriesListBox.SelectedItem = match;
            EntriesListBox.ScrollIntoView(match);
        }

        /// <summary>
        /// Returns lazy queries; now is captured in the time-window lambdas and is read when the
        /// list is materialized in BindEntries.
        /// </summary>
        private IEnumerable<DialogHistoryEntry> ApplyFilter(IEnumerable<DialogHistoryEntry> entries)
        {
            // The cutoff is taken once per bind. With now = 12:00:00, the 5-minute filter keeps
            // entries stamped at 11:55:00 or later, inclusive. Timestamps are local times, as stamped.
            var now = DateTime.Now;
            switch (_filter)
            {
                case HistoryFilter.Auto:
                    return entries.Where(x => x.ResolvedBy == DialogResolvedBy.Auto);
                case HistoryFilter.User:
                    // Entries with no resolver are grouped with user-resolved ones, matching the
                    // badge ToEntryVm gives them.
                    return entries.Where(x => x.ResolvedBy == DialogResolvedBy.User || x.ResolvedBy == DialogResolvedBy.None);
                case HistoryFilter.Last5Minutes:
                    return entries.Where(x => x.UtcTimestamp >= now.AddMinutes(-5));
                case HistoryFilter.Last15Minutes:
                    return entries.Where(x => x.UtcTimestamp >= now.AddMinutes(-15));
                case HistoryFilter.Last60Minutes:
                    return entries.Where(x => x.UtcTimestamp >= now.AddMinutes(-60));
                case HistoryFilter.CurrentBatch:
                    if (!string.IsNullOrWhiteSpace(_preferredBatchId))
                    {
                        return entries.Where(x => string.Equals(x.BatchId, _preferredBatchId, StringComparison.Ordinal));
                    }
                    // With no batch id the current-batch filter shows nothing rather than every
                    // entry.
                    return Enumerable.Empty<DialogHistoryEntry>();
                default:
                    return entries;
            }
        }

        /// <summary>
        /// Picks the badge text and the colours from the resolver: green for Auto and blue
        /// otherwise, with the entry background also depending on the dark theme. New brushes are
        /// created for each entry.
        /// </summary>
        private EntryVm ToEntryVm(DialogHistoryEntry entry, bool isDark)
        {
            string badge;
            System.Windows.Media.Brush badgeBackground;
            System.Windows.Media.Brush borderBrush;
            System.Windows.Media.Brush entryBackground;
            if (entry.ResolvedBy == DialogResolvedBy.Auto)
            {
                badge = _loc.T("silencer.history.badge_auto", "AUTO RESOLVED");
                badgeBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF56C38A"));
                borderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2F9E64"));
                entryBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isDark ? "#FF293A33" : "#FFE8F3EC"));
            }
            else if (entry.ResolvedBy == DialogResolvedBy.User)
            {
                badge = _loc.T("silencer.history.badge_user", "USER RESOLVED");
                badgeBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF90B7FF"));
                borderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4A74C2"));
                entryBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isDark ? "#FF2A2F38" : "#FFEAF0FF"));
            }
            else
            {
                badge = _loc.T("silencer.history.badge_user", "USER RESOLVED");
                badgeBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF90B7FF"));
                borderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4A74C2"));
                entryBackground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isDark ? "#FF2A2F38" : "#FFEAF0FF"));
            }

            var source = entry.SourceEvent;
            // "Task" is tested first, so a source such as "TaskDialogShowing" becomes TaskDialog.
            // Sources containing neither word are shown unchanged.
            if (source.IndexOf("Task", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                source = "TaskDialog";
            }
            else if (source.IndexOf("Dialog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                source = "DialogBox";
            }

            return new EntryVm
            {
                Entry = entry,
                BadgeText = badge,
                BadgeBackgroundBrush = badgeBackground,
                BorderBrush = borderBrush,
                BackgroundBrush = entryBackground,
                TimestampText = entry.UtcTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                MessagePreview = ResolveListMessage(entry),
                ChosenText = string.IsNullOrWhiteSpace(entry.ChosenResult)
                    ? _loc.T("silencer.history.chosen_none", "Chosen: (none)")
                    : _loc.T("silencer.history.chosen_prefix", "Chosen: ") + entry.ChosenResult,
                RuleText = string.IsNullOrWhiteSpace(entry.MatchedRuleName) && string.IsNullOrWhiteSpace(entry.MatchedRuleId)
                    ? _loc.T("silencer.history.rule_none", "Rule: (none)")
                    : _loc.T("silencer.history.rule_prefix", "Rule: ") + (string.IsNullOrWhiteSpace(entry.MatchedRuleName) ? entry.MatchedRuleId : entry.MatchedRuleName),
                SourceText = _loc.T("silencer.history.source_prefix", "Source: ") + source,
                RawPreviewText = _loc.T("silencer.history.raw_prefix", "Raw: ") + (string.IsNullOrWhiteSpace(entry.RawMessage) ? "(none)" : entry.RawMessage)
            };
        }

        /// <summary>
        /// Prefers RawMessage and falls back to NormalizedMessage, then to "(none)" when cleaning
        /// leaves nothing.
        /// </summary>
        private static string ResolveListMessage(DialogHistoryEntry entry)
        {
            var source = string.IsNullOrWhiteSpace(entry?.RawMessage) ? (entry?.NormalizedMessage ?? string.Empty) : entry.RawMessage;
            var cleaned = DialogMessageNormalizer.ToUserFacingMessage(source);
            return string.IsNullOrWhiteSpace(cleaned) ? "(none)" : cleaned;
        }

        /// <summary>
        /// Selection in the entry list is read directly by CopySelected_Click, so this handler does
        /// nothing.
        /// </summary>
        private void EntriesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void FilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Any selected value that is not a HistoryFilter, including null, is treated as All.
            _filter = FilterComboBox.SelectedValue is HistoryFilter filter ? filter : HistoryFilter.All;
            BindEntries();
        }

        private void UpdateBatchSummary()
        {
            // Hidden first, so every early return below leaves the summary hidden.
            BatchSummaryText.Visibility = System.Windows.Visibility.Collapsed;
            if (_selectedSession == null || string.IsNullOrWhiteSpace(_preferredBatchId))
            {
                return;
            }

            // A session with null Batches is treated as having none.
            var batch = (_selectedSession.Batches ?? new List<DialogResolutionBatch>())
                .FirstOrDefault(x => string.Equals(x.BatchId, _preferredBatchId, StringComparison.Ordinal));
            if (batch == null)
            {
                return;
            }

            // Two lines: the localized title, then the count of auto-resolved dialogs in the
            // batch.
            BatchSummaryText.Text = string.Join(Environment.NewLine,
                _loc.T("silencer.history.batch_summary_title", "Dávka automaticky vyřešených dialogů"),
                string.Format(_loc.T("silencer.history.batch_summary_count", "Počet dialogů: {0}"), batch.AutoResolvedCount));
            BatchSummaryText.Visibility = System.Windows.Visibility.Visible;
        }

        private void CopySelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var entry = EntriesListBox.SelectedItem as EntryVm;
            if (entry == null) return;

            // Serializes the underlying history entry rather than the view model, so brushes and
            // display texts are left out.
            System.Windows.Clipboard.SetText(JsonSerializer.Serialize(entry.Entry, _jsonOptions));
        }

        private void CopySession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedSession == null) return;
            System.Windows.Clipboard.SetText(JsonSerializer.Serialize(_selectedSession, _jsonOptions));
        }

        private void ExportSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedSession == null) return;

            // The default name uses the session's local start time, as
            // silencer_session_yyyyMMdd_HHmmss.json, and the dialog opens in the Silencer root
            // directory.
            var dialog = new SaveFileDialog
            {
                Filter = _loc.T("silencer.history.json_filter", "JSON (*.json)|*.json"),
                FileName = "silencer_session_" + _selectedSession.UtcStart.ToLocalTime().ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json",
                InitialDirectory = SilencerPaths.RootDirectory
            };
            // ShowDialog returns a nullable bool; a cancelled dialog and a null result both stop
            // the export.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // A failed write is logged and reported in a message box instead of being thrown out
            // of the click handler.
            try
            {
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_selectedSession, _jsonOptions));
            }
            catch (Exception ex)
            {
                SilencerDiagnostics.WriteException("SilencerHistoryWindow.ExportSession", ex);
                System.Windows.MessageBox.Show(this, _loc.T("silencer.history.export_failed", "Failed to export session JSON."), _loc.T("silencer.app_title", "AlnoRex Silencer"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void ApplyThemeFromSettings()
        {
            AlnoRexThemeService.Apply(Resources, SilencerUiSettings.GetThemeMode(), true);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, hence the check.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// ToString returns Display so the item still shows its label wherever no DisplayMemberPath
        /// is set.
        /// </summary>
        private sealed class SessionVm
        {
            public string SessionId { get; set; } = string.Empty;
            public string Display { get; set; } = string.Empty;

            public override string ToString()
            {
                return Display ?? string.Empty;
            }
        }

        /// <summary>
        /// Holds the preformatted texts and brushes for one list row, plus the source entry that
        /// copy serializes.
        /// </summary>
        private sealed class EntryVm
        {
            public DialogHistoryEntry Entry { get; set; } = null!;
            public string BadgeText { get; set; } = string.Empty;
            public System.Windows.Media.Brush BadgeBackgroundBrush { get; set; } = null!;
            public System.Windows.Media.Brush BorderBrush { get; set; } = null!;
            public System.Windows.Media.Brush BackgroundBrush { get; set; } = null!;
            public string TimestampText { get; set; } = string.Empty;
            public string MessagePreview { get; set; } = string.Empty;
            public string ChosenText { get; set; } = string.Empty;
            public string RuleText { get; set; } = string.Empty;
            public string SourceText { get; set; } = string.Empty;
            public string RawPreviewText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Its property names match the "Filter" and "Display" paths set on the filter combo box,
        /// which bind by those names.
        /// </summary>
        private sealed class FilterOption
        {
            public FilterOption(HistoryFilter filter, string display)
            {
                Filter = filter;
                Display = display;
            }

            public HistoryFilter Filter { get; }
            public string Display { get; }

            public override string ToString()
            {
                return Display ?? string.Empty;
            }
        }
    }
}
