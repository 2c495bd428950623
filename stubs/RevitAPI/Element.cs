// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

/// <summary>An element of the in-memory document. Constructing one adds it to its document.</summary>
public partial class Element
{
    private string _name;
    internal readonly List<Parameter> ParameterList = new();
    internal Dictionary<Guid, Entity> Entities = new();
    internal Dictionary<ElementId, (double Area, double Volume)> Materials = new();
    internal ElementType? TypeElement;

    protected Element(Document document, string name, Category? category = null)
    {
        Document = document;
        _name = name;
        Category = category;
        Id = document.Register(this);
        UniqueId = Guid.NewGuid().ToString() + "-" + Id.Value.ToString("x8");
    }

    public Document Document { get; }
    public ElementId Id { get; }
    public string UniqueId { get; }
    public Category? Category { get; }

    public virtual string Name
    {
        get => _name;
        set
        {
            Document.EnsureModifiable();
            if (value != _name && Document.Elements.Any(e => e != this && e.Name == value && NameClashesWith(e)))
                throw new ArgumentException("The name is already in use.", nameof(value));
            _name = value;
        }
    }

    /// <summary>Elements whose names must differ from each other (views, types of one family, families, materials).</summary>
    internal virtual bool NameClashesWith(Element other) => false;

    public ElementId GetTypeId() => TypeElement?.Id ?? ElementId.InvalidElementId;

    public ParameterSet Parameters => new(ParameterList);

    public Parameter? get_Parameter(BuiltInParameter parameterId) => FindParameter(new ElementId(parameterId));
    public Parameter? get_Parameter(Definition definition) =>
        ParameterList.FirstOrDefault(p => ReferenceEquals(p.Definition, definition))
        ?? (definition is InternalDefinition d ? FindParameter(d.Id) : null);
    public Parameter? get_Parameter(Guid guid) =>
        ParameterList.FirstOrDefault(p => p.Definition is InternalDefinition d && d.SharedGuid == guid);
    public Parameter? LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);

    public Entity GetEntity(Schema schema) =>
        Entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        Document.EnsureModifiable();
        if (entity.Schema is null)
            throw new ArgumentException("The entity is not valid.", nameof(entity));
        Entities[entity.Schema.GUID] = entity.Copy();
    }

    /// <summary>
    /// The returnPaintMaterials argument is ignored, so every material given to SetMaterialQuantity
    /// comes back. Revit returns only the paint materials when it is true and only the non-paint
    /// materials when it is false.
    /// </summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => Materials.Keys.ToList();
    /// <summary>
    /// The usePaintMaterial argument is ignored, so painted and unpainted area share the one stored
    /// value. Revit reports the painted area when it is true.
    /// </summary>
    public double GetMaterialArea(ElementId matId, bool usePaintMaterial) => Materials.TryGetValue(matId, out var q) ? q.Area : 0;
    public double GetMaterialVolume(ElementId materialId) => Materials.TryGetValue(materialId, out var q) ? q.Volume : 0;

    /// <summary>Stand-in helper: attaches a parameter to this element (test setup).</summary>
    public Parameter AddParameter(Parameter parameter)
    {
        parameter.Element = this;
        ParameterList.Add(parameter);
        return parameter;
    }

    /// <summary>Stand-in helper: the material take-off of this element for one material (test setup).</summary>
    public void SetMaterialQuantity(ElementId materialId, double area, double volume) => Materials[materialId] = (area, volume);

    internal Parameter? FindParameter(ElementId id) => ParameterList.FirstOrDefault(p => p.Id == id);

    /// <summary>Captures what a rolled-back transaction must restore on this element.</summary>
    internal virtual Action CaptureState()
    {
        var name = _name;
        var entities = new Dictionary<Guid, Entity>(Entities);
        var values = ParameterList.Select(p => (p, p.RawValue)).ToList();
        var parameters = ParameterList.ToList();
        return () =>
        {
            _name = name;
            Entities = entities;
            ParameterList.Clear();
            ParameterList.AddRange(parameters);
            foreach (var (p, v) in values)
                p.RawValue = v;
        };
    }
}

public partial class Category
{
    public Category(long id, string name)
    {
        Id = new ElementId(id);
        Name = name;
    }

    public ElementId Id { get; }
    public string Name { get; }
}

public partial class ElementType : Element
{
    private readonly string _familyName;

    public ElementType(Document document, Category? category, string familyName, string name)
        : base(document, name, category)
    {
        _familyName = familyName;
        AddBuiltIn(BuiltInParameter.SYMBOL_NAME_PARAM, () => Name);
        AddBuiltIn(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, () => FamilyName);
    }

    public virtual string FamilyName => _familyName;

    internal override bool NameClashesWith(Element other) =>
        other is ElementType t && t.FamilyName == FamilyName && t.Category?.Id == Category?.Id;

    internal void AddBuiltIn(BuiltInParameter bip, Func<string> value) =>
        AddParameter(Parameter.Computed(bip, StorageType.String, () => value(), value));
}

public partial class Family : Element
{
    public Family(Document document, Category? category, string name) : base(document, name)
    {
        FamilyCategory = category;
    }

    public Category? FamilyCategory { get; }

    internal override bool NameClashesWith(Element other) => other is Family;
}

public partial class FamilySymbol : ElementType
{
    public FamilySymbol(Document document, Family family, string name)
        : base(document, family.FamilyCategory, family.Name, name)
    {
        Family = family;
    }

    public Family Family { get; }
    public override string FamilyName => Family.Name;
}

public partial class FamilyInstance : Element
{
    public FamilyInstance(Document document, Category? category, FamilySymbol symbol)
        : base(document, symbol.Family.Name, category)
    {
        TypeElement = symbol;
        Symbol = symbol;
        AddParameter(Parameter.Computed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, StorageType.ElementId,
            () => symbol.Id, () => symbol.FamilyName + ": " + symbol.Name));
        AddParameter(Parameter.Computed(BuiltInParameter.ELEM_FAMILY_PARAM, StorageType.ElementId,
            () => symbol.Id, () => symbol.FamilyName));
        AddParameter(Parameter.Computed(BuiltInParameter.ELEM_TYPE_PARAM, StorageType.ElementId,
            () => symbol.Id, () => symbol.Name));
        AddParameter(Parameter.Computed(BuiltInParameter.ID_PARAM, StorageType.ElementId,
            () => Id, () => Id.ToString()));
    }

    public FamilySymbol Symbol { get; }
    public override string Name { get => Symbol.Name; set => base.Name = value; }

    public Architecture.Room? Room { get; }
    public Architecture.Room? FromRoom { get; }
    public Architecture.Room? ToRoom { get; }
    /// <summary>
    /// The phase argument is ignored in all three lookups, and each returns its plain property.
    /// Revit looks the room up in the given phase.
    /// </summary>
    public Architecture.Room? get_Room(Phase phase) => Room;
    public Architecture.Room? get_FromRoom(Phase phase) => FromRoom;
    public Architecture.Room? get_ToRoom(Phase phase) => ToRoom;
}

public partial class Material : Element
{
    public Material(Document document, string name) : base(document, name) { }

    internal override bool NameClashesWith(Element other) => other is Material;
}

public partial class Level : Element
{
    public Level(Document document, string name, double elevation) : base(document, name)
    {
        Elevation = elevation;
    }

    public double Elevation { get; }
}

public partial class Phase : Element
{
    private Phase(Document document, string name) : base(document, name) { }
}

public partial class PhaseArray : System.Collections.IEnumerable
{
    internal readonly List<Phase> Items = new();
    public int Size => Items.Count;
    public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class ProjectInfo : Element
{
    internal ProjectInfo(Document document) : base(document, "Project Information") { }
}

public partial class DataStorage : Element
{
    private DataStorage(Document document) : base(document, "") { }

    public static DataStorage Create(Document document)
    {
        document.EnsureModifiable();
        return new DataStorage(document);
    }
}

public partial class ParameterElement : Element
{
    private readonly InternalDefinition _definition;

    public ParameterElement(Document document, string name, ForgeTypeId dataType) : base(document, name)
    {
        _definition = new InternalDefinition(name, Id, dataType);
    }

    public InternalDefinition GetDefinition() => _definition;
}

public partial class SharedParameterElement : ParameterElement
{
    private SharedParameterElement(Document document, string name, ForgeTypeId dataType) : base(document, name, dataType) { }

    public Guid GuidValue { get; }
}
