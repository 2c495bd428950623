/*
 * Runs a WPF settings dialog for general options (language, theme, sorting, default folder). In
 * Deliver mode with a Revit document, it also edits the project's export styles, compare
 * formatting styles and paper formats. The short constructor builds the UI with default styles.
 * The document constructor chains to it, loads project and local settings, and redoes the setup
 * that depends on them. Resets, compare edits and paper ticks update the in-memory project
 * settings at once through SaveProjectSettings. Save validates input, stores the rest and exposes
 * results in AppliedSettings and AppliedProjectSettings. The nested PreviewTableControl draws each
 * style as a small bordered table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using Microsoft.WindowsAPICodePack.Dialogs;
using Autodesk.Revit.DB;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using System.Windows.Controls;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using Grid = System.Windows.Controls.Grid;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Text source for generic labels; _deliverLoc below is loaded for the same language with
        /// the "dlvr" set and overrides some of those labels in Deliver mode.
        /// </summary>
        private readonly FlowLocalization _loc;
        private readonly AlnoRexLocalization _deliverLoc;
        /// <summary>
        /// Locale that _loc actually loaded. Save compares the effective locale with it to report
        /// languageChanged, and the language combo compares the chosen locale with it to show the
        /// restart hint.
        /// </summary>
        private readonly FlowLocale _activeLocale;
        /// <summary>
        /// Locale used when the user picks Auto (a null selection); Save substitutes it before
        /// computing languageChanged.
        /// </summary>
        private readonly FlowLocale _autoResolvedLocale;
        /// <summary>
        /// Decides which tabs and labels show and where Save writes: Deliver mode with a document
        /// writes Deliver local and project settings, every other case goes through
        /// FlowSettingsStore.
        /// </summary>
        private readonly SettingsWindowMode _mode;
        /// <summary>
        /// Live export styles that all previews render from. OpenStyleEditor swaps this reference
        /// to a working copy while editing and back to the earlier object on cancel, so no code
        /// should keep an old reference across an edit.
        /// </summary>
        private DeliverFormattedExportStyleSettings _styleSettings;
        /// <summary>
        /// One preview control per style section, created by InitializePreviewControls and placed
        /// in the matching XAML host grid; each Render call replaces what it shows.
        /// </summary>
        private PreviewTableControl _titlePreviewTable;
        private PreviewTableControl _headerPreviewTable;
        private PreviewTableControl _dataPreviewTable;
        private PreviewTableControl _groupHeaderPreviewTable;
        private PreviewTableControl _footerPreviewTable;
        private PreviewTableControl _tableFooterPreviewTable;
        private PreviewTableControl _unknownPreviewTable;
        /// <summary>
        /// Set once WirePaperFormatAutosaveHandlers has attached handlers, so a second
        /// InitializeProjectSettingsTab call does not subscribe the checkboxes twice and save twice
        /// per click.
        /// </summary>
        private bool _paperFormatHandlersWired;
        /// <summary>
        /// Null when the short constructor is used; every project-settings path checks it before
        /// touching the project tab.
        /// </summary>
        private readonly Document? _deliverDocument;
        private readonly DeliverProjectSettingsService? _deliverProjectSettingsService;
        /// <summary>
        /// Working project settings: loaded from the document, replaced by a new object when
        /// loading fails, and handed back through AppliedProjectSettings on Save.
        /// </summary>
        private DLVRProjectSettings? _deliverProjectSettings;
        private readonly DeliverLocalSettingsService? _deliverLocalSettingsService;
        /// <summary>
        /// Null until the document constructor normalizes it, so code reading it during
        /// InitializeWithLocalization sees null.
        /// </summary>
        private DeliverLocalSettings? _deliverLocalSettings;
        /// <summary>
        /// Starts true so selection and checkbox events raised while the constructors fill controls
        /// are ignored. InitializeWithLocalization clears it, and later helpers raise it for a
        /// while and restore the earlier value.
        /// </summary>
        private bool _isInitializing = true;

		/// <summary>
		/// Set only after Save passes validation and storage; left unassigned on Cancel, title bar
		/// close or project reset.
		/// </summary>
		public FlowSettingsApplyResult AppliedSettings { get; private set; }
		/// <summary>
		/// Set on Save only in Deliver mode with a document and project settings service; otherwise
		/// it stays null.
		/// </summary>
		public DLVRProjectSettings? AppliedProjectSettings { get; private set; }
		/// <summary>
		/// True only when the reset-project confirmation was accepted. The window then closes with
		/// DialogResult false, so callers must check this flag, not the dialog result, to see a
		/// reset request.
		/// </summary>
		public bool ResetProjectConfirmed { get; private set; }

        /// <summary>
        /// Builds the window without a document: project and local settings stay null, the project
        /// tab is not filled, and all UI setup runs in InitializeWithLocalization.
        /// </summary>
        public SettingsWindow(
            Window owner,
            FlowLocalization localization,
            FlowLocale autoResolvedLocale,
            SettingsWindowMode mode = SettingsWindowMode.Deliver)
        {
            // Creates the named XAML elements; every later line in both constructors writes to
            // them, so this must stay first.
            InitializeComponent();
            Owner = owner;
            _mode = mode;
            _deliverDocument = null;
            _deliverProjectSettingsService = null;
            _deliverLocalSettingsService = null;
            _deliverLocalSettings = null;
            // A null localization falls back to a Czech load, so _loc is never null for the T
            // calls below.
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            // Loads the "dlvr" text set for the language _loc loaded, converting the Flow locale
            // to the shared locale type first.
            _deliverLoc = AlnoRexLocalization.Load(FlowAppUiSettingsStore.ToSharedLocale(_loc.LoadedLocale), "dlvr");
            _activeLocale = _loc.LoadedLocale;
            _autoResolvedLocale = autoResolvedLocale;
            // Must run after the fields above are set, because it reads _loc, _deliverLoc, _mode
            // and _deliverLocalSettings.
            InitializeWithLocalization();
        }

        /// <summary>
        /// Runs the short constructor first, so the whole UI already exists with default styles.
        /// This body then loads per-project and per-user Deliver settings and reapplies the parts
        /// of the UI that depend on them.
        /// </summary>
        public SettingsWindow(
            Window owner,
            FlowLocalization localization,
            FlowLocale autoResolvedLocale,
            Document deliverDocument,
            DeliverLocalSettingsService deliverLocalSettingsService,
            DeliverLocalSettings deliverLocalSettings,
            SettingsWindowMode mode = SettingsWindowMode.Deliver)
            : this(owner, localization, autoResolvedLocale, mode)
        {
            _deliverDocument = deliverDocument;
            // The project settings service is created only when a document is given; both are
            // checked together before loading.
            _deliverProjectSettingsService = deliverDocument is null ? null : new DeliverProjectSettingsService();
            _deliverLocalSettingsService = deliverLocalSettingsService;
            // A null argument is replaced by defaults and the result is normalized, so
            // _deliverLocalSettings is non-null from here on.
            _deliverLocalSettings = DeliverLocalSettingsService.Normalize(deliverLocalSettings ?? DeliverLocalSettingsService.CreateDefault());
            if (_deliverDocument is not null && _deliverProjectSettingsService is not null)
            {
                // On success _deliverProjectSettings holds what was stored; on failure the else
                // branch substitutes a new object so later code has something to modify.
                if (_deliverProjectSettingsService.TryLoad(_deliverDocument, out _deliverProjectSettings, out var loadError))
                {
                    DLVRLogService.Info("Deliver project settings loaded in SettingsWindow.");
                    // Reads the export styles kept inside the project settings; a null result
                    // keeps the default styles set by InitializeWithLocalization.
                    var exportFormatting = DeliverFormattedExportSettingsStore.GetFromProjectSettings(_deliverProjectSettings);
                    if (exportFormatting is not null)
                    {
                        _styleSettings = exportFormatting;
                        // Stored styles may lack sections, so they are filled before any preview
                        // reads them.
                        NormalizeStyleSettings();
                        DLVRLogService.Info("Deliver formatted export style settings loaded from project storage.");
                    }
                    // Logs the schema version and whether export and compare formatting were
                    // present, to show what the document carried when the window opened.
                    DLVRLogService.Info($"Deliver settings open | schemaVersion={_deliverProjectSettings?.SchemaVersion} | hasExportFormatting={!string.IsNullOrWhiteSpace(_deliverProjectSettings?.FormattedExportStyleSettingsJson)} | hasCompareFormatting={_deliverProjectSettings?.CompareFormatting != null}");
                }
                else
                {
                    // The load error is only logged; the window still opens, with empty project
                    // settings that later steps fill with defaults.
                    DLVRLogService.Warn("Deliver project settings load failed in SettingsWindow: " + loadError);
                    _deliverProjectSettings = new DLVRProjectSettings();
                }
            }

            // Width is normalized again because loaded styles may carry an out-of-range value. The
            // box and previews are then refreshed so they show the loaded styles instead of the
            // defaults drawn earlier.
            _styleSettings.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(_styleSettings.MaxColumnWidth);
            MaxColumnWidthBox.Text = _styleSettings.MaxColumnWidth.ToString();
            RenderAllPreviews();
            if (_mode == SettingsWindowMode.Deliver)
            {
                // The same call made by ApplyWindowMode during the short constructor returned
                // early with no document; now it fills the project tab.
                InitializeProjectSettingsTab();
            }
            // Repeats the language, theme, list sorting, folder and debug selections with the
            // local settings that now exist.
            ApplyDeliverLocalSettingsToUi();
        }

        /// <summary>
        /// Performs the setup that needs no document, in a fixed order: theme, help routing,
        /// default styles, preview controls, texts, combo items, selections, previews and tab
        /// visibility. It ends by clearing _isInitializing so later user changes reach the
        /// handlers.
        /// </summary>
        private void InitializeWithLocalization()
        {
            ApplyThemeFromRevit();
            // The locale callback is evaluated when help is requested, not now; ToKbLocale turns
            // the locale into a short code, with Czech when _loc is null.
            AlnoRex.Licensing.ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                null,
                null);
            // Defaults are set here so previews always have styles to render, even when no
            // document supplies stored ones.
            _styleSettings = DeliverFormattedExportStyleSettings.CreateDefault();
            NormalizeStyleSettings();
            InitializePreviewControls();
            ApplyLocalizedTexts();
            // Combo items must exist before SelectLanguage and SelectThemeMode below, which search
            // them by Tag.
            PopulateLanguageComboBox();
            PopulateThemeComboBox();

            if (_mode == SettingsWindowMode.Deliver)
            {
                // During construction _deliverLocalSettings is still null here.
                // ApplyDeliverLocalSettingsToUi repeats these selections once the document
                // constructor has stored local settings. A null language selects the Auto item.
                SelectLanguage(DeliverLocalSettingsService.ResolveLanguage(_deliverLocalSettings) is { } sharedLocale
                    ? FlowAppUiSettingsStore.ToFlowLocale(sharedLocale)
                    : null);
                // Element sorting comes from FlowSettingsStore in both modes; in Deliver mode its
                // radios are hidden later by ApplyWindowMode.
                SelectElementSortMode(FlowSettingsStore.GetElementSortMode());
                // Only the text BrowserOrganization, in any letter case, selects browser order;
                // null or any other value selects alphabetical.
                SelectScheduleSortMode(string.Equals(_deliverLocalSettings?.DefaultListSorting, "BrowserOrganization", StringComparison.OrdinalIgnoreCase)
                    ? FlowScheduleSortMode.BrowserOrganization
                    : FlowScheduleSortMode.Alphabetical);
                SelectThemeMode(FlowAppUiSettingsStore.ToFlowTheme(DeliverLocalSettingsService.ResolveTheme(_deliverLocalSettings)));
                // A missing output directory shows as an empty box, which Save accepts.
                DefaultSaveDirBox.Text = _deliverLocalSettings?.DefaultOutputDirectory ?? string.Empty;
            }
            else
            {
                // Outside Deliver mode every selection comes from FlowSettingsStore.
                SelectLanguage(FlowSettingsStore.GetLanguage());
                SelectElementSortMode(FlowSettingsStore.GetElementSortMode());
                SelectScheduleSortMode(FlowSettingsStore.GetScheduleSortMode());
                SelectThemeMode(FlowSettingsStore.GetThemeMode());
                // The folder comes from the shared FlowSettings instance; null shows as an empty
                // box.
                DefaultSaveDirBox.Text = AlnoRex.Utils.FlowSettings.Instance.DefaultSaveDirectory ?? string.Empty;
            }
            // Filled from FlowSettingsStore in every mode. Save still parses this box in Deliver
            // mode, where it is hidden, so a valid number must be here.
            MinCommentRowsBox.Text = FlowSettingsStore.GetMinCommentRowsForFlush().ToString();
            _styleSettings.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(_styleSettings.MaxColumnWidth);
            MaxColumnWidthBox.Text = _styleSettings.MaxColumnWidth.ToString();
            RenderAllPreviews();
            // Runs after texts and selections because it only changes visibility and, in Deliver
            // mode, tries to fill the project tab.
            ApplyWindowMode();
            _isInitializing = false;
        }

        /// <summary>
        /// Creates fresh preview controls and makes each the only child of its XAML host grid. The
        /// Render methods write to these fields, so they must run after this.
        /// </summary>
        private void InitializePreviewControls()
        {
            _titlePreviewTable = new PreviewTableControl();
            _headerPreviewTable = new PreviewTableControl();
            _dataPreviewTable = new PreviewTableControl();
            _groupHeaderPreviewTable = new PreviewTableControl();
            _footerPreviewTable = new PreviewTableControl();
            _tableFooterPreviewTable = new PreviewTableControl();
            _unknownPreviewTable = new PreviewTableControl();

            // Clearing first leaves exactly one preview per host grid.
            TitlePreviewGrid.Children.Clear();
            TitlePreviewGrid.Children.Add(_titlePreviewTable);
            HeaderPreviewGrid.Children.Clear();
            HeaderPreviewGrid.Children.Add(_headerPreviewTable);
            DataPreviewGrid.Children.Clear();
            DataPreviewGrid.Children.Add(_dataPreviewTable);
            GroupHeaderPreviewGrid.Children.Clear();
            GroupHeaderPreviewGrid.Children.Add(_groupHeaderPreviewTable);
            FooterPreviewGrid.Children.Clear();
            FooterPreviewGrid.Children.Add(_footerPreviewTable);
            TableFooterPreviewGrid.Children.Clear();
            TableFooterPreviewGrid.Children.Add(_tableFooterPreviewTable);
            UnknownPreviewGrid.Children.Clear();
            UnknownPreviewGrid.Children.Add(_unknownPreviewTable);
        }

        /// <summary>
        /// Writes generic labels first and then, in Deliver mode, overwrites some of them with
        /// "dlvr" texts. The later assignment wins, so moving the Deliver block above the generic
        /// lines would lose those overrides.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            TitleBarText.Text = _loc.T("settings.window_title", "Settings");
            MainSettingsTab.Header = _loc.T("settings.tab.main", "Main settings");
            FormattingTab.Header = DeliverFormattingT("settings.tab.formatting", "Formatting");
            FormattingDescriptionText.Text = DeliverFormattingT("settings.formatting.description", "Formatted export appearance editor with live preview.");
            MaxColumnWidthLabel.Text = DeliverFormattingT("settings.formatting.max_column_width", "Maximum column width:");
            TitleStyleCardTitle.Text = DeliverFormattingT("settings.formatting.title", "Title");
            HeaderStyleCardTitle.Text = DeliverFormattingT("settings.formatting.header", "Table Header");
            DataStyleCardTitle.Text = DeliverFormattingT("settings.formatting.data", "Data Rows");
            GroupHeaderStyleCardTitle.Text = DeliverFormattingT("settings.formatting.group_header", "Group Header");
            FooterStyleCardTitle.Text = DeliverFormattingT("settings.formatting.group_footer", "Footer");
            TableFooterStyleCardTitle.Text = DeliverFormattingT("settings.formatting.table_footer", "Table Footer");
            UnknownStyleCardTitle.Text = DeliverFormattingT("settings.formatting.unknown", "Unknown Row");
            TitleEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            HeaderEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            DataEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            GroupHeaderEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            FooterEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            TableFooterEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            UnknownEditButton.Content = DeliverFormattingT("settings.formatting.edit", "Edit");
            LanguageLabel.Text = _loc.T("settings.language_label", "Language:");
            ThemeLabel.Text = _loc.T("settings.theme_label", "Theme:");
            ElementSortLabel.Text = _loc.T("settings.element_sort_label", "Default element sorting:");
            SortByElementIdRadio.Content = _loc.T("settings.sort.by_element_id", "By Element ID");
            SortByTableSettingsRadio.Content = _loc.T("settings.sort.by_table_settings", "By table settings");
            ScheduleSortLabel.Text = _loc.T("settings.schedule_sort_label", "Default schedule list view:");
            ScheduleSortAlphabeticalRadio.Content = _loc.T("settings.schedule_sort.alphabetical", "ABC");
            ScheduleSortBrowserRadio.Content = _loc.T("settings.schedule_sort.browser", "Revit browser order");
            // Besides relabeling, this block sets the text of every per-card reset button,
            // including the four compare style reset buttons on the project tab.
            if (_mode == SettingsWindowMode.Deliver)
            {
                GroupHeaderStyleCardTitle.Text = _deliverLoc.T("DLVR_FormatCard_GroupHeader", "Group Header");
                FooterStyleCardTitle.Text = _deliverLoc.T("DLVR_FormatCard_Footer", "Footer");
                ScheduleSortLabel.Text = _deliverLoc.T("DLVR_DefaultListGrouping", "Default list grouping");
                ScheduleSortAlphabeticalRadio.Content = _deliverLoc.T("DLVR_DefaultListGrouping_Alphabetical", "Alphabetical");
                ScheduleSortBrowserRadio.Content = _deliverLoc.T("DLVR_DefaultListGrouping_RevitBrowser", "Revit browser organization");
                var resetFormattingCardText = _deliverLoc.T("DLVR_ResetFormattingCard", "Reset");
                TitleResetButton.Content = resetFormattingCardText;
                HeaderResetButton.Content = resetFormattingCardText;
                DataResetButton.Content = resetFormattingCardText;
                GroupHeaderResetButton.Content = resetFormattingCardText;
                FooterResetButton.Content = resetFormattingCardText;
                TableFooterResetButton.Content = resetFormattingCardText;
                UnknownResetButton.Content = resetFormattingCardText;
                ChangedCellResetButton.Content = resetFormattingCardText;
                ChangedRowResetButton.Content = resetFormattingCardText;
                AddedRowResetButton.Content = resetFormattingCardText;
                DeletedRowResetButton.Content = resetFormattingCardText;
                // The danger zone texts are set only here; ApplyWindowMode controls whether the
                // project tab they belong to is visible.
                DangerZoneLabel.Text = _deliverLoc.T("DLVR_DangerZone", "Danger Zone");
                ResetProjectDataDescription.Text = _deliverLoc.T("DLVR_ResetProjectDataDescription", "Remove all snapshots and saved Deliver formatting settings from this RVT file.");
                ResetProjectDataButton.Content = _deliverLoc.T("DLVR_ResetProjectData", "Reset this RVT file...");
            }
            DefaultSaveDirLabel.Text = _loc.T("settings.default_save_dir_label", "Default save directory:");
            BrowseButton.Content = _loc.T("settings.btn_browse", "Browse...");
            DefaultSaveDirHint.Text = _loc.T("settings.default_save_dir_hint", "If empty, last used folder is used.");
            MinCommentRowsLabel.Text = _loc.T("settings.min_comment_rows_label", "Min. comment rows:");
            MinCommentRowsHint.Text = _loc.T("settings.min_comment_rows_hint", "After this threshold, the time budget may apply (if enabled).");
            DevSectionLabel.Text = _loc.T("settings.dev.section", "Dev");
            ExportDebugFilesCheckBox.Content = _loc.T("settings.dev.export_debug_files", "Export with debug files");
            ExportDebugFilesHint.Text = _loc.T("settings.dev.export_debug_files_hint", "Adds debug sheets/files for diagnostics. Keep disabled for normal production export.");
            RestartHintText.Text = _loc.T("settings.language_apply_hint", "Language change is applied immediately after saving.");
            CancelButton.Content = _loc.T("settings.btn_cancel", "Cancel");
            SaveButton.Content = _loc.T("settings.btn_save", "Save");
            // In Deliver mode InitializeProjectSettingsTab later replaces this caption with its
            // own "dlvr" text.
            ResetFormattingButton.Content = DeliverFormattingT("settings.formatting.reset", "Reset formatting to default");
        }

        /// <summary>
        /// Outside Deliver mode it returns the fallback text unchanged, so formatting labels stay
        /// in the fallback language whatever _loc loaded. In Deliver mode a null _deliverLoc or a
        /// null result also yields the fallback.
        /// </summary>
        private string DeliverFormattingT(string key, string fallback)
        {
            if (_mode != SettingsWindowMode.Deliver)
            {
                return fallback;
            }

            return _deliverLoc?.T(key, fallback) ?? fallback;
        }

        /// <summary>
        /// Outside Deliver mode it hides the formatting and project tabs and stops. In Deliver mode
        /// it hides the element sort, comment row and restart hint controls and shows the dev
        /// section. It then tries to fill the project tab, which does nothing until a document is
        /// set.
        /// </summary>
        private void ApplyWindowMode()
        {
            FormattingTab.Visibility = _mode == SettingsWindowMode.Deliver ? Visibility.Visible : Visibility.Collapsed;
            ProjectSettingsTab.Visibility = _mode == SettingsWindowMode.Deliver ? Visibility.Visible : Visibility.Collapsed;
            if (_mode != SettingsWindowMode.Deliver)
            {
                return;
            }

            ElementSortLabel.Visibility = Visibility.Collapsed;
            SortByElementIdRadio.Visibility = Visibility.Collapsed;
            SortByTableSettingsRadio.Visibility = Visibility.Collapsed;
            MinCommentRowsLabel.Visibility = Visibility.Collapsed;
            MinCommentRowsBox.Visibility = Visibility.Collapsed;
            MinCommentRowsHint.Visibility = Visibility.Collapsed;
            RestartHintText.Visibility = Visibility.Collapsed;
            DevSectionDivider.Visibility = Visibility.Visible;
            DevSectionLabel.Visibility = Visibility.Visible;
            ExportDebugFilesCheckBox.Visibility = Visibility.Visible;
            ExportDebugFilesHint.Visibility = Visibility.Visible;
            InitializeProjectSettingsTab();
        }

        private void PopulateLanguageComboBox()
        {
            // The Auto entry comes first and carries a null Tag: SelectLanguage falls back to
            // index 0, and GetSelectedLanguage returns null for it, which Save treats as Auto.
            LanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = _loc.T("settings.language.auto", "Auto (Revit language)"),
                Tag = null
            });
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
            // Auto is first, matching the index 0 fallback in SelectThemeMode.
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
        /// Maps the locale to a short code for the help router: Russian gives ru, English gives en,
        /// and Czech or any other value gives cs.
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            return locale switch
            {
                FlowLocale.Russian => "ru",
                FlowLocale.English => "en",
                _ => "cs"
            };
        }

        /// <summary>
        /// Selects the item whose Tag equals the locale, or the null-tagged item for null. When
        /// nothing matches, index 0 is selected, which is Auto given the order set by
        /// PopulateLanguageComboBox.
        /// </summary>
        private void SelectLanguage(FlowLocale? locale)
        {
            foreach (var item in LanguageComboBox.Items.OfType<ComboBoxItem>())
            {
                bool isMatch = locale switch
                {
                    null => item.Tag is null,
                    _ => item.Tag is FlowLocale tagLocale && tagLocale == locale.Value
                };

                if (isMatch)
                {
                    LanguageComboBox.SelectedItem = item;
                    return;
                }
            }

            LanguageComboBox.SelectedIndex = 0;
        }

        private FlowLocale? GetSelectedLanguage()
        {
            var selected = LanguageComboBox.SelectedItem as ComboBoxItem;
            // Unboxes the Tag as a nullable locale; the Auto item, or no selection at all, yields
            // null.
            return selected?.Tag as FlowLocale?;
        }

        /// <summary>
        /// A mode matching neither radio leaves both unchecked; GetSelectedElementSortMode then
        /// reports ByElementId.
        /// </summary>
        private void SelectElementSortMode(FlowElementSortMode mode)
        {
            SortByElementIdRadio.IsChecked = mode == FlowElementSortMode.ByElementId;
            SortByTableSettingsRadio.IsChecked = mode == FlowElementSortMode.ByTableSettings;
        }

        private FlowElementSortMode GetSelectedElementSortMode()
        {
            // Any state other than the table-settings radio being checked, including both
            // unchecked, yields ByElementId.
            return SortByTableSettingsRadio.IsChecked == true
                ? FlowElementSortMode.ByTableSettings
                : FlowElementSortMode.ByElementId;
        }

        /// <summary>
        /// Finds the item tagged with the mode; no match selects index 0, the Auto item.
        /// </summary>
        private void SelectThemeMode(FlowThemeMode mode)
        {
            foreach (var item in ThemeComboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is FlowThemeMode tagMode && tagMode == mode)
                {
                    ThemeComboBox.SelectedItem = item;
                    return;
                }
            }

            ThemeComboBox.SelectedIndex = 0;
        }

        private FlowThemeMode GetSelectedThemeMode()
        {
            var selected = ThemeComboBox.SelectedItem as ComboBoxItem;
            // No selection or a Tag that is not a theme mode falls back to Auto.
            return selected?.Tag is FlowThemeMode mode
                ? mode
                : FlowThemeMode.Auto;
        }

        private void SelectScheduleSortMode(FlowScheduleSortMode mode)
        {
            ScheduleSortAlphabeticalRadio.IsChecked = mode == FlowScheduleSortMode.Alphabetical;
            ScheduleSortBrowserRadio.IsChecked = mode == FlowScheduleSortMode.BrowserOrganization;
        }

        private FlowScheduleSortMode GetSelectedScheduleSortMode()
        {
            // Browser order only when its radio is checked; both unchecked yields Alphabetical.
            return ScheduleSortBrowserRadio.IsChecked == true
                ? FlowScheduleSortMode.BrowserOrganization
                : FlowScheduleSortMode.Alphabetical;
        }

        /// <summary>
        /// Shows the restart hint only when an explicit language differs from the loaded one.
        /// Picking Auto hides it even when the auto-resolved locale differs. Ignored while controls
        /// are filled in code, and when the hint element is not yet available.
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || RestartHintText is null)
            {
                return;
            }

            var selectedLanguage = GetSelectedLanguage();
            RestartHintText.Visibility = selectedLanguage.HasValue && selectedLanguage.Value != _activeLocale
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens a folder picker that starts at the typed folder when it exists. Any exception from
        /// the first dialog, including one raised while it is shown, switches to the Windows Forms
        /// folder browser instead. Cancelling either dialog leaves the box unchanged.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so a path typed with surrounding spaces is still found by Directory.Exists.
            string? currentPath = (DefaultSaveDirBox.Text ?? string.Empty).Trim();
            try
            {
                using var dlg = new CommonOpenFileDialog();

                // Configure dialog properties
                dlg.IsFolderPicker = true;
                dlg.Title = _loc.T("settings.default_save_dir_browse", "Select default save directory");
                // A null initial directory lets the dialog choose its own starting folder.
                dlg.InitialDirectory = Directory.Exists(currentPath) ? currentPath : null;

                // Show dialog and process result
                if (dlg.ShowDialog() == CommonFileDialogResult.Ok &&
                    !string.IsNullOrWhiteSpace(dlg.FileName))
                {
                    DefaultSaveDirBox.Text = dlg.FileName;
                }
            }
            catch
            {
                // The fallback starts at the typed folder only when it exists, the same rule as
                // the first dialog.
                using var fallback = new System.Windows.Forms.FolderBrowserDialog();
                if (Directory.Exists(currentPath))
                {
                    fallback.SelectedPath = currentPath;
                }

                if (fallback.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DefaultSaveDirBox.Text = fallback.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Validates inputs, stopping at the first invalid one with a warning and leaving the
        /// window open, then stores settings and closes with DialogResult true. Checks run in this
        /// order: comment rows, column width (Deliver mode only), then the folder.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedLanguage = GetSelectedLanguage(); // may be null => Auto
            var selectedSortMode = GetSelectedElementSortMode();
            var selectedScheduleSortMode = GetSelectedScheduleSortMode();
            var selectedThemeMode = GetSelectedThemeMode();
            // Rejects non-integers and negatives: " 5 " parses to 5 after trimming, while "-1" or
            // "2.5" shows the warning.
            if (!int.TryParse((MinCommentRowsBox.Text ?? string.Empty).Trim(), out var minCommentRows) ||
                minCommentRows < 0)
            {
                MessageBox.Show(
                    _loc.T("settings.min_comment_rows_invalid", "Enter a whole number 0 or higher."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            int maxColumnWidth = 0;
            // The accepted range is 10 to 300 inclusive, so 9 or 301 stops the save. Outside
            // Deliver mode this check is skipped and maxColumnWidth stays 0 without being used.
            if (_mode == SettingsWindowMode.Deliver && (!int.TryParse((MaxColumnWidthBox.Text ?? string.Empty).Trim(), out maxColumnWidth) || maxColumnWidth < 10 || maxColumnWidth > 300))
            {
                MessageBox.Show(
                    DeliverFormattingT("settings.formatting.max_column_width_invalid", "Enter a whole number between 10 and 300."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (_mode == SettingsWindowMode.Deliver)
            {
                // The validated width is stored in the live styles here, so both the local path
                // and SaveProjectSettings see it.
                _styleSettings.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(maxColumnWidth);
            }

            string dirInput = (DefaultSaveDirBox.Text ?? string.Empty).Trim();
            // An empty folder is allowed; only a non-empty path that does not exist stops the
            // save.
            if (!string.IsNullOrWhiteSpace(dirInput) && !Directory.Exists(dirInput))
            {
                MessageBox.Show(
                    _loc.T("settings.default_save_dir_invalid", "Default save directory does not exist. Enter a valid path."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Auto resolves to the locale given at construction. Example: Auto chosen,
            // auto-resolved English and loaded Czech give English here, so languageChanged is true
            // below.
            var effectiveLocale = selectedLanguage ?? _autoResolvedLocale;
            // Deliver mode with a document and service writes local and project settings. Deliver
            // mode without them, and every other mode, go to FlowSettingsStore in the else branch.
            if (_mode == SettingsWindowMode.Deliver && _deliverProjectSettingsService is not null && _deliverDocument is not null)
            {
                // Guards the assignments below in case local settings were never created.
                _deliverLocalSettings ??= DeliverLocalSettingsService.CreateDefault();
                // An empty string stands for Auto in the stored local settings.
                _deliverLocalSettings.Language = selectedLanguage.HasValue
                    ? FlowAppUiSettingsStore.ToSharedLocale(selectedLanguage.Value).ToString()
                    : string.Empty;
                _deliverLocalSettings.Theme = FlowAppUiSettingsStore.ToSharedTheme(selectedThemeMode).ToString();
                _deliverLocalSettings.DefaultListSorting = selectedScheduleSortMode == FlowScheduleSortMode.BrowserOrganization
                    ? "BrowserOrganization"
                    : "Alphabetical";
                _deliverLocalSettings.DefaultOutputDirectory = dirInput;
                // The debug export flag is kept only in Deliver local settings; the other branch
                // does not receive it.
                _deliverLocalSettings.ExportWithDebugFiles = ExportDebugFilesCheckBox.IsChecked == true;
                // A failed or missing local save is only logged; the dialog still closes as saved.
                if (!(_deliverLocalSettingsService?.TrySave(_deliverLocalSettings) ?? false))
                {
                    DLVRLogService.Warn("Deliver local settings save failed in SettingsWindow.");
                }
                // The null-forgiving operator relies on the document constructor having assigned
                // project settings on both load outcomes. SaveProjectSettings repeats this copy
                // and then rebuilds the paper format lists and default format from the checkboxes.
                DeliverFormattedExportSettingsStore.SetOnProjectSettings(_deliverProjectSettings!, _styleSettings);
                SaveProjectSettings();
                // The caller receives the modified object through this property; the window itself
                // does not store it in the document.
                AppliedProjectSettings = _deliverProjectSettings;
            }
            else if (!FlowSettingsStore.TrySave(
                         selectedLanguage,
                         selectedSortMode,
                         selectedScheduleSortMode,
                         selectedThemeMode,
                         DefaultSaveDirBox.Text,
                         minCommentRows,
                         out dirInput))
            {
                // FlowSettingsStore.TrySave also writes the folder it accepted into dirInput
                // through its out parameter. A false result is reported as an invalid folder and
                // keeps the window open.
                MessageBox.Show(
                    _loc.T("settings.default_save_dir_invalid", "Default save directory does not exist. Enter a valid path."),
                    _loc.T("settings.window_title", "Settings"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // languageChanged compares the effective locale, not the combo choice, with the loaded
            // one. dirInput is the trimmed box text in the Deliver branch, or the value returned
            // by FlowSettingsStore otherwise.
            AppliedSettings = new FlowSettingsApplyResult(
                selectedLanguage,
                effectiveLocale,
                languageChanged: effectiveLocale != _activeLocale,
                selectedSortMode,
                selectedScheduleSortMode,
                selectedThemeMode,
                dirInput);

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns false and leaves AppliedSettings and AppliedProjectSettings unset, although
        /// resets, compare edits and paper ticks may already have changed the in-memory project
        /// settings.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Same result as Cancel for the custom title bar close button.
        /// </summary>
        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the custom title bar move the window; DragMove is called only while the left button
        /// is down, since WPF throws otherwise.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Applies theme resources to this window from the stored theme: Deliver local settings in
        /// Deliver mode, FlowSettingsStore otherwise. The last argument passed to Apply is false in
        /// every call here.
        /// </summary>
        private void ApplyThemeFromRevit()
        {
            var theme = _mode == SettingsWindowMode.Deliver
                ? FlowAppUiSettingsStore.ToFlowTheme(DeliverLocalSettingsService.ResolveTheme(_deliverLocalSettings))
                : FlowSettingsStore.GetThemeMode();
            AlnoRexThemeService.Apply(Resources, FlowAppUiSettingsStore.ToSharedTheme(theme), false);
        }

        /// <summary>
        /// In Deliver mode, pushes the loaded local settings into the main tab controls and
        /// re-applies the theme. _isInitializing is forced true so the language handler stays
        /// quiet, and the earlier value is restored in finally even if a step throws.
        /// </summary>
        private void ApplyDeliverLocalSettingsToUi()
        {
            if (_mode != SettingsWindowMode.Deliver)
            {
                return;
            }

            var wasInitializing = _isInitializing;
            _isInitializing = true;
            try
            {
                ApplyThemeFromRevit();
                SelectLanguage(DeliverLocalSettingsService.ResolveLanguage(_deliverLocalSettings) is { } locale
                    ? FlowAppUiSettingsStore.ToFlowLocale(locale)
                    : null);
                SelectScheduleSortMode(string.Equals(_deliverLocalSettings?.DefaultListSorting, "BrowserOrganization", StringComparison.OrdinalIgnoreCase)
                    ? FlowScheduleSortMode.BrowserOrganization
                    : FlowScheduleSortMode.Alphabetical);
                SelectThemeMode(FlowAppUiSettingsStore.ToFlowTheme(DeliverLocalSettingsService.ResolveTheme(_deliverLocalSettings)));
                DefaultSaveDirBox.Text = _deliverLocalSettings?.DefaultOutputDirectory ?? string.Empty;
                // Only an explicit true ticks the box; a null settings object or false leaves it
                // clear.
                ExportDebugFilesCheckBox.IsChecked = _deliverLocalSettings?.ExportWithDebugFiles == true;
            }
            finally
            {
                _isInitializing = wasInitializing;
            }
        }

        /// <summary>
        /// Reads UIThemeManager.CurrentTheme through reflection and reports dark when its text
        /// contains "Dark" in any case. A missing type or property, a null value or any exception
        /// gives false.
        /// </summary>
        private static bool IsRevitDarkTheme()
        {
            try
            {
                var uiThemeManagerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProp = uiThemeManagerType?.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                var currentTheme = currentThemeProp?.GetValue(null)?.ToString() ?? string.Empty;
                return currentTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces a window resource brush by key; unlike ToBrush, text that cannot be parsed
        /// throws here.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            Resources[key] = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        }

		/// <summary>
		/// Clicking a preview and clicking its Edit button open the same editor for that section;
		/// the handlers below follow the same pattern for each section.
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

        private void GroupHeaderPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.GroupHeader);
        }

        private void FooterPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Footer);
        }

		private void TableFooterPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.TableFooter);
        }

		private void UnknownPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenStyleEditor(StyleSection.Unknown);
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

        private void GroupHeaderEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.GroupHeader);
        }

        private void FooterEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Footer);
        }

		private void TableFooterEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.TableFooter);
        }

		private void UnknownEditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStyleEditor(StyleSection.Unknown);
        }

        /// <summary>
        /// Dispatches on the sender's Tag string. The seven export section names reset one export
        /// style, the four compare names reset one compare style, and an empty or other tag does
        /// nothing. Tags must match these names exactly, including case.
        /// </summary>
        private void FormattingResetButton_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            switch (tag)
            {
                case "Title":
                    ResetFormattingSection(StyleSection.Title);
                    break;
                case "Header":
                    ResetFormattingSection(StyleSection.Header);
                    break;
                case "Data":
                    ResetFormattingSection(StyleSection.Data);
                    break;
                case "GroupHeader":
                    ResetFormattingSection(StyleSection.GroupHeader);
                    break;
                case "Footer":
                    ResetFormattingSection(StyleSection.Footer);
                    break;
                case "TableFooter":
                    ResetFormattingSection(StyleSection.TableFooter);
                    break;
                case "Unknown":
                    ResetFormattingSection(StyleSection.Unknown);
                    break;
                case "ChangedCell":
                    ResetCompareFormattingStyle("ChangedCell");
                    break;
                case "ChangedRow":
                    ResetCompareFormattingStyle("ChangedRow");
                    break;
                case "AddedRow":
                    ResetCompareFormattingStyle("AddedRow");
                    break;
                case "DeletedRow":
                    ResetCompareFormattingStyle("DeletedRow");
                    break;
            }
        }

        /// <summary>
        /// Edits a deep copy so the live object is untouched until the outcome is known. While the
        /// editor is open, PreviewChanged points _styleSettings at the copy so previews follow each
        /// change. OK keeps the copy, and any other result points back to the object held before
        /// the edit.
        /// </summary>
        private void OpenStyleEditor(StyleSection section)
        {
            // Holds the reference, not a copy, so restoring it on cancel also drops changes the
            // previews showed from the working copy.
            var snapshotBeforeEdit = _styleSettings;
            var workingCopy = CloneStyleSettings(_styleSettings);
            // The section is passed as its enum name, such as Title or GroupHeader, the same
            // spelling the reset tags use. The dark flag follows the theme selected in the combo.
            var dialog = new StyleEditorDialog(
                this,
                _deliverLoc!,
                workingCopy,
                section.ToString(),
                ResolveIsDarkThemeForCurrentSelection())
            {
                PreviewChanged = () =>
                {
                    _styleSettings = workingCopy;
                    RenderAllPreviews();
                }
            };

            // ShowDialog blocks until the editor closes; a null or false result counts as cancel.
            var dialogResult = dialog.ShowDialog();
            if (dialogResult == true)
            {
                // Export style edits are not written to the project settings here; they are copied
                // in by the next SaveProjectSettings call or by Save.
                _styleSettings = workingCopy;
                RenderAllPreviews();
                return;
            }

            _styleSettings = snapshotBeforeEdit;
            RenderAllPreviews();
        }

        /// <summary>
        /// Uses the theme chosen in the combo, not the saved one: Dark gives true, Light false, and
        /// Auto asks Revit.
        /// </summary>
        private bool ResolveIsDarkThemeForCurrentSelection()
        {
            var selectedTheme = GetSelectedThemeMode();
            return selectedTheme == FlowThemeMode.Dark ||
                   (selectedTheme == FlowThemeMode.Auto && IsRevitDarkTheme());
        }

        /// <summary>
        /// Converts the combo's theme to the shared theme type for dialogs that take it.
        /// </summary>
        private AlnoRexThemeMode ResolveThemeModeForCurrentSelection()
        {
            return FlowAppUiSettingsStore.ToSharedTheme(GetSelectedThemeMode());
        }

        /// <summary>
        /// Replaces one export section with the default for the current mode, then normalizes,
        /// redraws and, in Deliver mode, writes the project settings. NormalizeStyleSettings may
        /// have made GroupHeaderStyle and TableFooterStyle the same instance as FooterStyle.
        /// Replacing one property here leaves the others pointing at the old object, so only the
        /// chosen section changes.
        /// </summary>
        private void ResetFormattingSection(StyleSection section)
        {
            // Deliver mode takes its defaults from the Deliver provider; other modes use the style
            // class's own defaults.
            var defaults = _mode == SettingsWindowMode.Deliver
                ? DLVRDefaultFormattingSettingsProvider.CreateDefaultExportFormatting()
                : DeliverFormattedExportStyleSettings.CreateDefault();
            switch (section)
            {
                case StyleSection.Title:
                    _styleSettings.TitleStyle = defaults.TitleStyle;
                    break;
                case StyleSection.Header:
                    _styleSettings.TableHeaderStyle = defaults.TableHeaderStyle;
                    break;
                case StyleSection.Data:
                    _styleSettings.DataRowStyle = defaults.DataRowStyle;
                    break;
                case StyleSection.GroupHeader:
                    _styleSettings.GroupHeaderStyle = defaults.GroupHeaderStyle;
                    break;
                case StyleSection.Footer:
                    _styleSettings.FooterStyle = defaults.FooterStyle;
                    break;
                case StyleSection.TableFooter:
                    _styleSettings.TableFooterStyle = defaults.TableFooterStyle;
                    break;
                case StyleSection.Unknown:
                    _styleSettings.UnknownRowStyle = defaults.UnknownRowStyle;
                    break;
            }

            NormalizeStyleSettings();
            RenderAllPreviews();
            if (_mode == SettingsWindowMode.Deliver)
            {
                SaveProjectSettings();
            }
        }

        /// <summary>
        /// Makes sure the settings and compare container exist, replaces one named compare style
        /// with its default, then repaints the swatches and writes the settings. An unknown name
        /// changes no style but still repaints and writes.
        /// </summary>
        private void ResetCompareFormattingStyle(string styleName)
        {
            _deliverProjectSettings ??= new DLVRProjectSettings();
            _deliverProjectSettings.CompareFormatting ??= DLVRDefaultFormattingSettingsProvider.CreateDefaultCompareFormatting();
            switch (styleName)
            {
                case "ChangedCell":
                    _deliverProjectSettings.CompareFormatting.ChangedCellStyle = DLVRCompareFormattingDefaults.ChangedCell();
                    break;
                case "ChangedRow":
                    _deliverProjectSettings.CompareFormatting.ChangedRowStyle = DLVRCompareFormattingDefaults.ChangedRow();
                    break;
                case "AddedRow":
                    _deliverProjectSettings.CompareFormatting.AddedRowStyle = DLVRCompareFormattingDefaults.AddedRow();
                    break;
                case "DeletedRow":
                    _deliverProjectSettings.CompareFormatting.DeletedRowStyle = DLVRCompareFormattingDefaults.DeletedRow();
                    break;
            }
            UpdateCompareFormattingPreviews();
            SaveProjectSettings();
        }

        /// <summary>
        /// Builds an independent copy: every section and font is a new object, so editing the copy
        /// never reaches the source, and sections that share one instance in the source become
        /// separate objects. GroupHeaderStyle is copied from FooterStyle when absent, or from a
        /// fresh default when both are. Every other section and every Font must be non-null, or
        /// this throws NullReferenceException.
        /// </summary>
        private static DeliverFormattedExportStyleSettings CloneStyleSettings(DeliverFormattedExportStyleSettings src)
        {
            // Mirrors the NormalizeStyleSettings fallback, where a missing group header takes the
            // footer style.
            var groupHeaderStyle = src.GroupHeaderStyle ?? src.FooterStyle ?? new DeliverFormattedExportFooterStyleSettings();
            var cloned = new DeliverFormattedExportStyleSettings
            {
                TitleStyle = new DeliverFormattedExportTitleStyleSettings
                {
                    FillHex = src.TitleStyle.FillHex,
                    FontColorHex = src.TitleStyle.FontColorHex,
                    HorizontalAlignment = src.TitleStyle.HorizontalAlignment,
                    VerticalAlignment = src.TitleStyle.VerticalAlignment,
                    OuterBorder = src.TitleStyle.OuterBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.TitleStyle.Font.FontFamily,
                        FontSize = src.TitleStyle.Font.FontSize,
                        Bold = src.TitleStyle.Font.Bold,
                        Italic = src.TitleStyle.Font.Italic
                    }
                },
                TableHeaderStyle = new DeliverFormattedExportTableHeaderStyleSettings
                {
                    FillHex = src.TableHeaderStyle.FillHex,
                    FontColorHex = src.TableHeaderStyle.FontColorHex,
                    HorizontalAlignment = src.TableHeaderStyle.HorizontalAlignment,
                    VerticalAlignment = src.TableHeaderStyle.VerticalAlignment,
                    OuterBorder = src.TableHeaderStyle.OuterBorder,
                    InnerBorder = src.TableHeaderStyle.InnerBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.TableHeaderStyle.Font.FontFamily,
                        FontSize = src.TableHeaderStyle.Font.FontSize,
                        Bold = src.TableHeaderStyle.Font.Bold,
                        Italic = src.TableHeaderStyle.Font.Italic
                    }
                },
                DataRowStyle = new DeliverFormattedExportDataRowStyleSettings
                {
                    NormalFillHex = src.DataRowStyle.NormalFillHex,
                    FontColorHex = src.DataRowStyle.FontColorHex,
                    StripeFillHex = src.DataRowStyle.StripeFillHex,
                    EnableStriping = src.DataRowStyle.EnableStriping,
                    HorizontalAlignment = src.DataRowStyle.HorizontalAlignment,
                    VerticalAlignment = src.DataRowStyle.VerticalAlignment,
                    OuterBorder = src.DataRowStyle.OuterBorder,
                    InnerHorizontalBorder = src.DataRowStyle.InnerHorizontalBorder,
                    InnerVerticalBorder = src.DataRowStyle.InnerVerticalBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.DataRowStyle.Font.FontFamily,
                        FontSize = src.DataRowStyle.Font.FontSize,
                        Bold = src.DataRowStyle.Font.Bold,
                        Italic = src.DataRowStyle.Font.Italic
                    }
                },
                GroupHeaderStyle = new DeliverFormattedExportFooterStyleSettings
                {
                    FillHex = groupHeaderStyle.FillHex,
                    FontColorHex = groupHeaderStyle.FontColorHex,
                    HorizontalAlignment = groupHeaderStyle.HorizontalAlignment,
                    VerticalAlignment = groupHeaderStyle.VerticalAlignment,
                    OuterBorder = groupHeaderStyle.OuterBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = groupHeaderStyle.Font.FontFamily,
                        FontSize = groupHeaderStyle.Font.FontSize,
                        Bold = groupHeaderStyle.Font.Bold,
                        Italic = groupHeaderStyle.Font.Italic
                    }
                },
                FooterStyle = new DeliverFormattedExportFooterStyleSettings
                {
                    FillHex = src.FooterStyle.FillHex,
                    FontColorHex = src.FooterStyle.FontColorHex,
                    HorizontalAlignment = src.FooterStyle.HorizontalAlignment,
                    VerticalAlignment = src.FooterStyle.VerticalAlignment,
                    OuterBorder = src.FooterStyle.OuterBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.FooterStyle.Font.FontFamily,
                        FontSize = src.FooterStyle.Font.FontSize,
                        Bold = src.FooterStyle.Font.Bold,
                        Italic = src.FooterStyle.Font.Italic
                    }
                },
                TableFooterStyle = new DeliverFormattedExportFooterStyleSettings
                {
                    FillHex = src.TableFooterStyle.FillHex,
                    FontColorHex = src.TableFooterStyle.FontColorHex,
                    HorizontalAlignment = src.TableFooterStyle.HorizontalAlignment,
                    VerticalAlignment = src.TableFooterStyle.VerticalAlignment,
                    OuterBorder = src.TableFooterStyle.OuterBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.TableFooterStyle.Font.FontFamily,
                        FontSize = src.TableFooterStyle.Font.FontSize,
                        Bold = src.TableFooterStyle.Font.Bold,
                        Italic = src.TableFooterStyle.Font.Italic
                    }
                },
                UnknownRowStyle = new DeliverFormattedExportFooterStyleSettings
                {
                    FillHex = src.UnknownRowStyle.FillHex,
                    FontColorHex = src.UnknownRowStyle.FontColorHex,
                    HorizontalAlignment = src.UnknownRowStyle.HorizontalAlignment,
                    VerticalAlignment = src.UnknownRowStyle.VerticalAlignment,
                    OuterBorder = src.UnknownRowStyle.OuterBorder,
                    Font = new DeliverFormattedExportFontStyle
                    {
                        FontFamily = src.UnknownRowStyle.Font.FontFamily,
                        FontSize = src.UnknownRowStyle.Font.FontSize,
                        Bold = src.UnknownRowStyle.Font.Bold,
                        Italic = src.UnknownRowStyle.Font.Italic
                    }
                },
                MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(src.MaxColumnWidth)
            };
            return cloned;
        }

        /// <summary>
        /// Fills every missing section so the render methods can dereference all of them.
        /// FooterStyle is set first because GroupHeaderStyle and TableFooterStyle fall back to that
        /// same instance. DataRowStyle must exist before UnknownRowStyle, whose default copies the
        /// data row fill, font color, alignments, outer border and font but not the stripe
        /// settings.
        /// </summary>
        private void NormalizeStyleSettings()
        {
            // A null settings object is replaced by full defaults before any section is checked.
            _styleSettings ??= DeliverFormattedExportStyleSettings.CreateDefault();
            _styleSettings.FooterStyle ??= new DeliverFormattedExportFooterStyleSettings();
            _styleSettings.GroupHeaderStyle ??= _styleSettings.FooterStyle;
            _styleSettings.TitleStyle ??= new DeliverFormattedExportTitleStyleSettings();
            _styleSettings.TableHeaderStyle ??= new DeliverFormattedExportTableHeaderStyleSettings();
            _styleSettings.DataRowStyle ??= new DeliverFormattedExportDataRowStyleSettings();
            _styleSettings.TableFooterStyle ??= _styleSettings.FooterStyle;
            _styleSettings.UnknownRowStyle ??= new DeliverFormattedExportFooterStyleSettings
            {
                FillHex = _styleSettings.DataRowStyle.NormalFillHex,
                FontColorHex = _styleSettings.DataRowStyle.FontColorHex,
                HorizontalAlignment = _styleSettings.DataRowStyle.HorizontalAlignment,
                VerticalAlignment = _styleSettings.DataRowStyle.VerticalAlignment,
                OuterBorder = _styleSettings.DataRowStyle.OuterBorder,
                Font = new DeliverFormattedExportFontStyle
                {
                    FontFamily = _styleSettings.DataRowStyle.Font.FontFamily,
                    FontSize = _styleSettings.DataRowStyle.Font.FontSize,
                    Bold = _styleSettings.DataRowStyle.Font.Bold,
                    Italic = _styleSettings.DataRowStyle.Font.Italic
                }
            };
            _styleSettings.EmptyRowStyle ??= new DeliverFormattedExportEmptyRowStyleSettings();
        }

        /// <summary>
        /// Redraws all seven export previews from _styleSettings; every change to it is followed by
        /// this call.
        /// </summary>
        private void RenderAllPreviews()
        {
            RenderTitlePreview();
            RenderHeaderPreview();
            RenderDataPreview();
            RenderGroupHeaderPreview();
            RenderFooterPreview();
            RenderTableFooterPreview();
            RenderUnknownPreview();
        }

        /// <summary>
        /// Single-cell preview: with one row and one column there is no inner edge, so the inner
        /// borders are None and only the outer border and the cell's fill, font and alignment show.
        /// </summary>
        private void RenderGroupHeaderPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.GroupHeaderStyle.OuterBorder,
                InnerHorizontalBorder = DeliverFormattedBorderStyle.None,
                InnerVerticalBorder = DeliverFormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0,
                        Column = 0,
                        RowSpan = 1,
                        ColumnSpan = 1,
                        Text = sample,
                        Fill = ToBrush(_styleSettings.GroupHeaderStyle.FillHex),
                        Font = _styleSettings.GroupHeaderStyle.Font,
                        FontBrush = ToBrush(_styleSettings.GroupHeaderStyle.FontColorHex),
                        HorizontalAlignment = _styleSettings.GroupHeaderStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.GroupHeaderStyle.VerticalAlignment
                    }
                }
            };
            _groupHeaderPreviewTable.Render(model);
        }

        /// <summary>
        /// Same one-cell layout as the group header preview, using the title style.
        /// </summary>
        private void RenderTitlePreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.TitleStyle.OuterBorder,
                InnerHorizontalBorder = DeliverFormattedBorderStyle.None,
                InnerVerticalBorder = DeliverFormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0, Column = 0, RowSpan = 1, ColumnSpan = 1, Text = sample,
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
        /// Same one-cell layout, using the footer style.
        /// </summary>
        private void RenderFooterPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.FooterStyle.OuterBorder,
                InnerHorizontalBorder = DeliverFormattedBorderStyle.None,
                InnerVerticalBorder = DeliverFormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0, Column = 0, RowSpan = 1, ColumnSpan = 1, Text = sample,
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
        /// Same one-cell layout, using the table footer style.
        /// </summary>
        private void RenderTableFooterPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.TableFooterStyle.OuterBorder,
                InnerHorizontalBorder = DeliverFormattedBorderStyle.None,
                InnerVerticalBorder = DeliverFormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0, Column = 0, RowSpan = 1, ColumnSpan = 1, Text = sample,
                        Fill = ToBrush(_styleSettings.TableFooterStyle.FillHex),
                        Font = _styleSettings.TableFooterStyle.Font,
                        FontBrush = ToBrush(_styleSettings.TableFooterStyle.FontColorHex),
                        HorizontalAlignment = _styleSettings.TableFooterStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.TableFooterStyle.VerticalAlignment
                    }
                }
            };
            _tableFooterPreviewTable.Render(model);
        }

        /// <summary>
        /// Same one-cell layout, using the unknown row style.
        /// </summary>
        private void RenderUnknownPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var model = new PreviewTableModel
            {
                Rows = 1,
                Columns = 1,
                OuterBorder = _styleSettings.UnknownRowStyle.OuterBorder,
                InnerHorizontalBorder = DeliverFormattedBorderStyle.None,
                InnerVerticalBorder = DeliverFormattedBorderStyle.None,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel
                    {
                        Row = 0, Column = 0, RowSpan = 1, ColumnSpan = 1, Text = sample,
                        Fill = ToBrush(_styleSettings.UnknownRowStyle.FillHex),
                        Font = _styleSettings.UnknownRowStyle.Font,
                        FontBrush = ToBrush(_styleSettings.UnknownRowStyle.FontColorHex),
                        HorizontalAlignment = _styleSettings.UnknownRowStyle.HorizontalAlignment,
                        VerticalAlignment = _styleSettings.UnknownRowStyle.VerticalAlignment
                    }
                }
            };
            _unknownPreviewTable.Render(model);
        }

        /// <summary>
        /// Draws a 2-by-3 header with merged cells. Cell 0 spans columns 0 and 1 of row 0, cell 1
        /// spans both rows of column 2, and cells 2 and 3 sit in row 1 under cell 0. Inner lines
        /// appear only between different cells, so none is drawn inside cell 0 or cell 1. The one
        /// InnerBorder style serves both directions.
        /// </summary>
        private void RenderHeaderPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            // Font and brushes are built once and shared by all four cells.
            var font = _styleSettings.TableHeaderStyle.Font;
            var fill = ToBrush(_styleSettings.TableHeaderStyle.FillHex);
            var fontBrush = ToBrush(_styleSettings.TableHeaderStyle.FontColorHex);
            var model = new PreviewTableModel
            {
                Rows = 2,
                Columns = 3,
                OuterBorder = _styleSettings.TableHeaderStyle.OuterBorder,
                InnerHorizontalBorder = _styleSettings.TableHeaderStyle.InnerBorder,
                InnerVerticalBorder = _styleSettings.TableHeaderStyle.InnerBorder,
                Cells = new List<PreviewCellModel>
                {
                    new PreviewCellModel { Row = 0, Column = 0, ColumnSpan = 2, RowSpan = 1, Text = sample, Fill = fill, Font = font, FontBrush = fontBrush, HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment, VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment },
                    new PreviewCellModel { Row = 0, Column = 2, ColumnSpan = 1, RowSpan = 2, Text = sample, Fill = fill, Font = font, FontBrush = fontBrush, HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment, VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment },
                    new PreviewCellModel { Row = 1, Column = 0, ColumnSpan = 1, RowSpan = 1, Text = sample, Fill = fill, Font = font, FontBrush = fontBrush, HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment, VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment },
                    new PreviewCellModel { Row = 1, Column = 1, ColumnSpan = 1, RowSpan = 1, Text = sample, Fill = fill, Font = font, FontBrush = fontBrush, HorizontalAlignment = _styleSettings.TableHeaderStyle.HorizontalAlignment, VerticalAlignment = _styleSettings.TableHeaderStyle.VerticalAlignment }
                }
            };
            _headerPreviewTable.Render(model);
        }

        /// <summary>
        /// Draws a 3-by-3 data block where, with striping on, odd rows use the stripe fill; with
        /// rows 0, 1 and 2 only the middle row is striped. Text is always centered here, whatever
        /// alignment the data row style holds.
        /// </summary>
        private void RenderDataPreview()
        {
            var sample = _loc.T("settings.preview.text", "Example");
            var cells = new List<PreviewCellModel>(9);
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    bool striped = _styleSettings.DataRowStyle.EnableStriping && row % 2 == 1;
                    cells.Add(new PreviewCellModel
                    {
                        Row = row,
                        Column = column,
                        RowSpan = 1,
                        ColumnSpan = 1,
                        Text = sample,
                        Fill = striped
                            ? ToBrush(_styleSettings.DataRowStyle.StripeFillHex)
                            : ToBrush(_styleSettings.DataRowStyle.NormalFillHex),
                        Font = _styleSettings.DataRowStyle.Font,
                        FontBrush = ToBrush(_styleSettings.DataRowStyle.FontColorHex),
                        HorizontalAlignment = "Center",
                        VerticalAlignment = "Center"
                    });
                }
            }

            // Inner horizontal and vertical borders come from separate data row settings, unlike
            // the header preview.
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
        /// Parses alignment text ignoring case and surrounding spaces; null, empty or unknown text
        /// gives Center. Example: " Right " gives Right.
        /// </summary>
        private static HorizontalAlignment HorizontalAlignmentFor(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "left" => HorizontalAlignment.Left,
                "right" => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Same parsing for vertical placement: top and bottom are recognized, everything else
        /// centers.
        /// </summary>
        private static VerticalAlignment VerticalAlignmentFor(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "top" => VerticalAlignment.Top,
                "bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Same parsing as HorizontalAlignmentFor, for text flow inside the TextBlock; both are
        /// applied so the block and its lines agree.
        /// </summary>
        private static TextAlignment TextAlignmentFor(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "left" => TextAlignment.Left,
                "right" => TextAlignment.Right,
                _ => TextAlignment.Center
            };
        }

        /// <summary>
        /// Stroke width per border style in device-independent units: None 0, thin 1, medium 2,
        /// thick 3, dashed 1, and 1 for any other value. A width of 0 makes DrawLine and
        /// DrawRectangle draw nothing.
        /// </summary>
        private static double BorderThicknessFor(DeliverFormattedBorderStyle style)
        {
            return style switch
            {
                DeliverFormattedBorderStyle.None => 0d,
                DeliverFormattedBorderStyle.ThinSolid => 1d,
                DeliverFormattedBorderStyle.MediumSolid => 2d,
                DeliverFormattedBorderStyle.ThickSolid => 3d,
                DeliverFormattedBorderStyle.Dashed => 1d,
                _ => 1d
            };
        }

        /// <summary>
        /// Transparent for None, black for every other style.
        /// </summary>
        private static Brush BorderBrushFor(DeliverFormattedBorderStyle style)
        {
            return style == DeliverFormattedBorderStyle.None
                ? Brushes.Transparent
                : Brushes.Black;
        }

        /// <summary>
        /// Converts a color string to a brush. Null, text the converter rejects, or any exception
        /// gives white, so a bad stored color shows white instead of stopping the preview.
        /// </summary>
        private static Brush ToBrush(string hex)
        {
            try
            {
                var converted = (SolidColorBrush?)new BrushConverter().ConvertFromString(hex);
                return converted ?? Brushes.White;
            }
            catch
            {
                return Brushes.White;
            }
        }

        /// <summary>
        /// Resets all export styles, and in Deliver mode all compare styles, to the defaults of the
        /// current mode. It then refreshes the width box and previews and writes the project
        /// settings.
        /// </summary>
        private void ResetFormattingButton_Click(object sender, RoutedEventArgs e)
        {
            _styleSettings = _mode == SettingsWindowMode.Deliver
                ? DLVRDefaultFormattingSettingsProvider.CreateDefaultExportFormatting()
                : DeliverFormattedExportStyleSettings.CreateDefault();
            if (_mode == SettingsWindowMode.Deliver)
            {
                // Creates project settings if none exist so the compare defaults have an owner.
                _deliverProjectSettings ??= new DLVRProjectSettings();
                _deliverProjectSettings.CompareFormatting = DLVRDefaultFormattingSettingsProvider.CreateDefaultCompareFormatting();
            }
            // The width box must be refreshed by hand, because Save reads the box, not
            // _styleSettings, for the width.
            MaxColumnWidthBox.Text = _styleSettings.MaxColumnWidth.ToString();
            RenderAllPreviews();
            if (_mode == SettingsWindowMode.Deliver)
            {
                UpdateCompareFormattingPreviews();
            }
            if (_mode == SettingsWindowMode.Deliver)
            {
                SaveProjectSettings();
            }
        }

        /// <summary>
        /// Fills the project tab only when a document and service exist. _isInitializing is raised
        /// while the paper checkboxes are set, so PaperFormatCheck_Changed does not save once per
        /// box. The earlier value is restored afterwards.
        /// </summary>
        private void InitializeProjectSettingsTab()
        {
            if (_deliverDocument is null || _deliverProjectSettingsService is null)
            {
                return;
            }

            var wasInitializing = _isInitializing;
            _isInitializing = true;
            try
            {
                _deliverProjectSettings ??= new DLVRProjectSettings();
                ProjectSettingsTab.Header = _deliverLoc!.T("DLVR_ProjectSettings", "Project Settings");
                CompareFormattingLabel.Text = _deliverLoc.T("DLVR_CompareFormatting", "Compare Formatting");
                AvailablePaperFormatsLabel.Text = _deliverLoc.T("DLVR_AvailablePaperFormats", "Available Paper Formats");
                ChangedCellLabel.Text = _deliverLoc.T("DLVR_ChangedCell", "Changed Cell");
                ChangedRowLabel.Text = _deliverLoc.T("DLVR_ChangedRow", "Row with Change");
                AddedRowLabel.Text = _deliverLoc.T("DLVR_AddedRow", "Added Row");
                DeletedRowLabel.Text = _deliverLoc.T("DLVR_DeletedRow", "Deleted Row");
                var editButtonText = _deliverLoc.T("DLVR_Edit", "Edit");
                ChangedCellEditButton.Content = editButtonText;
                ChangedRowEditButton.Content = editButtonText;
                AddedRowEditButton.Content = editButtonText;
                DeletedRowEditButton.Content = editButtonText;
                // Overwrites the caption ApplyLocalizedTexts gave this button.
                ResetFormattingButton.Content = _deliverLoc.T("DLVR_ResetFormattingDefaults", "Reset formatting defaults");
                IsoFormatsLabel.Text = _deliverLoc.T("DLVR_IsoFormats", "ISO Formats");
                UsFormatsLabel.Text = _deliverLoc.T("DLVR_UsFormats", "US Formats");
                // Checkboxes are set before handlers are attached; on any later call the handlers
                // exist already and the raised flag keeps them from saving.
                PopulatePaperFormatCheckboxes();
                WirePaperFormatAutosaveHandlers();
                UpdateCompareFormattingPreviews();
            }
            finally
            {
                _isInitializing = wasInitializing;
            }
        }

        /// <summary>
        /// Merges missing defaults into the project settings and stores the returned object in
        /// _deliverProjectSettings, then ticks each box whose code is in the enabled lists. List
        /// Contains compares exactly, so a stored "a4" does not tick the A4 box; a null list leaves
        /// that whole group unticked.
        /// </summary>
        private void PopulatePaperFormatCheckboxes()
        {
            _deliverProjectSettings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(_deliverProjectSettings, _deliverDocument);
            var isoSet = _deliverProjectSettings.AvailablePaperFormats.EnabledIsoFormats ?? new List<string>();
            var usSet = _deliverProjectSettings.AvailablePaperFormats.EnabledUsFormats ?? new List<string>();

            FormatA0Check.IsChecked = isoSet.Contains("A0");
            FormatA1Check.IsChecked = isoSet.Contains("A1");
            FormatA2Check.IsChecked = isoSet.Contains("A2");
            FormatA3Check.IsChecked = isoSet.Contains("A3");
            FormatA4Check.IsChecked = isoSet.Contains("A4");
            FormatA5Check.IsChecked = isoSet.Contains("A5");

            FormatLetterCheck.IsChecked = usSet.Contains("Letter");
            FormatLegalCheck.IsChecked = usSet.Contains("Legal");
            FormatTabloidCheck.IsChecked = usSet.Contains("Tabloid");
            FormatAnsiCCheck.IsChecked = usSet.Contains("ANSI C");
            FormatAnsiDCheck.IsChecked = usSet.Contains("ANSI D");
            FormatAnsiECheck.IsChecked = usSet.Contains("ANSI E");
            FormatArchACheck.IsChecked = usSet.Contains("ARCH A");
            FormatArchBCheck.IsChecked = usSet.Contains("ARCH B");
            FormatArchCCheck.IsChecked = usSet.Contains("ARCH C");
            FormatArchDCheck.IsChecked = usSet.Contains("ARCH D");
            FormatArchECheck.IsChecked = usSet.Contains("ARCH E");
        }

        /// <summary>
        /// Decides whether the document uses metric units. No document or any exception gives true,
        /// Metric gives true, Imperial gives false, and any other system is judged from the length
        /// unit's TypeId text. Text containing "meter" in any case counts as metric, and that test
        /// alone also matches millimeter and centimeter.
        /// </summary>
        private bool DetermineIsProjectMetric()
        {
            try
            {
                var doc = _deliverDocument;
                if (doc is null)
                {
                    return true;
                }

                var unitSystem = doc.DisplayUnitSystem;
                if (unitSystem == UnitSystem.Metric)
                {
                    return true;
                }

                if (unitSystem == UnitSystem.Imperial)
                {
                    return false;
                }

                // Any null along this chain gives an empty string, which contains none of the
                // three words and so gives false.
                var lengthUnitId = doc.GetUnits()?.GetFormatOptions(SpecTypeId.Length)?.GetUnitTypeId()?.TypeId ?? string.Empty;
                return lengthUnitId.IndexOf("millimeter", StringComparison.OrdinalIgnoreCase) >= 0
                    || lengthUnitId.IndexOf("centimeter", StringComparison.OrdinalIgnoreCase) >= 0
                    || lengthUnitId.IndexOf("meter", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Makes sure project settings and compare formatting exist, then paints the four color
        /// swatches. A null FillColor falls back to a fixed hex per style, and an unparsable one
        /// shows white through ToBrush.
        /// </summary>
        private void UpdateCompareFormattingPreviews()
        {
            _deliverProjectSettings ??= new DLVRProjectSettings();
            _deliverProjectSettings.CompareFormatting ??= DLVRCompareFormattingDefaults.CreateDefault();
            var settings = _deliverProjectSettings.CompareFormatting;
            ChangedCellColorPreview.Background = ToBrush(settings.ChangedCellStyle.FillColor ?? "#F59E0B");
            ChangedRowColorPreview.Background = ToBrush(settings.ChangedRowStyle.FillColor ?? "#FDE68A");
            AddedRowColorPreview.Background = ToBrush(settings.AddedRowStyle.FillColor ?? "#86EFAC");
            DeletedRowColorPreview.Background = ToBrush(settings.DeletedRowStyle.FillColor ?? "#FCA5A5");
        }

        /// <summary>
        /// Copies the current export styles into the project settings and rebuilds the paper format
        /// lists from the checkboxes, ISO codes before US codes in a fixed order. It ends with a
        /// log line of the main fill colors. The object reaches the caller through
        /// AppliedProjectSettings when Save is clicked.
        /// </summary>
        private void SaveProjectSettings()
        {
            // Nothing is written without a project settings object, as happens with the short
            // constructor.
            if (_deliverProjectSettings is null)
            {
                return;
            }

            DeliverFormattedExportSettingsStore.SetOnProjectSettings(_deliverProjectSettings, _styleSettings);

            var selectedIsoFormats = new List<string>();
            var selectedUsFormats = new List<string>();
            if (FormatA0Check.IsChecked == true) selectedIsoFormats.Add("A0");
            if (FormatA1Check.IsChecked == true) selectedIsoFormats.Add("A1");
            if (FormatA2Check.IsChecked == true) selectedIsoFormats.Add("A2");
            if (FormatA3Check.IsChecked == true) selectedIsoFormats.Add("A3");
            if (FormatA4Check.IsChecked == true) selectedIsoFormats.Add("A4");
            if (FormatA5Check.IsChecked == true) selectedIsoFormats.Add("A5");
            if (FormatLetterCheck.IsChecked == true) selectedUsFormats.Add("Letter");
            if (FormatLegalCheck.IsChecked == true) selectedUsFormats.Add("Legal");
            if (FormatTabloidCheck.IsChecked == true) selectedUsFormats.Add("Tabloid");
            if (FormatAnsiCCheck.IsChecked == true) selectedUsFormats.Add("ANSI C");
            if (FormatAnsiDCheck.IsChecked == true) selectedUsFormats.Add("ANSI D");
            if (FormatAnsiECheck.IsChecked == true) selectedUsFormats.Add("ANSI E");
            if (FormatArchACheck.IsChecked == true) selectedUsFormats.Add("ARCH A");
            if (FormatArchBCheck.IsChecked == true) selectedUsFormats.Add("ARCH B");
            if (FormatArchCCheck.IsChecked == true) selectedUsFormats.Add("ARCH C");
            if (FormatArchDCheck.IsChecked == true) selectedUsFormats.Add("ARCH D");
            if (FormatArchECheck.IsChecked == true) selectedUsFormats.Add("ARCH E");

            _deliverProjectSettings.AvailablePaperFormats.EnabledIsoFormats = selectedIsoFormats;
            _deliverProjectSettings.AvailablePaperFormats.EnabledUsFormats = selectedUsFormats;
            var selectedCodes = new List<string>();
            selectedCodes.AddRange(selectedIsoFormats);
            selectedCodes.AddRange(selectedUsFormats);
            // An empty selection is replaced by A4 and A3 in the stored lists, but the checkboxes
            // stay unticked. Example: all boxes cleared gives EnabledIsoFormats A4, A3, empty
            // EnabledUsFormats, and selectedCodes A4, A3.
            if (selectedCodes.Count == 0)
            {
                selectedCodes.Add("A4");
                selectedCodes.Add("A3");
                _deliverProjectSettings.AvailablePaperFormats.EnabledIsoFormats = new List<string> { "A4", "A3" };
                _deliverProjectSettings.AvailablePaperFormats.EnabledUsFormats = new List<string>();
                DLVRLogService.Warn("No paper formats selected in Deliver settings. Falling back to A4/A3.");
            }

            // Keeps the default paper format when it matches a selected code ignoring case, and
            // otherwise uses the first selected code. Example: A3 and Letter ticked with default
            // "a3" keeps "a3"; with default Legal it becomes A3, the first ISO code.
            if (string.IsNullOrWhiteSpace(_deliverProjectSettings.DefaultPaperFormat) ||
                !selectedCodes.Exists(x => string.Equals(x, _deliverProjectSettings.DefaultPaperFormat, StringComparison.OrdinalIgnoreCase)))
            {
                _deliverProjectSettings.DefaultPaperFormat = selectedCodes[0];
            }

            DLVRLogService.Info(
                "Deliver project settings prepared in SettingsWindow. exportFormatting+compareFormatting=" +
                $"titleFill='{_styleSettings?.TitleStyle?.FillHex}', headerFill='{_styleSettings?.TableHeaderStyle?.FillHex}', dataFill='{_styleSettings?.DataRowStyle?.NormalFillHex}', groupHeaderFill='{_styleSettings?.GroupHeaderStyle?.FillHex}', footerFill='{_styleSettings?.FooterStyle?.FillHex}' | " +
                $"changedCell='{_deliverProjectSettings?.CompareFormatting?.ChangedCellStyle?.FillColor}', changedRow='{_deliverProjectSettings?.CompareFormatting?.ChangedRowStyle?.FillColor}', addedRow='{_deliverProjectSettings?.CompareFormatting?.AddedRowStyle?.FillColor}', deletedRow='{_deliverProjectSettings?.CompareFormatting?.DeletedRowStyle?.FillColor}'.");
        }

        /// <summary>
        /// Repainting first also creates the compare formatting when missing, so the null-forgiving
        /// access below does not meet a null container. The callback stores the edited style,
        /// repaints and writes the settings.
        /// </summary>
        private void ChangedCellEditButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCompareFormattingPreviews();
            OpenCompareFormattingEditor("ChangedCell", _deliverProjectSettings!.CompareFormatting!.ChangedCellStyle, updated =>
            {
                _deliverProjectSettings!.CompareFormatting!.ChangedCellStyle = updated;
                UpdateCompareFormattingPreviews();
                SaveProjectSettings();
            });
        }

        /// <summary>
        /// Same pattern as the changed-cell button, for the changed-row style.
        /// </summary>
        private void ChangedRowEditButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCompareFormattingPreviews();
            OpenCompareFormattingEditor("ChangedRow", _deliverProjectSettings!.CompareFormatting!.ChangedRowStyle, updated =>
            {
                _deliverProjectSettings!.CompareFormatting!.ChangedRowStyle = updated;
                UpdateCompareFormattingPreviews();
                SaveProjectSettings();
            });
        }

        /// <summary>
        /// Same pattern, for the added-row style.
        /// </summary>
        private void AddedRowEditButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCompareFormattingPreviews();
            OpenCompareFormattingEditor("AddedRow", _deliverProjectSettings!.CompareFormatting!.AddedRowStyle, updated =>
            {
                _deliverProjectSettings!.CompareFormatting!.AddedRowStyle = updated;
                UpdateCompareFormattingPreviews();
                SaveProjectSettings();
            });
        }

        /// <summary>
        /// Same pattern, for the deleted-row style.
        /// </summary>
        private void DeletedRowEditButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCompareFormattingPreviews();
            OpenCompareFormattingEditor("DeletedRow", _deliverProjectSettings!.CompareFormatting!.DeletedRowStyle, updated =>
            {
                _deliverProjectSettings!.CompareFormatting!.DeletedRowStyle = updated;
                UpdateCompareFormattingPreviews();
                SaveProjectSettings();
            });
        }

        /// <summary>
        /// The editor is given a copy of the style, so a cancelled edit leaves the live style as it
        /// was. Changes are applied only through the callback, which updates the preview and saves.
        /// </summary>
        private void OpenCompareFormattingEditor(string styleName, DLVRCellStyle style, Action<DLVRCellStyle> onSave)
        {
            // The copy is made by serializing to JSON and back with System.Text.Json, so only
            // properties that serializer reads and writes are carried over.
            var workingCopy = System.Text.Json.JsonSerializer.Deserialize<DLVRCellStyle>(System.Text.Json.JsonSerializer.Serialize(style));
            _ = new StyleEditorDialog(this, _deliverLoc!, workingCopy, styleName, ResolveIsDarkThemeForCurrentSelection())
            {
                CompareStyleSaved = onSave
            }.ShowDialog();
        }

        /// <summary>
        /// Attaches PaperFormatCheck_Changed to both Checked and Unchecked of all seventeen paper
        /// checkboxes, once per window; null entries are skipped.
        /// </summary>
        private void WirePaperFormatAutosaveHandlers()
        {
            if (_paperFormatHandlersWired)
            {
                return;
            }

            _paperFormatHandlersWired = true;
            CheckBox[] checks =
            {
                FormatA0Check, FormatA1Check, FormatA2Check, FormatA3Check, FormatA4Check, FormatA5Check,
                FormatLetterCheck, FormatLegalCheck, FormatTabloidCheck, FormatAnsiCCheck, FormatAnsiDCheck, FormatAnsiECheck,
                FormatArchACheck, FormatArchBCheck, FormatArchCCheck, FormatArchDCheck, FormatArchECheck
            };

            foreach (var check in checks)
            {
                if (check is null)
                {
                    continue;
                }

                check.Checked += PaperFormatCheck_Changed;
                check.Unchecked += PaperFormatCheck_Changed;
            }
        }

        /// <summary>
        /// Writes the project settings on each tick or untick by the user; ignored while controls
        /// are filled in code and outside Deliver mode.
        /// </summary>
        private void PaperFormatCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _mode != SettingsWindowMode.Deliver)
            {
                return;
            }

            SaveProjectSettings();
        }

        /// <summary>
        /// Asks for confirmation, labelling it with the project file name without extension; a
        /// failure reading the name leaves the label empty. When confirmed, the window closes with
        /// ResetProjectConfirmed true and DialogResult false, and AppliedSettings stays unset.
        /// </summary>
        private void ResetProjectDataButton_Click(object sender, RoutedEventArgs e)
        {
            string? projectBaseName = string.Empty;
            try
            {
                var projectPath = _deliverDocument?.PathName;
                if (!string.IsNullOrWhiteSpace(projectPath))
                {
                    projectBaseName = System.IO.Path.GetFileNameWithoutExtension(projectPath);
                }
            }
            catch
            {
                // Best-effort label in confirmation text only.
            }

            // The confirm dialog is themed from the combo's current choice, not the saved theme.
            var themeMode = ResolveThemeModeForCurrentSelection();
            var confirmDialog = new DLVRResetProjectConfirmDialog(this, _deliverLoc!, themeMode, projectBaseName);
            if (confirmDialog.ShowDialog() != true)
            {
                return;
            }

            ResetProjectConfirmed = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Export style sections. Their names reach StyleEditorDialog through ToString, so renaming
        /// a member changes the text the editor receives and breaks the match with the reset tags.
        /// </summary>
        private enum StyleSection
        {
            Title,
            Header,
            Data,
            GroupHeader,
            Footer,
            TableFooter,
            Unknown
        }

        /// <summary>
        /// Draws a table preview from four stacked layers, added in paint order: cell fills, cell
        /// text, inner borders, then the outer border on top. The layers ignore hit testing, so
        /// they do not take mouse input.
        /// </summary>
        private sealed class PreviewTableControl : Grid
        {
            private PreviewTableModel? _model;
            private int[,]? _ownerMap;
            private readonly Grid _backgroundLayer;
            private readonly Grid _contentLayer;
            private readonly Canvas _internalBorderLayer;
            private readonly Canvas _outerBorderLayer;

            public PreviewTableControl()
            {
                _backgroundLayer = new Grid { IsHitTestVisible = false };
                _contentLayer = new Grid { IsHitTestVisible = false };
                _internalBorderLayer = new Canvas { IsHitTestVisible = false };
                _outerBorderLayer = new Canvas { IsHitTestVisible = false };

                ClipToBounds = true;
                Children.Add(_backgroundLayer);
                Children.Add(_contentLayer);
                Children.Add(_internalBorderLayer);
                Children.Add(_outerBorderLayer);

                // Fills and text follow size changes through star-sized grid rows, but borders use
                // absolute coordinates, so they are recomputed on every resize.
                SizeChanged += (_, _) => RedrawBorders();
            }

            /// <summary>
            /// Stores the model, rebuilds fills and text, and draws borders. When the control has
            /// no size yet the border step does nothing, and the first SizeChanged draws them.
            /// </summary>
            public void Render(PreviewTableModel model)
            {
                _model = model;
                BuildTableLayers();
                RedrawBorders();
            }

            /// <summary>
            /// Clears both grid layers, then gives each model row and column an equal star share,
            /// so a 3-column table splits the width in thirds. It places a fill Border and a
            /// TextBlock per cell and records in _ownerMap which cell covers each slot. -1 marks an
            /// uncovered slot, and where cells overlap the later cell wins.
            /// </summary>
            private void BuildTableLayers()
            {
                _backgroundLayer.Children.Clear();
                _contentLayer.Children.Clear();
                _backgroundLayer.RowDefinitions.Clear();
                _backgroundLayer.ColumnDefinitions.Clear();
                _contentLayer.RowDefinitions.Clear();
                _contentLayer.ColumnDefinitions.Clear();

                // A missing or empty model leaves the layers cleared; RedrawBorders checks the
                // same conditions and then draws nothing.
                if (_model is null || _model.Rows <= 0 || _model.Columns <= 0)
                {
                    return;
                }

                for (int row = 0; row < _model.Rows; row++)
                {
                    _backgroundLayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _contentLayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                }

                for (int column = 0; column < _model.Columns; column++)
                {
                    _backgroundLayer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _contentLayer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                _ownerMap = new int[_model.Rows, _model.Columns];
                for (int row = 0; row < _model.Rows; row++)
                {
                    for (int column = 0; column < _model.Columns; column++)
                    {
                        _ownerMap[row, column] = -1;
                    }
                }

                for (int index = 0; index < _model.Cells.Count; index++)
                {
                    var cell = _model.Cells[index];
                    // Spans below 1 count as 1, so a zero span still covers its own slot.
                    int rowSpan = Math.Max(1, cell.RowSpan);
                    int columnSpan = Math.Max(1, cell.ColumnSpan);

                    var backgroundBorder = new Border
                    {
                        Background = cell.Fill ?? Brushes.Transparent,
                        BorderThickness = new Thickness(0)
                    };
                    Grid.SetRow(backgroundBorder, cell.Row);
                    Grid.SetColumn(backgroundBorder, cell.Column);
                    Grid.SetRowSpan(backgroundBorder, rowSpan);
                    Grid.SetColumnSpan(backgroundBorder, columnSpan);
                    _backgroundLayer.Children.Add(backgroundBorder);

                    // Null brushes give black text, and a null font gives Arial at size 11,
                    // neither bold nor italic. Alignment strings go through the parsing helpers,
                    // so unknown values center the text.
                    var textBlock = new TextBlock
                    {
                        Text = cell.Text ?? string.Empty,
                        Foreground = cell.FontBrush ?? Brushes.Black,
                        TextAlignment = SettingsWindow.TextAlignmentFor(cell.HorizontalAlignment),
                        HorizontalAlignment = SettingsWindow.HorizontalAlignmentFor(cell.HorizontalAlignment),
                        VerticalAlignment = SettingsWindow.VerticalAlignmentFor(cell.VerticalAlignment),
                        Margin = new Thickness(4, 2, 4, 2),
                        FontFamily = new FontFamily(cell.Font?.FontFamily ?? "Arial"),
                        FontSize = cell.Font?.FontSize ?? 11,
                        FontWeight = (cell.Font?.Bold ?? false) ? FontWeights.Bold : FontWeights.Normal,
                        FontStyle = (cell.Font?.Italic ?? false) ? FontStyles.Italic : FontStyles.Normal
                    };
                    Grid.SetRow(textBlock, cell.Row);
                    Grid.SetColumn(textBlock, cell.Column);
                    Grid.SetRowSpan(textBlock, rowSpan);
                    Grid.SetColumnSpan(textBlock, columnSpan);
                    _contentLayer.Children.Add(textBlock);

                    // Marks covered slots, clipped to the grid so a span running past the last row
                    // or column does not index outside the map.
                    for (int row = cell.Row; row < Math.Min(_model.Rows, cell.Row + rowSpan); row++)
                    {
                        for (int column = cell.Column; column < Math.Min(_model.Columns, cell.Column + columnSpan); column++)
                        {
                            _ownerMap[row, column] = index;
                        }
                    }
                }
            }

            /// <summary>
            /// Recomputes border lines from the current size, with evenly spaced edges: width 300
            /// and 3 columns give x edges 0, 100, 200, 300. A segment is drawn on a boundary only
            /// where the slots on its two sides belong to different cells. Merged cells therefore
            /// show no inner line, and two uncovered slots (-1 and -1) get none either. The outer
            /// rectangle is drawn last.
            /// </summary>
            private void RedrawBorders()
            {
                _internalBorderLayer.Children.Clear();
                _outerBorderLayer.Children.Clear();

                // Skipped before layout, while the actual size is still zero.
                if (_model is null || _model.Rows <= 0 || _model.Columns <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
                {
                    return;
                }

                var columnEdges = new double[_model.Columns + 1];
                var rowEdges = new double[_model.Rows + 1];
                for (int column = 0; column <= _model.Columns; column++)
                {
                    columnEdges[column] = ActualWidth * column / _model.Columns;
                }
                for (int row = 0; row <= _model.Rows; row++)
                {
                    rowEdges[row] = ActualHeight * row / _model.Rows;
                }

                // Vertical segments: the boundary at column index sits between slots column-1 and
                // column, with one segment per row.
                for (int column = 1; column < _model.Columns; column++)
                {
                    for (int row = 0; row < _model.Rows; row++)
                    {
                        int left = _ownerMap?[row, column - 1] ?? -1;
                        int right = _ownerMap?[row, column] ?? -1;
                        if (left == right)
                        {
                            continue;
                        }

                        DrawLine(
                            _internalBorderLayer,
                            columnEdges[column], rowEdges[row],
                            columnEdges[column], rowEdges[row + 1],
                            _model.InnerVerticalBorder);
                    }
                }

                // Horizontal segments: the boundary at row index sits between slots row-1 and row,
                // with one segment per column.
                for (int row = 1; row < _model.Rows; row++)
                {
                    for (int column = 0; column < _model.Columns; column++)
                    {
                        int top = _ownerMap?[row - 1, column] ?? -1;
                        int bottom = _ownerMap?[row, column] ?? -1;
                        if (top == bottom)
                        {
                            continue;
                        }

                        DrawLine(
                            _internalBorderLayer,
                            columnEdges[column], rowEdges[row],
                            columnEdges[column + 1], rowEdges[row],
                            _model.InnerHorizontalBorder);
                    }
                }

                // The frame covers the whole control, whatever the cell layout.
                DrawRectangle(_outerBorderLayer, 0, 0, ActualWidth, ActualHeight, _model.OuterBorder);
            }

            /// <summary>
            /// Draws one black line with the style's width; None draws nothing. Dashed uses a 3-on,
            /// 2-off pattern, which WPF measures in multiples of the stroke width.
            /// </summary>
            private static void DrawLine(Canvas target, double x1, double y1, double x2, double y2, DeliverFormattedBorderStyle style)
            {
                var thickness = SettingsWindow.BorderThicknessFor(style);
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
                    Stroke = Brushes.Black,
                    StrokeThickness = thickness,
                    SnapsToDevicePixels = true
                };
                if (style == DeliverFormattedBorderStyle.Dashed)
                {
                    line.StrokeDashArray = new DoubleCollection { 3, 2 };
                }

                target.Children.Add(line);
            }

            /// <summary>
            /// Draws the outer frame by the same rules as DrawLine: black, the style's width, the
            /// dashed pattern when needed, nothing for None. Negative sizes are clamped to 0.
            /// </summary>
            private static void DrawRectangle(Canvas target, double x, double y, double width, double height, DeliverFormattedBorderStyle style)
            {
                var thickness = SettingsWindow.BorderThicknessFor(style);
                if (thickness <= 0)
                {
                    return;
                }

                var rectangle = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(0, width),
                    Height = Math.Max(0, height),
                    Stroke = Brushes.Black,
                    StrokeThickness = thickness,
                    Fill = Brushes.Transparent,
                    SnapsToDevicePixels = true
                };
                if (style == DeliverFormattedBorderStyle.Dashed)
                {
                    rectangle.StrokeDashArray = new DoubleCollection { 3, 2 };
                }

                Canvas.SetLeft(rectangle, x);
                Canvas.SetTop(rectangle, y);
                target.Children.Add(rectangle);
            }
        }

        /// <summary>
        /// Describes a preview: grid size, cells with position and span, and one border style for
        /// the frame and for each inner direction.
        /// </summary>
        private sealed class PreviewTableModel
        {
            public List<PreviewCellModel> Cells { get; set; } = new List<PreviewCellModel>();
            public int Rows { get; set; }
            public int Columns { get; set; }
            public DeliverFormattedBorderStyle OuterBorder { get; set; }
            public DeliverFormattedBorderStyle InnerHorizontalBorder { get; set; }
            public DeliverFormattedBorderStyle InnerVerticalBorder { get; set; }
        }

        /// <summary>
        /// One cell of a preview; spans default to 1 and alignments to Center. Null brushes and
        /// font are handled in BuildTableLayers with transparent fill, black text and Arial 11.
        /// </summary>
        private sealed class PreviewCellModel
        {
            public int Row { get; set; }
            public int Column { get; set; }
            public int RowSpan { get; set; } = 1;
            public int ColumnSpan { get; set; } = 1;
            public string Text { get; set; } = string.Empty;
            public Brush? Fill { get; set; }
            public DeliverFormattedExportFontStyle? Font { get; set; }
            public Brush? FontBrush { get; set; }
            public string HorizontalAlignment { get; set; } = "Center";
            public string VerticalAlignment { get; set; } = "Center";
        }

    }
}
