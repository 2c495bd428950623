/*
 * Lists the printable, non-template views of the plan, section, elevation, 3D and detail types,
 * and their names.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Retrievers;

public class ViewRetriever
{
    public IList<View> GetViews(Document doc)
    {
        var collector = new FilteredElementCollector(doc);
        return collector.OfClass(typeof(View))
            .Cast<View>()
            .Where(v => !v.IsTemplate && v.CanBePrinted && IsBrowserVisible(v.ViewType))
            .ToList();
    }

    /// <summary>
    /// Only these seven view types pass; schedules, sheets, legends and drafting views, among
    /// others, are dropped.
    /// </summary>
    private bool IsBrowserVisible(ViewType vt)
    {
        if (vt is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.AreaPlan or
            ViewType.Section or ViewType.Elevation or ViewType.ThreeD or ViewType.Detail) return true;
        return false;
    }

    public IList<string> GetViewNames(Document document)
    {
        var views = GetViews(document);
        IList<string> names = new List<string>();
        foreach (var view in views)
        {
            names.Add(view.Name);
        }
        return names;
    }
}
