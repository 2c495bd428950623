// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

/// <summary>An in-memory project: elements by id, transactions that roll back, units, phases.</summary>
public partial class Document
{
    private readonly List<Element> _elements = new();
    private readonly Dictionary<long, Element> _byId = new();
    private long _nextId = 100000;

    public Document(string title)
    {
        Title = title;
        ProjectInformation = new ProjectInfo(this);
    }

    public string Title { get; }
    public string PathName { get; set; } = "";
    public UnitSystem DisplayUnitSystem { get; } = UnitSystem.Metric;
    public bool IsWorkshared { get; }
    /// <summary>
    /// Always true in this stub, unlike Revit, where it turns false once the document is closed.
    /// </summary>
    public bool IsValidObject => true;
    public ProjectInfo ProjectInformation { get; }
    public PhaseArray Phases { get; } = new();
    public BindingMap ParameterBindings { get; } = new();
    public Application Application { get; } = new();
    public View? ActiveView { get; set; }

    internal Transaction? ActiveTransaction { get; set; }
    internal List<Workset> Worksets { get; } = new();

    public Element? GetElement(ElementId id) => id is not null && _byId.TryGetValue(id.Value, out var e) ? e : null;

    public Units GetUnits() => new(DisplayUnitSystem);

    public ModelPath GetWorksharingCentralModelPath() => new(PathName);

    /// <summary>
    /// Removes only the given element and returns just its id, unlike Revit, which also deletes
    /// dependent elements and returns all deleted ids.
    /// </summary>
    public ICollection<ElementId> Delete(ElementId elementId)
    {
        EnsureModifiable();
        var element = GetElement(elementId);
        if (element is null)
            throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
        _elements.Remove(element);
        _byId.Remove(element.Id.Value);
        return new List<ElementId> { element.Id };
    }

    internal IEnumerable<Element> Elements => _elements;

    internal bool Contains(Element element) => _byId.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

    internal ElementId Register(Element element)
    {
        var id = new ElementId(_nextId++);
        _elements.Add(element);
        _byId[id.Value] = element;
        return id;
    }

    internal void EnsureModifiable()
    {
        if (ActiveTransaction is null)
            throw new Exceptions.ModificationOutsideTransactionException(
                "Attempt to modify the model outside of transaction.");
    }

    /// <summary>Captures the whole model; the returned action puts it back (transaction rollback).</summary>
    internal Action CaptureState()
    {
        var elements = _elements.ToList();
        var restores = elements.Select(e => e.CaptureState()).ToList();
        var phases = Phases.Items.ToList();
        return () =>
        {
            _elements.Clear();
            _byId.Clear();
            foreach (var e in elements)
            {
                _elements.Add(e);
                _byId[e.Id.Value] = e;
            }
            foreach (var restore in restores)
                restore();
            Phases.Items.Clear();
            Phases.Items.AddRange(phases);
            if (ActiveView is not null && !Contains(ActiveView))
                ActiveView = null;
        };
    }
}

public partial class ModelPath
{
    private readonly string _path;
    internal ModelPath(string path) => _path = path;
    public override string ToString() => _path;
}

public static partial class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.ToString();
}

public partial class ElementSet
{
}
