/*
 * Edits one style section of the formatted-export settings, or a single compare cell style, in a
 * themed and localized WPF dialog. Each constructor runs the same sequence: theme, captions, combo
 * contents, loading the chosen section into the controls, then the preview. The order matters
 * because selecting items looks up entries that LoadChoices must already have added. Edits reach
 * Field_Changed, which uses ApplyToSettings to write the control values straight into the caller's
 * settings object or cell style, redraws the preview and raises PreviewChanged. The _updating flag
 * stops that write-back while LoadSection fills the controls, and cancelling closes without
 * restoring anything already written.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class StyleEditorDialog : Window, IComponentConnector
    {
        #region Nested Types
        /// <summary>
        /// Pairs a localized label with the value the settings actually store, such as "Left" or a
        /// border enum member. ToString returns the label, so the combo box displays it while code
        /// reads Value.
        /// </summary>
        private sealed class ComboItem
        {
            public string DisplayName { get; set; }

            public object Value { get; set; }

            public override string ToString()
            {
                return DisplayName;
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Each constructor sets at most one of the two localizations. T and OpenColorDialog prefer
        /// _loc and fall back to _deliverLoc.
        /// </summary>
        private readonly FlowLocalization _loc;
        private readonly AlnoRexLocalization _deliverLoc;
        /// <summary>
        /// _settings is null in compare mode and _compareStyle is null otherwise, so _isCompareMode
        /// decides which one every method may touch.
        /// </summary>
        private readonly DeliverFormattedExportStyleSettings _settings;
        private readonly DLVRCellStyle _compareStyle;
        /// <summary>
        /// Section key matched as a plain string in LoadSection and ApplyToSettings. Any value not
        /// matched there, including "Footer", is treated as the footer style.
        /// </summary>
        private readonly string _section;
        private readonly bool _isCompareMode;
        /// <summary>
        /// True only while LoadSection fills the controls, so the change events it raises do not
        /// write half-loaded values back into the settings.
        /// </summary>
        private bool _updating;
        #endregion

        #region Properties
        /// <summary>
        /// Raised after each user edit has been written and the preview redrawn, in both modes, so
        /// the owner can re-render its own view. It is not raised by the Save button.
        /// </summary>
        public Action PreviewChanged { get; set; }

        /// <summary>
        /// Raised only by the Save button in compare mode. It receives the edited DLVRCellStyle
        /// instance, which is a new object if the constructor was given null.
        /// </summary>
        public Action<DLVRCellStyle> CompareStyleSaved { get; set; }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Uses object.Equals, so a boxed enum matches by value and a string matches by content.
        /// Returns null when nothing matches, and callers either accept an empty selection or fall
        /// back to the "Center" item.
        /// </summary>
        private static ComboItem FindComboItemByValue(ComboBox combo, object value)
        {
            if (combo == null || value == null)
            {
                return null;
            }

            foreach (object item in combo.Items)
            {
                ComboItem candidate = item as ComboItem;
                if (candidate != null && object.Equals(candidate.Value, value))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the Flow locale to the help-site code; every other locale, including Czech, gives
        /// "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.Russian:
                    return "ru";
                case FlowLocale.English:
                    return "en";
                default:
                    return "cs";
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Flow-localized constructor for a settings section; a null section opens the "Title"
        /// section. InitializeComponent must run first because every later step writes to named
        /// controls.
        /// </summary>
        public StyleEditorDialog(Window owner, FlowLocalization loc, DeliverFormattedExportStyleSettings settings,
            string section, bool isDark)
        {
            InitializeComponent();
            Owner = owner;
            _loc = loc;
            _deliverLoc = null;
            // Registers help with a delegate that maps the loaded locale; a null localization is
            // treated as Czech and so yields "cs".
            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech), null, null);
            _settings = settings;
            _compareStyle = null;
            _section = section ?? "Title";
            _isCompareMode = false;
            ApplyTheme(isDark);
            ApplyLocalization();
            LoadChoices();
            LoadSection();
            RefreshPreview();
        }

        /// <summary>
        /// Same as the Flow constructor but with the AlnoRex localization. The help locale mapping
        /// is repeated inline because the locale enum differs.
        /// </summary>
        public StyleEditorDialog(Window owner, AlnoRexLocalization loc, DeliverFormattedExportStyleSettings settings,
            string section, bool isDark)
        {
            InitializeComponent();
            Owner = owner;
            _loc = null;
            _deliverLoc = loc;
            // Russian gives "ru", English gives "en", and any other locale or a null localization
            // gives "cs".
            ArcDialogHelpRouter.Attach(this, () =>
            {
                if (loc?.LoadedLocale == AlnoRexLocale.Russian)
                {
                    return "ru";
                }

                return loc?.LoadedLocale == AlnoRexLocale.English
                    ? "en"
                    : "cs";
            }, null, null);
            _settings = settings;
            _compareStyle = null;
            _section = section ?? "Title";
            _isCompareMode = false;
            ApplyTheme(isDark);
            ApplyLocalization();
            LoadChoices();
            LoadSection();
            RefreshPreview();
        }

        /// <summary>
        /// Compare-mode constructor: it edits only fill, text colour and font of a single cell
        /// style, and a null section becomes "Compare". No help router is attached here. A null
        /// style is replaced with a fresh DLVRCellStyle, so the dialog still has an object to write
        /// into.
        /// </summary>
        public StyleEditorDialog(Window owner, AlnoRexLocalization loc, DLVRCellStyle style, string section,
            bool isDark)
        {
            InitializeComponent();
            Owner = owner;
            _loc = null;
            _deliverLoc = loc;
            _settings = null;
            _compareStyle = style ?? new DLVRCellStyle();
            _section = section ?? "Compare";
            _isCompareMode = true;
            ApplyTheme(isDark);
            ApplyLocalization();
            LoadChoices();
            LoadSection();
            RefreshPreview();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Only the light theme writes brushes. For dark mode the resource entries stay as
        /// InitializeComponent loaded them.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (!isDark)
            {
                // Runs after InitializeComponent, so each assignment replaces the entry of the
                // same key in this window's resources.
                Resources["WindowBackgroundBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF0F2F5"));
                Resources["PanelBackgroundBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                Resources["InputBackgroundBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF7F9FC"));
                Resources["BorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD0D7E2"));
                Resources["TextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1F2733"));
                Resources["SecondaryTextBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5B6472"));
                Resources["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2F9E64"));
                Resources["ComboClosedTextBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1F2733"));
                Resources["ComboClosedHoverBackgroundBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEAF0F7"));
                Resources["ComboClosedFocusBackgroundBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE2EBF5"));
                Resources["ComboItemOutlineBrush"] =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2F9E64"));
            }
        }

        /// <summary>
        /// Sets every caption through T, so a missing key shows the English fallback text. One key
        /// serves all three "Pick..." buttons.
        /// </summary>
        private void ApplyLocalization()
        {
            DialogTitleText.Text = T("settings.style_editor.title", "Style editor");
            // The title bar copies the already-resolved dialog title rather than looking the key
            // up again.
            TitleBarText.Text = DialogTitleText.Text;
            FillSectionTitle.Text = T("settings.style_editor.section.fill", "Fill");
            FillLabel.Text = T("settings.style_editor.fill_color", "Fill color:");
            FontColorLabel.Text = T("settings.style_editor.font_color", "Font color:");
            FillPickButton.Content = T("settings.style_editor.pick_color", "Pick...");
            FontColorPickButton.Content = T("settings.style_editor.pick_color", "Pick...");
            FillClearButton.Content = T("DLVR_ClearColor", "Clear");
            FontColorClearButton.Content = T("DLVR_ClearColor", "Clear");
            FontSectionTitle.Text = T("settings.style_editor.section.font", "Font");
            FontFamilyLabel.Text = T("settings.style_editor.font_family", "Font family:");
            FontSizeLabel.Text = T("settings.style_editor.font_size", "Font size:");
            BoldLabel.Text = T("settings.style_editor.bold", "Bold");
            ItalicLabel.Text = T("settings.style_editor.italic", "Italic");
            UnderlineLabel.Text = T("DLVR_Underline", "Underline");
            StrikethroughLabel.Text = T("DLVR_Strikethrough", "Strikethrough");
            AlignmentSectionTitle.Text = T("settings.style_editor.section.alignment", "Alignment");
            HorizontalAlignLabel.Text = T("settings.style_editor.horizontal", "Horizontal align:");
            VerticalAlignLabel.Text = T("settings.style_editor.vertical", "Vertical align:");
            BordersSectionTitle.Text = T("settings.style_editor.section.borders", "Borders");
            OuterBorderLabel.Text = T("settings.style_editor.border.outer", "Outer border:");
            InnerHorizontalBorderLabel.Text = T("settings.style_editor.border.inner_h", "Inner horizontal border:");
            InnerVerticalBorderLabel.Text = T("settings.style_editor.border.inner_v", "Inner vertical border:");
            StripingSectionTitle.Text = T("settings.style_editor.section.striping", "Striping");
            StripeFillLabel.Text = T("settings.style_editor.striped_fill", "Striped row fill:");
            StripePickButton.Content = T("settings.style_editor.pick_color", "Pick...");
            EnableStripingLabel.Text = T("settings.style_editor.enable_striping", "Enable striping");
            PreviewSectionTitle.Text = T("DLVR_Preview", "Preview");
            PreviewText.Text = T("excel.instructions.sample_text", "Sample Text");
            OkButton.Content = T("settings.btn_save", "Save");
            CancelButton.Content = T("settings.btn_cancel", "Cancel");
        }

        /// <summary>
        /// The Flow localization is used when present. Otherwise the AlnoRex one is used, and the
        /// fallback text is returned when neither exists.
        /// </summary>
        private string T(string key, string fallback)
        {
            if (_loc != null)
            {
                return _loc.T(key, fallback);
            }

            // The trailing ?? also returns the fallback when the AlnoRex localization itself
            // returns null.
            return _deliverLoc?.T(key, fallback) ?? fallback;
        }

        /// <summary>
        /// Fills the combos once; it must run before LoadSection because selection is done by
        /// finding items already in each list.
        /// </summary>
        private void LoadChoices()
        {
            // Font families are added as plain name strings sorted by Source. Bind therefore
            // selects by string equality, and a family not in the list leaves the combo without a
            // selection, which ApplyToSettings later saves as "Arial".
            foreach (FontFamily family in Fonts.SystemFontFamilies.OrderBy(v => v.Source))
            {
                FontFamilyCombo.Items.Add(family.Source);
            }

            // Display names are localized, but Value holds the invariant strings stored in the
            // settings and compared in Bind.
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.left", "Left"), Value = "Left" });
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.center", "Center"), Value = "Center" });
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.right", "Right"), Value = "Right" });
            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.top", "Top"), Value = "Top" });
            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.center", "Center"), Value = "Center" });
            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = T("settings.alignment.bottom", "Bottom"), Value = "Bottom" });

            // Enum.GetValues yields every defined member. Each member produces one ComboItem per
            // border combo, so all three combos list the same styles in the same order.
            foreach (DeliverFormattedBorderStyle value in Enum.GetValues(typeof(DeliverFormattedBorderStyle)))
            {
                string label;
                switch (value)
                {
                    case DeliverFormattedBorderStyle.None:
                        label = T("settings.border.none", "None");
                        break;
                    case DeliverFormattedBorderStyle.ThinSolid:
                        label = T("settings.border.thin_solid", "ThinSolid");
                        break;
                    case DeliverFormattedBorderStyle.MediumSolid:
                        label = T("settings.border.medium_solid", "MediumSolid");
                        break;
                    case DeliverFormattedBorderStyle.ThickSolid:
                        label = T("settings.border.thick_solid", "ThickSolid");
                        break;
                    case DeliverFormattedBorderStyle.Dashed:
                        label = T("settings.border.dashed", "Dashed");
                        break;
                    // A member without a translation key shows its enum name.
                    default:
                        label = value.ToString();
                        break;
                }

                OuterBorderCombo.Items.Add(new ComboItem { DisplayName = label, Value = value });
                InnerHorizontalBorderCombo.Items.Add(new ComboItem { DisplayName = label, Value = value });
                InnerVerticalBorderCombo.Items.Add(new ComboItem { DisplayName = label, Value = value });
            }
        }

        /// <summary>
        /// Copies the current section's stored style into the controls and decides which cards are
        /// visible. The finally block clears _updating even if a missing sub-style throws, so later
        /// edits are not silently ignored.
        /// </summary>
        private void LoadSection()
        {
            _updating = true;
            try
            {
                // Compare mode shows only the fill, font colour and font cards, and leaves through
                // the return below. The finally block still runs on that path.
                if (_isCompareMode)
                {
                    AlignmentCard.Visibility = Visibility.Collapsed;
                    BordersCard.Visibility = Visibility.Collapsed;
                    StripingCard.Visibility = Visibility.Collapsed;

                    FillHexBox.Text = string.IsNullOrWhiteSpace(_compareStyle.FillColor) ? string.Empty : _compareStyle.FillColor;
                    FillSwatch.Background = ToBrush(string.IsNullOrWhiteSpace(_compareStyle.FillColor) ? "#FFFFFF" : _compareStyle.FillColor);
                    FontColorHexBox.Text = string.IsNullOrWhiteSpace(_compareStyle.TextColor) ? string.Empty : _compareStyle.TextColor;
                    FontColorSwatch.Background = ToBrush(string.IsNullOrWhiteSpace(_compareStyle.TextColor) ? "#000000" : _compareStyle.TextColor);
                    FontFamilyCombo.SelectedItem = string.IsNullOrWhiteSpace(_compareStyle.FontName) ? "Arial" : _compareStyle.FontName;
                    // Missing size reads as 11 and anything below 1 shows as 1. The "0.##" format
                    // keeps at most two decimals, for example 10.5 gives "10.5" and 12 gives "12".
                    FontSizeBox.Text = Math.Max(1d, _compareStyle.FontSize ?? 11d).ToString("0.##");
                    BoldCheck.IsChecked = _compareStyle.Bold ?? false;
                    ItalicCheck.IsChecked = _compareStyle.Italic ?? false;
                    UnderlineCheck.IsChecked = _compareStyle.Underline ?? false;
                    StrikethroughCheck.IsChecked = _compareStyle.Strikethrough ?? false;
                    return;
                }

                // Alignment applies to every listed section except Data, borders apply to all
                // listed sections, and striping only to Data. An unlisted section string hides the
                // alignment and border cards but still binds the footer style.
                bool showAlignmentSection = _section == "Title" || _section == "Header" || _section == "GroupHeader" || _section == "Footer" || _section == "TableFooter" || _section == "Unknown";
                bool showBordersSection = _section == "Title" || _section == "Header" || _section == "Data" || _section == "GroupHeader" || _section == "Footer" || _section == "TableFooter" || _section == "Unknown";
                bool showStripingSection = _section == "Data";

                AlignmentCard.Visibility = showAlignmentSection ? Visibility.Visible : Visibility.Collapsed;
                BordersCard.Visibility = showBordersSection ? Visibility.Visible : Visibility.Collapsed;
                StripingCard.Visibility = showStripingSection ? Visibility.Visible : Visibility.Collapsed;
                OuterBorderRow.Visibility = showBordersSection ? Visibility.Visible : Visibility.Collapsed;

                // Fills in missing sub-styles before binding, writing into the caller's settings
                // as soon as the dialog opens. The order matters: a missing group header takes the
                // existing FooterStyle instance, or a new one if the footer is missing too.
                if (_settings.GroupHeaderStyle == null)
                {
                    _settings.GroupHeaderStyle = _settings.FooterStyle ?? new DeliverFormattedExportFooterStyleSettings();
                }

                // Created here, after the group-header check, so a group header created above is a
                // separate object from this footer.
                if (_settings.FooterStyle == null)
                {
                    _settings.FooterStyle = new DeliverFormattedExportFooterStyleSettings();
                }

                if (_settings.TableFooterStyle == null)
                {
                    // Shares the FooterStyle instance, so edits to one of these sections also
                    // change the other.
                    _settings.TableFooterStyle = _settings.FooterStyle;
                }

                if (_settings.UnknownRowStyle == null)
                {
                    // Builds the unknown-row style by copying values from the data-row style,
                    // falling back to fixed defaults when no data-row style exists. It creates its
                    // own font object, so later edits do not touch the data-row font.
                    DeliverFormattedExportFooterStyleSettings def = new DeliverFormattedExportFooterStyleSettings
                    {
                        FillHex = _settings.DataRowStyle?.NormalFillHex ?? "#FFFFFF",
                        FontColorHex = _settings.DataRowStyle?.FontColorHex ?? "#000000",
                        HorizontalAlignment = _settings.DataRowStyle?.HorizontalAlignment ?? "Left",
                        VerticalAlignment = _settings.DataRowStyle?.VerticalAlignment ?? "Center",
                        OuterBorder = _settings.DataRowStyle?.OuterBorder ?? DeliverFormattedBorderStyle.ThickSolid,
                        Font = new DeliverFormattedExportFontStyle
                        {
                            FontFamily = _settings.DataRowStyle?.Font?.FontFamily ?? "Arial",
                            FontSize = _settings.DataRowStyle?.Font?.FontSize ?? 11,
                            Bold = _settings.DataRowStyle?.Font?.Bold ?? false,
                            Italic = _settings.DataRowStyle?.Font?.Italic ?? false
                        }
                    };
                    _settings.UnknownRowStyle = def;
                }

                // Inner horizontal borders appear for Header and Data, and inner vertical borders
                // only for Data.
                bool showInnerHorizontalRow = _section == "Header" || _section == "Data";
                InnerHorizontalBorderRow.Visibility = showInnerHorizontalRow ? Visibility.Visible : Visibility.Collapsed;
                InnerVerticalBorderRow.Visibility = _section == "Data" ? Visibility.Visible : Visibility.Collapsed;

                // The default branch handles "Footer" and any section string not listed, matching
                // the final else in ApplyToSettings.
                switch (_section)
                {
                    case "Title":
                        Bind(_settings.TitleStyle.FillHex, _settings.TitleStyle.FontColorHex, _settings.TitleStyle.Font, _settings.TitleStyle.HorizontalAlignment, _settings.TitleStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.TitleStyle.OuterBorder);
                        break;
                    case "Header":
                        Bind(_settings.TableHeaderStyle.FillHex, _settings.TableHeaderStyle.FontColorHex, _settings.TableHeaderStyle.Font, _settings.TableHeaderStyle.HorizontalAlignment, _settings.TableHeaderStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.TableHeaderStyle.OuterBorder);
                        // The header has a single InnerBorder value, loaded into both inner
                        // combos. On save only the horizontal combo is written back, and the
                        // vertical row is hidden for this section.
                        InnerHorizontalBorderCombo.SelectedItem = FindComboItemByValue(InnerHorizontalBorderCombo, _settings.TableHeaderStyle.InnerBorder);
                        InnerVerticalBorderCombo.SelectedItem = FindComboItemByValue(InnerVerticalBorderCombo, _settings.TableHeaderStyle.InnerBorder);
                        break;
                    case "Data":
                        // Data rows store no alignment, so "Center" is passed only to give the
                        // hidden alignment combos a valid selection. ApplyToSettings does not
                        // write alignment back for Data.
                        Bind(_settings.DataRowStyle.NormalFillHex, _settings.DataRowStyle.FontColorHex, _settings.DataRowStyle.Font, "Center", "Center");
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.DataRowStyle.OuterBorder);
                        InnerHorizontalBorderCombo.SelectedItem = FindComboItemByValue(InnerHorizontalBorderCombo, _settings.DataRowStyle.InnerHorizontalBorder);
                        InnerVerticalBorderCombo.SelectedItem = FindComboItemByValue(InnerVerticalBorderCombo, _settings.DataRowStyle.InnerVerticalBorder);
                        // Striping fields exist only on the data-row style, which is why the
                        // Striping card is visible only for Data.
                        StripeHexBox.Text = _settings.DataRowStyle.StripeFillHex;
                        StripeSwatch.Background = ToBrush(_settings.DataRowStyle.StripeFillHex);
                        EnableStripingCheck.IsChecked = _settings.DataRowStyle.EnableStriping;
                        break;
                    case "GroupHeader":
                        Bind(_settings.GroupHeaderStyle.FillHex, _settings.GroupHeaderStyle.FontColorHex, _settings.GroupHeaderStyle.Font, _settings.GroupHeaderStyle.HorizontalAlignment, _settings.GroupHeaderStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.GroupHeaderStyle.OuterBorder);
                        break;
                    case "TableFooter":
                        Bind(_settings.TableFooterStyle.FillHex, _settings.TableFooterStyle.FontColorHex, _settings.TableFooterStyle.Font, _settings.TableFooterStyle.HorizontalAlignment, _settings.TableFooterStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.TableFooterStyle.OuterBorder);
                        break;
                    case "Unknown":
                        Bind(_settings.UnknownRowStyle.FillHex, _settings.UnknownRowStyle.FontColorHex, _settings.UnknownRowStyle.Font, _settings.UnknownRowStyle.HorizontalAlignment, _settings.UnknownRowStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.UnknownRowStyle.OuterBorder);
                        break;
                    default:
                        Bind(_settings.FooterStyle.FillHex, _settings.FooterStyle.FontColorHex, _settings.FooterStyle.Font, _settings.FooterStyle.HorizontalAlignment, _settings.FooterStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.FooterStyle.OuterBorder);
                        break;
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Loads one settings section into the shared controls. The font must not be null.
        /// Underline and strikethrough are not set here, because only the compare style stores
        /// them.
        /// </summary>
        private void Bind(string fill, string fontColor, DeliverFormattedExportFontStyle font, string hAlign, string vAlign)
        {
            FillHexBox.Text = fill;
            FillSwatch.Background = ToBrush(fill);
            FontColorHexBox.Text = fontColor;
            FontColorSwatch.Background = ToBrush(fontColor);
            FontFamilyCombo.SelectedItem = font.FontFamily;
            // The size is clamped to at least 1 for display only; the stored value is not changed
            // until the next save.
            FontSizeBox.Text = Math.Max(1d, font.FontSize).ToString("0.##");
            BoldCheck.IsChecked = font.Bold;
            ItalicCheck.IsChecked = font.Italic;
            // An alignment missing from the list, for example null or "Justify", selects the
            // "Center" item instead.
            HorizontalAlignCombo.SelectedItem = FindComboItemByValue(HorizontalAlignCombo, hAlign) ?? FindComboItemByValue(HorizontalAlignCombo, "Center");
            VerticalAlignCombo.SelectedItem = FindComboItemByValue(VerticalAlignCombo, vAlign) ?? FindComboItemByValue(VerticalAlignCombo, "Center");
        }

        /// <summary>
        /// Converts a colour string with the WPF BrushConverter. Any text it rejects, such as a
        /// half-typed "#12", gives white, so the swatch can follow every keystroke without
        /// throwing.
        /// </summary>
        private static Brush ToBrush(string hex)
        {
            try
            {
                return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            }
            catch
            {
                return Brushes.White;
            }
        }

        /// <summary>
        /// Trims the text, adds a leading "#" and uppercases, accepting only seven-character
        /// results; any other length gives "#FFFFFF". For example " 1a2b3c " becomes "#1A2B3C",
        /// while "#FFF" and "#FF112233" both become "#FFFFFF". Only the length is tested.
        /// </summary>
        private static string NormalizeHex(string hex)
        {
            string v = (hex ?? string.Empty).Trim();
            if (!v.StartsWith("#", StringComparison.Ordinal))
            {
                v = "#" + v;
            }

            if (v.Length == 7)
            {
                return v.ToUpperInvariant();
            }

            return "#FFFFFF";
        }

        /// <summary>
        /// Parses with the current culture. Unparsable, zero or negative text gives 11, for example
        /// "abc" gives 11 and "-3" gives 11. Small positive values such as 0.5 pass through
        /// unchanged, because only Bind and FontDown clamp to 1.
        /// </summary>
        private double GetFontSize()
        {
            double size;
            if (!double.TryParse(FontSizeBox.Text, out size) || size <= 0d)
            {
                return 11d;
            }

            return size;
        }

        /// <summary>
        /// Writes the control values into the target object and redraws the preview. In compare
        /// mode a blank colour is stored as an empty string. In settings mode every colour goes
        /// through NormalizeHex, so a cleared fill or font colour is stored as "#FFFFFF".
        /// </summary>
        private void ApplyToSettings()
        {
            if (_isCompareMode)
            {
                _compareStyle.FillColor = string.IsNullOrWhiteSpace(FillHexBox.Text) ? string.Empty : NormalizeHex(FillHexBox.Text);
                _compareStyle.TextColor = string.IsNullOrWhiteSpace(FontColorHexBox.Text) ? string.Empty : NormalizeHex(FontColorHexBox.Text);
                _compareStyle.FontName = FontFamilyCombo.SelectedItem as string ?? "Arial";
                _compareStyle.FontSize = GetFontSize();
                _compareStyle.Bold = BoldCheck.IsChecked ?? false;
                _compareStyle.Italic = ItalicCheck.IsChecked ?? false;
                _compareStyle.Underline = UnderlineCheck.IsChecked ?? false;
                _compareStyle.Strikethrough = StrikethroughCheck.IsChecked ?? false;
                RefreshPreview();
                return;
            }

            // Values are gathered once and then written to whichever section _section names. The
            // chain below mirrors the switch in LoadSection, with the final else for the footer.
            string fill = NormalizeHex(FillHexBox.Text);
            string fontColor = NormalizeHex(FontColorHexBox.Text);
            string family = FontFamilyCombo.SelectedItem as string ?? "Arial";
            double size = GetFontSize();
            bool bold = BoldCheck.IsChecked ?? false;
            bool italic = ItalicCheck.IsChecked ?? false;
            // No selected alignment item is saved as "Center".
            string hAlign = (HorizontalAlignCombo.SelectedItem as ComboItem)?.Value as string ?? "Center";
            string vAlign = (VerticalAlignCombo.SelectedItem as ComboItem)?.Value as string ?? "Center";

            if (_section == "Title")
            {
                _settings.TitleStyle.FillHex = fill;
                _settings.TitleStyle.FontColorHex = fontColor;
                _settings.TitleStyle.Font.FontFamily = family;
                _settings.TitleStyle.Font.FontSize = size;
                _settings.TitleStyle.Font.Bold = bold;
                _settings.TitleStyle.Font.Italic = italic;
                _settings.TitleStyle.HorizontalAlignment = hAlign;
                _settings.TitleStyle.VerticalAlignment = vAlign;
                // A border is written only when a ComboItem holding a border enum is selected;
                // otherwise the stored border keeps its previous value.
                ComboItem titleBorder = OuterBorderCombo.SelectedItem as ComboItem;
                if (titleBorder != null && titleBorder.Value is DeliverFormattedBorderStyle)
                {
                    _settings.TitleStyle.OuterBorder = (DeliverFormattedBorderStyle)titleBorder.Value;
                }
            }
            else if (_section == "Header")
            {
                _settings.TableHeaderStyle.FillHex = fill;
                _settings.TableHeaderStyle.FontColorHex = fontColor;
                _settings.TableHeaderStyle.Font.FontFamily = family;
                _settings.TableHeaderStyle.Font.FontSize = size;
                _settings.TableHeaderStyle.Font.Bold = bold;
                _settings.TableHeaderStyle.Font.Italic = italic;
                _settings.TableHeaderStyle.HorizontalAlignment = hAlign;
                _settings.TableHeaderStyle.VerticalAlignment = vAlign;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.TableHeaderStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }

                // Only the horizontal inner combo feeds the header's single InnerBorder; the
                // vertical combo is not read for this section.
                ComboItem inner = InnerHorizontalBorderCombo.SelectedItem as ComboItem;
                if (inner != null && inner.Value is DeliverFormattedBorderStyle)
                {
                    _settings.TableHeaderStyle.InnerBorder = (DeliverFormattedBorderStyle)inner.Value;
                }
            }
            else if (_section == "Data")
            {
                // No alignment is written for Data rows, matching the placeholder values
                // LoadSection put into the alignment combos.
                _settings.DataRowStyle.NormalFillHex = fill;
                _settings.DataRowStyle.FontColorHex = fontColor;
                _settings.DataRowStyle.Font.FontFamily = family;
                _settings.DataRowStyle.Font.FontSize = size;
                _settings.DataRowStyle.Font.Bold = bold;
                _settings.DataRowStyle.Font.Italic = italic;
                // An empty or wrong-length stripe colour is stored as "#FFFFFF".
                _settings.DataRowStyle.StripeFillHex = NormalizeHex(StripeHexBox.Text);
                _settings.DataRowStyle.EnableStriping = EnableStripingCheck.IsChecked ?? false;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.DataRowStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }

                ComboItem inner = InnerHorizontalBorderCombo.SelectedItem as ComboItem;
                if (inner != null && inner.Value is DeliverFormattedBorderStyle)
                {
                    _settings.DataRowStyle.InnerHorizontalBorder = (DeliverFormattedBorderStyle)inner.Value;
                }

                ComboItem innerV = InnerVerticalBorderCombo.SelectedItem as ComboItem;
                if (innerV != null && innerV.Value is DeliverFormattedBorderStyle)
                {
                    _settings.DataRowStyle.InnerVerticalBorder = (DeliverFormattedBorderStyle)innerV.Value;
                }
            }
            else if (_section == "GroupHeader")
            {
                _settings.GroupHeaderStyle.FillHex = fill;
                _settings.GroupHeaderStyle.FontColorHex = fontColor;
                _settings.GroupHeaderStyle.Font.FontFamily = family;
                _settings.GroupHeaderStyle.Font.FontSize = size;
                _settings.GroupHeaderStyle.Font.Bold = bold;
                _settings.GroupHeaderStyle.Font.Italic = italic;
                _settings.GroupHeaderStyle.HorizontalAlignment = hAlign;
                _settings.GroupHeaderStyle.VerticalAlignment = vAlign;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.GroupHeaderStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }
            }
            else if (_section == "TableFooter")
            {
                _settings.TableFooterStyle.FillHex = fill;
                _settings.TableFooterStyle.FontColorHex = fontColor;
                _settings.TableFooterStyle.Font.FontFamily = family;
                _settings.TableFooterStyle.Font.FontSize = size;
                _settings.TableFooterStyle.Font.Bold = bold;
                _settings.TableFooterStyle.Font.Italic = italic;
                _settings.TableFooterStyle.HorizontalAlignment = hAlign;
                _settings.TableFooterStyle.VerticalAlignment = vAlign;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.TableFooterStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }
            }
            else if (_section == "Unknown")
            {
                _settings.UnknownRowStyle.FillHex = fill;
                _settings.UnknownRowStyle.FontColorHex = fontColor;
                _settings.UnknownRowStyle.Font.FontFamily = family;
                _settings.UnknownRowStyle.Font.FontSize = size;
                _settings.UnknownRowStyle.Font.Bold = bold;
                _settings.UnknownRowStyle.Font.Italic = italic;
                _settings.UnknownRowStyle.HorizontalAlignment = hAlign;
                _settings.UnknownRowStyle.VerticalAlignment = vAlign;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.UnknownRowStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }
            }
            else
            {
                _settings.FooterStyle.FillHex = fill;
                _settings.FooterStyle.FontColorHex = fontColor;
                _settings.FooterStyle.Font.FontFamily = family;
                _settings.FooterStyle.Font.FontSize = size;
                _settings.FooterStyle.Font.Bold = bold;
                _settings.FooterStyle.Font.Italic = italic;
                _settings.FooterStyle.HorizontalAlignment = hAlign;
                _settings.FooterStyle.VerticalAlignment = vAlign;
                ComboItem outer = OuterBorderCombo.SelectedItem as ComboItem;
                if (outer != null && outer.Value is DeliverFormattedBorderStyle)
                {
                    _settings.FooterStyle.OuterBorder = (DeliverFormattedBorderStyle)outer.Value;
                }
            }

            RefreshPreview();
        }

        /// <summary>
        /// Shared handler for user edits; the text-change handlers below also forward here. While
        /// LoadSection runs it does nothing. Otherwise each edit is written straight into the
        /// caller's object and then announced through PreviewChanged.
        /// </summary>
        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating)
            {
                return;
            }

            ApplyToSettings();
            if (PreviewChanged != null)
            {
                PreviewChanged();
            }
        }

        private void FillHexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The swatch is updated before the _updating check, so it also follows text that
            // LoadSection sets.
            FillSwatch.Background = ToBrush(FillHexBox.Text);
            Field_Changed(sender, e);
        }

        private void FontColorHexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            FontColorSwatch.Background = ToBrush(FontColorHexBox.Text);
            Field_Changed(sender, e);
        }

        private void StripeHexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StripeSwatch.Background = ToBrush(StripeHexBox.Text);
            Field_Changed(sender, e);
        }

        /// <summary>
        /// The pick buttons only change the text box; saving happens through that box's TextChanged
        /// handler.
        /// </summary>
        private void FillPickButton_Click(object sender, RoutedEventArgs e)
        {
            OpenColorDialog(FillHexBox);
        }

        private void FontColorPickButton_Click(object sender, RoutedEventArgs e)
        {
            OpenColorDialog(FontColorHexBox);
        }

        private void StripePickButton_Click(object sender, RoutedEventArgs e)
        {
            OpenColorDialog(StripeHexBox);
        }

        private void FillClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, so the empty value is applied at once: compare mode
            // stores an empty colour, settings mode stores "#FFFFFF", and the preview shows white.
            FillHexBox.Text = string.Empty;
        }

        private void FontColorClearButton_Click(object sender, RoutedEventArgs e)
        {
            FontColorHexBox.Text = string.Empty;
        }

        /// <summary>
        /// Opens a modal picker seeded with the box's current text, using whichever localization
        /// this dialog holds. Only a true result copies SelectedHex back, and that assignment goes
        /// through the same TextChanged path as typing.
        /// </summary>
        private void OpenColorDialog(TextBox target)
        {
            Flow.UI.ColorPickerDialog dialog = _loc != null
                ? new Flow.UI.ColorPickerDialog(this, _loc, target.Text)
                : new Flow.UI.ColorPickerDialog(this, _deliverLoc, target.Text);
            bool? result = dialog.ShowDialog();
            if (result.GetValueOrDefault())
            {
                target.Text = dialog.SelectedHex;
            }
        }

        private void FontUp_Click(object sender, RoutedEventArgs e)
        {
            // Starts from the parsed size, so invalid text such as "abc" becomes "12" (11 + 1).
            // There is no upper limit.
            FontSizeBox.Text = (GetFontSize() + 1d).ToString("0.##");
        }

        private void FontDown_Click(object sender, RoutedEventArgs e)
        {
            // Never goes below 1: "1.5" becomes "1", and "1" stays "1".
            FontSizeBox.Text = Math.Max(1d, GetFontSize() - 1d).ToString("0.##");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-applies the current control values so the saved state matches what is shown,
            // whatever change events have fired.
            ApplyToSettings();
            if (_isCompareMode && CompareStyleSaved != null)
            {
                CompareStyleSaved(_compareStyle);
            }

            // WPF allows DialogResult to be set only on a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only reports cancellation; values already written by earlier edits and the
            // sub-styles created in LoadSection stay in the caller's objects.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Redraws the sample from the controls rather than from the stored style, so it works the
        /// same in both modes. A blank fill shows white and blank text shows black; other text goes
        /// through NormalizeHex, so a wrong length shows white.
        /// </summary>
        private void RefreshPreview()
        {
            string fill = string.IsNullOrWhiteSpace(FillHexBox.Text) ? "#FFFFFF" : NormalizeHex(FillHexBox.Text);
            string text = string.IsNullOrWhiteSpace(FontColorHexBox.Text) ? "#000000" : NormalizeHex(FontColorHexBox.Text);

            PreviewTextBorder.Background = ToBrush(fill);
            PreviewText.Foreground = ToBrush(text);
            PreviewText.FontFamily = new FontFamily(FontFamilyCombo.SelectedItem as string ?? "Arial");
            PreviewText.FontSize = GetFontSize();
            PreviewText.FontWeight = (BoldCheck.IsChecked ?? false) ? FontWeights.Bold : FontWeights.Normal;
            PreviewText.FontStyle = (ItalicCheck.IsChecked ?? false) ? FontStyles.Italic : FontStyles.Normal;
            // A new decoration collection is built on every call so that unticking a box removes
            // its line. Each standard collection contributes its single first decoration.
            TextDecorationCollection decorations = new TextDecorationCollection();
            if (UnderlineCheck.IsChecked ?? false)
            {
                decorations.Add(TextDecorations.Underline[0]);
            }

            if (StrikethroughCheck.IsChecked ?? false)
            {
                decorations.Add(TextDecorations.Strikethrough[0]);
            }

            PreviewText.TextDecorations = decorations;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so only a left-button press on the custom
            // title bar starts moving the window.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseTitleButton_Click(object sender, RoutedEventArgs e)
        {
            // Same result as Cancel; nothing already written is rolled back.
            DialogResult = false;
            Close();
        }
        #endregion
    }
}
