// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Project browser organization for schedules: each view sits in one folder per grouping parameter, named by that parameter's value on the view.</summary>
public partial class BrowserOrganization : Element
{
    private readonly List<ElementId> _groupingParameterIds;

    private BrowserOrganization(Document document, string name, IEnumerable<ElementId> groupingParameterIds) : base(document, name)
    {
        _groupingParameterIds = groupingParameterIds.ToList();
    }

    /// <summary>Stand-in helper (test setup): the schedules' current organization, grouping by these parameters of the views (none: the model has no organization).</summary>
    public static BrowserOrganization CreateForSchedules(Document document, string name, params ElementId[] groupingParameterIds)
    {
        var organization = new BrowserOrganization(document, name, groupingParameterIds);
        document.ScheduleBrowserOrganization = organization;
        return organization;
    }

    public static BrowserOrganization? GetCurrentBrowserOrganizationForSchedules(Document document) => document.ScheduleBrowserOrganization;

    public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
    {
        var view = Document.GetElement(elementId);
        if (view is null)
            return new List<FolderItemInfo>();
        return _groupingParameterIds
            .Select(id => new FolderItemInfo(id, view.ParameterList.FirstOrDefault(p => p.Id == id)?.AsValueString() ?? ""))
            .ToList();
    }
}

public partial class FolderItemInfo
{
    internal FolderItemInfo(ElementId elementId, string name)
    {
        ElementId = elementId;
        Name = name;
    }

    /// <summary>The grouping parameter of this folder level.</summary>
    public ElementId ElementId { get; }
    public string Name { get; }
}

public partial class Document
{
    internal BrowserOrganization? ScheduleBrowserOrganization { get; set; }
}
