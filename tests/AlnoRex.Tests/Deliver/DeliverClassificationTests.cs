/*
 * Tests the Deliver services that read a door schedule from DeliverModel. They cover classifying
 * its rows for the formatted export, building family-and-type-first rows on a copy that is rolled
 * back, judging whether the schedule can be compared, and keying fields. Each test builds its own
 * model, so an edit in one never reaches another.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Shared.Schedules;
using Autodesk.Revit.DB;
using Xunit;

namespace AlnoRex.Tests.Deliver;

/// <summary>Row classification for the formatted export and the compare eligibility of a schedule.</summary>
public class DeliverClassificationTests
{
    /// <summary>
    /// Showing header, footer and footer count for the family-and-type grouping puts group rows
    /// around the three door rows, and the classification has to tell those rows apart from data.
    /// </summary>
    [Fact]
    public void Classification_counts_the_data_rows_under_group_headers_and_footers_with_a_stable_hash()
    {
        var model = new DeliverModel();
        var grouping = model.Itemized.Definition.GetSortGroupField(0);
        grouping.ShowHeader = true;
        grouping.ShowFooter = true;
        grouping.ShowFooterCount = true;
        model.Itemized.Definition.SetSortGroupField(0, grouping);
        var service = new DLVRSnapshotBuildService();

        var first = service.Classify(model.Document, model.Itemized, new ScheduleClassificationOptions());
        var second = service.Classify(model.Document, model.Itemized, new ScheduleClassificationOptions());

        // Three data rows for D1, D2 and D3, and no unknown rows. Both runs read the unchanged
        // schedule, so they must give the same hash.
        Assert.Equal(3, first.DataRowCount);
        Assert.Equal(0, first.UnknownRowCount);
        Assert.Contains(first.Rows, r => r.RowKind == DLVRExportSnapshotRowKind.GroupHeader);
        Assert.Contains(first.Rows, r => r.RowKind == DLVRExportSnapshotRowKind.GroupFooter);
        Assert.Equal(first.ClassificationHash, second.ClassificationHash);
    }

    [Fact]
    public void Data_only_rows_for_deliver_put_family_and_type_first_and_sort_by_it_on_a_rolled_back_copy()
    {
        var model = new DeliverModel();
        // A fresh schedule with only Mark, sorted descending, so any family-and-type column and
        // its sort can come only from the service.
        var marks = new ViewSchedule(model.Document, DeliverModel.Doors.Id, "Marks");
        var mark = marks.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK));
        marks.Definition.AddSortGroupField(new ScheduleSortGroupField(mark.FieldId, ScheduleSortOrder.Descending));

        var rows = ScheduleDataOnlyExtractionService.BuildDataOnlyRowsForDeliver(marks, ReadBody, "Test copy");

        // The expected rows start with family and type, have no 'Mark' header row, and run T1 D1,
        // T1 D2, T2 D3.
        Assert.Equal(new[] { "Door: T1|D1", "Door: T1|D2", "Door: T2|D3" }, rows.Select(r => string.Join("|", r)));
        // Read after the call, the schedule still has only its Mark column, with the header first
        // and the marks descending, so the service's changes did not stay.
        Assert.Equal(new[] { "Mark", "D3", "D2", "D1" }, ReadBody(marks).Select(r => string.Join("|", r)));
    }

    /// <summary>
    /// Reads every body cell row by row through GetCellText. The column header comes back as body
    /// row 0, as the 'Mark' entry above shows. It is also the reader handed to the service.
    /// </summary>
    private static List<IReadOnlyList<string>> ReadBody(ViewSchedule schedule)
    {
        var body = schedule.GetTableData().GetSectionData(SectionType.Body);
        return Enumerable.Range(0, body.NumberOfRows)
            .Select(r => (IReadOnlyList<string>)Enumerable.Range(0, body.NumberOfColumns).Select(c => schedule.GetCellText(SectionType.Body, r, c)).ToList())
            .ToList();
    }

    [Fact]
    public void Eligibility_needs_sort_fields_and_unique_keys_in_an_itemized_schedule()
    {
        var model = new DeliverModel();
        var service = new DLVRScheduleComparisonEligibilityService();

        // Two distinct keys in the sorted itemized schedule allow a compare, with no snapshot yet;
        // a repeated key makes it Broken.
        var sorted = service.Evaluate(model.Itemized, new[] { "a", "b" });
        Assert.Equal(DLVRCompareStatus.NoSnapshot, sorted.Status);
        Assert.True(sorted.CanCompare);

        var duplicated = service.Evaluate(model.Itemized, new[] { "a", "a" });
        Assert.Equal(DLVRCompareStatus.Broken, duplicated.Status);
        Assert.False(duplicated.CanCompare);

        // This changes the model the earlier checks used, so it must come after them; without sort
        // fields, only export is left.
        model.Itemized.Definition.ClearSortGroupFields();
        var unsorted = service.Evaluate(model.Itemized);
        Assert.Equal(DLVRCompareStatus.ExportOnly, unsorted.Status);
        Assert.False(unsorted.CanCompare);
    }

    [Fact]
    public void Fields_without_a_parameter_get_distinct_keys()
    {
        var model = new DeliverModel();
        var count = model.Grouped.Definition.GetField(1);

        // The grouped schedule's Count field has no parameter, so its parameter key is empty and
        // its field key is built from its name.
        Assert.Equal(string.Empty, DLVRScheduleFieldIdentityService.BuildParameterKey(count));
        Assert.Equal("name:Count", DLVRScheduleFieldIdentityService.BuildFieldKey(count));
    }
}
