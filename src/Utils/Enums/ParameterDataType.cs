/*
 * Lists the data types a parameter can take; Default comes first, so it is zero.
 */
namespace AlnoRex.Utils.Enums
{
    public enum ParameterDataType
    {
        Default,
        ElementId,
        Text,
        Integer,
        Decimal,
        Bool,
        Material,
        ImagePath,
        Enum
    }
}
