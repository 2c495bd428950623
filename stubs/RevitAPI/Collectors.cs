// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Collects the document's elements (or those shown in a view) through chained filters.</summary>
public partial class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    public FilteredElementCollector(Document document)
    {
        _elements = document.Elements.ToList();
    }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        _elements = document.GetElement(viewId) switch
        {
            ViewSchedule schedule => ScheduleRenderer.ShownElements(schedule).ToList(),
            View => document.Elements.Where(e => e is not ElementType && e is not View && e.Category is not null).ToList(),
            _ => throw new ArgumentException("The id is not the id of a view.", nameof(viewId)),
        };
    }

    /// <summary>
    /// Any type is accepted here, unlike Revit, which throws ArgumentException for API-only classes
    /// such as Room.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

    public IList<Element> ToElements() => _elements.ToList();

    /// <summary>
    /// A collector with no filter enumerates every element here, unlike Revit, which throws
    /// InvalidOperationException.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> predicate)
    {
        _elements = _elements.Where(predicate).ToList();
        return this;
    }
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>
{
    private IEnumerable<Workset> _worksets;

    public FilteredWorksetCollector(Document document) => _worksets = document.Worksets.ToList();

    public FilteredWorksetCollector OfKind(WorksetKind worksetKind)
    {
        _worksets = _worksets.Where(w => w.Kind == worksetKind).ToList();
        return this;
    }

    public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Workset
{
    private Workset() { }

    public WorksetId Id { get; } = new();
    public string Name { get; } = "";
    public WorksetKind Kind => WorksetKind.UserWorkset;
}

public partial class WorksetId
{
    public int IntegerValue { get; }
}
