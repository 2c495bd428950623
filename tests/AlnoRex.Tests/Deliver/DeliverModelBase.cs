using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.DB;

namespace AlnoRex.Tests.Deliver;

/// <summary>What the Deliver test models share: their document, its model edits and its snapshots.</summary>
internal abstract class DeliverModelBase
{
    public static readonly Category Doors = new(-2000023, "Doors");
    protected static readonly ElementId MarkId = new(BuiltInParameter.ALL_MODEL_MARK);

    protected DeliverModelBase(Document document)
    {
        Document = document;
    }

    public Document Document { get; }

    public FamilyInstance AddDoor(FamilySymbol type, string mark)
    {
        var door = new FamilyInstance(Document, Doors, type);
        door.AddParameter(Mark(mark));
        return door;
    }

    protected static Parameter Mark(string mark) =>
        new(new InternalDefinition("Mark", MarkId), StorageType.String, mark);

    /// <summary>Runs a model edit inside a committed transaction, as the add-in's commands do.</summary>
    public void Edit(Action change)
    {
        using var transaction = new Transaction(Document, "Test edit");
        transaction.Start();
        change();
        transaction.Commit();
    }

    public DLVRExportSnapshot Snapshot(ViewSchedule schedule) =>
        new DLVRSnapshotBuildService().BuildSnapshot(Document, schedule, "A4", DLVROrientation.Portrait);
}
