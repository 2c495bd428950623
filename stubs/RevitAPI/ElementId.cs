// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Element id compared by value, as in Revit.</summary>
public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new ElementId(-1L);

    public ElementId(long id) => Value = id;
    public ElementId(int id) => Value = id;
    public ElementId(BuiltInParameter parameterId) => Value = (long)parameterId;

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}
