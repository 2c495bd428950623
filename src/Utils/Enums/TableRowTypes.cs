/*
 * System is set to zero, so Header and Data follow as 1 and 2.
 */
namespace AlnoRex.Utils.Enums
{
    public enum TableRowTypes
    {
        System = 0,
        Header,
        Data
    }
}
