/*
 * Implements a modal RGB color picker in which three sliders, three numeric boxes, a hex box and a
 * preview swatch all show one color. Every edit ends in ApplyHex, which writes the parsed color
 * back into every control and into SelectedHex. While it does so, the _updating flag makes the
 * change events raised by those writes return at once. Two constructors accept either localization
 * type, and both set the captions, attach the help router and seed the initial color. After the
 * dialog closes with a true DialogResult, the caller reads SelectedHex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class ColorPickerDialog : Window
    {
        /// <summary>
        /// Written only at the end of ApplyHex from the hex box, so it holds the uppercase #RRGGBB
        /// form of the last color that parsed.
        /// </summary>
        public string SelectedHex { get; private set; } = "#FFFFFF";
        /// <summary>
        /// Without this guard, setting RSlider inside ApplyHex would fire UpdateFromSlider, which
        /// reads the G and B sliders while they still hold the old values and would overwrite the
        /// new color with a mixed one.
        /// </summary>
        private bool _updating;

        public ColorPickerDialog(Window owner, FlowLocalization loc, string initialHex)
        {
            InitializeComponent();
            Owner = owner;
            Title = loc?.T("settings.style_editor.pick_color", "Pick color") ?? "Pick color";
            OkButton.Content    = loc?.T("settings.btn_save",   "Save")   ?? "Save";
            CancelButton.Content = loc?.T("settings.btn_cancel", "Cancel") ?? "Cancel";
            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(loc?.LoadedLocale ?? FlowLocale.Czech),
                "flow.settings.color_picker", "Flow/Settings/StyleEditor/ColorPicker");
            // Null or blank input starts at white, and any other text that fails to parse also
            // falls back to white inside ApplyHex.
            ApplyHex(string.IsNullOrWhiteSpace(initialHex) ? "#FFFFFF" : initialHex);
        }

        public ColorPickerDialog(Window owner, AlnoRex.RibbonButtons.Shared.Localization.AlnoRexLocalization loc, string initialHex)
        {
            InitializeComponent();
            Owner = owner;
            Title = loc?.T("settings.style_editor.pick_color", "Pick color") ?? "Pick color";
            OkButton.Content    = loc?.T("settings.btn_save",   "Save")   ?? "Save";
            CancelButton.Content = loc?.T("settings.btn_cancel", "Cancel") ?? "Cancel";
            ArcDialogHelpRouter.Attach(this, () => AlnoRex.RibbonButtons.Shared.Localization.AlnoRexLocaleResolver.ToKbLocale(loc?.LoadedLocale ?? AlnoRex.RibbonButtons.Shared.Localization.AlnoRexLocale.Czech),
                "flow.settings.color_picker", "Flow/Settings/StyleEditor/ColorPicker");
            ApplyHex(string.IsNullOrWhiteSpace(initialHex) ? "#FFFFFF" : initialHex);
        }

        /// <summary>
        /// Parses once, then pushes the same byte values into the sliders, the boxes, the hex text
        /// and the preview, so every control agrees. For example, "ff8000" shows the hex text
        /// "#FF8000".
        /// </summary>
        private void ApplyHex(string hex)
        {
            _updating = true;
            try
            {
                Color c;
                if (!TryParse(hex, out c)) c = Colors.White;

                RSlider.Value = c.R;
                GSlider.Value = c.G;
                BSlider.Value = c.B;
                RBox.Text = c.R.ToString();
                GBox.Text = c.G.ToString();
                BBox.Text = c.B.ToString();
                HexBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                Preview.Background = new SolidColorBrush(c);
                SelectedHex = HexBox.Text;
            }
            finally
            {
                // Reset in finally so that an exception from a control setter cannot leave the
                // guard on and silence every later edit.
                _updating = false;
            }
        }

        /// <summary>
        /// Adds a missing "#", then accepts only 7 characters, so "FF8000" passes but "#FFF" and
        /// the alpha form "#80FF0000" return false with White. Conversion errors are caught and
        /// also return false.
        /// </summary>
        private static bool TryParse(string hex, out Color color)
        {
            color = Colors.White;
            try
            {
                string h = (hex ?? string.Empty).Trim();
                if (!h.StartsWith("#", StringComparison.Ordinal)) h = "#" + h;
                if (h.Length != 7) return false;
                color = (Color)ColorConverter.ConvertFromString(h);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void UpdateFromSlider()
        {
            if (_updating) return;
            // The casts truncate fractional slider values, so 127.6 becomes 127.
            var c = Color.FromRgb((byte)RSlider.Value, (byte)GSlider.Value, (byte)BSlider.Value);
            ApplyHex($"#{c.R:X2}{c.G:X2}{c.B:X2}");
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateFromSlider();
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating) return;
            byte r, g, b;
            // Any box that is empty, non-numeric or above 255 blocks the update, and the other
            // controls keep their current color.
            if (byte.TryParse(RBox.Text, out r) && byte.TryParse(GBox.Text, out g) && byte.TryParse(BBox.Text, out b))
                ApplyHex($"#{r:X2}{g:X2}{b:X2}");
        }

        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating) return;
            Color c;
            // Partial typing such as "#FF80" fails the length check and is ignored until seven
            // characters parse, after which ApplyHex rewrites the text in uppercase.
            if (TryParse(HexBox.Text, out c))
                ApplyHex($"#{c.R:X2}{c.G:X2}{c.B:X2}");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The hex box only changes through ApplyHex or typing, so it can hold unfinished text
            // that did not parse. Such text is ignored: SelectedHex keeps the last valid color.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Maps English to "en", Russian to "ru" and every other locale, including Czech, to "cs".
        /// The help router receives a lambda, so the locale is read when help is requested.
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.English: return "en";
                case FlowLocale.Russian: return "ru";
                default: return "cs";
            }
        }
    }
}
