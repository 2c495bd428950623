namespace AlnoRex.RibbonButtons.Silencer.Theming
{
    /// <summary>
    /// Shares its values with AlnoRexThemeMode, so SilencerTheme.Apply can cast between them.
    /// </summary>
    public enum SilencerThemeMode
    {
        Auto = 0,
        Dark = 1,
        Light = 2
    }
}
