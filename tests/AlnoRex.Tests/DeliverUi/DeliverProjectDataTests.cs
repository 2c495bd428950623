/*
 * Checks what DeliverProjectSettingsService and DLVRProjectResetService leave in a model. The
 * first test saves styles, compare colors and a per-schedule print setting. It then reads them
 * back through a new service instance, checking the column-width limit and the fallback to the
 * project default paper. The second test writes another add-in's entities, saves a snapshot and
 * settings, and resets. It then checks that the snapshots and settings changes are gone, while the
 * other entities, the elements and the parameter values remain.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace AlnoRex.Tests.DeliverUi;

/// <summary>What the window's settings and reset handlers keep in the model.</summary>
public class DeliverProjectDataTests
{
    /// <summary>
    /// A schema standing for another add-in's data, built once for the class; the reset must leave
    /// its entities alone.
    /// </summary>
    private static readonly Schema OtherAddIn = BuildOtherAddInSchema();

    private readonly DeliverProjectSettingsService _settings = new();

    [Fact]
    public void Settings_from_the_dialog_and_the_schedule_rows_are_kept_in_the_model()
    {
        var model = new DeliverUiModel();
        Assert.True(_settings.TryLoad(model.Document, out var settings, out var error), error);
        var styles = DeliverFormattedExportSettingsStore.GetFromProjectSettings(settings);
        // 500 is above the limit; it is read back as 300.
        styles.MaxColumnWidth = 500;
        styles.TitleStyle.FillHex = "#123456";
        DeliverFormattedExportSettingsStore.SetOnProjectSettings(settings, styles);
        settings.CompareFormatting.AddedRowStyle.FillColor = "#00FF00";
        Assert.True(_settings.TrySave(model.Document, settings, out error), error);
        // Stores format A3 in landscape for the door schedule, with the two trailing values passed
        // as null.
        Assert.True(_settings.TrySaveSchedulePrintSetting(model.Document, model.DoorSchedule, settings, "A3", DLVROrientation.Landscape, null, null, out error), error);

        // A new service instance, so the values must come from the document.
        var service = new DeliverProjectSettingsService();
        Assert.True(service.TryLoad(model.Document, out var loaded, out error), error);
        var loadedStyles = DeliverFormattedExportSettingsStore.GetFromProjectSettings(loaded);
        Assert.Equal(300, loadedStyles.MaxColumnWidth);
        Assert.Equal("#123456", loadedStyles.TitleStyle.FillHex);
        Assert.Equal("#00FF00", loaded.CompareFormatting.AddedRowStyle.FillColor);
        Assert.True(service.TryGetSchedulePrintSetting(model.Document, model.DoorSchedule, loaded, out var print));
        Assert.Equal(("A3", DLVROrientation.Landscape), (print.FormatId, print.Orientation));
        // A schedule without its own setting gets the project default.
        service.TryGetSchedulePrintSetting(model.Document, model.WindowSchedule, loaded, out var windowPrint);
        Assert.Equal("A4", windowPrint.FormatId);
        // A row offering a format the project does not enable falls back to the project default.
        Assert.Equal("A4", service.ResolveValidFormatOrDefault(loaded, "A1"));
    }

    [Fact]
    public void Reset_removes_the_deliver_data_and_leaves_the_rest_of_the_model_as_it_was()
    {
        var model = new DeliverUiModel();
        // Set inside the edit callback and read after it.
        DataStorage other = null;
        model.Edit(() =>
        {
            other = DataStorage.Create(model.Document);
            other.SetEntity(Note("kept"));
            // Another add-in's entity on the door schedule itself, which the reset must not
            // remove.
            model.DoorSchedule.SetEntity(Note("schedule note"));
        });
        // Element ids taken before any Deliver data is written; after the reset all of them must
        // still exist.
        var before = AllElementIds(model.Document);
        var storage = new DLVRSnapshotStorageService();
        Assert.True(storage.SaveNamedSnapshot(model.Document, model.Snapshot(model.DoorSchedule), "Issue A", out _, out var error), error);
        Assert.True(_settings.TryLoad(model.Document, out var settings, out error), error);
        // Moves the default away from A4, so that the reset can be seen to restore it.
        settings.DefaultPaperFormat = "A3";
        Assert.True(_settings.TrySave(model.Document, settings, out error), error);
        Assert.True(_settings.TrySaveSchedulePrintSetting(model.Document, model.DoorSchedule, settings, "A3", DLVROrientation.Portrait, null, null, out error), error);

        Assert.True(new DLVRProjectResetService().TryResetProject(model.Document, out error), error);

        Assert.True(storage.TryGetSnapshotCountsBySchedule(model.Document, out var counts, out error), error);
        // Empty counts mean that no schedule has a snapshot left.
        Assert.Empty(counts);
        Assert.True(_settings.TryLoad(model.Document, out var reloaded, out error), error);
        Assert.Equal("A4", reloaded.DefaultPaperFormat);
        // The door schedule's row setting is gone: it reads as a schedule that never had one.
        _settings.TryGetSchedulePrintSetting(model.Document, model.DoorSchedule, reloaded, out var print);
        _settings.TryGetSchedulePrintSetting(model.Document, model.WindowSchedule, reloaded, out var untouched);
        // The door schedule's orientation is compared with the untouched window schedule's, since
        // both should now come from the defaults.
        Assert.Equal(("A4", untouched.Orientation), (print.FormatId, print.Orientation));

        // Every id from before must still exist; ids that Deliver added later are not checked.
        Assert.Subset(AllElementIds(model.Document), before);
        Assert.Equal("kept", other.GetEntity(OtherAddIn).Get<string>(OtherAddIn.GetField("Note")));
        Assert.Equal("schedule note", model.DoorSchedule.GetEntity(OtherAddIn).Get<string>(OtherAddIn.GetField("Note")));
        // The door finishes and a fresh snapshot's first data row are unchanged by the reset.
        Assert.Equal(new[] { "oak", "ash", "steel" }, new[] { model.A, model.B, model.C }.Select(d => d.LookupParameter("Finish").AsString()));
        Assert.Equal(new[] { "Door: T1", "D1", "oak" }, model.Snapshot(model.DoorSchedule).Rows.First(r => r.RowKind == DLVRExportSnapshotRowKind.Data).VisibleCellTexts);
    }

    private static Entity Note(string text)
    {
        var entity = new Entity(OtherAddIn);
        entity.Set(OtherAddIn.GetField("Note"), text);
        return entity;
    }

    /// <summary>
    /// Every element id in the document, used to compare the model before and after the reset.
    /// </summary>
    private static HashSet<long> AllElementIds(Document document) =>
        new FilteredElementCollector(document).Select(e => e.Id.Value).ToHashSet();

    private static Schema BuildOtherAddInSchema()
    {
        var builder = new SchemaBuilder(new Guid("6c0f2a8e-1d4b-4f7a-9a51-2b9c3e7d5f10")).SetSchemaName("OtherAddIn");
        builder.AddSimpleField("Note", typeof(string));
        return builder.Finish();
    }
}
