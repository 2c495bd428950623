// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

public partial class SpatialElement : Element
{
    protected SpatialElement(Document document, string name) : base(document, name) { }
}
