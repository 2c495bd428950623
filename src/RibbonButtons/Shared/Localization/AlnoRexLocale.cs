/*
 * Supported UI locales; Czech is 0 and so the default value.
 */
namespace AlnoRex.RibbonButtons.Shared.Localization
{
    public enum AlnoRexLocale
    {
        Czech = 0,
        English = 1,
        Russian = 2
    }
}
