// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room : SpatialElement
{
    public Room(Document document, string name) : base(document, name) { }
}

public partial class Railing : Element
{
    public Railing(Document document, Category? category, ElementType? type) : base(document, type?.Name ?? "", category)
    {
        TypeElement = type;
    }
}
