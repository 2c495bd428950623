/*
 * Drives Flow's import path against the in-memory model. A workbook is either written by the
 * export step or built cell by cell. It is then read back through ExcelImporter's private parsing
 * by reflection, and its values are written to the walls inside a Transaction. ReadSheet and Apply
 * stand in for the importer and for the processor's per-cell write, leaving out the dialogs those
 * classes show. The type-identity tests call the processor's private collect, apply and reject
 * steps directly. Each test builds its own FlowModel and workbook file.
 */
using System.Globalization;
using System.Reflection;
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.RibbonButtons.Flow.FailReporter;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.Utils;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace AlnoRex.Tests.Flow;

public class FlowImportTests
{
    /// <summary>ExcelImporter's reading of one data sheet, without its file dialog.</summary>
    private static Table ReadSheet(Document document, string path, string sheetName)
    {
        // The importer instance is needed only as the target of the reflected instance method
        // ParseWorksheet.
        var importer = new ExcelImporter(document);
        using var workbook = new XLWorkbook(path);
        // Metadata is read by sheet name and handed to the parse. The hand-built workbooks below
        // never call WriteWorksheetMetadata and still parse.
        var metadata = FlowWorkbookMetadata.ReadWorksheetMetadata(workbook, sheetName);
        // The private signature is matched by hand, so if ParseWorksheet's parameters change,
        // Invoke throws when the test runs rather than the build failing.
        var table = (Table)typeof(ExcelImporter).GetMethod("ParseWorksheet", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(importer, new object[] { path, workbook.Worksheet(sheetName), false, metadata, null });
        // The lookup is built from the whole workbook and attached to the table, because Apply
        // passes only the table to the value normalization. The first test checks that it maps the
        // Yes text of YESNO to 1.
        table.ImportLookup = (FlowImportLookup)typeof(ExcelImporter).GetMethod("BuildImportLookup", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { workbook });
        return table;
    }

    /// <summary>
    /// The per-cell write of ImportParametersProcessor.AddParameters for instance fields: editable
    /// fields with a parameter id, the cell of the element's source row normalized as the processor
    /// does, ParameterSetter's report. (AddParameters itself names the WPF conflict dialog.)
    /// </summary>
    private static List<TableRow> Apply(Document document, Table table)
    {
        // Holds one report row per cell whose set failed. Skipped and successful cells add
        // nothing, so a sheet of valid values returns an empty list.
        var failures = new List<TableRow>();
        foreach (var tableElement in table.TableElements)
        {
            // Elements are found by the id read from the sheet, and each element's values come
            // from its own source row, not from the loop position.
            var element = document.GetElement(tableElement.ElementId);
            // Starts at 2 to pass the two identity columns, UniqueId and ElementId, which parse as
            // read-only with no parameter id. The field index f is also the cell index in the row.
            for (var f = 2; f < table.Fields.Count; f++)
            {
                var field = table.Fields[f];
                // Read-only fields and fields without a real parameter id are dropped before any
                // lookup. This is why the edited Mark cell produces no failure.
                if (field.IsReadOnly || field.ParameterId == null || field.ParameterId == ElementId.InvalidElementId)
                    continue;
                // The parameter is resolved per element, because each wall carries its own
                // Parameter objects for the shared definitions.
                var parameter = ParameterRetriever.IdToParameter(field.ParameterId, element, document);
                // Normalization gets the table, field, parameter and element together with the raw
                // cell text, so one cell can resolve differently for different parameters.
                var value = typeof(ImportParametersProcessor).GetMethod("NormalizeImportValueForParameter", BindingFlags.NonPublic | BindingFlags.Static)!
                    .Invoke(null, new object[] { table, field, parameter, element, table.Rows[tableElement.SourceRowIndex].Cells[f].Content });
                // Null means the value was set. Otherwise the result is a report row, and the
                // parameter keeps the value it had before the call.
                var failure = ParameterSetter.SetParameterWithReport(parameter, (string)value);
                if (failure != null)
                    failures.Add(failure);
            }
        }

        return failures;
    }

    /// <summary>
    /// Exports the two walls, edits five cells, reads the sheet back and applies it. It then checks
    /// that the good cells were written, the bad cell was reported and unchanged, and the read-only
    /// cell was ignored.
    /// </summary>
    [Fact]
    public void Edited_workbook_is_read_back_and_written_inside_a_transaction()
    {
        var model = new FlowModel();
        // Mark is added to both walls as a read-only parameter and then to the schedule, which
        // gives a sixth column that the import must skip.
        var mark = new ParameterElement(model.Document, "Mark", new ForgeTypeId("autodesk.spec:spec.string-2.0.0"));
        foreach (var wall in new[] { model.First, model.Second })
            wall.AddParameter(new Parameter(mark.GetDefinition(), StorageType.String, "M") { IsReadOnly = true });
        model.Schedule.Definition.AddField(ScheduleFieldType.Instance, mark.Id);
        // Rows follow the element-id sort, so row 3 is First and row 4 is Second. Columns 1 and 2
        // are the identity fields, followed by Comments, Checked, Offset and Mark in field order.
        var path = FlowModel.Write(model.Document, model.ExportInstanceTable(), "Walls 01");
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheet("Walls 01");
            sheet.Cell(3, 3).Value = "changed";
            sheet.Cell(4, 4).Value = "Ano";
            // The number is formatted in the current culture, and the later assert expects this
            // text to be read back as 1250.
            sheet.Cell(3, 5).Value = 1250.0.ToString(CultureInfo.CurrentCulture);
            // This is not a number, so the set on Second's Offset fails and becomes the one
            // reported failure.
            sheet.Cell(4, 5).Value = "abc";
            sheet.Cell(3, 6).Value = "read-only";
            workbook.Save();
        }

        var table = ReadSheet(model.Document, path, "Walls 01");
        Assert.Equal("export", table.Name);
        // The value -1 stands for a field with no parameter id; here those are the two identity
        // fields.
        Assert.Equal(new long[] { -1, -1, FlowModel.CommentsId, model.Checked.Id.Value, model.Offset.Id.Value, mark.Id.Value },
            table.Fields.Select(f => f.ParameterId?.Value ?? -1));
        Assert.True(table.Fields[0].IsReadOnly && table.Fields[1].IsReadOnly);
        // The element order read from the sheet matches the export's element-id order.
        Assert.Equal(new[] { model.First.Id, model.Second.Id }, table.TableElements.Select(e => e.ElementId));
        Assert.True(table.ImportLookup.TryGetId("YESNO", "Yes", out var yes) && yes == 1);

        List<TableRow> failures;
        // The writes happen in a started transaction, as the import's own run does, and are
        // committed before the asserts read them.
        using (var transaction = new Transaction(model.Document, "AlnoRex Flow - Import"))
        {
            transaction.Start();
            failures = Apply(model.Document, table);
            transaction.Commit();
        }

        Assert.Equal("changed", model.First.LookupParameter("Comments").AsString());
        Assert.Equal("second", model.Second.LookupParameter("Comments").AsString());
        // Second's Checked was 0 and becomes 1 from the text written into its cell.
        Assert.Equal(1, model.Second.get_Parameter(model.Checked.GetDefinition()).AsInteger());
        // 1250 / 304.8 ≈ 4.1010. The cell's 1250 is stored in the model's internal length unit and
        // compared to six decimal places.
        Assert.Equal(1250 / 304.8, model.First.get_Parameter(model.Offset.GetDefinition()).AsDouble(), 6);
        // Second's Offset keeps its original 2.0 because the set of "abc" failed.
        Assert.Equal(2.0, model.Second.get_Parameter(model.Offset.GetDefinition()).AsDouble());
        Assert.Equal("M", model.First.LookupParameter("Mark").AsString());

        // The cell that can't be set is reported, with the value it kept; the read-only one is left alone.
        var failure = Assert.IsType<FailReportRow>(Assert.Single(failures));
        // The cells read, in order: element id, parameter name, read-only flag, storage type, the
        // kept value as display text, and the rejected text.
        Assert.Equal(new[] { model.Second.Id.ToString(), "Offset", "False", "Double", model.Second.get_Parameter(model.Offset.GetDefinition()).AsValueString(), "abc" },
            failure.Cells.Select(c => c.Content));

        // "Generate Error report?" Yes: the report sheet as ExportSchedule(report, failReport: true) writes it.
        var report = new FailReportTable { Name = table.Name };
        // Report ids count from 1, so the first failure added to an empty report gets 1.
        failure.Id = report.Rows.Count + 1;
        report.Rows.Add(failure);
        using var reportBook = FlowModel.WriteAndReopen(model.Document, report, "FailReport", failReport: true);
        var reportSheet = reportBook.Worksheet("FailReport");
        // In a fail report, row 1 holds six visible headings, data starts at row 2, and column 6
        // carries the import text. No list sheet is added.
        Assert.Equal(new[] { "ElementId", "Parameter Name", "IsReadOnly", "Storage Type", "Original Value", "Import Value" },
            Enumerable.Range(1, 6).Select(c => reportSheet.Cell(1, c).GetString()));
        Assert.Equal("abc", reportSheet.Cell(2, 6).GetString());
        Assert.False(reportSheet.Row(1).IsHidden);
        Assert.False(reportBook.Worksheets.Contains("_FLOW_LISTS"));
    }

    /// <summary>
    /// Builds a type sheet by hand that changes both the family and type name of the wall type,
    /// then applies the rename through the processor's private steps.
    /// </summary>
    [Fact]
    public void Family_and_type_names_edited_in_a_type_workbook_rename_the_type()
    {
        var model = new FlowModel();
        var path = Path.Combine(TestProfile.NewFolder("flow-import"), "types.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // The identity columns of a type export: hidden field info, headings, one row per type.
            var sheet = workbook.Worksheets.Add("Walls 01");
            // Row 1 holds each field's description as Name, IsReadOnly and ParameterId lines,
            // which the parse turns into the table's fields. Row 2 holds headings, and data starts
            // at row 3.
            sheet.Cell(1, 1).Value = "Name: UniqueId\r\nIsReadOnly: True\r\nParameterId:";
            sheet.Cell(1, 2).Value = "Name: ElementIdField\r\nIsReadOnly: True\r\nParameterId:";
            sheet.Cell(1, 3).Value = "Name: FamilyName\r\nParameterId: -1002002\r\nParameterSource: Type\r\nValueKind: Text";
            sheet.Cell(1, 4).Value = "Name: TypeName\r\nParameterId: -1002050\r\nParameterSource: Type\r\nValueKind: Text";
            sheet.Cell(2, 1).Value = "UniqueID";
            sheet.Cell(3, 1).Value = model.WallType.UniqueId;
            sheet.Cell(3, 2).Value = model.WallType.Id.ToString();
            // Both values differ from the model's Basic Wall and Generic 200, so both count as
            // renames.
            sheet.Cell(3, 3).Value = "Brick Wall";
            sheet.Cell(3, 4).Value = "Generic 250";
            workbook.SaveAs(path);
        }

        var table = ReadSheet(model.Document, path, "Walls 01");
        // What ImportParametersProcessor.HandleTypeIdentityRenames does once the warning is answered Apply.
        var processor = new ImportParametersProcessor(model.Document);
        // The changes are collected before the transaction starts; the reject test below shows
        // that collecting alone does not rename the type.
        var changes = typeof(ImportParametersProcessor).GetMethod("CollectTypeIdentityChanges", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(processor, new object[] { table, 3, 4, -1 });
        using (var transaction = new Transaction(model.Document, "AlnoRex Flow - Import"))
        {
            transaction.Start();
            // new[] { changes } passes the collected object as the single argument, whatever its
            // runtime type.
            typeof(ImportParametersProcessor).GetMethod("ApplyTypeIdentityChanges", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(processor, new[] { changes });
            transaction.Commit();
        }

        Assert.Equal("Generic 250", model.WallType.Name);
        Assert.Equal("Brick Wall", model.WallType.FamilyName);
        // The instance's Name follows its type's new name in this model.
        Assert.Equal("Generic 250", model.First.Name);
    }

    /// <summary>
    /// Both walls share one type, and both rows ask for the same rename. Rejecting it must restore
    /// the type name in each row, not only in the first.
    /// </summary>
    [Fact]
    public void Rejected_rename_of_a_type_shown_on_several_rows_restores_every_row()
    {
        var model = new FlowModel();
        var path = Path.Combine(TestProfile.NewFolder("flow-import"), "instances.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // An instance sheet with family and type columns; both walls share one type.
            var sheet = workbook.Worksheets.Add("Walls 01");
            sheet.Cell(1, 1).Value = "Name: UniqueId\r\nIsReadOnly: True\r\nParameterId:";
            sheet.Cell(1, 2).Value = "Name: ElementIdField\r\nIsReadOnly: True\r\nParameterId:";
            sheet.Cell(1, 3).Value = "Name: FamilyName\r\nParameterId: -1002002\r\nParameterSource: Type\r\nValueKind: Text";
            sheet.Cell(1, 4).Value = "Name: TypeName\r\nParameterId: -1002050\r\nParameterSource: Type\r\nValueKind: Text";
            sheet.Cell(2, 1).Value = "UniqueID";
            var row = 3;
            foreach (var wall in new[] { model.First, model.Second })
            {
                sheet.Cell(row, 1).Value = wall.UniqueId;
                sheet.Cell(row, 2).Value = wall.Id.ToString();
                // "Basic Wall" matches the family, so only the type name differs on both rows.
                sheet.Cell(row, 3).Value = "Basic Wall";
                sheet.Cell(row, 4).Value = "Generic 250";
                row++;
            }
            workbook.SaveAs(path);
        }

        var table = ReadSheet(model.Document, path, "Walls 01");
        // What ImportParametersProcessor.HandleTypeIdentityRenames does once the warning is answered Reject.
        var processor = new ImportParametersProcessor(model.Document);
        var changes = typeof(ImportParametersProcessor).GetMethod("CollectTypeIdentityChanges", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(processor, new object[] { table, 3, 4, -1 });
        // The reject runs outside any transaction and changes only the table's cells, so the type
        // keeps "Generic 200".
        typeof(ImportParametersProcessor).GetMethod("RejectTypeIdentityChangesInTable", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(processor, new[] { table, 3, 4, -1, changes });

        Assert.Equal("Generic 200", model.WallType.Name);
        // Every element's source row shows the unchanged type name again.
        Assert.All(table.TableElements, e => Assert.Equal("Generic 200", table.Rows[e.SourceRowIndex].Cells[3].Content));
    }

    /// <summary>
    /// Sets a material parameter by name twice in one transaction. The second name belongs to a
    /// material created after the first set, so that set must resolve the name against the document
    /// as it is now.
    /// </summary>
    [Fact]
    public void Material_added_after_an_earlier_lookup_is_found_by_name()
    {
        var model = new FlowModel();
        var document = model.Document;
        new Material(document, "Concrete");
        var structural = new ParameterElement(document, "Structural material", SpecTypeId.Reference.Material);
        // The parameter starts with no material assigned (InvalidElementId).
        var parameter = model.First.AddParameter(new Parameter(structural.GetDefinition(), StorageType.ElementId, ElementId.InvalidElementId));

        using var transaction = new Transaction(document, "AlnoRex Flow - Import");
        transaction.Start();
        Assert.Null(ParameterSetter.SetParameterWithReport(parameter, "Concrete"));
        // A material made after the first import lookup (or renamed by the import itself).
        var brick = new Material(document, "Brick");
        Assert.Null(ParameterSetter.SetParameterWithReport(parameter, "Brick"));
        transaction.Commit();

        // The parameter ends pointing to Brick, the later material.
        Assert.Equal(brick.Id, parameter.AsElementId());
    }
}
