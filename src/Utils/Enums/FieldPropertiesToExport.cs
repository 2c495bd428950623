/*
 * Lists the field properties that can be exported, from index and flags to name, id, source, value
 * kind and shared GUID.
 */
namespace AlnoRex.Utils.Enums
{
    public enum FieldPropertiesToExport
    {
        Index,
        IsBuiltIn,
        IsReadOnly,
        IsShared,
        IsYesNo,
        Name,
        ParameterId,
        ParameterSource,
        ValueKind,
        SharedGUID
    }
}
