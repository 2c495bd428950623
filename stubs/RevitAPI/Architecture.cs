// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room : SpatialElement
{
    private Room(Document document, string name) : base(document, name) { }
}

public partial class Railing : Element
{
    private Railing(Document document) : base(document, "") { }
}
