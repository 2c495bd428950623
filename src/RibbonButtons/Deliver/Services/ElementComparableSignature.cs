/*
 * Holds one element's comparable state: its ids, its values keyed by schedule field, a strong and
 * a weak hash string, and the family and type details, including which resolver produced them. It
 * has data only and no behaviour.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services;
internal sealed class ElementComparableSignature
{
    public ElementId ElementId { get; set; }
    public ElementId ElementTypeId { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public Dictionary <ScheduleFieldId, ComparableValue> Values { get; set; }
        = new Dictionary <ScheduleFieldId, ComparableValue>();
    public string StrongHash { get; set; } = string.Empty;
    public string WeakHash { get; set; } = string.Empty;
    public string TypeElementClass { get; set; } = string.Empty;
    public string TypeElementName { get; set; } = string.Empty;
    public string ElementTypeFamilyName { get; set; } = string.Empty;
    public string ResolvedFamilyName { get; set; } = string.Empty;
    public string ResolvedTypeName { get; set; } = string.Empty;
    public string FamilyAndTypeResolverSource { get; set; } = string.Empty;
    public string FamilyAndType { get; set; } = string.Empty;
}
