/*
 * Models for a temporary schedule prepared for comparison. It holds the comparable fields, the row
 * signatures in both ordered and unordered form, and debug lines. Each ScheduleComparableField
 * records where the field sits, what kind of field it is, and its storage, spec and unit types
 * with a numeric tolerance. Each TempRowComparableSignature keys its values by ScheduleFieldId and
 * holds the row's element, its family-and-type text, and a strong and a weak hash string.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services;
#region Data / Comparable Models

internal sealed class ItemizedTempScheduleRows
{
    public List <ScheduleComparableField> Fields { get; set; }
        = new List <ScheduleComparableField>();
    public List <TempRowComparableSignature> OrderedRows { get; set; }
        = new List <TempRowComparableSignature>();
    public List <TempRowComparableSignature> UnorderedRows { get; set; }
        = new List <TempRowComparableSignature>();
    public List <string> DebugLines { get; set; }
        = new List <string>();
}

internal sealed class ScheduleComparableField
{
    public int ComparableFieldIndex { get; set; }
    /// <summary>
    /// -1 means the field has no column in the full temporary schedule.
    /// </summary>
    public int TempFullColumnIndex { get; set; } = -1;
    public ScheduleFieldId ScheduleFieldId { get; set; }
    public ElementId ParameterId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string ColumnHeading { get; set; } = string.Empty;
    public string FieldTypeName { get; set; } = string.Empty;
    public bool WasVisibleInOriginalSchedule { get; set; }
    public bool WasHiddenInOriginalSchedule { get; set; }
    public bool WasInjectedFamilyAndType { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsCalculated { get; set; }
    public bool IsCombined { get; set; }
    public bool IsComparable { get; set; }
    /// <summary>
    /// Null when the field had no visible column in the original schedule.
    /// </summary>
    public int? OriginalVisibleColumnIndex { get; set; }
    public StorageType StorageType { get; set; }
    public ForgeTypeId SpecTypeId { get; set; }
    public ForgeTypeId UnitTypeId { get; set; }
    /// <summary>
    /// Numeric tolerance for this field. ItemizedRowIdentity counts matches that rely on such a
    /// tolerance separately from exact ones.
    /// </summary>
    public double NumericTolerance { get; set; }
    public string ResolverSource { get; set; } = "Shared/Schedules";
}

internal sealed class TempRowComparableSignature
{
    /// <summary>
    /// Each of these three row positions stays -1 until set.
    /// </summary>
    public int TempRowIndex { get; set; } = -1;
    public int VisibleDataRowIndex { get; set; } = -1;
    public int TempUnorderedIndex { get; set; } = -1;
    public Dictionary <ScheduleFieldId, ComparableValue> Values { get; set; }
        = new Dictionary <ScheduleFieldId, ComparableValue>();
    /// <summary>
    /// Starts as InvalidElementId rather than null, so an unpaired row can be compared against
    /// InvalidElementId.
    /// </summary>
    public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
    public string UniqueId { get; set; } = string.Empty;
    public string InjectedFamilyAndTypeFieldKey { get; set; } = string.Empty;
    public string FamilyAndType { get; set; } = string.Empty;
    public string StrongHash { get; set; } = string.Empty;
    public string WeakHash { get; set; } = string.Empty;
}
#endregion
