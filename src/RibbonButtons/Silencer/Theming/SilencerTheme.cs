using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Silencer.Theming
{
    /// <summary>
    /// Silencer entrypoint for shared AlnoRex theme resolution/application.
    /// </summary>
    public static class SilencerTheme
    {
        /// <summary>
        /// Applies shared theme resolution including Silencer card brushes.
        /// </summary>
        public static void Apply(System.Windows.ResourceDictionary resources, SilencerThemeMode mode)
        {
            // The cast relies on SilencerThemeMode and AlnoRexThemeMode sharing the same
            // underlying values for Auto, Light and Dark.
            AlnoRex.RibbonButtons.Shared.Theming.AlnoRexThemeService.Apply(resources, (AlnoRexThemeMode)mode, includeSilencerCardBrushes: true);
        }
    }
}
