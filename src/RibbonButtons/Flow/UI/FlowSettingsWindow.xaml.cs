/*
 * Modal settings dialog that shows the stored language, theme, element and schedule sort modes,
 * default save directory and minimum comment-row count, lets the user edit them, and on Save
 * validates and persists them through FlowSettingsStore before exposing the outcome in
 * AppliedSettings. The constructor fills texts and combo boxes first, then selects the stored
 * values while _isInitializing keeps the selection-change handlers quiet, and only then clears the
 * flag. A theme change is previewed live by reapplying resources to this window, while a language
 * change only toggles a hint. Save either warns and keeps the window open, or sets DialogResult
 * true; Cancel and the close button set it false and leave AppliedSettings null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.Utils;
using Microsoft.WindowsAPICodePack.Dialogs;
using WinForms = System.Windows.Forms;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class FlowSettingsWindow : Window
    {
        /// <summary>
        /// Stays null until Save succeeds, so callers should read it only after the dialog returns
        /// true.
        /// </summary>
        public FlowSettingsApplyResult? AppliedSettings { get; private set; }

        private readonly FlowLocalization _loc;
        /// <summary>
        /// Locale the given localization actually loaded; the new choice is compared against it to
        /// decide whether the language changed.
        /// </summary>
        private readonly FlowLocale _activeLocale;
        /// <summary>
        /// Effective locale used when the Auto item, whose Tag is null, is saved.
        /// </summary>
        private readonly FlowLocale _autoResolvedLocale;
        /// <summary>
        /// True until the constructor finishes; the selection handlers return early while it is
        /// set, so programmatic selection neither shows the language hint nor reapplies the theme.
        /// </summary>
        private bool _isInitializing = true;

        public FlowSettingsWindow(Window owner, FlowLocalization localization, FlowLocale autoResolvedLocale)
        {
            InitializeComponent();
            Owner = owner;
            // A null localization falls back to English so every T call below has a text source.
            _loc = localization ?? FlowLocalization.Load(FlowLocale.English);
            _activeLocale = _loc.LoadedLocale;
            _autoResolvedLocale = autoResolvedLocale;

            // The help locale is read through the lambda each time it is needed, mapped to a
            // two-letter code by ToKbLocale.
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc.LoadedLocale));

            // Order matters: the combo boxes must be filled before the Select calls can find
            // matching items, and the theme is applied only after ThemeComboBox has a selection.
            ApplyLocalizedTexts();
            PopulateLanguageComboBox();
            PopulateThemeComboBox();
            SelectLanguage(FlowSettingsStore.GetLanguage());
            SelectElementSortMode(FlowSettingsStore.GetElementSortMode());
            SelectScheduleSortMode(FlowSettingsStore.GetScheduleSortMode());
            SelectThemeMode(FlowSettingsStore.GetThemeMode());
            ApplyTheme();

            DefaultSaveDirBox.Text = AlnoRex.Utils.FlowSettings.Instance.DefaultSaveDirectory ?? string.Empty;
            MinCommentRowsBox.Text = FlowSettingsStore.GetMinCommentRowsForFlush().ToString();
            // Cleared last so the handlers react only to user edits from here on.
            _isInitializing = false;
        }

        private void ApplyLocalizedTexts()
        {
            TitleBarText.Text = _loc.T("settings.window_title", "Settings");
            MainSettingsHeader.Text = _loc.T("settings.tab.main", "Main settings");
            LanguageLabel.Text = _loc.T("settings.language_label", "Language:");
            ThemeLabel.Text = _loc.T("settings.theme_label", "Theme:");
            ElementSortLabel.Text = _loc.T("settings.element_sort_label", "Default element sorting:");
            SortByElementIdRadio.Content = _loc.T("settings.sort.by_element_id", "By Element ID");
            SortByTableSettingsRadio.Content = _loc.T("settings.sort.by_table_settings", "By table settings");
            ScheduleSortLabel.Text = _loc.T("settings.schedule_sort_label", "Default schedule list view:");
            ScheduleSortAlphabeticalRadio.Content = _loc.T("settings.schedule_sort.alphabetical", "ABC");
            ScheduleSortBrowserRadio.Content = _loc.T("settings.schedule_sort.browser", "Revit browser order");
            DefaultSaveDirLabel.Text = _loc.T("settings.default_save_dir_label", "Default save directory:");
            BrowseButton.Content = _loc.T("settings.btn_browse", "Browse...");
            DefaultSaveDirHint.Text = _loc.T("settings.default_save_dir_hint", "If empty, last used folder is used.");
            MinCommentRowsLabel.Text = _loc.T("settings.min_comment_rows_label", "Min. comment rows:");
            MinCommentRowsHint.Text = _loc.T("settings.min_comment_rows_hint", "After this threshold, the time budget may apply (if enabled).");
            RestartHintText.Text = _loc.T(
                "settings.language_apply_hint",
                "Language change is applied immediately after saving.");
            CancelButton.Content = _loc.T("settings.btn_cancel", "Cancel");
            SaveButton.Content = _loc.T("settings.btn_save", "Save");
        }

        private void PopulateLanguageComboBox()
        {
            // The Auto item carries a null Tag; SelectLanguage and GetSelectedLanguage treat null
            // as following the Revit language.
            LanguageComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.language.auto", "Auto (Revit language)"),
                Tag = null
            });
            LanguageComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.language.czech", "Czech"),
                Tag = FlowLocale.Czech
            });
            LanguageComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.language.english", "English"),
                Tag = FlowLocale.English
            });
            LanguageComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.language.russian", "Russian"),
                Tag = FlowLocale.Russian
            });
        }

        private void PopulateThemeComboBox()
        {
            ThemeComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.theme.auto", "Auto (Revit theme)"),
                Tag = FlowThemeMode.Auto
            });
            ThemeComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.theme.dark", "Dark"),
                Tag = FlowThemeMode.Dark
            });
            ThemeComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = _loc.T("settings.theme.light", "Light"),
                Tag = FlowThemeMode.Light
            });
        }

        private void SelectLanguage(FlowLocale? locale)
        {
            foreach (var item in LanguageComboBox.Items)
            {
                // A null locale matches only the item whose Tag is null; a non-null locale matches
                // the item tagged with the same FlowLocale.
                if (item is System.Windows.Controls.ComboBoxItem combo &&
                    (locale == null ? combo.Tag == null : combo.Tag is FlowLocale itemLocale && itemLocale == locale))
                {
                    LanguageComboBox.SelectedItem = combo;
                    return;
                }
            }

            // A stored value with no matching item falls back to the first item, Auto.
            LanguageComboBox.SelectedIndex = 0;
        }

        private FlowLocale? GetSelectedLanguage()
        {
            // Yields null both for the Auto item and when nothing is selected.
            return (LanguageComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as FlowLocale?;
        }

        private void SelectElementSortMode(FlowElementSortMode mode)
        {
            // A mode equal to neither value leaves both radios unchecked, which
            // GetSelectedElementSortMode later reads as ByElementId.
            SortByElementIdRadio.IsChecked = mode == FlowElementSortMode.ByElementId;
            SortByTableSettingsRadio.IsChecked = mode == FlowElementSortMode.ByTableSettings;
        }

        private FlowElementSortMode GetSelectedElementSortMode()
        {
            // Only an explicitly checked table-settings radio gives ByTableSettings; unchecked or
            // indeterminate means ByElementId.
            return SortByTableSettingsRadio.IsChecked == true
                ? FlowElementSortMode.ByTableSettings
                : FlowElementSortMode.ByElementId;
        }

        private void SelectScheduleSortMode(FlowScheduleSortMode mode)
        {
            ScheduleSortAlphabeticalRadio.IsChecked = mode == FlowScheduleSortMode.Alphabetical;
            ScheduleSortBrowserRadio.IsChecked = mode == FlowScheduleSortMode.BrowserOrganization;
        }

        private FlowScheduleSortMode GetSelectedScheduleSortMode()
        {
            // Alphabetical is the result unless the browser-order radio is explicitly checked.
            return ScheduleSortBrowserRadio.IsChecked == true
                ? FlowScheduleSortMode.BrowserOrganization
                : FlowScheduleSortMode.Alphabetical;
        }

        private void SelectThemeMode(FlowThemeMode mode)
        {
            foreach (var item in ThemeComboBox.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem combo
                    && combo.Tag is FlowThemeMode itemMode
                    && itemMode == mode)
                {
                    ThemeComboBox.SelectedItem = combo;
                    return;
                }
            }

            // A stored theme with no matching item falls back to the first item, Auto.
            ThemeComboBox.SelectedIndex = 0;
        }

        private FlowThemeMode GetSelectedThemeMode()
        {
            // Falls back to Auto when nothing is selected.
            return (ThemeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as FlowThemeMode?
                   ?? FlowThemeMode.Auto;
        }

        private void LanguageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            FlowLocale? selected = GetSelectedLanguage();
            // The hint shows only for an explicit language that differs from the active locale;
            // choosing Auto hides it even when Auto would resolve to another locale.
            RestartHintText.Visibility = selected.HasValue && selected.Value != _activeLocale
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ThemeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            // Live preview: this window is rethemed immediately, before anything is saved.
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // Converts the Flow theme mode to the shared theme value and applies it to this
            // window's Resources only.
            AlnoRexThemeService.Apply(Resources, FlowAppUiSettingsStore.ToSharedTheme(GetSelectedThemeMode()));
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed current text seeds both folder dialogs, but only when it names an
            // existing directory.
            string initialDir = (DefaultSaveDirBox.Text ?? string.Empty).Trim();

            // The Code Pack folder picker is tried first; any exception while building or showing
            // it drops through to the WinForms folder browser.
            try
            {
                using var dialog = new CommonOpenFileDialog
                {
                    IsFolderPicker = true,
                    Title = _loc.T("settings.default_save_dir_browse", "Select default save directory"),
                    InitialDirectory = System.IO.Directory.Exists(initialDir) ? initialDir : null
                };

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok &&
                    !string.IsNullOrWhiteSpace(dialog.FileName))
                {
                    DefaultSaveDirBox.Text = dialog.FileName;
                }

                // Returns after the first picker ran, even if the user cancelled, so the fallback
                // dialog never opens as a second prompt.
                return;
            }
            catch
            {
                // Fallback ниже.
            }

            using var folderDlg = new WinForms.FolderBrowserDialog();
            if (System.IO.Directory.Exists(initialDir))
            {
                folderDlg.SelectedPath = initialDir;
            }

            if (folderDlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                DefaultSaveDirBox.Text = folderDlg.SelectedPath;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            FlowLocale? selected = GetSelectedLanguage();
            FlowElementSortMode selectedSort = GetSelectedElementSortMode();
            FlowScheduleSortMode selectedScheduleSort = GetSelectedScheduleSortMode();
            FlowThemeMode selectedTheme = GetSelectedThemeMode();

            // The row count must parse as an int of at least 0; for example "  3 " trims and
            // passes, while "-1" or "abc" shows the warning and keeps the window open.
            if (!int.TryParse((MinCommentRowsBox.Text ?? string.Empty).Trim(), out int minCommentRowsParsed)
                || minCommentRowsParsed < 0)
            {
                MessageBox.Show(
                    _loc.T("settings.min_comment_rows_invalid", "Enter a whole number 0 or higher."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // TrySave persists every value; a false result is reported as an invalid save
            // directory, and on success normalizedSaveDir carries the cleaned path into the
            // result.
            if (!FlowSettingsStore.TrySave(
                    selected,
                    selectedSort,
                    selectedScheduleSort,
                    selectedTheme,
                    DefaultSaveDirBox.Text,
                    minCommentRowsParsed,
                    out string? normalizedSaveDir))
            {
                MessageBox.Show(
                    _loc.T("settings.default_save_dir_invalid", "Default save directory does not exist. Enter a valid path."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Auto resolves to _autoResolvedLocale; for example, with English active and Auto
            // resolving to Czech, languageChanged is true even though the hint stayed hidden.
            FlowLocale newLocale = selected ?? _autoResolvedLocale;
            bool languageChanged = newLocale != _activeLocale;
            AppliedSettings = new FlowSettingsApplyResult(
                selected,
                newLocale,
                languageChanged,
                selectedSort,
                selectedScheduleSort,
                selectedTheme,
                normalizedSaveDir);
            DialogResult = true;
            Close();
        }

        private static string ToKbLocale(FlowLocale locale)
        {
            // Any locale other than Czech or Russian maps to "en".
            switch (locale)
            {
                case FlowLocale.Czech:
                    return "cs";
                case FlowLocale.Russian:
                    return "ru";
                case FlowLocale.English:
                default:
                    return "en";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, because WPF throws
            // InvalidOperationException otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
