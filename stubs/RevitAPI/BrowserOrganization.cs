// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Project browser organization; the stand-in model has none, so the add-in takes its fallback.</summary>
public partial class BrowserOrganization : Element
{
    private BrowserOrganization(Document document) : base(document, "") { }

    public static BrowserOrganization? GetCurrentBrowserOrganizationForSchedules(Document document) => null;

    public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => new List<FolderItemInfo>();
}

public partial class FolderItemInfo
{
    private FolderItemInfo(string name) => Name = name;
    public string Name { get; }
}
