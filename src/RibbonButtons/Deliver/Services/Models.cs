/*
 * Result models filled by DLVRSharedScheduleElementValueProvider: one DLVRResolvedScheduleElement
 * per schedule row, each holding a DLVRResolvedFieldValue per field. The provider shown sets only
 * the ids, name, display strings, HasValue, IsResolved and ResolverSource of each value. The typed
 * values, storage, spec and unit members are left at their defaults. Each element also carries its
 * resolved family and type names and which resolver found them.
 */
namespace AlnoRex.RibbonButtons.Deliver.Services;
internal sealed class DLVRResolvedFieldValue
{
    /// <summary>
    /// A plain int here, not a ScheduleFieldId. The provider stores -1 when the field is missing.
    /// </summary>
    public int ScheduleFieldId { get; set; }
    /// <summary>
    /// -1 means no parameter, and such values are left out of ValuesByParameterId.
    /// </summary>
    public long ParameterId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public Autodesk.Revit.DB.StorageType StorageType { get; set; }
    public double? InternalDoubleValue { get; set; }
    public double? DisplayDoubleValue { get; set; }
    public int? IntegerValue { get; set; }
    public Autodesk.Revit.DB.ElementId? ElementIdValue { get; set; }
    public string DisplayValue { get; set; } = string.Empty;
    /// <summary>
    /// The trimmed, space-collapsed, uppercased form of DisplayValue, used for matching.
    /// </summary>
    public string NormalizedDisplayValue { get; set; } = string.Empty;
    public string SpecTypeId { get; set; } = string.Empty;
    public string UnitTypeId { get; set; } = string.Empty;
    public bool HasValue { get; set; }
    public bool IsResolved { get; set; }
    public string ResolverSource { get; set; } = string.Empty;
}

internal sealed class DLVRResolvedScheduleElement
{
    public Autodesk.Revit.DB.ElementId ElementId { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public Autodesk.Revit.DB.ElementId TypeId { get; set; }
    public string TypeElementClass { get; set; } = string.Empty;
    public string TypeElementName { get; set; } = string.Empty;
    public string ElementTypeFamilyName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string FamilyAndTypeResolverSource { get; set; } = string.Empty;
    public string FamilyAndType { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by the int schedule field id. A repeated id keeps the last value written.
    /// </summary>
    public Dictionary <int, DLVRResolvedFieldValue> ValuesByScheduleFieldId { get; set; } = new Dictionary <int, DLVRResolvedFieldValue>();
    /// <summary>
    /// Keyed by parameter id. A repeated id keeps the first field's value, and lookups by family or
    /// type parameter read from here.
    /// </summary>
    public Dictionary <long, DLVRResolvedFieldValue> ValuesByParameterId { get; set; } = new Dictionary <long, DLVRResolvedFieldValue>();
}
