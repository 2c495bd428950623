/*
 * A modal settings dialog that loads stored preferences into its controls and lets the user edit
 * them. The preferences are language, theme, the two sort defaults, a default save folder, a
 * comment-row threshold and the formatted export styles, and they are written back only when Save
 * passes validation. The constructor themes the window, builds the four preview tables, fills and
 * selects the combo boxes and radios, then renders the previews; _isInitializing mutes change
 * handlers until it finishes. Style edits go through a cloned copy handed to the style editor,
 * which swaps _styleSettings and re-renders the previews live. Each preview is a
 * PreviewTableControl that draws a PreviewTableModel as stacked layers of fills, text and border
 * lines, and a successful Save exposes the result through AppliedSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Localization used for every label and message; never null after the constructor because
        /// a Czech fallback is loaded when none is passed.
        /// </summary>
        private readonly FlowLocalization _loc;
        /// <summary>
        /// The locale in effect when the window opened; the selection is compared against it to
        /// show the apply hint and to compute languageChanged on Save.
        /// </summary>
        private readonly FlowLocale _activeLocale;
        /// <summary>
        /// Locale the caller resolved for the Auto option; Save substitutes it when the Auto item
        /// (null tag) is selected, so languageChanged reflects the effective language.
        /// </summary>
        private readonly FlowLocale _autoResolvedLocale;
        /// <summary>
        /// True until the constructor ends, so the SelectionChanged raised by the initial
        /// SelectLanguage call leaves the hint text alone.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// In-memory style settings shown by the previews; replaced by the style editor or the
        /// reset button but persisted only in SaveButton_Click, so closing without saving discards
        /// them.
        /// </summary>
        private FormattedExportStyleSettings _styleSettings;
        /// <summary>
        /// One preview control per style section, created in InitializePreviewControls and
        /// re-rendered together by RenderAllPreviews.
        /// </summary>
        private PreviewTableControl _titlePreviewTable;
        private PreviewTableControl _headerPreviewTable;
        private PreviewTableControl _dataPreviewTable;
        private PreviewTableControl _footerPreviewTable;

        /// <summary>
        /// Null until Save succeeds; the caller reads it after the dialog returns true.
        /// </summary>
        public FlowSettingsApplyResult AppliedSettings { get; private set; }

        public SettingsWindow(
            Window owner,
            FlowLocalization localization,
            FlowLocale autoResolvedLocale)
        {
            // InitializeComponent must run first because every later step touches named XAML
            // elements.
            InitializeComponent();
            Owner = owner;
            // The window's brushes come from the stored theme, not from the combo, so changing the
            // theme combo does not recolor this window while it is open.
            ApplyThemeFromRevit();
            // A null localization falls back to loading Czech, so _loc.T can be called everywhere
            // below.
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            _activeLocale = _loc.LoadedLocale;
            _autoResolvedLocale = autoResolvedLocale;
            // The lambda reads _loc at call time and maps its locale through ToKbLocale, falling
            // back to Czech.
            AlnoRex.Licensing.ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech));
            // A missing stored style yields the defaults, so _styleSettings is non-null before the
            // first render.
            _styleSettings = FlowSettingsStore.GetFormattedExportStyleSettings() ?? FormattedExportStyleSettings.CreateDefault();

            // Order matters here: the combos are filled before anything is selected in them, and
            // the preview controls and _styleSettings must both exist before RenderAllPreviews
            // runs.
            InitializePreviewControls();
            ApplyLocalizedTexts();
            PopulateLanguageComboBox();
            PopulateThemeComboBox();
            SelectLanguage(FlowSettingsStore.GetLanguage());
            SelectElementSortMode(FlowSettingsStore.GetElementSortMode());
            SelectScheduleSortMode(FlowSettingsStore.GetScheduleSortMode());
            SelectThemeMode(FlowSettingsStore.GetThemeMode());
            // The default folder is read from a separate settings instance; a null value shows as
            // an empty box.
            DefaultSaveDirBox.Text = AlnoRex.Utils.FlowSettings.Instance.DefaultSaveDirectory ?? string.Empty;
            // Shown as text; Save parses it back and rejects non-integers and negatives.
            MinCommentRowsBox.Text = FlowSettingsStore.GetMinCommentRowsForFlush().ToString();
            RenderAllPreviews();
            // Only from here on do the change handlers act.
            _isInitializing = false;
        }

        /// <summary>
        /// Creates fresh preview controls and makes each the sole child of its host grid, clearing
        /// anything the markup placed there.
        /// </summary>
        private void InitializePreviewControls()
        {
            _titlePreviewTable = new PreviewTableControl();
            _headerPreviewTable = new PreviewTableControl();
            _dataPreviewTable = new PreviewTableControl();
            _footerPreviewTable = new PreviewTableControl();

            TitlePreviewGrid.Children.Clear();
            TitlePreviewGrid.Children.Add(_titlePreviewTable);

            HeaderPreviewGrid.Children.Clear();
            HeaderPreviewGrid.Children.Add(_headerPreviewTable);

            DataPreviewGrid.Children.Clear();
            DataPreviewGrid.Children.Add(_dataPreviewTable);

            FooterPreviewGrid.Children.Clear();
            FooterPreviewGrid.Children.Add(_footerPreviewTable);
        }

        private void ApplyLocalizedTexts()
        {
            // Each T call takes a key and an English fallback text; the four Edit buttons share
            // one key.
            TitleBarText.Text = _loc.T("settings.window_title", "Settings");
            MainSettingsTab.Header = _loc.T("settings.tab.main", "Main settings");
            FormattingTab.Header = _loc.T("settings.tab.formatting", "Formatting");
            FormattingDescriptionText.Text = _loc.T("settings.formatting.description", "Formatted export appearance editor with live preview.");
            TitleStyleCardTitle.Text = _loc.T("settings.formatting.title", "Title");
            HeaderStyleCardTitle.Text = _loc.T("settings.formatting.header", "Table Header");
            DataStyleCardTitle.Text = _loc.T("settings.formatting.data", "Data Rows");
            FooterStyleCardTitle.Text = _loc.T("settings.formatting.footer", "Group Header / Footer");
            TitleEditButton.Content = _loc.T("settings.formatting.edit", "Edit");
            HeaderEditButton.Content = _loc.T("settings.formatting.edit", "Edit");
            DataEditButton.Content = _loc.T("settings.formatting.edit", "Edit");
            FooterEditButton.Content = _loc.T("settings.formatting.edit", "Edit");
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
            RestartHintText.Text = _loc.T("settings.language_apply_hint", "Language change is applied immediately after saving.");
            CancelButton.Content = _loc.T("settings.btn_cancel", "Cancel");
            SaveButton.Content = _loc.T("settings.btn_save", "Save");
            ResetFormattingButton.Content = _loc.T("settings.formatting.reset", "Reset formatting to default");
        }

        private void PopulateLanguageComboBox()
        {
            // The Auto item carries a null Tag; SelectLanguage and GetSelectedLanguage treat a
            // null tag as the Auto choice.
            LanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.language.auto", "Auto (Revit language)"),
                Tag = null
            });
            // Explicit locales are stored as boxed FlowLocale values in Tag and unboxed later with
            // as FlowLocale?.
            LanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.language.czech", "Czech"),
                Tag = FlowLocale.Czech
            });
            LanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.language.english", "English"),
                Tag = FlowLocale.English
            });
            LanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.language.russian", "Russian"),
                Tag = FlowLocale.Russian
            });
        }

        private void PopulateThemeComboBox()
        {
            // Unlike the language list, every theme item, Auto included, carries a non-null
            // FlowThemeMode tag.
            ThemeComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.theme.auto", "Auto (Revit theme)"),
                Tag = FlowThemeMode.Auto
            });
            ThemeComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.theme.dark", "Dark"),
                Tag = FlowThemeMode.Dark
            });
            ThemeComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.theme.light", "Light"),
                Tag = FlowThemeMode.Light
            });
        }

        /// <summary>
        /// Maps a locale to a short code for the help router: Russian gives "ru", English gives
        /// "en", and Czech or any other value gives "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.Russian: return "ru";
                case FlowLocale.English: return "en";
                default: return "cs";
            }
        }

        /// <summary>
        /// Selects the item whose tag matches: null matches only the Auto item, and a locale
        /// matches the item with an equal tag. When nothing matches it falls back to index 0, which
        /// is Auto given the fill order.
        /// </summary>
        private void SelectLanguage(FlowLocale? locale)
        {
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                bool match;
                if (locale == null)
                {
                    match = item.Tag == null;
                }
                else
                {
                    // Tag holds a boxed enum or null; as FlowLocale? gives null for the Auto item,
                    // so Auto is never matched against a concrete locale.
                    var tag = item.Tag as FlowLocale?;
                    match = tag != null && tag.Value == locale.Value;
                }
                if (match)
                {
                    LanguageComboBox.SelectedItem = item;
                    return;
                }
            }
            LanguageComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null for Auto or for no selection; SaveButton_Click turns null into
        /// _autoResolvedLocale.
        /// </summary>
        private FlowLocale? GetSelectedLanguage()
        {
            var selected = LanguageComboBox.SelectedItem as ComboBoxItem;
            return selected?.Tag as FlowLocale?;
        }

        /// <summary>
        /// A value matching neither radio leaves both unchecked, and GetSelectedElementSortMode
        /// then reads that state as ByElementId.
        /// </summary>
        private void SelectElementSortMode(FlowElementSortMode mode)
        {
            SortByElementIdRadio.IsChecked = mode == FlowElementSortMode.ByElementId;
            SortByTableSettingsRadio.IsChecked = mode == FlowElementSortMode.ByTableSettings;
        }

        /// <summary>
        /// Only an explicit check on the table-settings radio gives ByTableSettings; unchecked or
        /// indeterminate gives ByElementId.
        /// </summary>
        private FlowElementSortMode GetSelectedElementSortMode()
        {
            return SortByTableSettingsRadio.IsChecked == true
                ? FlowElementSortMode.ByTableSettings
                : FlowElementSortMode.ByElementId;
        }

        /// <summary>
        /// The tag pattern match selects the matching item; an unknown mode selects index 0, the
        /// Auto item.
        /// </summary>
        private void SelectThemeMode(FlowThemeMode mode)
        {
            foreach (ComboBoxItem item in ThemeComboBox.Items)
            {
                if (item.Tag is FlowThemeMode tag && tag == mode)
                {
                    ThemeComboBox.SelectedItem = item;
                    return;
                }
            }
            ThemeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// No selection, or a tag that is not a theme mode, yields Auto.
        /// </summary>
        private FlowThemeMode GetSelectedThemeMode()
        {
            return (ThemeComboBox.SelectedItem as ComboBoxItem)?.Tag is FlowThemeMode mode
                ? mode
                : FlowThemeMode.Auto;
        }

        /// <summary>
        /// Same scheme as the element sort radios: an unknown mode leaves both unchecked.
        /// </summary>
        private void SelectScheduleSortMode(FlowScheduleSortMode mode)
        {
            ScheduleSortAlphabeticalRadio.IsChecked = mode == FlowScheduleSortMode.Alphabetical;
            ScheduleSortBrowserRadio.IsChecked = mode == FlowScheduleSortMode.BrowserOrganization;
        }

        /// <summary>
        /// Browser order only when its radio is checked; otherwise Alphabetical.
        /// </summary>
        private FlowScheduleSortMode GetSelectedScheduleSortMode()
        {
            return ScheduleSortBrowserRadio.IsChecked == true
                ? FlowScheduleSortMode.BrowserOrganization
                : FlowScheduleSortMode.Alphabetical;
        }

        /// <summary>
        /// Shows the apply hint only when an explicit language that differs from the loaded one is
        /// chosen. Choosing Auto hides it even when the auto-resolved locale differs.
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The named hint element can still be null if the event fires while the XAML is
            // loading, and during the constructor the initial selection must not change the hint.
            if (_isInitializing || RestartHintText == null)
            {
                return;
            }

            var selected = GetSelectedLanguage();
            RestartHintText.Visibility = selected.HasValue && selected.Value != _activeLocale
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens a WinForms folder picker seeded with the typed path when that path exists, and
        /// writes the chosen folder back to the text box only on OK.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var initialPath = DefaultSaveDirBox.Text.Trim();
                // A path that does not exist is not passed on, so the dialog opens at its own
                // default location.
                if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                // The handle is zero before the window has a native handle; in that case the
                // dialog is shown without an owner.
                var ownerHandle = new WindowInteropHelper(this).Handle;
                var result = ownerHandle != IntPtr.Zero
                    ? dialog.ShowDialog(new Win32Window(ownerHandle))
                    : dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    DefaultSaveDirBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Validates in order: comment rows first, then the store save, which also checks the
        /// folder. Either failure shows a warning and returns with the window still open. Style
        /// settings are written only after TrySave succeeds.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedLocale = GetSelectedLanguage();
            var selectedElementSortMode = GetSelectedElementSortMode();
            var selectedScheduleSortMode = GetSelectedScheduleSortMode();
            var selectedThemeMode = GetSelectedThemeMode();

            // The trimmed text must parse as an int of 0 or more: "3" passes, while "-1", "2.5" or
            // an empty box fail.
            if (!int.TryParse((MinCommentRowsBox.Text ?? string.Empty).Trim(), out var minCommentRows) || minCommentRows < 0)
            {
                System.Windows.MessageBox.Show(
                    _loc.T("settings.min_comment_rows_invalid", "Enter a whole number 0 or higher."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A false result is reported as an invalid default directory; on success it also
            // yields the normalized folder carried into AppliedSettings.
            if (!FlowSettingsStore.TrySave(selectedLocale, selectedElementSortMode, selectedScheduleSortMode, selectedThemeMode, DefaultSaveDirBox.Text, minCommentRows, out var normalizedSaveDir))
            {
                System.Windows.MessageBox.Show(
                    _loc.T("settings.default_save_dir_invalid", "Default save directory does not exist. Enter a valid path."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // Style changes from the editor or the reset button reach storage only here, after the
            // main settings were saved.
            FlowSettingsStore.SaveFormattedExportStyleSettings(_styleSettings);
            // Example: Auto selected (null), auto-resolved English, window loaded in Czech gives
            // appliedLocale English and languageChanged true; choosing Czech explicitly gives
            // false.
            var appliedLocale = selectedLocale ?? _autoResolvedLocale;
            var languageChanged = appliedLocale != _activeLocale;
            AppliedSettings = new FlowSettingsApplyResult(
                selectedLocale,
                appliedLocale,
                languageChanged,
                selectedElementSortMode,
                selectedScheduleSortMode,
                selectedThemeMode,
                normalizedSaveDir);
            // AppliedSettings is assigned before DialogResult, so the caller sees it as soon as
            // ShowDialog returns true.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Style edits made in this window stay unsaved because _styleSettings is written to the
        /// store only by Save.
        /// </summary>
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

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check; it lets the custom
        /// title bar move the window.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Chooses dark or light from the stored theme mode, asking Revit only for Auto. It then
        /// overwrites the window-level brush resources by key with one of two fixed palettes.
        /// </summary>
        private void ApplyThemeFromRevit()
        {
            var selectedTheme = FlowSettingsStore.GetThemeMode();
            var dark = selectedTheme == FlowThemeMode.Dark
                ? true
                : selectedTheme == FlowThemeMode.Light
                    ? false
                    : IsRevitDarkTheme();

            // Both branches set the same eleven keys, so switching palettes leaves no key from the
            // other behind.
            if (dark)
            {
                SetBrush("WindowBackgroundBrush", "#FF1E1F22");
                SetBrush("PanelBackgroundBrush", "#FF24262B");
                SetBrush("InputBackgroundBrush", "#FF2F3238");
                SetBrush("BorderBrush", "#FF3A3E46");
                SetBrush("TextBrush", "#FFF2F4F8");
                SetBrush("SecondaryTextBrush", "#FFADB3C0");
                SetBrush("AccentBrush", "#FF56C38A");
                SetBrush("ComboClosedTextBrush", "#FFF2F4F8");
                SetBrush("ComboClosedHoverBackgroundBrush", "#FF353941");
                SetBrush("ComboClosedFocusBackgroundBrush", "#FF394047");
                SetBrush("ComboItemOutlineBrush", "#FF56C38A");
            }
            else
            {
                SetBrush("WindowBackgroundBrush", "#FFF0F2F5");
                SetBrush("PanelBackgroundBrush", "#FFFFFFFF");
                SetBrush("InputBackgroundBrush", "#FFF7F9FC");
                SetBrush("BorderBrush", "#FFD0D7E2");
                SetBrush("TextBrush", "#FF1F2733");
                SetBrush("SecondaryTextBrush", "#FF5B6472");
                SetBrush("AccentBrush", "#FF2F9E64");
                SetBrush("ComboClosedTextBrush", "#FF1F2733");
                SetBrush("ComboClosedHoverBackgroundBrush", "#FFE8EEF5");
                SetBrush("ComboClosedFocusBackgroundBrush", "#FFDFE7F2");
                SetBrush("ComboItemOutlineBrush", "#FF2F9E64");
            }
        }

        /// <summary>
        /// Looks up the UI theme manager type by assembly-qualified name through reflection and
        /// reads its static CurrentTheme as text; a name containing "Dark" in any letter case means
        /// dark.
        /// </summary>
        private static bool IsRevitDarkTheme()
        {
            try
            {
                var uiThemeType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentProp = uiThemeType?.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                // If the type or the property is not found, the null chain ends in an empty string
                // and the method returns false.
                var current = currentProp?.GetValue(null)?.ToString() ?? string.Empty;
                return current.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // Any reflection failure is treated as a light theme.
                return false;
            }
        }

        /// <summary>
        /// Replaces the resource under key with a brush parsed from the hex text; there is no catch
        /// here, so a malformed string would throw.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            Resources[key] = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Section names are passed to the style editor as strings through ToString, so renaming a
        /// member changes the text the editor receives.
        /// </summary>
        private enum StyleSection
        {
            Title,
            Header,
            Data,
            Footer
        }
        /// <summary>
        /// Clicking a preview and clicking its Edit button both open the same editor for that
        /// section.
        /// </summary>
        private void TitlePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Title);
        }

        private void HeaderPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Header);
        }

        private void DataPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Data);
        }

        private void FooterPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Footer);
        }

        private void TitleEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Title);
        }

        private void HeaderEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Header);
        }

        private void DataEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Data);
        }

        private void FooterEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Footer);
        }

        /// <summary>
        /// Edits happen on a deep copy. PreviewChanged points _styleSettings at the copy and
        /// re-renders, giving a live preview. When the edit is applied the copy is kept; when it is
        /// cancelled the untouched original is restored and the previews re-rendered.
        /// </summary>
        private void OpenStyleEditor(StyleSection section)
        {
            // Kept so that a cancelled edit can roll back even after PreviewChanged has swapped
            // _styleSettings.
            var originalSettings = _styleSettings;
            var workingSettings = CloneStyleSettings(_styleSettings);

            var dialog = new StyleEditorDialog(
                this,
                _loc,
                workingSettings,
                section.ToString(),
                ResolveIsDarkThemeForCurrentSelection())
            {
                PreviewChanged = () =>
                {
                    _styleSettings = workingSettings;
                    RenderAllPreviews();
                }
            };

            // ShowDialog returns a nullable bool; only true counts as applied, while false or null
            // roll back.
            bool isApplied = dialog.ShowDialog() == true;

            if (isApplied)
            {
                _styleSettings = workingSettings;
            }
            else
            {
                _styleSettings = originalSettings;
            }

            RenderAllPreviews();
        }
        /// <summary>
        /// Unlike ApplyThemeFromRevit this reads the combo, so the editor follows an unsaved theme
        /// choice; Auto asks Revit.
        /// </summary>
        private bool ResolveIsDarkThemeForCurrentSelection()
        {
            var selected = GetSelectedThemeMode();
            if (selected == FlowThemeMode.Dark)
            {
                return true;
            }

            if (selected == FlowThemeMode.Light)
            {
                return false;
            }

            return IsRevitDarkTheme();
        }

        /// <summary>
        /// Copies each section and its font field by field into new objects, so editing the copy
        /// cannot change src. src and every one of its sections and fonts must be non-null, or the
        /// property reads throw.
        /// </summary>
        private static FormattedExportStyleSettings CloneStyleSettings(FormattedExportStyleSettings src)
        {
            return new FormattedExportStyleSettings
            {
                TitleStyle = new FormattedExportTitleStyleSettings
                {
                    FillHex = src.TitleStyle.FillHex,
                    FontColorHex = src.TitleStyle.FontColorHex,
                    HorizontalAlignment = src.TitleStyle.HorizontalAlignment,
                    VerticalAlignment = src.TitleStyle.VerticalAlignment,
                    OuterBorder = src.TitleStyle.OuterBorder,
                    Font = new FormattedExportFontStyle
                    {
                        FontFamily = src.TitleStyle.Font.FontFamily,
                        FontSize = src.TitleStyle.Font.FontSize,
                        Bold = src.TitleStyle.Font.Bold,
                        Italic = src.TitleStyle.Font.Italic
                    }
                },
                TableHeaderStyle = new FormattedExportTableHeaderStyleSettings
                {
                    FillHex = src.TableHeaderStyle.FillHex,
                    FontColorHex = src.TableHeaderStyle.FontColorHex,
                    HorizontalAlignment = src.TableHeaderStyle.HorizontalAlignment,
                    VerticalAlignment = src.TableHeaderStyle.VerticalAlignment,
                    OuterBorder = src.TableHeaderStyle.OuterBorder,
                    InnerBorder = src.TableHeaderStyle.InnerBorder,
                    Font = new FormattedExportFontStyle
                    {
                        FontFamily = src.TableHeaderStyle.Font.FontFamily,
                        FontSize = src.TableHeaderStyle.Font.FontSize,
                        Bold = src.TableHeaderStyle.Font.Bold,
                        Italic = src.TableHeaderStyle.Font.Italic
                    }
                },
                DataRowStyle = new FormattedExportDataRowStyleSettings
                {
                    NormalFillHex = src.DataRowStyle.NormalFillHex,
                    FontColorHex = src.DataRowStyle.FontColorHex,
                    StripeFillHex = src.DataRowStyle.StripeFillHex,
                    EnableStriping = src.DataRowStyle.EnableStriping,
                    OuterBorder = src.DataRowStyle.OuterBorder,
                    InnerHorizontalBorder = src.DataRowStyle.InnerHorizontalBorder,
                    InnerVerticalBorder = src.DataRowStyle.InnerVerticalBorder,
                    Font = new FormattedExportFontStyle
                    {
                        FontFamily = src.DataRowStyle.Font.FontFamily,
                        FontSize = src.DataRowStyle.Font.FontSize,
                        Bold = src.DataRowStyle.Font.Bold,
                        Italic = src.DataRowStyle.Font.Italic
                    }
                },
                FooterStyle = new FormattedExportFooterStyleSettings
                {
                    FillHex = src.FooterStyle.FillHex,
                    FontColorHex = src.FooterStyle.FontColorHex,
                    HorizontalAlignment = src.FooterStyle.HorizontalAlignment,
                    VerticalAlignment = src.FooterStyle.VerticalAlignment,
                    OuterBorder = src.FooterStyle.OuterBorder,
                    Font = new FormattedExportFontStyle
                    {
                        FontFamily = src.FooterStyle.Font.FontFamily,
                        FontSize = src.FooterStyle.Font.FontSize,
                        Bold = src.FooterStyle.Font.Bold,
                        Italic = src.FooterStyle.Font.Italic
                    }
                }
            };
        }

        /// <summary>
        /// Re-renders all four previews from the current _styleSettings; called after every style
        /// change.
        /// </summary>
        private void RenderAllPreviews()
        {
            RenderTitlePreview();
            RenderHeaderPreview();
            RenderDataPreview();
            RenderFooterPreview();
        }

        /// <summary>
        /// Describes a grid of equal-sized rows and columns, the cells placed on it with their
        /// spans, and the border styles for the outer frame and the inner lines in each direction.
        /// </summary>
        private sealed class PreviewTableModel
        {
            public int Rows { get; set; }
            public int Columns { get; set; }
            public FormattedBorderStyle OuterBorder { get; set; }
            public FormattedBorderStyle InnerHorizontalBorder { get; set; }
            public FormattedBorderStyle InnerVerticalBorder { get; set; }
            /// <summary>
            /// Cell order matters: a cell's index becomes its owner id, and a later cell covering
            /// the same slot overwrites an earlier one.
            /// </summary>
            public List<PreviewCellModel> Cells { get; set; } = new List<PreviewCellModel>();
        }

        /// <summary>
        /// One cell in a preview table; spans default to 1 and alignment to "Center", and a null
        /// fill, brush or font gets a default when rendered.
        /// </summary>
        private sealed class PreviewCellModel
        {
            public int Row { get; set; }
            public int Column { get; set; }
            public int RowSpan { get; set; } = 1;
            public int ColumnSpan { get; set; } = 1;
            public string Text { get; set; }
            public System.Windows.Media.Brush Fill { get; set; }
            public FormattedExportFontStyle Font { get; set; }
            public System.Windows.Media.Brush FontBrush { get; set; }
            public string HorizontalAlignment { get; set; } = "Center";
            public string VerticalAlignment { get; set; } = "Center";
        }

        /// <summary>
        /// A Grid holding four stacked, non-hit-testable layers in draw order: cell backgrounds,
        /// text, inner border lines, outer frame. Borders sit on Canvas layers in absolute
        /// coordinates computed from the current size, so they are rebuilt whenever the size
        /// changes.
        /// </summary>
        private sealed class PreviewTableControl : System.Windows.Controls.Grid
        {
            private readonly System.Windows.Controls.Grid _backgroundLayer;
            private readonly System.Windows.Controls.Grid _contentLayer;
            private readonly System.Windows.Controls.Canvas _internalBorderLayer;
            private readonly System.Windows.Controls.Canvas _outerBorderLayer;

            private PreviewTableModel _model;
            /// <summary>
            /// For each grid slot, the index into _model.Cells of the cell covering it, or -1 when
            /// none; inner lines are drawn only between slots with different owners.
            /// </summary>
            private int[,] _ownerMap;

            public PreviewTableControl()
            {
                _backgroundLayer = new System.Windows.Controls.Grid
                {
                    IsHitTestVisible = false
                };

                _contentLayer = new System.Windows.Controls.Grid
                {
                    IsHitTestVisible = false
                };

                _internalBorderLayer = new System.Windows.Controls.Canvas
                {
                    IsHitTestVisible = false
                };

                _outerBorderLayer = new System.Windows.Controls.Canvas
                {
                    IsHitTestVisible = false
                };

                // Clipping keeps strokes on the outer edge from drawing outside the control.
                ClipToBounds = true;

                Children.Add(_backgroundLayer);
                Children.Add(_contentLayer);
                Children.Add(_internalBorderLayer);
                Children.Add(_outerBorderLayer);

                // Border coordinates depend on ActualWidth and ActualHeight, so every resize
                // redraws them.
                SizeChanged += (_, __) => RedrawBorders();
            }

            /// <summary>
            /// Rebuilds the fill and text layers and the owner map, then draws the borders at once.
            /// If the control has not been laid out yet, the border pass exits and the SizeChanged
            /// handler draws them later.
            /// </summary>
            public void Render(PreviewTableModel model)
            {
                _model = model;

                BuildTableLayers();
                RedrawBorders();
            }

            /// <summary>
            /// Clears both grid layers, then for a valid model adds equal star rows and columns. It
            /// then places one Border and one TextBlock per cell at the same row, column and spans,
            /// recording in _ownerMap which slots each cell covers. A null or empty model leaves
            /// the layers empty.
            /// </summary>
            private void BuildTableLayers()
            {
                _backgroundLayer.Children.Clear();
                _contentLayer.Children.Clear();

                _backgroundLayer.RowDefinitions.Clear();
                _backgroundLayer.ColumnDefinitions.Clear();

                _contentLayer.RowDefinitions.Clear();
                _contentLayer.ColumnDefinitions.Clear();

                // On this early return _ownerMap keeps its previous contents; RedrawBorders then
                // exits on the same check.
                if (_model == null || _model.Rows <= 0 || _model.Columns <= 0)
                {
                    return;
                }

                for (var r = 0; r < _model.Rows; r++)
                {
                    _backgroundLayer.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
                    {
                        Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                    });

                    _contentLayer.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
                    {
                        Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                    });
                }

                for (var c = 0; c < _model.Columns; c++)
                {
                    _backgroundLayer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                    {
                        Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                    });

                    _contentLayer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                    {
                        Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                    });
                }

                // Every slot starts at -1, so gaps not covered by any cell count as having no
                // owner.
                _ownerMap = new int[_model.Rows, _model.Columns];

                for (var r = 0; r < _model.Rows; r++)
                {
                    for (var c = 0; c < _model.Columns; c++)
                    {
                        _ownerMap[r, c] = -1;
                    }
                }

                for (var i = 0; i < _model.Cells.Count; i++)
                {
                    var cell = _model.Cells[i];
                    // Spans under 1 are treated as 1.
                    var rowSpan = System.Math.Max(1, cell.RowSpan);
                    var columnSpan = System.Math.Max(1, cell.ColumnSpan);

                    var border = new System.Windows.Controls.Border
                    {
                        Background = cell.Fill ?? System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new System.Windows.Thickness(0)
                    };

                    System.Windows.Controls.Grid.SetRow(border, cell.Row);
                    System.Windows.Controls.Grid.SetColumn(border, cell.Column);
                    System.Windows.Controls.Grid.SetRowSpan(border, rowSpan);
                    System.Windows.Controls.Grid.SetColumnSpan(border, columnSpan);
                    _backgroundLayer.Children.Add(border);

                    // A missing font falls back to Arial 11, regular and upright, and a missing
                    // brush to black text.
                    var textBlock = new System.Windows.Controls.TextBlock
                    {
                        Text = cell.Text ?? string.Empty,
                        Foreground = cell.FontBrush ?? System.Windows.Media.Brushes.Black,
                        TextAlignment = TextAlignmentFor(cell.HorizontalAlignment),
                        HorizontalAlignment = HorizontalAlignmentFor(cell.HorizontalAlignment),
                        VerticalAlignment = VerticalAlignmentFor(cell.VerticalAlignment),
                        Margin = new System.Windows.Thickness(4, 2, 4, 2),
                        FontFamily = new System.Windows.Media.FontFamily(cell.Font?.FontFamily ?? "Arial"),
                        FontSize = cell.Font?.FontSize ?? 11,
                        FontWeight = cell.Font?.Bold == true
                            ? System.Windows.FontWeights.Bold
                            : System.Windows.FontWeights.Normal,
                        FontStyle = cell.Font?.Italic == true
                            ? System.Windows.FontStyles.Italic
                            : System.Windows.FontStyles.Normal
                    };

                    System.Windows.Controls.Grid.SetRow(textBlock, cell.Row);
                    System.Windows.Controls.Grid.SetColumn(textBlock, cell.Column);
                    System.Windows.Controls.Grid.SetRowSpan(textBlock, rowSpan);
                    System.Windows.Controls.Grid.SetColumnSpan(textBlock, columnSpan);
                    _contentLayer.Children.Add(textBlock);

                    // Spans running past the table edge are clipped for the owner map. Example: a
                    // cell at column 2 with column span 3 in a 3-column table marks only column 2.
                    var maxRow = System.Math.Min(_model.Rows, cell.Row + rowSpan);
                    var maxColumn = System.Math.Min(_model.Columns, cell.Column + columnSpan);

                    for (var r = cell.Row; r < maxRow; r++)
                    {
                        for (var c = cell.Column; c < maxColumn; c++)
                        {
                            _ownerMap[r, c] = i;
                        }
                    }
                }
            }

            /// <summary>
            /// Draws the inner vertical lines, then the inner horizontal lines, then the outer
            /// frame, using slot edges at equal fractions of the current size. Nothing is drawn for
            /// an empty model or a control with no size.
            /// </summary>
            private void RedrawBorders()
            {
                _internalBorderLayer.Children.Clear();
                _outerBorderLayer.Children.Clear();

                if (_model == null || _model.Rows <= 0 || _model.Columns <= 0)
                {
                    return;
                }

                if (ActualWidth <= 0 || ActualHeight <= 0)
                {
                    return;
                }

                // Edge positions, one more than the number of slots. Example: a width of 300 and 3
                // columns give 0, 100, 200, 300.
                var x = new double[_model.Columns + 1];
                var y = new double[_model.Rows + 1];

                for (var c = 0; c <= _model.Columns; c++)
                {
                    x[c] = ActualWidth * c / _model.Columns;
                }

                for (var r = 0; r <= _model.Rows; r++)
                {
                    y[r] = ActualHeight * r / _model.Rows;
                }

                // Between each pair of horizontally adjacent slots, a vertical segment one row
                // high is drawn only if the two slots belong to different cells. In the header
                // preview, row 0 at c=1 has owners 0 and 0 and is skipped, while row 1 has 2 and 3
                // and gets a line.
                for (var c = 1; c < _model.Columns; c++)
                {
                    for (var r = 0; r < _model.Rows; r++)
                    {
                        var left = _ownerMap?[r, c - 1] ?? -1;
                        var right = _ownerMap?[r, c] ?? -1;

                        if (left == right)
                        {
                            continue;
                        }

                        DrawLine(_internalBorderLayer, x[c], y[r], x[c], y[r + 1], _model.InnerVerticalBorder);
                    }
                }

                // Same test for vertically adjacent slots. In the header preview at r=1, columns 0
                // and 1 differ (0 against 2, 0 against 3) and get lines, while column 2 is owned
                // by the row-spanning cell 1 in both rows and is skipped.
                for (var r = 1; r < _model.Rows; r++)
                {
                    for (var c = 0; c < _model.Columns; c++)
                    {
                        var upper = _ownerMap?[r - 1, c] ?? -1;
                        var lower = _ownerMap?[r, c] ?? -1;

                        if (upper == lower)
                        {
                            continue;
                        }

                        DrawLine(_internalBorderLayer, x[c], y[r], x[c + 1], y[r], _model.InnerHorizontalBorder);
                    }
                }

                // The outer frame covers the whole control and sits on the top layer.
                DrawRectangle(
                    _outerBorderLayer,
                    0,
                    0,
                    ActualWidth,
                    ActualHeight,
                    _model.OuterBorder);
            }

            /// <summary>
            /// Adds one black line segment with the thickness for style; a thickness of zero, as
            /// for None, adds nothing.
            /// </summary>
            private static void DrawLine(
                System.Windows.Controls.Canvas target,
                double x1,
                double y1,
                double x2,
                double y2,
                FormattedBorderStyle style)
            {
                var thickness = BorderThicknessFor(style);

                if (thickness <= 0)
                {
                    return;
                }

                var line = new System.Windows.Shapes.Line
                {
                    X1 = x1,
                    Y1 = y1,
                    X2 = x2,
                    Y2 = y2,
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = thickness,
                    SnapsToDevicePixels = true
                };

                if (style == FormattedBorderStyle.Dashed)
                {
                    // WPF dash lengths are multiples of the stroke thickness, so this gives dashes
                    // 3 thickness units long with gaps of 2.
                    line.StrokeDashArray = new System.Windows.Media.DoubleCollection(new[] { 3.0, 2.0 });
                }

                target.Children.Add(line);
            }

            /// <summary>
            /// Adds a black rectangle with a transparent fill at (x, y) using the style's
            /// thickness, clamping negative sizes to 0; None adds nothing.
            /// </summary>
            private static void DrawRectangle(
                System.Windows.Controls.Canvas target,
                double x,
                double y,
                double width,
                double height,
                FormattedBorderStyle style)
            {
                var thickness = BorderThicknessFor(style);

                if (thickness <= 0)
                {
                    return;
                }

                var rectangle = new System.Windows.Shapes.Rectangle
                {
                    Width = System.Math.Max(0, width),
                    Height = System.Math.Max(0, height),
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = thickness,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    SnapsToDevicePixels = true
                };

                if (style == FormattedBorderStyle.Dashed)
                {
                    rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new[] { 3.0, 2.0 });
                }

                System.Windows.Controls.Canvas.SetLeft(rectangle, x);
                System.Windows.Controls.Canvas.SetTop(rectangle, y);
                target.Children.Add(rectangle);
            }
        }
        /// <summary>
        /// A single 1x1 cell with the title fill, font and alignment, and only an outer border.
        /// </summary>
        private void RenderTitlePreview()
        {
            var text = _loc.T("settings.preview.text", "Example");

            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.TitleStyle.OuterBorder,
                InnerHorizontalBorder = FormattedBorderStyle.None,
                InnerVerticalBorder = FormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0,
                        Column = 0,
                        RowSpan = 1,
                        ColumnSpan = 1,
                        Text = text,
                        Fill = ToBrush(_styleSettings.TitleStyle.FillHex),
                        Font = _styleSettings.TitleStyle.Font,
                        FontBrush = ToBrush(_styleSettings.TitleStyle.FontColorHex),
                        HorizontalAlignment = _styleSettings.TitleStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TitleStyle.VerticalAlignment
                    }
                }
            };

            _titlePreviewTable.Render(model);
        }

        /// <summary>
        /// Same 1x1 layout as the title preview, using the footer style.
        /// </summary>
        private void RenderFooterPreview()
        {
            var text = _loc.T("settings.preview.text", "Example");

            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.FooterStyle.OuterBorder,
                InnerHorizontalBorder = FormattedBorderStyle.None,
                InnerVerticalBorder = FormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0,
                        Column = 0,
                        RowSpan = 1,
                        ColumnSpan = 1,
                        Text = text,
                        Fill = ToBrush(_styleSettings.FooterStyle.FillHex),
                        Font = _styleSettings.FooterStyle.Font,
                        FontBrush = ToBrush(_styleSettings.FooterStyle.FontColorHex),
                        HorizontalAlignment = _styleSettings.FooterStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.FooterStyle.VerticalAlignment
                    }
                }
            };

            _footerPreviewTable.Render(model);
        }

        /// <summary>
        /// A 2x3 header sample with a cell spanning two columns on top, a cell spanning two rows on
        /// the right and two single cells below, so both merged and plain header borders show. One
        /// InnerBorder style drives both inner directions. The owner map comes out as row 0: 0, 0,
        /// 1 and row 1: 2, 3, 1.
        /// </summary>
        private void RenderHeaderPreview()
        {
            var text = _loc.T("settings.preview.text", "Example");
            var headerFont = _styleSettings.TableHeaderStyle.Font;
            var headerFillBrush = ToBrush(_styleSettings.TableHeaderStyle.FillHex);
            var headerFontBrush = ToBrush(_styleSettings.TableHeaderStyle.FontColorHex);

            var model = new PreviewTableModel
            {
                Rows = 2,
                Columns = 3,
                OuterBorder = _styleSettings.TableHeaderStyle.OuterBorder,
                InnerHorizontalBorder = _styleSettings.TableHeaderStyle.InnerBorder,
                InnerVerticalBorder = _styleSettings.TableHeaderStyle.InnerBorder,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0,
                        Column = 0,
                        ColumnSpan = 2,
                        RowSpan = 1,
                        Text = text,
                        Fill = headerFillBrush,
                        Font = headerFont,
                        FontBrush = headerFontBrush,
                        HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment
                    },
                    new PreviewCellModel
                    {
                        Row = 0,
                        Column = 2,
                        ColumnSpan = 1,
                        RowSpan = 2,
                        Text = text,
                        Fill = headerFillBrush,
                        Font = headerFont,
                        FontBrush = headerFontBrush,
                        HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment
                    },
                    new PreviewCellModel
                    {
                        Row = 1,
                        Column = 0,
                        ColumnSpan = 1,
                        RowSpan = 1,
                        Text = text,
                        Fill = headerFillBrush,
                        Font = headerFont,
                        FontBrush = headerFontBrush,
                        HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment
                    },
                    new PreviewCellModel
                    {
                        Row = 1,
                        Column = 1,
                        ColumnSpan = 1,
                        RowSpan = 1,
                        Text = text,
                        Fill = headerFillBrush,
                        Font = headerFont,
                        FontBrush = headerFontBrush,
                        HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment
                    }
                }
            };

            _headerPreviewTable.Render(model);
        }

        /// <summary>
        /// Nine cells in a 3x3 grid using the data row style; alignment is fixed at center here
        /// rather than taken from the settings.
        /// </summary>
        private void RenderDataPreview()
        {
            var text = _loc.T("settings.preview.text", "Example");

            var cells = new List<PreviewCellModel>(9);

            for (var r = 0; r < 3; r++)
            {
                for (var c = 0; c < 3; c++)
                {
                    // With striping on, only row index 1 is odd, so it alone uses the stripe fill
                    // while rows 0 and 2 use the normal fill.
                    var isStripe = _styleSettings.DataRowStyle.EnableStriping && (r % 2 == 1);

                    cells.Add(new PreviewCellModel
                    {
                        Row = r,
                        Column = c,
                        RowSpan = 1,
                        ColumnSpan = 1,
                        Text = text,
                        Fill = isStripe
                            ? ToBrush(_styleSettings.DataRowStyle.StripeFillHex)
                            : ToBrush(_styleSettings.DataRowStyle.NormalFillHex),
                        Font = _styleSettings.DataRowStyle.Font,
                        FontBrush = ToBrush(_styleSettings.DataRowStyle.FontColorHex),
                        HorizontalAlignment = "Center",
                        VerticalAlignment = "Center"
                    });
                }
            }

            var model = new PreviewTableModel
            {
                Rows = 3,
                Columns = 3,
                OuterBorder = _styleSettings.DataRowStyle.OuterBorder,
                InnerHorizontalBorder = _styleSettings.DataRowStyle.InnerHorizontalBorder,
                InnerVerticalBorder = _styleSettings.DataRowStyle.InnerVerticalBorder,
                Cells = cells
            };

            _dataPreviewTable.Render(model);
        }

        /// <summary>
        /// Trimmed and case-insensitive: " Left " gives Left, "right" gives Right, and null or any
        /// other text gives Center.
        /// </summary>
        private static HorizontalAlignment HorizontalAlignmentFor(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left":
                    return HorizontalAlignment.Left;
                case "right":
                    return HorizontalAlignment.Right;
                default:
                    return HorizontalAlignment.Center;
            }
        }

        /// <summary>
        /// Same rule for the vertical axis: top and bottom are recognized, and anything else gives
        /// Center.
        /// </summary>
        private static System.Windows.VerticalAlignment VerticalAlignmentFor(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "top":
                    return System.Windows.VerticalAlignment.Top;
                case "bottom":
                    return System.Windows.VerticalAlignment.Bottom;
                default:
                    return System.Windows.VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Mirrors HorizontalAlignmentFor for the text inside the block, so its lines follow the
        /// same side as the block itself.
        /// </summary>
        private static System.Windows.TextAlignment TextAlignmentFor(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left":
                    return System.Windows.TextAlignment.Left;
                case "right":
                    return System.Windows.TextAlignment.Right;
                default:
                    return System.Windows.TextAlignment.Center;
            }
        }

        /// <summary>
        /// Stroke width per style: None 0, ThinSolid and Dashed 1, MediumSolid 2, ThickSolid 3, and
        /// any other value 1. A result of 0 makes DrawLine and DrawRectangle skip drawing.
        /// </summary>
        private static double BorderThicknessFor(FormattedBorderStyle style)
        {
            switch (style)
            {
                case FormattedBorderStyle.None:
                    return 0;
                case FormattedBorderStyle.ThinSolid:
                    return 1;
                case FormattedBorderStyle.MediumSolid:
                    return 2;
                case FormattedBorderStyle.ThickSolid:
                    return 3;
                case FormattedBorderStyle.Dashed:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Transparent for None, black for every other style.
        /// </summary>
        private static System.Windows.Media.Brush BorderBrushFor(FormattedBorderStyle style)
        {
            return style == FormattedBorderStyle.None
                ? System.Windows.Media.Brushes.Transparent
                : System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// Parses color text into a brush; any conversion failure, such as malformed or null text,
        /// yields white instead of throwing.
        /// </summary>
        private static System.Windows.Media.Brush ToBrush(string hex)
        {
            try
            {
                return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            }
            catch
            {
                return System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Replaces the working styles with the defaults; like editor changes, they reach storage
        /// only on Save.
        /// </summary>
        private void ResetFormattingButton_Click(object sender, RoutedEventArgs e)
        {
            _styleSettings = FormattedExportStyleSettings.CreateDefault();
            RenderAllPreviews();
        }

        /// <summary>
        /// Adapts a raw window handle to the WinForms owner interface so the folder dialog opens
        /// owned by this WPF window.
        /// </summary>
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;

            public Win32Window(IntPtr handle) { _handle = handle; }
            public IntPtr Handle => _handle;
        }
    }
}
