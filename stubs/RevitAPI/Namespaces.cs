// Stand-in of Revit's API for building and testing AlnoRex off Revit.
// The add-in imports these namespaces without naming a type in them; one Revit type each keeps them present.
namespace Autodesk.Revit.DB.Lighting
{
    public enum LightShapeStyle { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { }
}
