/*
 * Checks the formatted Excel export of the Deliver window, run through
 * DeliverUiModel.ExportFormatted so no save dialog is involved. Project styles and a per-schedule
 * paper setting are saved through DeliverProjectSettingsService. They are then loaded again and
 * primed into the session cache before the export reads them. ClosedXML reopens each written file
 * to check sheet names, the merged title, header and stripe fills, fonts, the frozen header, the
 * autofilter and the page setup. The static naming, path and paper-size helpers are checked on
 * their own.
 */
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using ClosedXML.Excel;
using Xunit;

namespace AlnoRex.Tests.DeliverUi;

/// <summary>The Deliver window's formatted export, below its save dialogs.</summary>
public class DeliverFormattedExportTests
{
    [Fact]
    public void Two_schedules_go_to_one_workbook_in_the_project_styles_and_print_settings()
    {
        var model = new DeliverUiModel();
        var service = new DeliverProjectSettingsService();
        // Loads the current project settings so the edits below change a complete settings object.
        Assert.True(service.TryLoad(model.Document, out var settings, out var error), error);
        // As the settings dialog and the window save them: styles into the project settings,
        // the row's paper choice per schedule, then the session cache primed from the model.
        var styles = DeliverFormattedExportSettingsStore.GetFromProjectSettings(settings);
        styles.TitleStyle.FillHex = "#1F4E78";
        styles.DataRowStyle.StripeFillHex = "#DDEBF7";
        // Writes the edited styles onto the settings object that TrySave then stores.
        DeliverFormattedExportSettingsStore.SetOnProjectSettings(settings, styles);
        Assert.True(service.TrySave(model.Document, settings, out error), error);
        // Stores A3 landscape for the door schedule only; the window schedule keeps the default
        // and is checked as portrait below.
        Assert.True(service.TrySaveSchedulePrintSetting(model.Document, model.DoorSchedule, settings, "A3", DLVROrientation.Landscape, null, null, out error), error);
        // Loads again so the cache is primed from what the model now holds.
        Assert.True(service.TryLoad(model.Document, out settings, out error), error);
        DeliverFormattedExportSettingsStore.PrimeSessionCache(model.Document, settings);

        // MultiSheet puts both schedules into one workbook, so exactly one file comes back.
        var files = model.ExportFormatted(FormattedExportMode.MultiSheet, TestProfile.NewFolder("dlvr-multisheet"), model.DoorSchedule, model.WindowSchedule);

        using var workbook = new XLWorkbook(Assert.Single(files));
        Assert.Equal(new[] { "Doors", "Windows" }, workbook.Worksheets.Select(w => w.Name));
        var doors = workbook.Worksheet("Doors");
        // The title spans the door schedule's three columns, A1 to C1.
        Assert.Equal("A1:C1", Assert.Single(doors.MergedRanges).RangeAddress.ToString());
        Assert.Equal("Doors", doors.Cell(1, 1).GetString());
        Assert.Equal(XLColor.FromHtml("#1F4E78"), doors.Cell(1, 1).Style.Fill.BackgroundColor);
        Assert.Equal(16, doors.Cell(1, 1).Style.Font.FontSize);
        Assert.True(doors.Cell(1, 1).Style.Font.Bold);
        Assert.Equal(new[] { "Family and Type", "Mark", "Finish" }, Row(doors, 2));
        // The header keeps its own fill, which differs from the edited title fill.
        Assert.Equal(XLColor.FromHtml("#C9C9C9"), doors.Cell(2, 2).Style.Fill.BackgroundColor);
        Assert.Equal(new[] { "Door: T1", "D1", "oak" }, Row(doors, 3));
        Assert.Equal(new[] { "Door: T1", "D2", "ash" }, Row(doors, 4));
        Assert.Equal(new[] { "Door: T2", "D3", "steel" }, Row(doors, 5));
        // Row 3 is the first data row and gets the plain fill, and row 4 gets the stripe fill set
        // above, so the stripes alternate starting unfilled.
        Assert.Equal(XLColor.FromHtml("#FFFFFF"), doors.Cell(3, 1).Style.Fill.BackgroundColor);
        Assert.Equal(XLColor.FromHtml("#DDEBF7"), doors.Cell(4, 1).Style.Fill.BackgroundColor);
        Assert.Equal("Arial", doors.Cell(5, 3).Style.Font.FontName);
        // Widths follow the contents: the long type names make the first column the widest.
        Assert.True(doors.Column(1).Width > doors.Column(2).Width);
        // SplitRow 2 freezes the title and header rows; the filter covers the header and data
        // rows, A2:C5.
        Assert.Equal(2, doors.SheetView.SplitRow);
        Assert.Equal("A2:C5", doors.AutoFilter.Range.RangeAddress.ToString());
        Assert.Equal(XLPaperSize.A3Paper, doors.PageSetup.PaperSize);
        Assert.Equal(XLPageOrientation.Landscape, doors.PageSetup.PageOrientation);
        // The sheet is fitted to one page wide.
        Assert.Equal(1, doors.PageSetup.PagesWide);

        var windows = workbook.Worksheet("Windows");
        // The window schedule has one column: title, header, then the two marks.
        Assert.Equal(new[] { "Windows", "Mark", "W1", "W2" }, windows.Column(1).CellsUsed().Select(c => c.GetString()));
        Assert.Equal(XLColor.FromHtml("#1F4E78"), windows.Cell(1, 1).Style.Fill.BackgroundColor);
        // The window schedule has no row setting of its own, so its orientation stays portrait.
        Assert.Equal(XLPageOrientation.Portrait, windows.PageSetup.PageOrientation);
    }

    [Fact]
    public void Each_schedule_gets_a_workbook_named_after_it_and_a_taken_name_gets_a_number()
    {
        var model = new DeliverUiModel();
        var folder = TestProfile.NewFolder("dlvr-multifile");
        // A file named Doors.xlsx already exists, so the door workbook must be numbered
        // Doors_2.xlsx.
        File.WriteAllText(Path.Combine(folder, "Doors.xlsx"), "taken");

        var files = model.ExportFormatted(FormattedExportMode.MultiFile, folder, model.DoorSchedule, model.WindowSchedule);

        Assert.Equal(new[] { "Doors_2.xlsx", "Windows.xlsx" }, files.Select(Path.GetFileName));
        using (var doors = new XLWorkbook(files[0]))
        {
            var sheet = Assert.Single(doors.Worksheets);
            Assert.Equal("Doors", sheet.Name);
            // Row 5 is the third data row, after the title and header rows.
            Assert.Equal(new[] { "Door: T2", "D3", "steel" }, Row(sheet, 5));
        }

        using var windows = new XLWorkbook(files[1]);
        // Row 4 is the second window data row.
        Assert.Equal("W2", Assert.Single(windows.Worksheets).Cell(4, 1).GetString());
    }

    [Fact]
    public void Sheet_and_file_names_and_paper_sizes_follow_the_export_rules()
    {
        // The set is case-insensitive, so DOORS clashes with Doors and gets the (2) suffix.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The colon and the question mark each become an underscore.
        Assert.Equal("Doors_Level 1_", FormattedExportWorksheetNamingService.BuildSafeWorksheetName("Doors:Level 1?"));
        Assert.Equal("Doors", FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName("Doors", used));
        Assert.Equal("DOORS (2)", FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName("DOORS", used));
        // A 40-character name is cut to 31 characters, the limit Excel puts on sheet names.
        Assert.Equal(31, FormattedExportWorksheetNamingService.BuildSafeWorksheetName(new string('x', 40)).Length);

        // The name is trimmed and the slash replaced by an underscore.
        Assert.Equal("a_b", FormattedExportPathService.SanitizeFileName("  a/b "));
        // A blank name falls back to Schedule.
        Assert.Equal("Schedule", FormattedExportPathService.SanitizeFileName(" "));

        // Paper names are trimmed and matched regardless of case; a size the resolver does not
        // know gives null.
        Assert.Equal(XLPaperSize.A3Paper, FormattedExportPaperSizeResolver.ResolvePaperSize(" a3 "));
        Assert.Null(FormattedExportPaperSizeResolver.ResolvePaperSize("A0"));
    }

    /// <summary>
    /// The first three cells of a row, which is the door schedule's width.
    /// </summary>
    private static string[] Row(IXLWorksheet sheet, int row) =>
        Enumerable.Range(1, 3).Select(c => sheet.Cell(row, c).GetString()).ToArray();

    [Fact]
    public void A_long_schedule_name_cut_at_an_apostrophe_still_names_a_sheet()
    {
        // Thirty x's followed by an apostrophe, so a plain cut to 31 characters would end on the
        // apostrophe, which Excel does not allow at the end of a sheet name.
        var name = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(new string('x', 30) + "'s doors and windows");

        using var workbook = new XLWorkbook();
        // The name is used for a real worksheet; the asserts then check how it ends and its
        // length.
        var sheet = workbook.Worksheets.Add(name);

        Assert.False(sheet.Name.EndsWith("'"));
        Assert.True(sheet.Name.Length <= 31);
    }
}
