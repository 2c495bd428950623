/*
 * Shows a modal dialog with two combo boxes for language and theme, whose items carry the choice
 * in their Tag (a locale, null for automatic language, or a theme mode). The constructor localizes
 * the labels, adds the items, preselects the stored values and themes the window. SaveButton_Click
 * reads the Tags back, stores them and sets EffectiveLocale, so callers read that property only
 * after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Silencer.UI
{
    /// <summary>
    /// Language and theme of the Silencer windows. Save writes both to the given store and closes
    /// with DialogResult true.
    /// </summary>
    public partial class SilencerSettingsWindow : Window
    {
        private readonly AlnoRexLocalization _loc;
        private readonly IAppUiSettingsStore _settingsStore;
        private readonly AlnoRexLocale _autoLocale;

        public SilencerSettingsWindow(Window owner, AlnoRexLocalization localization, IAppUiSettingsStore settingsStore, AlnoRexLocale autoLocale)
        {
            InitializeComponent();
            Owner = owner;
            _loc = localization ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "silencer");
            _settingsStore = settingsStore;
            _autoLocale = autoLocale;
            // Starts as the loaded locale, so a caller that reads it after Cancel gets the
            // language the window was shown in.
            EffectiveLocale = _loc.LoadedLocale;
            // The lambda reads _loc each time help is requested, not once here.
            ArcDialogHelpRouter.Attach(this, () => AlnoRexLocaleResolver.ToKbLocale(_loc.LoadedLocale));

            Title = _loc.T("settings.window_title", "Settings");
            TitleBarText.Text = Title;
            LanguageLabel.Text = _loc.T("settings.language_label", "Language:");
            ThemeLabel.Text = _loc.T("settings.theme_label", "Theme:");
            CancelButton.Content = _loc.T("settings.btn_cancel", "Cancel");
            SaveButton.Content = _loc.T("settings.btn_save", "Save");

            // A null Tag stands for "Auto": no stored language.
            AddItem(LanguageComboBox, _loc.T("settings.language.auto", "Auto"), null);
            AddItem(LanguageComboBox, _loc.T("settings.language.czech", "Czech"), AlnoRexLocale.Czech);
            AddItem(LanguageComboBox, _loc.T("settings.language.english", "English"), AlnoRexLocale.English);
            AddItem(LanguageComboBox, _loc.T("settings.language.russian", "Russian"), AlnoRexLocale.Russian);
            AddItem(ThemeComboBox, _loc.T("settings.theme.auto", "Auto (Revit theme)"), AlnoRexThemeMode.Auto);
            AddItem(ThemeComboBox, _loc.T("settings.theme.dark", "Dark"), AlnoRexThemeMode.Dark);
            AddItem(ThemeComboBox, _loc.T("settings.theme.light", "Light"), AlnoRexThemeMode.Light);

            // A null store or a null stored language gives a null tag, which Equals matches to the
            // Auto item.
            Select(LanguageComboBox, _settingsStore?.GetLanguage());
            // A missing store or stored theme selects Auto.
            Select(ThemeComboBox, _settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto);
            // The window takes the stored theme; a new choice is stored on Save.
            AlnoRexThemeService.Apply(Resources, GetSelectedThemeMode(), true);
        }

        /// <summary>
        /// The chosen language, or the auto locale for "Auto"; read it after ShowDialog returned true.
        /// </summary>
        public AlnoRexLocale EffectiveLocale { get; private set; }

        private static void AddItem(ComboBox comboBox, string text, object tag)
        {
            comboBox.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        }

        /// <summary>
        /// Picks the first item whose Tag equals the value by object.Equals, so boxed enums match
        /// by value and null matches the null-tagged Auto item; with no match index 0 is selected,
        /// which is Auto in both boxes.
        /// </summary>
        private static void Select(ComboBox comboBox, object tag)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem combo && Equals(combo.Tag, tag))
                {
                    comboBox.SelectedItem = combo;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }

        private AlnoRexLocale? GetSelectedLanguage()
        {
            // The nullable cast gives null both for the Auto item and for no selection, so both
            // mean "no stored language".
            return (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as AlnoRexLocale?;
        }

        private AlnoRexThemeMode GetSelectedThemeMode()
        {
            // A missing selection or a Tag of another type falls back to Auto.
            return (ThemeComboBox.SelectedItem as ComboBoxItem)?.Tag as AlnoRexThemeMode? ?? AlnoRexThemeMode.Auto;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            AlnoRexLocale? language = GetSelectedLanguage();
            // With no store nothing is written, but EffectiveLocale and DialogResult are still
            // set.
            _settingsStore?.SaveLanguageAndTheme(language, GetSelectedThemeMode());
            // Auto falls back to the locale passed in: with autoLocale English, choosing Auto
            // gives English.
            EffectiveLocale = language ?? _autoLocale;
            // WPF allows DialogResult only on a window opened with ShowDialog, so this window must
            // be shown modally.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left mouse button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
