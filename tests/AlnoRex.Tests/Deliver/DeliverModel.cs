using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.Tests.Deliver;

/// <summary>
/// A small in-memory model for Deliver's jobs: three doors of two types with distinct marks, an
/// itemized door schedule (Family and Type, Mark; sorted by Family and Type) and a non-itemized
/// one (Family and Type, Count).
/// </summary>
internal sealed class DeliverModel : DeliverModelBase
{
    public DeliverModel()
        : base(new Document("Office"))
    {
        var family = new Family(Document, Doors, "Door");
        TypeOne = new FamilySymbol(Document, family, "T1");
        TypeTwo = new FamilySymbol(Document, family, "T2");
        Doors1 = new[] { AddDoor(TypeOne, "D1"), AddDoor(TypeOne, "D2"), AddDoor(TypeTwo, "D3") };

        Itemized = new ViewSchedule(Document, Doors.Id, "Door list");
        var familyAndType = Itemized.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
        Itemized.Definition.AddField(ScheduleFieldType.Instance, MarkId);
        Itemized.Definition.AddSortGroupField(new ScheduleSortGroupField(familyAndType.FieldId));

        Grouped = new ViewSchedule(Document, Doors.Id, "Door counts");
        var groupedFamilyAndType = Grouped.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
        Grouped.Definition.AddField(new SchedulableField(ScheduleFieldType.Count));
        Grouped.Definition.AddSortGroupField(new ScheduleSortGroupField(groupedFamilyAndType.FieldId));
        Grouped.Definition.IsItemized = false;
    }

    public FamilySymbol TypeOne { get; }
    public FamilySymbol TypeTwo { get; }
    public FamilyInstance[] Doors1 { get; }
    public ViewSchedule Itemized { get; }
    public ViewSchedule Grouped { get; }

    public static List<DLVRExportSnapshotRow> DataRows(DLVRExportSnapshot snapshot) =>
        snapshot.Rows.Where(r => r.RowKind == DLVRExportSnapshotRowKind.Data).OrderBy(r => r.RowIndex).ToList();
}
