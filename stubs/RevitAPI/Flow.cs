// Stand-in of Revit's API for building and testing AlnoRex off Revit: members Flow's services use.
namespace Autodesk.Revit.DB;

public partial class Parameter
{
    /// <summary>True for a shared parameter (its definition carries a GUID).</summary>
    public bool IsShared => (Definition as InternalDefinition)?.SharedGuid is not null;

    /// <summary>The shared parameter's GUID; like Revit, throws for a parameter that is not shared.</summary>
    public Guid GUID => (Definition as InternalDefinition)?.SharedGuid
        ?? throw new InvalidOperationException("The parameter is not a shared parameter.");
}

public abstract partial class ElementFilter
{
    public bool PassesFilter(Element element) => Passes(element);
}
