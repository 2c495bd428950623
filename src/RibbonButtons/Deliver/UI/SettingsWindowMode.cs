/*
 * Has one member, Deliver = 1, so the default value 0 names no member.
 */
namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public enum SettingsWindowMode
    {
        Deliver = 1
    }
}
