/*
 * Builds a small in-memory Revit model on DeliverModelBase for the Deliver window tests, and runs
 * the worksheet step of the formatted export without its save dialog. ExportFormatted builds each
 * schedule's export data through the controller, then starts a new workbook or keeps the current
 * one depending on the mode. It then names the sheet and fills it, reaching non-public members of
 * the export classes by reflection through Invoke. A workbook is saved when the next one starts
 * and once more after the loop, so the last file is also written.
 */
using System.Reflection;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.Tests.Deliver;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace AlnoRex.Tests.DeliverUi;

/// <summary>
/// A small model for the Deliver window's jobs: doors of two types with marks and a finish, an
/// itemized door schedule (Family and Type, Mark, Finish; sorted by Family and Type) and a
/// window schedule (Mark); and the workbook step of the formatted export.
/// </summary>
internal sealed class DeliverUiModel : DeliverModelBase
{
    /// <summary>
    /// Category for the windows, used by the window family and the window schedule below.
    /// </summary>
    public static readonly Category Windows = new(-2000014, "Windows");

    public DeliverUiModel()
        : base(new Document("Office") { PathName = "/projects/Office.rvt" })
    {
        // A string parameter whose values fill the door schedule's third column.
        Finish = new ParameterElement(Document, "Finish", new ForgeTypeId("autodesk.spec:spec.string-2.0.0"));
        var family = new Family(Document, Doors, "Door");
        TypeOne = new FamilySymbol(Document, family, "T1");
        var typeTwo = new FamilySymbol(Document, family, "T2");
        // Two doors of type T1 and one of type T2, so sorting by Family and Type gives D1, D2, D3.
        A = AddDoor(TypeOne, "D1", "oak");
        B = AddDoor(TypeOne, "D2", "ash");
        C = AddDoor(typeTwo, "D3", "steel");

        DoorSchedule = new ViewSchedule(Document, Doors.Id, "Doors");
        var familyAndType = DoorSchedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
        DoorSchedule.Definition.AddField(ScheduleFieldType.Instance, MarkId);
        DoorSchedule.Definition.AddField(ScheduleFieldType.Instance, Finish.Id);
        // The door schedule is sorted by Family and Type only.
        DoorSchedule.Definition.AddSortGroupField(new ScheduleSortGroupField(familyAndType.FieldId));

        var windowFamily = new Family(Document, Windows, "Window");
        var windowType = new FamilySymbol(Document, windowFamily, "W1");
        // Window instances get only a Mark.
        foreach (var mark in new[] { "W1", "W2" })
        {
            new FamilyInstance(Document, Windows, windowType).AddParameter(Mark(mark));
        }

        WindowSchedule = new ViewSchedule(Document, Windows.Id, "Windows");
        WindowSchedule.Definition.AddField(ScheduleFieldType.Instance, MarkId);
    }

    public ParameterElement Finish { get; }
    public FamilySymbol TypeOne { get; }
    public FamilyInstance A { get; }
    public FamilyInstance B { get; }
    public FamilyInstance C { get; }
    public ViewSchedule DoorSchedule { get; }
    public ViewSchedule WindowSchedule { get; }

    public FamilyInstance AddDoor(FamilySymbol type, string mark, string finish)
    {
        // The inherited overload sets the type and mark; this one adds the Finish value.
        var door = AddDoor(type, mark);
        door.AddParameter(new Parameter(Finish.GetDefinition(), StorageType.String, finish));
        return door;
    }

    /// <summary>
    /// The workbook part of FormattedScheduleExcelExporter.ExportMultiSheet (MultiFile: one workbook
    /// each, as ExportMultiFile names them) without its save dialog: the controller's export data,
    /// the style settings of the document, one worksheet per schedule.
    /// </summary>
    public List<string> ExportFormatted(FormattedExportMode mode, string folder, params ViewSchedule[] schedules)
    {
        // The controller is given the English localization.
        var controller = new FormattedExportController(FlowLocalization.Load(FlowLocale.English));
        var exporter = new FormattedScheduleExcelExporter();
        var settings = DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(Document);
        var styles = settings.ToRuntimeStyles();
        var options = settings.ToRuntimeOptions();
        var files = new List<string>();
        // Lowercased paths already handed out, passed to EnsureUniqueFilePath so a second file
        // with the same name gets a number.
        var usedPaths = new HashSet<string>();
        // Sheet names used in the current workbook, compared regardless of case; cleared whenever
        // a new workbook starts.
        var seenSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null until the first schedule, so the first pass always opens a workbook.
        XLWorkbook workbook = null;
        foreach (var schedule in schedules)
        {
            var data = (FormattedScheduleExportData)Invoke(controller, "BuildExportData", schedule);
            var name = data.ClassifiedTable.ScheduleName;
            // A new workbook for every schedule in MultiFile mode, and only for the first one in
            // MultiSheet mode.
            if (mode == FormattedExportMode.MultiFile || workbook == null)
            {
                // Saves the previous workbook to the path recorded with it before replacing it; on
                // the first pass the workbook is null and nothing is saved.
                workbook?.SaveAs(files[^1]);
                workbook?.Dispose();
                workbook = new XLWorkbook();
                seenSheets.Clear();
                // MultiSheet writes everything to Schedules.xlsx; MultiFile uses the sanitized
                // schedule name, numbered when that path is taken.
                var path = mode == FormattedExportMode.MultiFile
                    ? FormattedExportPathService.EnsureUniqueFilePath(Path.Combine(folder, FormattedExportPathService.SanitizeFileName(name) + ".xlsx"), usedPaths)
                    : Path.Combine(folder, "Schedules.xlsx");
                usedPaths.Add(path.ToLowerInvariant());
                files.Add(path);
            }

            var sheetName = FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName(
                FormattedExportWorksheetNamingService.BuildSafeWorksheetName(name), seenSheets);
            var worksheet = workbook.Worksheets.Add(sheetName);
            // BuildOptionsForData is called as a static method: the target is null and the type is
            // passed last for Invoke to use.
            var sheetOptions = Invoke(null, "BuildOptionsForData", options, data, typeof(FormattedScheduleExcelExporter));
            Invoke(exporter, "ExportScheduleToWorksheet", workbook, worksheet, data, styles, sheetOptions, false);
        }

        // Saves the last workbook, which the loop leaves open.
        workbook?.SaveAs(files[^1]);
        workbook?.Dispose();
        return files;
    }

    /// <summary>
    /// Calls a non-public instance or static method by name. A null target means a static call: the
    /// last argument is then the type to search, and it is dropped from the arguments.
    /// </summary>
    private static object Invoke(object target, string method, params object[] args)
    {
        var type = target?.GetType();
        if (type == null)
        {
            type = (Type)args[^1];
            args = args[..^1];
        }

        // GetMethod matches by name alone, so an overloaded name would throw, and a missing method
        // fails the test when Invoke is called on null.
        return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);
    }
}
