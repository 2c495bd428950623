/*
 * Lists six function values, from Interior through Coreshaft.
 */
namespace AlnoRex.Utils.Enums
{
    public enum FunctionsList
    {
        Interior,
        Exterior,
        Foundation,
        Retaining,
        Soffit,
        Coreshaft
    }
}
