// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
{
    public ScheduleFieldId(int id) => IntegerValue = id;

    public int IntegerValue { get; }

    public bool Equals(ScheduleFieldId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as ScheduleFieldId);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ScheduleFieldId? a, ScheduleFieldId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ScheduleFieldId? a, ScheduleFieldId? b) => !(a == b);
}

/// <summary>What a schedule shows: fields in order, filters, sorting/grouping and the table's flags.</summary>
public partial class ScheduleDefinition
{
    private readonly ViewSchedule _schedule;
    private readonly List<ScheduleField> _fields = new();
    private readonly List<ScheduleFilter> _filters = new();
    private readonly List<ScheduleSortGroupField> _sortGroupFields = new();
    private int _nextFieldId;

    internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId)
    {
        _schedule = schedule;
        CategoryId = categoryId;
    }

    public ElementId CategoryId { get; }
    public bool IsItemized { get; set; } = true;
    public bool IsMaterialTakeoff { get; set; }
    public bool ShowTitle { get; set; } = true;
    public bool ShowHeaders { get; set; } = true;
    public bool ShowGrandTotal { get; set; }
    public bool ShowGrandTotalTitle { get; set; } = true;
    public bool ShowGrandTotalCount { get; set; }
    public bool ShowGridLines { get; set; } = true;
    /// <summary>
    /// This property is read-only in this stub, so the title stays "Grand total" unless it is
    /// copied from another definition. Revit lets the grand-total title be set.
    /// </summary>
    public string GrandTotalTitle { get; private set; } = "Grand total";

    internal IReadOnlyList<ScheduleField> Fields => _fields;
    internal IReadOnlyList<ScheduleFilter> Filters => _filters;
    internal IReadOnlyList<ScheduleSortGroupField> SortGroupFields => _sortGroupFields;
    internal Document Document => _schedule.Document;

    public int GetFieldCount() => _fields.Count;
    public ScheduleField GetField(int index) => _fields[index];
    public ScheduleField GetField(ScheduleFieldId fieldId) =>
        FindField(fieldId) ?? throw new ArgumentException("No field with this id.", nameof(fieldId));
    internal ScheduleField? FindField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);
    public ScheduleFieldId GetFieldId(int index) => _fields[index].FieldId;
    public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

    public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
    {
        if (fieldIds.Count != _fields.Count || fieldIds.Distinct().Count() != _fields.Count)
            throw new ArgumentException("The field order must name every field once.", nameof(fieldIds));
        var reordered = fieldIds.Select(GetField).ToList();
        _fields.Clear();
        _fields.AddRange(reordered);
    }

    /// <summary>
    /// Only the Count field and the instance and type parameters of elements already in the model
    /// are offered here, so a category with no elements offers just Count. Revit lists a category's
    /// schedulable fields, including other kinds such as room or project-information fields,
    /// without needing elements.
    /// </summary>
    public IList<SchedulableField> GetSchedulableFields()
    {
        var result = new List<SchedulableField> { new(ScheduleFieldType.Count) };
        var seen = new HashSet<(ScheduleFieldType, ElementId)>();
        foreach (var element in ScheduleRenderer.CategoryElements(this))
        {
            foreach (var p in element.ParameterList)
                if (seen.Add((ScheduleFieldType.Instance, p.Id)))
                    result.Add(new SchedulableField(ScheduleFieldType.Instance, p.Id));
            foreach (var p in element.TypeElement?.ParameterList ?? new List<Parameter>())
                if (seen.Add((ScheduleFieldType.ElementType, p.Id)))
                    result.Add(new SchedulableField(ScheduleFieldType.ElementType, p.Id));
        }
        return result;
    }

    public ScheduleField AddField(SchedulableField schedulableField) => InsertField(schedulableField, _fields.Count);

    public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) =>
        AddField(new SchedulableField(fieldType, parameterId));

    public ScheduleField InsertField(SchedulableField schedulableField, int index)
    {
        var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField.FieldType,
            schedulableField.ParameterId, schedulableField.GetName(Document));
        _fields.Insert(index, field);
        return field;
    }

    public IList<ScheduleFilter> GetFilters() => _filters.ToList();
    public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);

    public int GetSortGroupFieldCount() => _sortGroupFields.Count;
    public ScheduleSortGroupField GetSortGroupField(int index) => _sortGroupFields[index].Copy();
    public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroupFields.Select(f => f.Copy()).ToList();
    public void AddSortGroupField(ScheduleSortGroupField field) => _sortGroupFields.Add(field.Copy());
    public void SetSortGroupField(int index, ScheduleSortGroupField field) => _sortGroupFields[index] = field.Copy();
    public void ClearSortGroupFields() => _sortGroupFields.Clear();

    /// <summary>Makes this definition a deep copy of another (schedule duplicate, rollback).</summary>
    internal void CopyFrom(ScheduleDefinition source)
    {
        _fields.Clear();
        _fields.AddRange(source._fields.Select(f => f.Copy()));
        _filters.Clear();
        _filters.AddRange(source._filters.Select(f => f.Copy()));
        _sortGroupFields.Clear();
        _sortGroupFields.AddRange(source._sortGroupFields.Select(f => f.Copy()));
        _nextFieldId = source._nextFieldId;
        IsItemized = source.IsItemized;
        IsMaterialTakeoff = source.IsMaterialTakeoff;
        ShowTitle = source.ShowTitle;
        ShowHeaders = source.ShowHeaders;
        ShowGrandTotal = source.ShowGrandTotal;
        ShowGrandTotalTitle = source.ShowGrandTotalTitle;
        ShowGrandTotalCount = source.ShowGrandTotalCount;
        ShowGridLines = source.ShowGridLines;
        GrandTotalTitle = source.GrandTotalTitle;
    }
}

public partial class ScheduleField
{
    private readonly string _name;

    internal ScheduleField(ScheduleFieldId fieldId, ScheduleFieldType fieldType, ElementId parameterId, string name)
    {
        FieldId = fieldId;
        FieldType = fieldType;
        ParameterId = parameterId;
        _name = name;
        ColumnHeading = name;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleFieldType FieldType { get; }
    public ElementId ParameterId { get; }
    public string ColumnHeading { get; set; }
    public bool IsHidden { get; set; }

    public string GetName() => _name;

    internal ScheduleField Copy() => new(FieldId, FieldType, ParameterId, _name) { ColumnHeading = ColumnHeading, IsHidden = IsHidden };
}

public partial class SchedulableField
{
    public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId) { }

    public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId)
    {
        FieldType = fieldType;
        ParameterId = parameterId;
    }

    public ScheduleFieldType FieldType { get; }
    public ElementId ParameterId { get; }

    public string GetName(Document document)
    {
        if (FieldType == ScheduleFieldType.Count)
            return "Count";
        var definition = document.Elements
            .SelectMany(e => e.ParameterList)
            .FirstOrDefault(p => p.Id == ParameterId)?.Definition
            ?? (document.GetElement(ParameterId) as ParameterElement)?.GetDefinition();
        if (definition is not null)
            return definition.Name;
        return ParameterId.Value < 0 ? LabelUtils.GetLabelFor((BuiltInParameter)(int)ParameterId.Value) : ParameterId.ToString();
    }
}

public partial class ScheduleFilter
{
    private readonly object? _value;

    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) : this(fieldId, filterType, (object?)null) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object?)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType, (object?)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object?)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType, (object?)value) { }

    private ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object? value)
    {
        FieldId = fieldId;
        FilterType = filterType;
        _value = value;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleFilterType FilterType { get; }
    public bool IsNullValue => _value is null;
    public bool IsStringValue => _value is string;
    public bool IsIntegerValue => _value is int;
    public bool IsDoubleValue => _value is double;
    public bool IsElementIdValue => _value is ElementId;

    internal object? Value => _value;

    public string GetStringValue() => _value as string ?? throw WrongKind();
    public int GetIntegerValue() => _value is int i ? i : throw WrongKind();
    public double GetDoubleValue() => _value is double d ? d : throw WrongKind();
    public ElementId GetElementIdValue() => _value as ElementId ?? throw WrongKind();

    internal ScheduleFilter Copy() => new(FieldId, FilterType, _value);

    private static InvalidOperationException WrongKind() => new("The filter value is not of this type.");
}

public partial class ScheduleSortGroupField
{
    public ScheduleSortGroupField() : this(new ScheduleFieldId(-1)) { }
    public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }

    public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
    {
        FieldId = fieldId;
        SortOrder = sortOrder;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleSortOrder SortOrder { get; }
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowFooterTitle { get; set; }
    public bool ShowFooterCount { get; set; }
    public bool ShowBlankLine { get; set; }

    internal ScheduleSortGroupField Copy() => (ScheduleSortGroupField)MemberwiseClone();
}
