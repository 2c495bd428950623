/*
 * Theme choices; Auto is 0 and so the default value.
 */
namespace AlnoRex.RibbonButtons.Shared.Theming
{
    public enum AlnoRexThemeMode
    {
        Auto = 0,
        Dark = 1,
        Light = 2
    }
}
