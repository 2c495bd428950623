// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The built-in parameters the add-in names, with Revit's ids.</summary>
public enum BuiltInParameter
{
    INVALID = -1,
    ALL_MODEL_MARK = -1001203,
    ALL_MODEL_TYPE_MARK = -1010108,
    SYMBOL_NAME_PARAM = -1002001,
    ALL_MODEL_TYPE_NAME = -1002001,
    SYMBOL_FAMILY_NAME_PARAM = -1002002,
    ALL_MODEL_FAMILY_NAME = -1002002,
    ELEM_TYPE_PARAM = -1002050,
    ELEM_FAMILY_PARAM = -1002051,
    ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
    ID_PARAM = -1002100,
    VIEW_PHASE = -1012102,
}
