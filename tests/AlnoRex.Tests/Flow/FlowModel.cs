/*
 * Builds a small Revit document in memory with one wall family and type, two walls and an itemized
 * wall schedule. It also runs the export's steps up to a saved workbook for other tests to read or
 * edit. The constructor fixes the values the tests assert against: First has comment "first",
 * Checked 1 and Offset 1.0 feet; Second has "second", 0 and 2.0. The schedule's fields are added
 * as Comments, Checked, Offset, so field indexes 0 to 2 and workbook columns 3 to 5 follow that
 * order.
 */
using System.Reflection;
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace AlnoRex.Tests.Flow;

/// <summary>
/// A small in-memory model for Flow's jobs: walls of one type with Comments, a Yes/No parameter
/// and a length, an itemized wall schedule showing them; and the workbook step of the export.
/// </summary>
internal sealed class FlowModel
{
    /// <summary>
    /// Shared by the walls' Comments parameter and the schedule field, so the column and the
    /// parameter resolve to the same id.
    /// </summary>
    public const long CommentsId = -1010106L;
    public static readonly Category Walls = new(-2000011, "Walls");

    public FlowModel()
    {
        Document = new Document("House") { PathName = @"C:\Proj\House.rvt" };
        var family = new Family(Document, Walls, "Basic Wall");
        WallType = new FamilySymbol(Document, family, "Generic 200");
        Checked = new ParameterElement(Document, "Checked", SpecTypeId.Boolean.YesNo);
        Offset = new ParameterElement(Document, "Offset", SpecTypeId.Length);
        // The values differ per wall so tests can tell rows apart. First's 1.0 is below and
        // Second's 2.0 above the 1.5 used by the filter tests.
        First = AddWall("first", 1, 1.0);
        Second = AddWall("second", 0, 2.0);
        Schedule = new ViewSchedule(Document, Walls.Id, "Walls 01");
        Schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(CommentsId));
        Schedule.Definition.AddField(ScheduleFieldType.Instance, Checked.Id);
        Schedule.Definition.AddField(ScheduleFieldType.Instance, Offset.Id);
    }

    public Document Document { get; }
    public FamilySymbol WallType { get; }
    public ParameterElement Checked { get; }
    public ParameterElement Offset { get; }
    public FamilyInstance First { get; }
    public FamilyInstance Second { get; }
    public ViewSchedule Schedule { get; }

    /// <summary>
    /// Brick (Finish code B-1) in both walls and Plaster (P-2) in the first, with a material
    /// takeoff of the walls showing the materials' Finish code.
    /// </summary>
    public (ViewSchedule Takeoff, Material Brick, Material Plaster) AddMaterialTakeoff()
    {
        var finish = new ParameterElement(Document, "Finish code", new ForgeTypeId("autodesk.spec:spec.string-2.0.0"));
        var brick = new Material(Document, "Brick");
        var plaster = new Material(Document, "Plaster");
        brick.AddParameter(new Parameter(finish.GetDefinition(), StorageType.String, "B-1"));
        plaster.AddParameter(new Parameter(finish.GetDefinition(), StorageType.String, "P-2"));
        // Brick is set on both walls and Plaster only on First, so a takeoff sees Brick on two
        // walls and Plaster on one.
        First.SetMaterialQuantity(brick.Id, 10, 2);
        First.SetMaterialQuantity(plaster.Id, 10, 0.2);
        Second.SetMaterialQuantity(brick.Id, 5, 1);
        var takeoff = new ViewSchedule(Document, Walls.Id, "Wall materials");
        takeoff.Definition.IsMaterialTakeoff = true;
        // The field is of Material type, so the Finish code it shows is a material parameter, not
        // a wall one.
        takeoff.Definition.AddField(ScheduleFieldType.Material, finish.Id);
        return (takeoff, brick, plaster);
    }

    private FamilyInstance AddWall(string comment, int isChecked, double offsetFeet)
    {
        // Each wall gets its own Parameter objects; the definitions are shared, but the values are
        // kept per wall.
        var wall = new FamilyInstance(Document, Walls, WallType);
        wall.AddParameter(new Parameter(new InternalDefinition("Comments", new ElementId(CommentsId)), StorageType.String, comment));
        wall.AddParameter(new Parameter(Checked.GetDefinition(), StorageType.Integer, isChecked));
        wall.AddParameter(new Parameter(Offset.GetDefinition(), StorageType.Double, offsetFeet));
        return wall;
    }

    /// <summary>
    /// The workbook part of ExcelExporter.ExportSchedule without its save dialog: the data sheet and
    /// its metadata, saved to a temporary file and opened again.
    /// </summary>
    public static XLWorkbook WriteAndReopen(Document document, Table table, string sheetName, bool failReport = false) =>
        new(Write(document, table, sheetName, failReport));

    /// <summary>
    /// Fills the sheet with AddContent, then derives metadata from the same table and writes it
    /// under the sheet name before the single save. It returns the path so callers can open or edit
    /// the file.
    /// </summary>
    public static string Write(Document document, Table table, string sheetName, bool failReport = false)
    {
        // The English locale keeps the written texts, such as the fail-report headings, equal to
        // the English strings the asserts expect.
        var exporter = new ExcelExporter(document, FlowLocale.English);
        var path = Path.Combine(TestProfile.NewFolder("flow-export"), "export.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var worksheet = workbook.Worksheets.Add(sheetName);
            typeof(ExcelExporter).GetMethod("AddContent", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(exporter, new object[] { worksheet, table, failReport });
            var metadata = (FlowWorksheetMetadata)typeof(ExcelExporter)
                .GetMethod("BuildWorksheetMetadata", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { table });
            FlowWorkbookMetadata.WriteWorksheetMetadata(workbook, worksheet.Name, metadata);
            workbook.SaveAs(path);
        }

        return path;
    }

    /// <summary>The itemized direct export, in FeatureExportProcessor.ContinueProcessing's order.</summary>
    public Table ExportInstanceTable()
    {
        // The table starts from the schedule, its name and its filters. The steps below then run
        // in the export's order: fields, elements, instance values, rows, final sort.
        var table = new Table(Schedule, Schedule.Name, Schedule.Definition.GetFilters());
        new TableFieldProcessor(Document).Process(Schedule, table);
        new TableElementProcessor(Document).GetRevitElements(table);
        new ExperimentalInstanceExportProcessor(Document)
            .ProcessTable(table, FlowElementSortMode.ByElementId, table.RevitElements, () => false);
        new TableRowProcessor().Process(table);
        new TableFinalSortService(Document).Apply(table, FlowElementSortMode.ByElementId, false, () => false);
        return table;
    }
}
