/*
 * Covers two ways saved snapshots reach Excel. A snapshot is saved, listed and loaded by id, then
 * given to DLVRSnapshotExportService with the document's styles. It is written once as a workbook
 * and once as a zip archive holding that workbook and the snapshot as JSON. In the second test, a
 * baseline and a current snapshot taken around an edit are compared with
 * DLVRSnapshotComparisonService. The current snapshot is exported, and
 * DLVRCompareExcelFormattingService marks the changed cells, added rows and deleted rows in that
 * file.
 */
using System.IO.Compression;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace AlnoRex.Tests.DeliverUi;

/// <summary>
/// Saved snapshots written to workbooks: the snapshot manager's export, and the compare marks the
/// window writes into an exported workbook.
/// </summary>
public class DeliverSnapshotWorkbookTests
{
    private readonly DLVRSnapshotStorageService _storage = new();

    [Fact]
    public void A_saved_snapshot_exports_to_a_workbook_and_to_an_archive_with_its_data()
    {
        var model = new DeliverUiModel();
        Assert.True(_storage.SaveNamedSnapshot(model.Document, model.Snapshot(model.DoorSchedule), "Issue A", out _, out var error), error);
        // The profile id is null here; the one saved snapshot must be listed.
        Assert.True(_storage.TryListSnapshots(model.Document, model.DoorSchedule.UniqueId, null, out var listed, out error), error);
        var item = Assert.Single(listed);
        // As ExportSnapshotFromRepository: the stored snapshot by id and the document's styles.
        Assert.True(_storage.TryLoadSnapshotById(model.Document, item.SnapshotId, out var snapshot, out error), error);
        var styles = DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(model.Document, out _, false);
        var folder = TestProfile.NewFolder("dlvr-snapshot-export");
        var workbookPath = Path.Combine(folder, "Doors.xlsx");
        var archivePath = Path.Combine(folder, "Doors.zip");

        // The last argument chooses the output: false writes a workbook, true a zip archive.
        new DLVRSnapshotExportService().Export(snapshot, item, styles, workbookPath, false);
        new DLVRSnapshotExportService().Export(snapshot, item, styles, archivePath, true);

        using (var workbook = new XLWorkbook(workbookPath))
            AssertDoorsSheet(workbook);
        using var zip = ZipFile.OpenRead(archivePath);
        // The archive must hold exactly these two entries, in this order.
        Assert.Equal(new[] { "vykaz.xlsx", "snapshot.json" }, zip.Entries.Select(e => e.FullName));
        // The entry is copied into memory before ClosedXML opens it, since a zip entry stream
        // cannot seek.
        using (var entry = new MemoryStream())
        {
            using (var stream = zip.GetEntry("vykaz.xlsx")!.Open())
                stream.CopyTo(entry);
            using var workbook = new XLWorkbook(entry);
            AssertDoorsSheet(workbook);
        }

        // The metadata property holds the list item, and the snapshot property holds the snapshot
        // itself.
        using var json = JsonDocument.Parse(zip.GetEntry("snapshot.json")!.Open());
        Assert.Equal("Issue A", json.RootElement.GetProperty("metadata").GetProperty("SnapshotName").GetString());
        Assert.Equal(item.SnapshotId, json.RootElement.GetProperty("snapshot").GetProperty("SnapshotId").GetString());
    }

    [Fact]
    public void Compare_marks_changed_cells_added_rows_and_deleted_rows_in_the_exported_workbook()
    {
        var model = new DeliverUiModel();
        // Baseline taken before the edit.
        var baseline = model.Snapshot(model.DoorSchedule);
        model.Edit(() =>
        {
            // One changed cell (D2's finish), one deleted door (D3) and one added door (D4).
            model.B.LookupParameter("Finish").Set("walnut");
            model.Document.Delete(model.C.Id);
            model.AddDoor(model.TypeOne, "D4", "pine");
        });
        // As BeginPrepareComparison and ApplyCompareFormattingForExportedFiles: the current
        // snapshot compared with the baseline, then the marks written into the exported sheet.
        var current = model.Snapshot(model.DoorSchedule);
        var result = new DLVRSnapshotComparisonService().Compare(baseline, current);
        var path = Path.Combine(TestProfile.NewFolder("dlvr-compare"), "Doors.xlsx");
        // A list item carrying only a name is enough for this export.
        new DLVRSnapshotExportService().Export(current, new DLVRSnapshotListItem { SnapshotName = "now" },
            DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(model.Document), path, false);

        // The marks are written into the file at path; three arguments are passed as null, and any
        // error comes back through the out value.
        Assert.True(new DLVRCompareExcelFormattingService().TryApply(path, null, result, null, out var error), error);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // Rows are keyed by the Mark cell, so each check finds its row whatever order the export
        // used.
        var rows = sheet.RowsUsed().ToDictionary(r => r.Cell(2).GetString());
        // An unchanged row keeps the plain fill.
        Assert.Equal(XLColor.FromHtml("#FFFFFF"), rows["D1"].Cell(1).Style.Fill.BackgroundColor);
        // A changed row gets a light fill, and the changed cell gets a stronger fill and holds the
        // new value.
        Assert.Equal(XLColor.FromHtml("#FDE68A"), rows["D2"].Cell(1).Style.Fill.BackgroundColor);
        Assert.Equal(XLColor.FromHtml("#F59E0B"), rows["D2"].Cell(3).Style.Fill.BackgroundColor);
        Assert.Equal("walnut", rows["D2"].Cell(3).GetString());
        Assert.Equal(XLColor.FromHtml("#86EFAC"), rows["D4"].Cell(2).Style.Fill.BackgroundColor);
        // The deleted door is still written with its old values, a red fill and struck-through
        // text.
        var deleted = rows["D3"];
        Assert.Equal(new[] { "Door: T2", "D3", "steel" }, deleted.Cells(1, 3).Select(c => c.GetString()));
        Assert.Equal(XLColor.FromHtml("#FCA5A5"), deleted.Cell(3).Style.Fill.BackgroundColor);
        Assert.True(deleted.Cell(2).Style.Font.Strikethrough);
        // Added rows are not struck through.
        Assert.False(rows["D4"].Cell(2).Style.Font.Strikethrough);
    }

    private static void AssertDoorsSheet(XLWorkbook workbook)
    {
        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("Doors", sheet.Name);
        Assert.Equal("Doors", sheet.Cell(1, 1).GetString());
        Assert.Equal(new[] { "Family and Type", "Mark", "Finish" }, sheet.Row(2).Cells(1, 3).Select(c => c.GetString()));
        Assert.Equal(new[] { "D1", "D2", "D3" }, Enumerable.Range(3, 3).Select(r => sheet.Cell(r, 2).GetString()));
        // With styles left unchanged in this model, the title cell has the same fill the header
        // shows in the other tests.
        Assert.Equal(XLColor.FromHtml("#C9C9C9"), sheet.Cell(1, 1).Style.Fill.BackgroundColor);
        // No print setting was saved, so the A4 default applies.
        Assert.Equal(XLPaperSize.A4Paper, sheet.PageSetup.PaperSize);
    }
}
