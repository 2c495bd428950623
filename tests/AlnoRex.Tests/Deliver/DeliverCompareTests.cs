/*
 * Tests comparing two snapshots of a DeliverModel schedule, taken before and after an edit, and
 * what is built from the result: the row map for the exported sheet and the debug dump. The first
 * tests edit doors through Edit and compare real snapshots. The last two hand-build a comparison
 * result and a sheet to test the map builder alone.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace AlnoRex.Tests.Deliver;

/// <summary>Comparing a stored snapshot with the schedule as it is now.</summary>
public class DeliverCompareTests
{
    private readonly DLVRSnapshotComparisonService _comparison = new();

    [Fact]
    public void Itemized_compare_reports_the_changed_cell_the_deleted_and_the_added_row()
    {
        var model = new DeliverModel();
        var before = model.Snapshot(model.Itemized);
        // D2 becomes D2b, the T2 door D3 is deleted, and a new T2 door D4 is added; D1 stays as it
        // was.
        model.Edit(() =>
        {
            model.Doors1[1].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D2b");
            model.Document.Delete(model.Doors1[2].Id);
            model.AddDoor(model.TypeTwo, "D4");
        });
        var after = model.Snapshot(model.Itemized);

        var result = _comparison.Compare(before, after);

        Assert.Equal("Itemized", result.PairingMode);
        // Only data rows count, with the old row standing in where a deleted diff has no new one:
        // D1 unchanged, D2 changed, D3 deleted and D4 added make four.
        var data = result.RowDiffs.Where(d => (d.NewRow ?? d.OldRow).RowKind == DLVRExportSnapshotRowKind.Data).ToList();
        Assert.Equal(4, data.Count);
        Assert.Equal("D1", data.Single(d => d.Status == DLVRRowCompareStatus.Unchanged).NewRow.VisibleCellTexts[1]);
        var changed = data.Single(d => d.Status == DLVRRowCompareStatus.Changed);
        // Cell 1 is the Mark column, so the one changed cell reads D2 before and D2b after.
        var cell = Assert.Single(changed.CellDiffs, c => c.IsChanged);
        Assert.Equal(("D2", "D2b"), (cell.OldText, cell.NewText));
        Assert.Equal("D3", data.Single(d => d.Status == DLVRRowCompareStatus.Deleted).OldRow.VisibleCellTexts[1]);
        Assert.Equal("D4", data.Single(d => d.Status == DLVRRowCompareStatus.Added).NewRow.VisibleCellTexts[1]);
        Assert.False(result.ComparisonBasisChanged);

        // The exported sheet of the current rows gets one synthetic row for the deleted door.
        using var workbook = new XLWorkbook();
        // The sheet holds only the current rows, so the deleted D3 can enter the map only as a
        // synthetic entry.
        var sheet = SheetOf(workbook, after.Rows.ToArray());
        var map = new DLVRCompareExportRowMapBuilder().Build(sheet, result);
        var deleted = Assert.Single(map.Entries, e => e.IsSynthetic);
        Assert.Equal(DLVRCompareRenderSourceKind.SnapshotDeleted, deleted.SourceKind);
        Assert.Equal("D3", deleted.CellTexts[1]);
        // Each real entry points at a sheet row numbered from 1, and there is one real entry for
        // each current snapshot row.
        Assert.All(map.Entries.Where(e => !e.IsSynthetic), e => Assert.True(e.ExcelRowNumberBeforeSyntheticInsertion > 0));
        Assert.Equal(after.Rows.Count, map.Entries.Count(e => !e.IsSynthetic));

        // The debug dump of the comparison writes every file it names.
        var dump = new DLVRDebugSnapshotDumpService().WriteComparisonDump(before, after, result);
        // The dump writes real files, and each path it lists must exist on disk.
        Assert.Empty(dump.Errors);
        Assert.NotEmpty(dump.FilesWritten);
        Assert.All(dump.FilesWritten, path => Assert.True(File.Exists(path), path));
    }

    [Fact]
    public void A_recreated_element_pairs_for_data_delivery_but_not_for_an_element_audit()
    {
        var model = new DeliverModel();
        var before = model.Snapshot(model.Itemized);
        // The door with mark D3 is deleted and a new T2 door gets the same mark, so the rows read
        // the same but the element is new.
        model.Edit(() =>
        {
            model.Document.Delete(model.Doors1[2].Id);
            model.AddDoor(model.TypeTwo, "D3");
        });
        var after = model.Snapshot(model.Itemized);

        // The same two snapshots are compared under each intent. Data delivery is expected to see
        // every row unchanged, while the element audit shows the D3 row once deleted and once
        // added.
        var delivery = _comparison.Compare(before, after, DLVRComparisonIntent.DataDelivery);
        var audit = _comparison.Compare(before, after, DLVRComparisonIntent.ElementAudit);

        Assert.All(delivery.RowDiffs, d => Assert.Equal(DLVRRowCompareStatus.Unchanged, d.Status));
        Assert.Equal("D3", audit.RowDiffs.Single(d => d.Status == DLVRRowCompareStatus.Deleted).OldRow.VisibleCellTexts[1]);
        Assert.Equal("D3", audit.RowDiffs.Single(d => d.Status == DLVRRowCompareStatus.Added).NewRow.VisibleCellTexts[1]);
    }

    [Fact]
    public void Not_itemized_compare_reports_the_changed_count_of_the_group_that_gained_an_element()
    {
        var model = new DeliverModel();
        var before = model.Snapshot(model.Grouped);
        // D4 has type T2, so the T2 group's count goes from 1 to 2 while the T1 group keeps its 2.
        model.Edit(() => model.AddDoor(model.TypeTwo, "D4"));
        var after = model.Snapshot(model.Grouped);

        var result = _comparison.Compare(before, after);

        Assert.Equal("NotItemized", result.PairingMode);
        var changed = Assert.Single(result.RowDiffs, d => d.Status == DLVRRowCompareStatus.Changed);
        Assert.Equal("Door: T2", changed.NewRow.VisibleCellTexts[0]);
        var cell = Assert.Single(changed.CellDiffs, c => c.IsChanged);
        Assert.Equal(("1", "2"), (cell.OldText, cell.NewText));
        // The same two groups exist before and after, so the new door shows only as a changed
        // count, never as an added row.
        Assert.DoesNotContain(result.RowDiffs, d => d.Status == DLVRRowCompareStatus.Added || d.Status == DLVRRowCompareStatus.Deleted);
    }

    [Fact]
    public void A_changed_field_list_is_reported_as_a_structure_change()
    {
        var model = new DeliverModel();
        var before = model.Snapshot(model.Itemized);
        // Added straight to the definition without Edit; the new Type column changes the field
        // list between the two snapshots.
        model.Itemized.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ELEM_TYPE_PARAM));
        var after = model.Snapshot(model.Itemized);

        var result = _comparison.Compare(before, after);

        Assert.True(result.ComparisonBasisChanged);
        Assert.Contains(result.Warnings, w => w.Contains("columns/field identities/order/visibility changed"));
    }

    [Fact]
    public void Snapshots_of_different_modes_are_not_compared()
    {
        var model = new DeliverModel();

        var result = _comparison.Compare(model.Snapshot(model.Itemized), model.Snapshot(model.Grouped));

        Assert.Equal("IncompatibleSnapshotMode", result.PairingMode);
        Assert.Empty(result.RowDiffs);
    }

    [Fact]
    public void Compare_map_lists_an_added_row_once_when_matched_rows_swap_places()
    {
        // The old list is A, B and the new list is B, X, A: A and B swap ends, and X is added
        // between them at new index 1.
        var oldA = Row(0, "A", "1"); var oldB = Row(1, "B", "2");
        var newB = Row(0, "B", "2"); var newX = Row(1, "X", "9"); var newA = Row(2, "A", "1");
        var comparison = new DLVRComparisonResult
        {
            RowDiffs =
            {
                new DLVRRowDiff { OldRow = oldA, NewRow = newA, OldListIndex = 0, NewListIndex = 2, Status = DLVRRowCompareStatus.Unchanged, OutputOrderIndex = 0 },
                new DLVRRowDiff { OldRow = oldB, NewRow = newB, OldListIndex = 1, NewListIndex = 0, Status = DLVRRowCompareStatus.Unchanged, OutputOrderIndex = 1 },
                new DLVRRowDiff { NewRow = newX, NewListIndex = 1, Status = DLVRRowCompareStatus.Added, OutputOrderIndex = 2 },
            }
        };
        using var workbook = new XLWorkbook();

        // Sheet rows 1 to 3 hold B, X, A. Three entries with X listed once means the crossing
        // matches do not repeat the added row, and nothing deleted means no synthetic entry.
        var map = new DLVRCompareExportRowMapBuilder().Build(SheetOf(workbook, newB, newX, newA), comparison);

        Assert.Single(map.Entries, e => e.ComparableNewListIndex == 1);
        Assert.Equal(3, map.Entries.Count);
    }

    [Fact]
    public void Compare_map_finds_the_sheet_row_of_a_current_row_whose_cell_ends_in_a_space()
    {
        var oldRow = Row(0, "D1", "Door: T1");
        // The current cell keeps a trailing space, and SheetOf writes it as is; the map must still
        // find sheet row 1 with no warnings.
        var newRow = Row(0, "D1 ", "Door: T1");
        var comparison = new DLVRComparisonResult
        {
            RowDiffs = { new DLVRRowDiff { OldRow = oldRow, NewRow = newRow, OldListIndex = 0, NewListIndex = 0, Status = DLVRRowCompareStatus.Unchanged, OutputOrderIndex = 0 } }
        };
        using var workbook = new XLWorkbook();

        var map = new DLVRCompareExportRowMapBuilder().Build(SheetOf(workbook, newRow), comparison);

        Assert.Equal(1, Assert.Single(map.Entries).ExcelRowNumberBeforeSyntheticInsertion);
        Assert.Empty(map.BuildWarnings);
    }

    private static DLVRExportSnapshotRow Row(int index, params string[] cells) => new()
    {
        RowIndex = index,
        RowKind = DLVRExportSnapshotRowKind.Data,
        VisibleCellTexts = cells.ToList()
    };

    /// <summary>
    /// Writes list position i to sheet row i + 1 and cell c to column c + 1, because ClosedXML
    /// counts from 1; with no header row, the first snapshot row is sheet row 1.
    /// </summary>
    private static IXLWorksheet SheetOf(XLWorkbook workbook, params DLVRExportSnapshotRow[] rows)
    {
        var sheet = workbook.Worksheets.Add("Doors");
        for (var i = 0; i < rows.Length; i++)
            for (var c = 0; c < rows[i].VisibleCellTexts.Count; c++)
                sheet.Cell(i + 1, c + 1).Value = rows[i].VisibleCellTexts[c];
        return sheet;
    }
}
