/*
 * Edits one section (Title, Header, Data or Footer) of a shared FormattedExportStyleSettings
 * object in a themed, localized WPF dialog. The constructor fills the combo boxes first, then
 * LoadSection copies the chosen section's values into the controls while the _updating flag is
 * raised, so the change events this causes are ignored. After that, each control change goes
 * through Field_Changed. Field_Changed rewrites the whole section into the settings object through
 * ApplyToSettings, then fires PreviewChanged so a caller can redraw a preview. The settings object
 * is changed in place, so the caller sees edits while the dialog is still open; Save writes the
 * controls once more before closing with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using WpfMediaColor = System.Windows.Media.Color;
using WpfMediaColorConverter = System.Windows.Media.ColorConverter;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class StyleEditorDialog : Window
    {
        private readonly FlowLocalization _loc;
        private readonly FormattedExportStyleSettings _settings;
        /// <summary>
        /// Section key fixed at construction. It decides which controls LoadSection shows and which
        /// style object LoadSection and ApplyToSettings read and write; any value other than Title,
        /// Header or Data is handled as Footer.
        /// </summary>
        private readonly string _section;
        /// <summary>
        /// True only while LoadSection pushes values into the controls. Change events raised during
        /// that time skip ApplyToSettings, which would otherwise write a half-loaded mix of old and
        /// new values back into the section.
        /// </summary>
        private bool _updating;

        /// <summary>Вызывается при каждом изменении значения — для живого предпросмотра.</summary>
        public Action PreviewChanged { get; set; }

        /// <summary>
        /// List entry that pairs localized text with the invariant value that gets stored. ToString
        /// returns the text, so the combo box shows it without an item template.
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

        /// <summary>
        /// Returns the entry of combo whose Value equals value, or null if none matches or either
        /// argument is null. object.Equals compares strings by exact, case-sensitive text and boxed
        /// FormattedBorderStyle values by enum value; for example "left" finds nothing in the
        /// horizontal list, whose values are "Left", "Center" and "Right".
        /// </summary>
        private static ComboItem FindComboItemByValue(ComboBox combo, object value)
        {
            if (combo == null || value == null) return null;
            foreach (object item in combo.Items)
            {
                ComboItem ci = item as ComboItem;
                if (ci != null && Equals(ci.Value, value))
                    return ci;
            }
            return null;
        }

        /// <summary>
        /// The call order matters: LoadChoices must fill the combo boxes before LoadSection runs,
        /// because LoadSection selects entries by searching the existing items and would select
        /// nothing in empty lists.
        /// </summary>
        public StyleEditorDialog(Window owner, FlowLocalization loc, FormattedExportStyleSettings settings, string section, bool isDark)
        {
            InitializeComponent();
            Owner = owner;
            _loc = loc;
            // The locale callback reads _loc when it is invoked, not at this point; if no locale
            // is loaded it uses Czech.
            AlnoRex.Licensing.ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech), null, null);
            _settings = settings;
            // A null section falls back to Title.
            _section = section ?? "Title";

            ApplyTheme(isDark);
            ApplyLocalization();
            LoadChoices();
            LoadSection();
        }

        /// <summary>
        /// Maps the interface locale to a two-letter code for the help router; Czech, and any
        /// locale not listed here, maps to "cs".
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
        /// Dark mode keeps whatever brushes the window's resources already hold and returns without
        /// changes. Light mode overwrites those same keys in this window's resource dictionary with
        /// fixed light brushes.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (isDark) return;

            Resources["WindowBackgroundBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFF0F2F5"));
            Resources["PanelBackgroundBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFFFFFFF"));
            Resources["InputBackgroundBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFF7F9FC"));
            Resources["BorderBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFD0D7E2"));
            Resources["TextBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FF1F2733"));
            Resources["SecondaryTextBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FF5B6472"));
            Resources["AccentBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FF2F9E64"));
            Resources["ComboClosedTextBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FF1F2733"));
            Resources["ComboClosedHoverBackgroundBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFEAF0F7"));
            Resources["ComboClosedFocusBackgroundBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FFE2EBF5"));
            Resources["ComboItemOutlineBrush"] = new SolidColorBrush((WpfMediaColor)WpfMediaColorConverter.ConvertFromString("#FF2F9E64"));
        }

        private void ApplyLocalization()
        {
            // Each call passes a localization key and an English text. The pick-color key is
            // reused for all three Pick buttons, and the title bar copies the dialog title.
            DialogTitleText.Text = _loc.T("settings.style_editor.title", "Style editor");
            TitleBarText.Text = DialogTitleText.Text;
            FillSectionTitle.Text = _loc.T("settings.style_editor.section.fill", "Fill");
            FillLabel.Text = _loc.T("settings.style_editor.fill_color", "Fill color:");
            FontColorLabel.Text = _loc.T("settings.style_editor.font_color", "Font color:");
            FillPickButton.Content = _loc.T("settings.style_editor.pick_color", "Pick...");
            FontColorPickButton.Content = _loc.T("settings.style_editor.pick_color", "Pick...");
            FontSectionTitle.Text = _loc.T("settings.style_editor.section.font", "Font");
            FontFamilyLabel.Text = _loc.T("settings.style_editor.font_family", "Font family:");
            FontSizeLabel.Text = _loc.T("settings.style_editor.font_size", "Font size:");
            BoldLabel.Text = _loc.T("settings.style_editor.bold", "Bold");
            ItalicLabel.Text = _loc.T("settings.style_editor.italic", "Italic");
            AlignmentSectionTitle.Text = _loc.T("settings.style_editor.section.alignment", "Alignment");
            HorizontalAlignLabel.Text = _loc.T("settings.style_editor.horizontal", "Horizontal align:");
            VerticalAlignLabel.Text = _loc.T("settings.style_editor.vertical", "Vertical align:");
            BordersSectionTitle.Text = _loc.T("settings.style_editor.section.borders", "Borders");
            OuterBorderLabel.Text = _loc.T("settings.style_editor.border.outer", "Outer border:");
            InnerHorizontalBorderLabel.Text = _loc.T("settings.style_editor.border.inner_h", "Inner horizontal border:");
            InnerVerticalBorderLabel.Text = _loc.T("settings.style_editor.border.inner_v", "Inner vertical border:");
            StripingSectionTitle.Text = _loc.T("settings.style_editor.section.striping", "Striping");
            StripeFillLabel.Text = _loc.T("settings.style_editor.striped_fill", "Striped row fill:");
            StripePickButton.Content = _loc.T("settings.style_editor.pick_color", "Pick...");
            EnableStripingLabel.Text = _loc.T("settings.style_editor.enable_striping", "Enable striping");
            OkButton.Content = _loc.T("settings.btn_save", "Save");
            CancelButton.Content = _loc.T("settings.btn_cancel", "Cancel");
        }

        private void LoadChoices()
        {
            // Font names are stored as plain strings sorted by their source name, so Bind and
            // ApplyToSettings pass the family around by name.
            foreach (var ff in System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(v => v.Source))
                FontFamilyCombo.Items.Add(ff.Source);

            // Alignment entries store invariant names as Value, which is the form the settings
            // hold; only the shown text is localized.
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.left", "Left"), Value = "Left" });
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.center", "Center"), Value = "Center" });
            HorizontalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.right", "Right"), Value = "Right" });

            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.top", "Top"), Value = "Top" });
            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.center", "Center"), Value = "Center" });
            VerticalAlignCombo.Items.Add(new ComboItem { DisplayName = _loc.T("settings.alignment.bottom", "Bottom"), Value = "Bottom" });

            // One entry is built for each FormattedBorderStyle value, and members not named in the
            // switch show their enum name. Each of the three border combos gets its own ComboItem
            // instances, so a lookup in one combo never returns an item from another.
            foreach (FormattedBorderStyle border in Enum.GetValues(typeof(FormattedBorderStyle)))
            {
                string display;
                switch (border)
                {
                    case FormattedBorderStyle.None: display = _loc.T("settings.border.none", "None"); break;
                    case FormattedBorderStyle.ThinSolid: display = _loc.T("settings.border.thin_solid", "ThinSolid"); break;
                    case FormattedBorderStyle.MediumSolid: display = _loc.T("settings.border.medium_solid", "MediumSolid"); break;
                    case FormattedBorderStyle.ThickSolid: display = _loc.T("settings.border.thick_solid", "ThickSolid"); break;
                    case FormattedBorderStyle.Dashed: display = _loc.T("settings.border.dashed", "Dashed"); break;
                    default: display = border.ToString(); break;
                }

                OuterBorderCombo.Items.Add(new ComboItem { DisplayName = display, Value = border });
                InnerHorizontalBorderCombo.Items.Add(new ComboItem { DisplayName = display, Value = border });
                InnerVerticalBorderCombo.Items.Add(new ComboItem { DisplayName = display, Value = border });
            }
        }

        private void LoadSection()
        {
            _updating = true;
            try
            {
                // Visibility per section: Title and Footer show alignment and the outer border;
                // Header also shows the inner horizontal border; Data hides alignment and shows
                // the outer border, both inner borders and striping. Any other name shows only
                // fill and font.
                bool isText = _section == "Title" || _section == "Header" || _section == "Footer";
                bool isBordered = _section == "Title" || _section == "Header" || _section == "Data" || _section == "Footer";
                bool isData = _section == "Data";

                AlignmentCard.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
                BordersCard.Visibility = isBordered ? Visibility.Visible : Visibility.Collapsed;
                StripingCard.Visibility = isData ? Visibility.Visible : Visibility.Collapsed;

                OuterBorderRow.Visibility = isBordered ? Visibility.Visible : Visibility.Collapsed;
                bool isInner = _section == "Header" || _section == "Data";
                InnerHorizontalBorderRow.Visibility = isInner ? Visibility.Visible : Visibility.Collapsed;
                InnerVerticalBorderRow.Visibility = _section == "Data" ? Visibility.Visible : Visibility.Collapsed;

                switch (_section)
                {
                    case "Title":
                        Bind(_settings.TitleStyle.FillHex, _settings.TitleStyle.FontColorHex, _settings.TitleStyle.Font,
                            _settings.TitleStyle.HorizontalAlignment, _settings.TitleStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.TitleStyle.OuterBorder);
                        break;
                    case "Header":
                        Bind(_settings.TableHeaderStyle.FillHex, _settings.TableHeaderStyle.FontColorHex, _settings.TableHeaderStyle.Font,
                            _settings.TableHeaderStyle.HorizontalAlignment, _settings.TableHeaderStyle.VerticalAlignment);
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.TableHeaderStyle.OuterBorder);
                        InnerHorizontalBorderCombo.SelectedItem = FindComboItemByValue(InnerHorizontalBorderCombo, _settings.TableHeaderStyle.InnerBorder);
                        // Header keeps a single InnerBorder, so both inner combos start from it.
                        // The vertical row is hidden for Header, and ApplyToSettings stores only
                        // the horizontal choice.
                        InnerVerticalBorderCombo.SelectedItem = FindComboItemByValue(InnerVerticalBorderCombo, _settings.TableHeaderStyle.InnerBorder);
                        break;
                    case "Data":
                        // Data rows have no alignment setting; the fixed Center values keep the
                        // hidden alignment combos on a valid entry.
                        Bind(_settings.DataRowStyle.NormalFillHex, _settings.DataRowStyle.FontColorHex, _settings.DataRowStyle.Font,
                            "Center", "Center");
                        OuterBorderCombo.SelectedItem = FindComboItemByValue(OuterBorderCombo, _settings.DataRowStyle.OuterBorder);
                        InnerHorizontalBorderCombo.SelectedItem = FindComboItemByValue(InnerHorizontalBorderCombo, _settings.DataRowStyle.InnerHorizontalBorder);
                        InnerVerticalBorderCombo.SelectedItem = FindComboItemByValue(InnerVerticalBorderCombo, _settings.DataRowStyle.InnerVerticalBorder);
                        StripeHexBox.Text = _settings.DataRowStyle.StripeFillHex;
                        StripeSwatch.Background = ToBrush(_settings.DataRowStyle.StripeFillHex);
                        EnableStripingCheck.IsChecked = _settings.DataRowStyle.EnableStriping;
                        break;
                    default: // Footer
                        // Any section name that is not recognized also loads the footer style
                        // here.
                        Bind(_settings.FooterStyle.FillHex, _settings.FooterStyle.FontColorHex, _settings.FooterStyle.Font,
                            _settings.FooterStyle.HorizontalAlignment, _settings.FooterStyle.VerticalAlignment);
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
        /// Copies the fields that the sections share into the controls. Each hex box is set
        /// together with its swatch, since the swatch is also refreshed from the box's text on
        /// every later edit.
        /// </summary>
        private void Bind(string fill, string fontColor, FormattedExportFontStyle font, string hAlign, string vAlign)
        {
            FillHexBox.Text = fill;
            FillSwatch.Background = ToBrush(fill);
            FontColorHexBox.Text = fontColor;
            FontColorSwatch.Background = ToBrush(fontColor);
            // The family is selected by name. A name not among the system fonts leaves no entry
            // selected, and ApplyToSettings then stores Arial.
            FontFamilyCombo.SelectedItem = font.FontFamily;
            // Sizes below 1 are shown as 1, and "0.##" drops trailing zeros: 11 shows as "11" and
            // 10.5 as "10.5".
            FontSizeBox.Text = Math.Max(1, font.FontSize).ToString("0.##");
            BoldCheck.IsChecked = font.Bold;
            ItalicCheck.IsChecked = font.Italic;
            // A stored alignment that is not in the list, such as "Justify" or "left", falls back
            // to the Center entry.
            HorizontalAlignCombo.SelectedItem = FindComboItemByValue(HorizontalAlignCombo, hAlign) ?? FindComboItemByValue(HorizontalAlignCombo, "Center");
            VerticalAlignCombo.SelectedItem = FindComboItemByValue(VerticalAlignCombo, vAlign) ?? FindComboItemByValue(VerticalAlignCombo, "Center");
        }

        /// <summary>
        /// Parses a color string into a brush for the swatches. Any failure to parse or cast,
        /// including text still being typed in a hex box, gives a white brush instead of an
        /// exception.
        /// </summary>
        private static System.Windows.Media.Brush ToBrush(string hex)
        {
            try
            {
                return (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            }
            catch
            {
                return System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Produces the stored form "#RRGGBB": it trims the text, adds a leading '#' if missing and
        /// upper-cases the result. For example " 1a2b3c" becomes "#1A2B3C". Any other length, such
        /// as an eight-digit "#FF1A2B3C" or an empty box, becomes "#FFFFFF".
        /// </summary>
        private static string NormalizeHex(string hex)
        {
            string t = (hex ?? string.Empty).Trim();
            if (!t.StartsWith("#")) t = "#" + t;
            if (t.Length == 7) return t.ToUpperInvariant();
            return "#FFFFFF";
        }

        /// <summary>
        /// Reads the size box using the current culture's number format. Text that does not parse,
        /// zero or a negative value gives 11.
        /// </summary>
        private double GetFontSize()
        {
            double size;
            if (!double.TryParse(FontSizeBox.Text, out size) || size <= 0) return 11;
            return size;
        }

        /// <summary>
        /// Reads every control once and writes the whole current section, so any single change
        /// rewrites all of that section's fields. If no font is selected the family is Arial, and
        /// if no alignment entry is selected it is Center.
        /// </summary>
        private void ApplyToSettings()
        {
            string fill = NormalizeHex(FillHexBox.Text);
            string fontColor = NormalizeHex(FontColorHexBox.Text);
            string family = FontFamilyCombo.SelectedItem as string ?? "Arial";
            double size = GetFontSize();
            bool bold = BoldCheck.IsChecked == true;
            bool italic = ItalicCheck.IsChecked == true;
            string hAlign = (HorizontalAlignCombo.SelectedItem as ComboItem)?.Value as string ?? "Center";
            string vAlign = (VerticalAlignCombo.SelectedItem as ComboItem)?.Value as string ?? "Center";

            switch (_section)
            {
                case "Title":
                    _settings.TitleStyle.FillHex = fill;
                    _settings.TitleStyle.FontColorHex = fontColor;
                    _settings.TitleStyle.Font.FontFamily = family;
                    _settings.TitleStyle.Font.FontSize = size;
                    _settings.TitleStyle.Font.Bold = bold;
                    _settings.TitleStyle.Font.Italic = italic;
                    _settings.TitleStyle.HorizontalAlignment = hAlign;
                    _settings.TitleStyle.VerticalAlignment = vAlign;
                    // A border is written only when an entry is selected, so an empty combo keeps
                    // the stored border.
                    if (OuterBorderCombo.SelectedItem is ComboItem outer && outer.Value is FormattedBorderStyle ob)
                        _settings.TitleStyle.OuterBorder = ob;
                    break;
                case "Header":
                    _settings.TableHeaderStyle.FillHex = fill;
                    _settings.TableHeaderStyle.FontColorHex = fontColor;
                    _settings.TableHeaderStyle.Font.FontFamily = family;
                    _settings.TableHeaderStyle.Font.FontSize = size;
                    _settings.TableHeaderStyle.Font.Bold = bold;
                    _settings.TableHeaderStyle.Font.Italic = italic;
                    _settings.TableHeaderStyle.HorizontalAlignment = hAlign;
                    _settings.TableHeaderStyle.VerticalAlignment = vAlign;
                    if (OuterBorderCombo.SelectedItem is ComboItem oh && oh.Value is FormattedBorderStyle oh2)
                        _settings.TableHeaderStyle.OuterBorder = oh2;
                    if (InnerHorizontalBorderCombo.SelectedItem is ComboItem ih && ih.Value is FormattedBorderStyle ih2)
                        _settings.TableHeaderStyle.InnerBorder = ih2;
                    break;
                case "Data":
                    // Data has no alignment fields, so hAlign and vAlign are not used in this
                    // case. The stripe color is normalized the same way as the other hex fields.
                    _settings.DataRowStyle.NormalFillHex = fill;
                    _settings.DataRowStyle.FontColorHex = fontColor;
                    _settings.DataRowStyle.Font.FontFamily = family;
                    _settings.DataRowStyle.Font.FontSize = size;
                    _settings.DataRowStyle.Font.Bold = bold;
                    _settings.DataRowStyle.Font.Italic = italic;
                    _settings.DataRowStyle.StripeFillHex = NormalizeHex(StripeHexBox.Text);
                    _settings.DataRowStyle.EnableStriping = EnableStripingCheck.IsChecked == true;
                    if (OuterBorderCombo.SelectedItem is ComboItem db && db.Value is FormattedBorderStyle db2)
                        _settings.DataRowStyle.OuterBorder = db2;
                    if (InnerHorizontalBorderCombo.SelectedItem is ComboItem idh && idh.Value is FormattedBorderStyle idh2)
                        _settings.DataRowStyle.InnerHorizontalBorder = idh2;
                    if (InnerVerticalBorderCombo.SelectedItem is ComboItem idv && idv.Value is FormattedBorderStyle idv2)
                        _settings.DataRowStyle.InnerVerticalBorder = idv2;
                    break;
                default: // Footer
                    // Section names that are not recognized are saved to the footer style,
                    // matching LoadSection.
                    _settings.FooterStyle.FillHex = fill;
                    _settings.FooterStyle.FontColorHex = fontColor;
                    _settings.FooterStyle.Font.FontFamily = family;
                    _settings.FooterStyle.Font.FontSize = size;
                    _settings.FooterStyle.Font.Bold = bold;
                    _settings.FooterStyle.Font.Italic = italic;
                    _settings.FooterStyle.HorizontalAlignment = hAlign;
                    _settings.FooterStyle.VerticalAlignment = vAlign;
                    if (OuterBorderCombo.SelectedItem is ComboItem fb && fb.Value is FormattedBorderStyle fb2)
                        _settings.FooterStyle.OuterBorder = fb2;
                    break;
            }
        }

        /// <summary>
        /// Shared change handler for the editing controls. It returns early while LoadSection runs.
        /// Otherwise it writes the section first, so PreviewChanged handlers see the new values in
        /// the settings.
        /// </summary>
        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            ApplyToSettings();
            PreviewChanged?.Invoke();
        }

        private void FillHexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The swatch follows the raw text, even while _updating is true or the text is not yet
            // a valid color, in which case it shows white. The stored value goes through
            // NormalizeHex instead.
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
            // Follows the same pattern as the fill box, for the Data section's stripe color.
            StripeSwatch.Background = ToBrush(StripeHexBox.Text);
            Field_Changed(sender, e);
        }

        private void FillPickButton_Click(object sender, RoutedEventArgs e) => OpenColorDialog(FillHexBox);
        private void FontColorPickButton_Click(object sender, RoutedEventArgs e) => OpenColorDialog(FontColorHexBox);
        private void StripePickButton_Click(object sender, RoutedEventArgs e) => OpenColorDialog(StripeHexBox);

        private void OpenColorDialog(TextBox target)
        {
            // The picker opens with the box's current text. On a confirmed result the new hex is
            // written into the box; setting Text raises TextChanged, so the box's handler
            // refreshes the swatch and the settings. Cancelling leaves the box unchanged.
            var dlg = new ColorPickerDialog(this, _loc, target.Text);
            if (dlg.ShowDialog() == true)
                target.Text = dlg.SelectedHex;
        }

        private void FontUp_Click(object sender, RoutedEventArgs e)
        {
            // Steps up from the parsed size, so text that does not parse restarts from 11: "abc"
            // becomes "12".
            FontSizeBox.Text = (GetFontSize() + 1).ToString("0.##");
        }

        private void FontDown_Click(object sender, RoutedEventArgs e)
        {
            // Never goes below 1: 1.5 steps down to 1 rather than 0.5.
            FontSizeBox.Text = Math.Max(1, GetFontSize() - 1).ToString("0.##");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes the controls once more, so the settings hold their final state even if no
            // change event reached Field_Changed, then closes with a true result.
            ApplyToSettings();
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets a false result; values already written by Field_Changed stay in the shared
            // settings object.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is held down, because it requires a
            // pressed left mouse button.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseTitleButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing from the title bar behaves like Cancel.
            DialogResult = false;
            Close();
        }
    }
}
