// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.UI;

public partial class UIDocument
{
    /// <summary>The session the document is open in (set by UIApplication); null for a UIDocument made on its own.</summary>
    public UIApplication? Application { get; internal set; }
}
