/*
 * Stores UI language and theme; language may be null when none is set, and both are saved
 * together.
 */
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Shared.Settings
{
    public interface IAppUiSettingsStore
    {
        AlnoRexLocale? GetLanguage();
        AlnoRexThemeMode GetThemeMode();
        void SaveLanguageAndTheme(AlnoRexLocale? language, AlnoRexThemeMode themeMode);
    }
}
