// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>A parameter value held by storage type; built-in ones may be computed from the model.</summary>
public partial class Parameter
{
    private object? _value;
    private Func<object?>? _computedValue;
    private Func<string>? _computedText;

    /// <summary>Stand-in constructor (test setup): a parameter with a definition, storage type and value (null = no value).</summary>
    public Parameter(Definition definition, StorageType storageType, object? value)
    {
        Definition = definition;
        StorageType = storageType;
        _value = Normalize(value);
    }

    internal static Parameter Computed(BuiltInParameter bip, StorageType storageType, Func<object?> value, Func<string> text) =>
        new(new InternalDefinition(LabelUtils.GetLabelFor(bip), new ElementId(bip)), storageType, null)
        {
            _computedValue = value,
            _computedText = text,
            IsReadOnly = true,
        };

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public Element Element { get; internal set; } = null!;
    public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
    public bool IsReadOnly { get; init; }
    public bool HasValue => RawValue is not null;

    internal object? RawValue
    {
        get => _computedValue is not null ? _computedValue() : _value;
        set => _value = value;
    }

    public string? AsString() => StorageType == StorageType.String ? RawValue as string : null;
    public int AsInteger() => StorageType == StorageType.Integer && RawValue is int i ? i : 0;
    public double AsDouble() => StorageType == StorageType.Double && RawValue is double d ? d : 0;
    public ElementId AsElementId() =>
        StorageType == StorageType.ElementId && RawValue is ElementId id ? id : ElementId.InvalidElementId;

    public string? AsValueString()
    {
        if (_computedText is not null)
            return _computedText();
        var value = RawValue;
        var spec = Definition.GetDataType();
        return StorageType switch
        {
            StorageType.String => value as string,
            StorageType.Integer when value is int i =>
                spec == SpecTypeId.Boolean.YesNo ? (i != 0 ? "Yes" : "No") : i.ToString(CultureInfo.InvariantCulture),
            StorageType.Double when value is double d =>
                UnitFormatUtils.Format(Element?.Document.GetUnits() ?? new Units(UnitSystem.Metric), spec, d, false),
            StorageType.ElementId when value is ElementId id => Element?.Document.GetElement(id)?.Name
                ?? (id == ElementId.InvalidElementId ? "" : id.ToString()),
            _ => null,
        };
    }

    public bool Set(string value) => SetValue(StorageType.String, value);
    public bool Set(int value) => SetValue(StorageType.Integer, value);
    public bool Set(double value) => SetValue(StorageType.Double, value);
    public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

    private bool SetValue(StorageType kind, object value)
    {
        Element.Document.EnsureModifiable();
        if (IsReadOnly)
            throw new InvalidOperationException("The parameter is read-only.");
        if (kind != StorageType)
            return false;
        _value = value;
        return true;
    }

    private static object? Normalize(object? value) => value switch
    {
        long l => new ElementId(l),
        float f => (double)f,
        bool b => b ? 1 : 0,
        _ => value,
    };
}

public partial class ParameterSet : System.Collections.IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) => _items = items.ToList();
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public abstract partial class Definition
{
    private readonly ForgeTypeId _dataType;

    protected Definition(string name, ForgeTypeId? dataType)
    {
        Name = name;
        _dataType = dataType ?? new ForgeTypeId("");
    }

    public string Name { get; }
    public ForgeTypeId GetDataType() => _dataType;
}

public partial class InternalDefinition : Definition
{
    /// <summary>Stand-in constructor (test setup): a parameter definition with its id (a BuiltInParameter number or a ParameterElement id).</summary>
    public InternalDefinition(string name, ElementId id, ForgeTypeId? dataType = null) : base(name, dataType)
    {
        Id = id;
    }

    public ElementId Id { get; }

    internal Guid? SharedGuid { get; }
}

public partial class BindingMap
{
    private readonly Dictionary<Definition, Binding> _map = new();

    public Binding? this[Definition key] => _map.TryGetValue(key, out var b) ? b : null;
}

public abstract partial class Binding
{
}

public abstract partial class ElementBinding : Binding
{
}

public partial class InstanceBinding : ElementBinding
{
}

public partial class TypeBinding : ElementBinding
{
}
