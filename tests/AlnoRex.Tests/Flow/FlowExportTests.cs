/*
 * Checks the Flow export paths against a fresh in-memory FlowModel per test, so no state carries
 * between tests. Some tests read a workbook back and check hidden field-info rows, headers, values
 * and dropdown lists. Others run the table processors by hand, in the order the export uses, then
 * inspect the Table. Others call ScheduleDataRetriever.Execute directly, or reach non-public
 * formatted-export methods through reflection.
 */
using System.Reflection;
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.FormattedExport;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Xunit;

namespace AlnoRex.Tests.Flow;

public class FlowExportTests
{
    [Fact]
    public void Instance_export_writes_field_info_headers_ids_values_and_lists()
    {
        var model = new FlowModel();
        var table = model.ExportInstanceTable();

        // The sheet name used next comes from the table's name, so these assertions depend on the
        // model's schedule being named "Walls 01".
        using var workbook = FlowModel.WriteAndReopen(model.Document, table, table.Name);
        var sheet = workbook.Worksheet("Walls 01");

        // Row 1 holds the per-column field-info text and column 1 the UniqueID, and both are
        // hidden. Visible headers sit in row 2 and data starts in row 3.
        Assert.True(sheet.Row(1).IsHidden);
        Assert.True(sheet.Column(1).IsHidden);
        // Each field-info cell packs several "Key: value" entries. Only substrings are checked, so
        // extra keys in that text do not break the test.
        Assert.Contains("Name: UniqueId", sheet.Cell(1, 1).GetString());
        Assert.Contains("IsReadOnly: True", sheet.Cell(1, 2).GetString());
        Assert.Contains("ParameterId: -1010106", sheet.Cell(1, 3).GetString());
        Assert.Contains("ValueKind: YesNo", sheet.Cell(1, 4).GetString());
        Assert.Equal(new[] { "UniqueID", "ElementId", "Comments", "Checked", "Offset" },
            Enumerable.Range(1, 5).Select(c => sheet.Cell(2, c).GetString()));

        Assert.Equal(model.First.UniqueId, sheet.Cell(3, 1).GetString());
        Assert.Equal(model.First.Id.ToString(), sheet.Cell(3, 2).GetString());
        Assert.Equal("first", sheet.Cell(3, 3).GetString());
        Assert.Equal("Yes", sheet.Cell(3, 4).GetString());
        // The expected text is 304.8 formatted with two decimals under the current culture, the
        // same way the export formats it, so the check holds on any decimal separator.
        Assert.Equal(304.8.ToString("F2"), sheet.Cell(3, 5).GetString());
        Assert.Equal(model.Second.Id.ToString(), sheet.Cell(4, 2).GetString());
        Assert.Equal("second", sheet.Cell(4, 3).GetString());
        Assert.Equal("No", sheet.Cell(4, 4).GetString());

        // Yes/No columns get their dropdown even without a Function column.
        var lists = workbook.Worksheet("_FLOW_LISTS");
        // The lists sheet is VeryHidden, which keeps it out of Excel's unhide dialog. Its row 1 is
        // a KEY, VALUE, ID header.
        Assert.Equal(XLWorksheetVisibility.VeryHidden, lists.Visibility);
        Assert.Equal(new[] { "KEY", "VALUE", "ID" }, Enumerable.Range(1, 3).Select(c => lists.Cell(1, c).GetString()));
        // Only rows keyed YESNO are kept and joined as value=id. The order Yes then No, with ids 1
        // and 0, is part of the expectation.
        var yesNo = lists.RowsUsed().Where(r => r.Cell(1).GetString() == "YESNO")
            .Select(r => r.Cell(2).GetString() + "=" + r.Cell(3).GetString()).ToList();
        Assert.Equal(new[] { "Yes=1", "No=0" }, yesNo);
        // The validation on the Checked cell of the first data row is what ties that column to the
        // YESNO list.
        Assert.True(sheet.Cell(3, 4).HasDataValidation);
    }

    [Fact]
    public void Material_export_writes_one_row_per_material_with_its_name_editable()
    {
        var model = new FlowModel();
        var document = model.Document;
        // The two materials returned here are used later to build the expected rows from their
        // ids.
        var (takeoff, brick, plaster) = model.AddMaterialTakeoff();

        // FeatureExportProcessor.ContinueProcessing, material mode.
        var table = new Table(takeoff, takeoff.Name, takeoff.Definition.GetFilters());
        new TableFieldProcessor(document).Process(takeoff, table);
        // Both mode flags are set after field processing and before the identity fields and the
        // aggregated element pass, in the order the material export uses.
        table.ExportMaterialMode = true;
        table.ExportAggregationMode = FlowExportAggregationMode.MaterialAggregated;
        table.AddMaterialExportIdentityFields();
        // The trailing delegate always returns false, so nothing interrupts this pass.
        new TableElementProcessor(document).ProcessMaterialExportAggregated(table, FlowElementSortMode.ByElementId, () => false);
        new TableRowProcessor().Process(table);
        new TableFinalSortService(document).Apply(table, FlowElementSortMode.ByElementId, false, () => false);

        using var workbook = FlowModel.WriteAndReopen(document, table, table.Name);
        var sheet = workbook.Worksheet("Wall materials");
        // Unlike the instance export, the material name column is writable, which is what makes
        // the name editable.
        Assert.Contains("ParameterId: -1140355", sheet.Cell(1, 3).GetString());
        Assert.Contains("IsReadOnly: False", sheet.Cell(1, 3).GetString());
        var rows = Enumerable.Range(3, 2)
            .Select(r => sheet.Cell(r, 2).GetString() + "|" + sheet.Cell(r, 3).GetString() + "|" + sheet.Cell(r, 4).GetString())
            .ToList();
        // Each row is ElementId|name|third column, in ElementId order: Brick first, then Plaster.
        // An empty row 5 shows there is exactly one row per material.
        Assert.Equal(new[] { brick.Id + "|Brick|B-1", plaster.Id + "|Plaster|P-2" }, rows);
        Assert.True(sheet.Cell(5, 2).IsEmpty());

        // Schedule mode and aggregation mode are read back from the saved workbook by sheet name,
        // not from the Table.
        var metadata = FlowWorkbookMetadata.ReadWorksheetMetadata(workbook, sheet.Name);
        Assert.Equal(FlowScheduleMode.MaterialTakeoff, metadata.ScheduleMode);
        Assert.Equal(FlowExportAggregationMode.MaterialAggregated, metadata.ExportAggregationMode);
    }

    [Fact]
    public void Schedule_body_is_read_from_a_rolled_back_copy_in_the_user_sort_order()
    {
        var model = new FlowModel();
        var definition = model.Schedule.Definition;
        // A descending sort on the first field gives the Revit order "second" before "first", so
        // the two orders can be told apart.
        definition.AddSortGroupField(new ScheduleSortGroupField(definition.GetFieldId(0), ScheduleSortOrder.Descending));
        var table = new Table(model.Schedule, model.Schedule.Name, definition.GetFilters());
        Table received = null;

        // What FeatureExportProcessor raises for the schedule-reading path; Revit then calls Execute.
        var retriever = new ScheduleDataRetriever();
        // The false argument marks this as a non-type export. The callback only captures the table
        // it is handed.
        retriever.SetSchedule(model.Schedule, model.Schedule.Name, table, false, FlowElementSortMode.ByElementId,
            (name, schedule, t, typeExport) => received = t);
        retriever.Execute(new UIApplication(model.Document));

        Assert.Same(table, received);
        // RevitSortedBodyData follows the schedule's own sort, while TableBodyData is put back in
        // ElementId order.
        Assert.Equal(new[] { "second", "first" }, table.RevitSortedBodyData.Select(row => row[2]));
        Assert.Equal(new[] { "first", "second" }, table.TableBodyData.Select(row => row[2]));
        // The first two entries are the literal labels "UniqueId" and "ElementId". The rest are
        // the schedule's displayed text, so Offset appears rounded as "305".
        Assert.Equal(new[] { "UniqueId", "ElementId", "first", "Yes", "305" }, table.TableBodyData[0]);

        // The copy and its edits were rolled back.
        Assert.Equal(new[] { "Walls 01" }, new FilteredElementCollector(model.Document).OfClass(typeof(ViewSchedule)).Select(v => v.Name));
        // Three fields remain, so no field added while reading survives the rollback.
        Assert.Equal(3, definition.GetFieldCount());
    }

    [Fact]
    public void Itemized_material_takeoff_keeps_each_row_paired_with_its_element()
    {
        var model = new FlowModel();
        var document = model.Document;
        var (takeoff, _, _) = model.AddMaterialTakeoff();

        // FeatureExportProcessor.ContinueProcessing, itemized (not material) mode.
        var table = new Table(takeoff, takeoff.Name, takeoff.Definition.GetFilters());
        new TableFieldProcessor(document).Process(takeoff, table);
        new TableElementProcessor(document).Process(table, FlowElementSortMode.ByElementId);

        // One row per wall and material, and RevitElements[i] is the wall of TableElements[i].
        Assert.Equal(3, table.TableElements.Count);
        // The comparison is order-sensitive, so a shift between the two lists fails even if the
        // same ids appear.
        Assert.Equal(table.TableElements.Select(e => e.ElementId), table.RevitElements.Select(e => e.Id));
    }

    [Fact]
    public void Type_export_body_of_a_schedule_with_a_family_and_type_column_has_one_row_per_type()
    {
        var model = new FlowModel();
        // A second type with one instance gives walls of two types, so grouping by type has
        // something to collapse.
        var otherType = new FamilySymbol(model.Document, model.WallType.Family, "Generic 300");
        new FamilyInstance(model.Document, FlowModel.Walls, otherType);
        var schedule = new ViewSchedule(model.Document, FlowModel.Walls.Id, "Walls by type");
        schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
        var table = new Table(schedule, schedule.Name, schedule.Definition.GetFilters());

        // What FeatureExportProcessor raises for a type export; Revit then calls Execute.
        var retriever = new ScheduleDataRetriever();
        // The true argument requests a type export. The callback is empty because the test
        // inspects the table directly.
        retriever.SetSchedule(schedule, schedule.Name, table, true, FlowElementSortMode.ByElementId, (name, s, t, typeExport) => { });
        retriever.Execute(new UIApplication(model.Document));

        // Grouped by Family and Type, so each type's name reaches the body.
        Assert.Contains("Basic Wall: Generic 200", table.TableBodyData.Select(row => row[2]));
        Assert.Contains("Basic Wall: Generic 300", table.TableBodyData.Select(row => row[2]));
        // The two Generic 200 walls collapse into their type's one row.
        Assert.Equal(2, table.TableBodyData.Count);
    }

    [Fact]
    public void Formatted_export_keeps_a_long_column_at_the_400_pixel_cap_with_wrapped_text()
    {
        var model = new FlowModel();
        // The 200-character comment makes the first column's content far wider than the cap.
        new FamilyInstance(model.Document, FlowModel.Walls, model.WallType).AddParameter(
            new Parameter(new InternalDefinition("Comments", new ElementId(FlowModel.CommentsId)), StorageType.String, new string('x', 200)));

        // FormattedExportController builds the export data; ExportMultiFile then fills one worksheet.
        var controller = new FormattedExportController(FlowLocalization.Load(FlowLocale.English));
        // BuildExportData is private, so it is reached by reflection. The null-forgiving call
        // throws if the method is renamed.
        var data = typeof(FormattedExportController).GetMethod("BuildExportData", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(controller, new object[] { model.Schedule });
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Walls 01");
        // The arguments follow the private method's parameter order: workbook, sheet, data,
        // styles, options and a final false flag.
        typeof(FormattedScheduleExcelExporter).GetMethod("ExportScheduleToWorksheet", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new[] { workbook, sheet, data, new FormattedExportStyles(), new FormattedExportOptions(), false });

        // The width is compared to three decimal places against 400 pixels converted to Excel
        // width units, so it must be capped exactly, not just be near the cap.
        Assert.Equal(ExcelWidthConverter.PixelsToExcelWidth(400), sheet.Column(1).Width, 3);
        // The capped column's last used cell has wrapping on, so text cut off by the width still
        // shows across more lines.
        Assert.True(sheet.Column(1).LastCellUsed().Style.Alignment.WrapText);
    }
}
