// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

/// <summary>A registered schema; registration is process-wide, as in a Revit session.</summary>
public partial class Schema
{
    private static readonly Dictionary<Guid, Schema> Registry = new();
    private readonly List<Field> _fields;

    internal Schema(Guid guid, string name, List<Field> fields)
    {
        GUID = guid;
        SchemaName = name;
        _fields = fields;
        foreach (var f in fields)
            f.Schema = this;
    }

    public Guid GUID { get; }
    public string SchemaName { get; }

    public static Schema? Lookup(Guid guid)
    {
        lock (Registry)
            return Registry.TryGetValue(guid, out var s) ? s : null;
    }

    public Field? GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

    internal static void Register(Schema schema)
    {
        lock (Registry)
            Registry[schema.GUID] = schema;
    }
}

public partial class Field
{
    internal Field(string name, Type valueType, bool isArray)
    {
        FieldName = name;
        ValueType = valueType;
        IsArray = isArray;
    }

    public string FieldName { get; }
    public Type ValueType { get; }
    internal bool IsArray { get; }
    internal Schema Schema { get; set; } = null!;
}

public partial class FieldBuilder
{
    internal FieldBuilder(Field field) => Field = field;
    internal Field Field { get; }
}

public partial class SchemaBuilder
{
    private readonly Guid _guid;
    private string _name = "";
    private readonly List<Field> _fields = new();

    public SchemaBuilder(Guid guid) => _guid = guid;

    public SchemaBuilder SetSchemaName(string schemaName)
    {
        _name = schemaName;
        return this;
    }

    /// <summary>
    /// Both access levels are ignored here, so no read or write is ever refused. Revit keeps the
    /// levels in the schema and limits access by other add-ins to match.
    /// </summary>
    public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
    public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, false));
    public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, true));

    public Schema Finish()
    {
        var schema = new Schema(_guid, _name, _fields.ToList());
        Schema.Register(schema);
        return schema;
    }

    private FieldBuilder Add(Field field)
    {
        if (_fields.Any(f => f.FieldName == field.FieldName))
            throw new ArgumentException("A field with this name already exists.", nameof(field));
        _fields.Add(field);
        return new FieldBuilder(field);
    }
}

/// <summary>Values of one schema's fields; elements store copies of it.</summary>
public partial class Entity
{
    private readonly Dictionary<string, object?> _values = new();

    public Entity() { }

    public Entity(Schema schema) => Schema = schema;

    public Schema? Schema { get; }

    public bool IsValid() => Schema is not null;

    /// <summary>
    /// FieldType is never checked against the field's type. A stored value of another type is
    /// treated like an unset one and falls through to the defaults below. Revit throws when
    /// FieldType does not match the field.
    /// </summary>
    public FieldType Get<FieldType>(Field field)
    {
        CheckField(field);
        if (_values.TryGetValue(field.FieldName, out var value) && value is FieldType typed)
            return typed;
        if (typeof(FieldType) == typeof(string))
            return (FieldType)(object)"";
        if (field.IsArray)
            return (FieldType)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType))!;
        return default!;
    }

    public void Set<FieldType>(Field field, FieldType value)
    {
        CheckField(field);
        _values[field.FieldName] = value is System.Collections.IList list && field.IsArray ? CopyList(list, field.ValueType) : value;
    }

    internal Entity Copy()
    {
        var copy = Schema is null ? new Entity() : new Entity(Schema);
        foreach (var (k, v) in _values)
            copy._values[k] = v;
        return copy;
    }

    private void CheckField(Field field)
    {
        if (Schema is null || !ReferenceEquals(field.Schema, Schema) && field.Schema.GUID != Schema.GUID)
            throw new ArgumentException("The field does not belong to this entity's schema.", nameof(field));
    }

    private static object CopyList(System.Collections.IList list, Type itemType)
    {
        var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
        foreach (var item in list)
            copy.Add(item);
        return copy;
    }
}
