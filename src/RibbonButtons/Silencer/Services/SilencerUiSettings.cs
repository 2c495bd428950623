using System;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    /// <summary>
    /// Silencer's own language and theme, kept in silencer_ui_settings.json; every Silencer window
    /// reads them from here.
    /// </summary>
    internal static class SilencerUiSettings
    {
        private static readonly Lazy<IAppUiSettingsStore> LazyStore = new Lazy<IAppUiSettingsStore>(() =>
        {
            SilencerPaths.EnsureInitialized();
            return new JsonAppUiSettingsStore(SilencerPaths.UiSettingsFile);
        });

        public static IAppUiSettingsStore Store => LazyStore.Value;

        /// <summary>
        /// The stored language, or the fallback when none was chosen (Auto).
        /// </summary>
        public static AlnoRexLocale ResolveLocale(AlnoRexLocale fallback)
        {
            return Store.GetLanguage() ?? fallback;
        }

        public static AlnoRexThemeMode GetThemeMode()
        {
            return Store.GetThemeMode();
        }
    }
}
