/*
 * Writes classified schedule tables to .xlsx workbooks with ClosedXML. There are three ways to do
 * it: one sheet in one file, several sheets in one file, or one file per schedule in a chosen
 * folder. Each public entry point asks the user for a destination, then passes each usable table
 * to ExportScheduleToWorksheet. That method runs a fixed sequence of passes over one filtered row
 * list: values and fonts, title merges, header block, remaining merges, row borders, data blocks,
 * widths, heights, freeze panes and print setup. Every pass maps list index i to worksheet row i +
 * 1. After saving, the file or folder is opened through the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    /// <summary>
    /// Holds no fields, so each call builds its workbooks only from its arguments and nothing
    /// carries over between exports.
    /// </summary>
    public sealed class FormattedScheduleExcelExporter
    {
        /// <summary>
        /// Throws when the classified table is null. Returns false with a message when filtering
        /// leaves no rows, or when the save dialog is cancelled. Otherwise it saves one sheet and
        /// returns true. Null styles or options fall back to new default instances.
        /// </summary>
        public bool Export(
            FormattedScheduleTable classifiedTable,
            FormattedScheduleTable originalVisibleTable,
            IReadOnlyList<IReadOnlyList<string>> dataOnlyRows,
            VisibleScheduleColumnMap visibleFieldMap,
            RenderedTableColumnMap renderedColumnMap,
            Autodesk.Revit.DB.ViewSchedule schedule,
            FormattedExportStyles styles,
            FormattedExportOptions options,
            FlowLocalization localization)
        {
            if (classifiedTable == null) throw new ArgumentNullException("classifiedTable");
            styles  = styles  ?? new FormattedExportStyles();
            options = options ?? new FormattedExportOptions();

            // Bundles the inputs into the same data shape the multi-export paths receive, so
            // ExportScheduleToWorksheet has one signature for all three entry points.
            var data = new FormattedScheduleExportData
            {
                ClassifiedTable    = classifiedTable,
                OriginalVisibleTable = originalVisibleTable,
                DataOnlyRows       = dataOnlyRows,
                VisibleFieldMap    = visibleFieldMap,
                RenderedColumnMap  = renderedColumnMap,
                Schedule           = schedule,
            };

            // Filtered here only to decide whether to export at all; ExportScheduleToWorksheet
            // filters again with the same options and so sees the same rows.
            List<FormattedScheduleRow> rowsToExport = BuildRowsToExport(classifiedTable, options);
            if (rowsToExport.Count == 0)
            {
                MessageBox.Show(localization?.T("feature.formatted_export.no_rows", "Selected schedule has no visible rows to export."));
                return false;
            }

            // The dialog returns null on cancel, and a whitespace path is treated the same way, so
            // nothing is written.
            string path = AskForOutputPath(classifiedTable.ScheduleName, localization);
            if (string.IsNullOrWhiteSpace(path)) return false;

            using (var workbook = new XLWorkbook())
            {
                string worksheetName = BuildWorksheetName(classifiedTable.ScheduleName);
                IXLWorksheet worksheet = workbook.Worksheets.Add(worksheetName);
                ExportScheduleToWorksheet(workbook, worksheet, data, styles, options, addDebugSheets: true);
                // Activating the tab is best effort; a failure is swallowed so the save on the
                // next line still runs.
                try { worksheet.SetTabActive(); } catch { }
                workbook.SaveAs(path);
            }

            // Opening in the default application is also best effort; logging and the true result
            // do not depend on it.
            TryOpenFile(path);
            ArcLogger.Action("Flow formatted export saved: '" + path + "'.");
            return true;
        }

        /// <summary>
        /// Writes each non-null export as its own sheet in one workbook. The suggested file name
        /// comes from the first entry, or "Schedules" when that entry or its table is null.
        /// </summary>
        public bool ExportMultiSheet(
            IReadOnlyList<FormattedScheduleExportData> exports,
            FormattedExportStyles styles,
            FormattedExportOptions options,
            FlowLocalization localization)
        {
            // A null or empty list returns false before any dialog is shown.
            if (exports == null || exports.Count == 0) return false;
            styles  = styles  ?? new FormattedExportStyles();
            options = options ?? new FormattedExportOptions();

            string path = AskForOutputPath(exports[0]?.ClassifiedTable?.ScheduleName ?? "Schedules", localization);
            if (string.IsNullOrWhiteSpace(path)) return false;

            using (var workbook = new XLWorkbook())
            {
                IXLWorksheet firstWs = null;
                // Holds lower-cased names already used in this workbook, so schedules whose names
                // differ only by case, or collapse to the same 31-character prefix, get numbered
                // suffixes.
                var usedNames = new HashSet<string>();
                foreach (FormattedScheduleExportData export in exports)
                {
                    // Null entries and entries without a classified table are skipped, and the
                    // remaining schedules are still written.
                    if (export == null || export.ClassifiedTable == null) continue;
                    string worksheetName = EnsureUniqueWorksheetName(BuildWorksheetName(export.ClassifiedTable.ScheduleName), usedNames);
                    IXLWorksheet ws = workbook.Worksheets.Add(worksheetName);
                    ExportScheduleToWorksheet(workbook, ws, export, styles, options, addDebugSheets: false);
                    if (firstWs == null) firstWs = ws;
                }
                // The first sheet actually written becomes the active tab, again ignoring any
                // failure.
                if (firstWs != null) try { firstWs.SetTabActive(); } catch { }
                workbook.SaveAs(path);
            }

            TryOpenFile(path);
            ArcLogger.Action($"Flow formatted export (multi-sheet, {exports.Count} schedules) saved: '{path}'.");
            return true;
        }

        /// <summary>
        /// Writes each non-null export to its own workbook named after the schedule with a
        /// "_formatted.xlsx" ending, in a folder the user picks, then opens that folder. Returns
        /// false only for a null or empty list or a cancelled folder dialog.
        /// </summary>
        public bool ExportMultiFile(
            IReadOnlyList<FormattedScheduleExportData> exports,
            FormattedExportStyles styles,
            FormattedExportOptions options,
            FlowLocalization localization)
        {
            if (exports == null || exports.Count == 0) return false;
            styles  = styles  ?? new FormattedExportStyles();
            options = options ?? new FormattedExportOptions();

            string folder = AskForOutputFolder(localization);
            if (string.IsNullOrWhiteSpace(folder)) return false;

            // Lower-cased paths already claimed in this run. Together with the on-disk check in
            // EnsureUniqueFilePath, this keeps two schedules such as "Doors" and "doors" from
            // targeting the same file.
            var usedPaths = new HashSet<string>();
            foreach (FormattedScheduleExportData export in exports)
            {
                if (export == null || export.ClassifiedTable == null) continue;
                string safeName = SanitizeFileName(export.ClassifiedTable.ScheduleName);
                string filePath = Path.Combine(folder, safeName + "_formatted.xlsx");
                filePath = EnsureUniqueFilePath(filePath, usedPaths);
                // Recorded after the unique path is resolved, so the next schedule with the same
                // sanitised name moves on to a _2 or _3 suffix.
                usedPaths.Add(filePath.ToLowerInvariant());

                using (var workbook = new XLWorkbook())
                {
                    string worksheetName = BuildWorksheetName(export.ClassifiedTable.ScheduleName);
                    IXLWorksheet ws = workbook.Worksheets.Add(worksheetName);
                    ExportScheduleToWorksheet(workbook, ws, export, styles, options, addDebugSheets: false);
                    // The only sheet in each file is activated on a best-effort basis.
                    try { ws.SetTabActive(); } catch { }
                    workbook.SaveAs(filePath);
                }
                ArcLogger.Action($"Flow formatted export saved: '{filePath}'.");
            }

            // Opens the output folder once, after all files are written; launch errors are
            // ignored.
            try { Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true }); } catch { }
            return true;
        }

        // ------------------------------------------------------------------
        // Core worksheet export
        // ------------------------------------------------------------------

        private static void ExportScheduleToWorksheet(
            XLWorkbook workbook,
            IXLWorksheet worksheet,
            FormattedScheduleExportData data,
            FormattedExportStyles styles,
            FormattedExportOptions options,
            bool addDebugSheets)
        {
            FormattedScheduleTable table = data.ClassifiedTable;
            // Recomputed from the same table and options the caller used, so index i in this list
            // is worksheet row i + 1 in every pass below.
            List<FormattedScheduleRow> rowsToExport = BuildRowsToExport(table, options);
            // Forcing at least one column keeps every range below valid; a table reporting zero
            // columns still yields a one-column sheet.
            int columnCount = Math.Max(1, table.ColumnCount);
            int rowCount    = rowsToExport.Count;

            // Write all cell values and base fonts first, then apply merges.
            for (int i = 0; i < rowCount; i++)
                WriteRow(worksheet, i + 1, columnCount, rowsToExport[i], styles);

            // Order matters. Values and base fonts must exist before any merge. Title and header
            // merges run before the general merge pass, which skips those kinds. Row borders
            // follow the merges. The data-block pass runs after WriteRow, so its stripe fill
            // overwrites the base row fill.
            MergeTitleRows(worksheet, rowsToExport, columnCount, styles);
            ApplyHeaderBlockFormatting(worksheet, rowsToExport, columnCount, styles);
            ApplyRevitMerges(worksheet, rowsToExport, columnCount);
            ApplyWholeRowOuterBorders(worksheet, rowsToExport, columnCount, styles);
            ApplyDataBlockFormatting(worksheet, rowsToExport, columnCount, styles);

            // Widths are settled before heights because the height estimates read the final column
            // widths. The returned set lists the zero-based columns that hit the width cap and now
            // wrap.
            HashSet<int> wrappedColumns = ApplyColumnWidthsAndWrap(worksheet, data.Schedule, columnCount, rowsToExport, styles);
            ApplyRowHeights(worksheet, rowsToExport, columnCount, wrappedColumns, styles);

            // Freeze panes and print setup only read row kinds and counts, so they can run last.
            ApplyFreezePanes(worksheet, rowsToExport);
            SetupPrintAndPageLayout(worksheet, rowCount, columnCount);
        }

        // ------------------------------------------------------------------
        // Filtering
        // ------------------------------------------------------------------

        private static List<FormattedScheduleRow> BuildRowsToExport(FormattedScheduleTable classifiedTable, FormattedExportOptions options)
        {
            // Empty rows are dropped unless the options keep them; either way a new list is
            // returned and the table's own row list is left as is.
            if (!options.ExportEmptyRows)
                return classifiedTable.Rows.Where(row => row.Kind != FormattedScheduleRowKind.Empty).ToList();
            return classifiedTable.Rows.ToList();
        }

        // ------------------------------------------------------------------
        // Row writing (cell values + base fonts, no merges)
        // ------------------------------------------------------------------

        private static void WriteRow(IXLWorksheet worksheet, int worksheetRow, int columnCount, FormattedScheduleRow row, FormattedExportStyles styles)
        {
            // Missing trailing cells and null values are written as empty strings, so each row
            // fills exactly columnCount cells. For example, a 3-cell row in a 5-column table gets
            // blanks in columns 4 and 5.
            for (int colIdx = 1; colIdx <= columnCount; colIdx++)
            {
                string value = colIdx - 1 < row.Cells.Count ? row.Cells[colIdx - 1] : string.Empty;
                worksheet.Cell(worksheetRow, colIdx).Value = value ?? string.Empty;
            }

            // Fill and bold are reset across the row first. A kind whose fill colour is blank
            // therefore ends with no fill, because ApplyFill does nothing for a blank colour.
            IXLRange range = worksheet.Range(worksheetRow, 1, worksheetRow, columnCount);
            range.Style.Fill.PatternType = XLFillPatternValues.None;
            range.Style.Font.Bold = false;

            // Each kind takes font, fill and alignment from its own style group. Title and
            // TableHeader default to centred, the other kinds to left, and all kinds default to
            // vertical centre when the style text is blank or unrecognised.
            switch (row.Kind)
            {
                case FormattedScheduleRowKind.Title:
                    ApplyRowFont(range, styles.TitleFontName, styles.TitleFontSize, styles.TitleBold, styles.TitleItalic, styles.TitleFontColorHex);
                    ApplyFill(range, styles.TitleFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.TitleHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.TitleVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                case FormattedScheduleRowKind.TableHeader:
                    ApplyRowFont(range, styles.TableHeaderFontName, styles.TableHeaderFontSize, styles.TableHeaderBold, styles.TableHeaderItalic, styles.TableHeaderFontColorHex);
                    ApplyFill(range, styles.TableHeaderFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.TableHeaderHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.TableHeaderVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                case FormattedScheduleRowKind.GroupHeader:
                case FormattedScheduleRowKind.GroupFooter:
                    ApplyRowFont(range, styles.GroupRowFontName, styles.GroupRowFontSize, styles.GroupRowBold, styles.GroupRowItalic, styles.GroupRowFontColorHex);
                    ApplyFill(range, styles.GroupRowFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.GroupRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.GroupRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                case FormattedScheduleRowKind.Data:
                    ApplyRowFont(range, styles.DataFontName, styles.DataFontSize, styles.DataBold, styles.DataItalic, styles.DataRowFontColorHex);
                    ApplyFill(range, styles.DataRowFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.DataRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.DataRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                // TableFooter rows reuse the group-row font, fill and alignment, so they look like
                // group headers and footers.
                case FormattedScheduleRowKind.TableFooter:
                    ApplyRowFont(range, styles.GroupRowFontName, styles.GroupRowFontSize, styles.GroupRowBold, styles.GroupRowItalic, styles.GroupRowFontColorHex);
                    ApplyFill(range, styles.GroupRowFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.GroupRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.GroupRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                // Empty rows take the data font but are not bold whatever DataBold says, and use
                // their own empty-row fill.
                case FormattedScheduleRowKind.Empty:
                    ApplyRowFont(range, styles.DataFontName, styles.DataFontSize, false, styles.DataItalic, styles.DataRowFontColorHex);
                    ApplyFill(range, styles.EmptyRowFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.DataRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.DataRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;

                // Any other kind is styled as a non-bold data row.
                default:
                    ApplyRowFont(range, styles.DataFontName, styles.DataFontSize, false, styles.DataItalic, styles.DataRowFontColorHex);
                    ApplyFill(range, styles.DataRowFillHex);
                    range.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.DataRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                    range.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.DataRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Whole-row outer border (applied per row kind from settings)
        // ------------------------------------------------------------------

        private static void ApplyWholeRowOuterBorders(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount,
            FormattedExportStyles styles)
        {
            // Draws a box around each Title, group, TableFooter or Empty row using that kind's
            // configured style. Data and TableHeader rows keep None here; the header-block and
            // data-block passes border them. BorderColorHex is parsed once for all rows.
            XLColor borderColor = XLColor.FromHtml(styles.BorderColorHex);

            for (int i = 0; i < rows.Count; i++)
            {
                FormattedBorderStyle style = FormattedBorderStyle.None;
                switch (rows[i].Kind)
                {
                    case FormattedScheduleRowKind.Title:
                        style = styles.TitleOuterBorderStyle;
                        break;
                    case FormattedScheduleRowKind.GroupHeader:
                    case FormattedScheduleRowKind.GroupFooter:
                    case FormattedScheduleRowKind.TableFooter:
                        style = styles.GroupOuterBorderStyle;
                        break;
                    case FormattedScheduleRowKind.Empty:
                        style = styles.EmptyRowOuterBorderStyle;
                        break;
                }

                // A kind configured as None is left untouched, keeping whatever borders earlier
                // passes drew.
                if (style == FormattedBorderStyle.None) continue;

                int excelRow = i + 1;
                XLBorderStyleValues border = ToBorderStyle(style);

                // Top and bottom edges go on the whole row, while left and right go only on the
                // first and last cell, so no vertical lines appear between the row's own columns.
                IXLRange full = worksheet.Range(excelRow, 1, excelRow, columnCount);
                full.Style.Border.TopBorder        = border;
                full.Style.Border.BottomBorder     = border;
                full.Style.Border.TopBorderColor   = borderColor;
                full.Style.Border.BottomBorderColor = borderColor;

                IXLRange firstCell = worksheet.Cell(excelRow, 1).AsRange();
                firstCell.Style.Border.LeftBorder       = border;
                firstCell.Style.Border.LeftBorderColor  = borderColor;

                IXLRange lastCell = worksheet.Cell(excelRow, columnCount).AsRange();
                lastCell.Style.Border.RightBorder        = border;
                lastCell.Style.Border.RightBorderColor   = borderColor;
            }
        }

        // ------------------------------------------------------------------
        // Merge operations
        // ------------------------------------------------------------------

        private static void MergeTitleRows(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount,
            FormattedExportStyles styles)
        {
            // With a single column there is nothing to merge.
            if (columnCount <= 1) return;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == FormattedScheduleRowKind.Title)
                {
                    // Each Title row becomes one merged cell across all columns, ignoring any
                    // merge data on the row. Alignment is set again on the merged range from the
                    // title styles.
                    int r = i + 1;
                    IXLRange merged = worksheet.Range(r, 1, r, columnCount);
                    merged.Merge();
                    merged.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.TitleHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                    merged.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.TitleVerticalAlignment, XLAlignmentVerticalValues.Center);
                }
            }
        }

        /// <summary>
        /// Applies the remaining horizontal merges listed on each row. Only single-row merges
        /// spanning more than one column are used, clipped at the last column. For example,
        /// SectionColIndex 2 with ColSpan 3 in a 4-column sheet gives endCol = min(4, 3) = 3, which
        /// merges worksheet columns 3 to 4.
        /// </summary>
        private static void ApplyRevitMerges(IXLWorksheet worksheet, IReadOnlyList<FormattedScheduleRow> rows, int columnCount)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                FormattedScheduleRow row = rows[i];
                // Title and TableHeader merges are handled in dedicated blanket-merge passes.
                if (row.Kind == FormattedScheduleRowKind.Title ||
                    row.Kind == FormattedScheduleRowKind.TableHeader) continue;
                if (row.Merges == null || row.Merges.Count == 0) continue;

                int excelRow = i + 1;
                // Zero-based columns covered by earlier merges in this row, excluding each merge's
                // start column. A later merge starting inside one of them is skipped so merges do
                // not overlap.
                var merged = new HashSet<int>();
                foreach (CellMerge merge in row.Merges)
                {
                    int startCol = merge.SectionColIndex;
                    if (merged.Contains(startCol)) continue;
                    if (merge.RowSpan != 1) continue;
                    if (merge.ColSpan <= 1) continue;

                    int endCol = Math.Min(startCol + merge.ColSpan - 1, columnCount - 1);
                    // Clipping can shrink a merge that starts at the last column down to one cell,
                    // and such a merge is skipped.
                    if (endCol <= startCol) continue;

                    // A merge the library rejects is skipped and the rest of the row continues.
                    try
                    {
                        worksheet.Range(excelRow, startCol + 1, excelRow, endCol + 1).Merge();
                        for (int mc = startCol + 1; mc <= endCol; mc++) merged.Add(mc);
                    }
                    catch { }
                }
            }
        }

        // ------------------------------------------------------------------
        // Header block: per-header-row blanket merge, center, border, width
        // ------------------------------------------------------------------

        private static void ApplyHeaderBlockFormatting(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount,
            FormattedExportStyles styles)
        {
            // Collect the header block: contiguous TableHeader rows before the first Data row.
            int blockStart = -1;
            // blockStart and blockEnd are the zero-based indices of the first and last TableHeader
            // row seen before the first Data row. Non-header rows between them still fall inside
            // the block range.
            int blockEnd   = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == FormattedScheduleRowKind.Data) break;
                if (rows[i].Kind == FormattedScheduleRowKind.TableHeader)
                {
                    if (blockStart < 0) blockStart = i;
                    blockEnd = i;
                }
            }
            // With no header row before the data, this pass does nothing.
            if (blockStart < 0) return;

            XLColor borderColor = XLColor.FromHtml(styles.BorderColorHex);

            // Phase 1: horizontal merges from the header rows' multi-column merges,
            // skipping any that overlap cells already claimed by an earlier merge in the same row.
            var continuationCells = new HashSet<(int, int)>();
            // Merge operations are collected first and applied together after both phases.
            // continuationCells records each claimed (worksheet row, worksheet column) pair, so
            // later candidates touching a claimed cell are dropped.
            var render = new List<(int r1, int c1, int r2, int c2)>();

            for (int i = blockStart; i <= blockEnd; i++)
            {
                FormattedScheduleRow hRow = rows[i];
                if (hRow.Kind != FormattedScheduleRowKind.TableHeader) continue;
                if (hRow.Merges == null || hRow.Merges.Count == 0) continue;

                int excelRow = i + 1;
                foreach (CellMerge current in hRow.Merges)
                {
                    // For example, SectionColIndex 1 with ColSpan 2 gives 1-based columns 2 to 3.
                    // A span running past columnCount is clipped, and one clipped to a single
                    // column is skipped.
                    if (current.ColSpan <= 1) continue;
                    int curStart = current.SectionColIndex + 1; // 1-based
                    int curEnd   = Math.Min(curStart + current.ColSpan - 1, columnCount);
                    if (curEnd <= curStart) continue;

                    // A merge touching any cell already claimed in this row is dropped entirely,
                    // so the earlier entry in Merges wins.
                    bool isContinuation = false;
                    for (int pc = curStart; pc <= curEnd; pc++)
                        if (continuationCells.Contains((excelRow, pc))) { isContinuation = true; break; }

                    if (!isContinuation)
                    {
                        render.Add((excelRow, curStart, excelRow, curEnd));
                        for (int mc = curStart; mc <= curEnd; mc++)
                            continuationCells.Add((excelRow, mc));
                    }
                }
            }

            // Phase 2: vertical merges of a non-empty header cell with the empty header cells below it.
            for (int col0 = 0; col0 < columnCount; col0++)
            {
                // Walks each column top to bottom, and a non-empty, unclaimed header cell absorbs
                // the empty header cells directly below it. For example, "Width" in the first of
                // three header rows starting at index 0, with blanks underneath, gives one merge
                // over worksheet rows 1 to 3.
                int excelCol = col0 + 1;

                for (int ri = blockStart; ri <= blockEnd; ri++)
                {
                    int excelRow = ri + 1;
                    if (continuationCells.Contains((excelRow, excelCol))) continue;
                    if (IsHeaderCellEmpty(rows, ri, col0)) continue;

                    // The downward scan stops at a row that is not a TableHeader, at a cell
                    // already claimed by a horizontal merge, or at a non-empty cell.
                    int bottomRi = ri;
                    for (int nri = ri + 1; nri <= blockEnd; nri++)
                    {
                        if (rows[nri].Kind != FormattedScheduleRowKind.TableHeader) break;
                        if (continuationCells.Contains((nri + 1, excelCol))) break;
                        if (!IsHeaderCellEmpty(rows, nri, col0)) break;
                        bottomRi = nri;
                    }
                    // A cell with no empty header cell below it needs no vertical merge.
                    if (bottomRi <= ri) continue;

                    render.Add((excelRow, excelCol, bottomRi + 1, excelCol));
                    for (int fri = ri; fri <= bottomRi; fri++)
                        continuationCells.Add((fri + 1, excelCol));
                }
            }

            // Applying all merges at the end lets the overlap checks above work on the planned
            // merges; a merge that throws is skipped.
            foreach (var op in render)
            {
                try { worksheet.Range(op.r1, op.c1, op.r2, op.c2).Merge(); } catch { }
            }

            // Phase 3: horizontal alignment and wrap for all header rows.
            for (int ri = blockStart; ri <= blockEnd; ri++)
            {
                // Alignment and wrap apply to every header row, including cells inside merges, so
                // long header text wraps within its merged area.
                if (rows[ri].Kind != FormattedScheduleRowKind.TableHeader) continue;
                int excelRow = ri + 1;
                IXLRange hRow = worksheet.Range(excelRow, 1, excelRow, columnCount);
                hRow.Style.Alignment.Horizontal = ParseHorizontalAlignment(styles.TableHeaderHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                hRow.Style.Alignment.Vertical   = ParseVerticalAlignment(styles.TableHeaderVerticalAlignment, XLAlignmentVerticalValues.Center);
                hRow.Style.Alignment.WrapText   = true;
            }

            // Phase 4: inner borders (horizontal and vertical per row) within the block.
            int topRow    = blockStart + 1;
            int bottomRow = blockEnd   + 1;

            // Inner horizontal lines put a bottom border on every block row except the last; the
            // last row gets the outer border below.
            for (int ri = blockStart; ri < blockEnd; ri++)
            {
                int excelRow = ri + 1;
                IXLRange innerH = worksheet.Range(excelRow, 1, excelRow, columnCount);
                innerH.Style.Border.BottomBorder      = ToBorderStyle(styles.HeaderInnerBorderStyle);
                innerH.Style.Border.BottomBorderColor = borderColor;
            }

            // Inner vertical lines put a right border on every column except the last, from the
            // block's top row to its bottom row.
            for (int col = 1; col < columnCount; col++)
            {
                IXLRange innerV = worksheet.Range(topRow, col, bottomRow, col);
                innerV.Style.Border.RightBorder      = ToBorderStyle(styles.HeaderInnerBorderStyle);
                innerV.Style.Border.RightBorderColor = borderColor;
            }

            // Phase 5: outer borders.
            IXLRange hTop    = worksheet.Range(topRow,    1, topRow,    columnCount);
            // The four outer edges of the header block use HeaderOuterBorderStyle, which is
            // separate from the inner style.
            hTop.Style.Border.TopBorder       = ToBorderStyle(styles.HeaderOuterBorderStyle);
            hTop.Style.Border.TopBorderColor  = borderColor;

            IXLRange hBottom = worksheet.Range(bottomRow, 1, bottomRow, columnCount);
            hBottom.Style.Border.BottomBorder      = ToBorderStyle(styles.HeaderOuterBorderStyle);
            hBottom.Style.Border.BottomBorderColor = borderColor;

            IXLRange hLeft   = worksheet.Range(topRow, 1, bottomRow, 1);
            hLeft.Style.Border.LeftBorder         = ToBorderStyle(styles.HeaderOuterBorderStyle);
            hLeft.Style.Border.LeftBorderColor    = borderColor;

            IXLRange hRight  = worksheet.Range(topRow, columnCount, bottomRow, columnCount);
            hRight.Style.Border.RightBorder       = ToBorderStyle(styles.HeaderOuterBorderStyle);
            hRight.Style.Border.RightBorderColor  = borderColor;
        }

        /// <summary>
        /// Out-of-range rows or columns count as empty, as does whitespace-only text, so short rows
        /// behave like rows with blank trailing cells.
        /// </summary>
        private static bool IsHeaderCellEmpty(IReadOnlyList<FormattedScheduleRow> rows, int rowIdx, int col0)
        {
            if (rowIdx < 0 || rowIdx >= rows.Count) return true;
            IReadOnlyList<string> cells = rows[rowIdx].Cells;
            if (col0 < 0 || col0 >= cells.Count) return true;
            return string.IsNullOrWhiteSpace(cells[col0]);
        }

        // Widen single columns so every column-header text fits.
        // Text of a merged header cell is spread evenly across the columns it spans.
        private static void EnsureHeaderColumnWidths(IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rowsToExport, int columnCount, FormattedExportStyles styles)
        {
            // Widths are estimated at the header font size, with 11 used when the style gives no
            // positive size.
            double headerFontSize = GetRowFontSize(FormattedScheduleRowKind.TableHeader, styles);
            var requirements = new double[columnCount];

            // Scans only rows before the first Data row, as the header block pass does.
            for (int ri = 0; ri < rowsToExport.Count; ri++)
            {
                FormattedScheduleRow row = rowsToExport[ri];
                if (row.Kind == FormattedScheduleRowKind.Data) break;
                if (row.Kind != FormattedScheduleRowKind.TableHeader) continue;

                // Maps each merge wider than one column from its start column to its span; a later
                // merge with the same start overwrites an earlier one.
                var mergeWidth = new Dictionary<int, int>();
                if (row.Merges != null)
                    foreach (CellMerge m in row.Merges)
                        if (m.ColSpan > 1) mergeWidth[m.SectionColIndex] = m.ColSpan;

                for (int c = 0; c < columnCount; c++)
                {
                    string text = c < row.Cells.Count ? row.Cells[c] : string.Empty;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    int span;
                    if (mergeWidth.TryGetValue(c, out span) && span > 1)
                    {
                        // For example, header text needing 20 width units across a span of 2 asks
                        // for 10 in each spanned column, with the span clipped at the last column.
                        double needed = EstimateTextExcelWidth(text, headerFontSize) / Math.Max(1, span);
                        int end = Math.Min(c + span - 1, columnCount - 1);
                        for (int sc = c; sc <= end; sc++) requirements[sc] = Math.Max(requirements[sc], needed);
                    }
                    else
                    {
                        requirements[c] = Math.Max(requirements[c], EstimateTextExcelWidth(text, headerFontSize));
                    }
                }
            }

            // Only ever widens. A column already wider than its requirement, or with no header
            // text, keeps its width.
            for (int c = 0; c < columnCount; c++)
            {
                if (requirements[c] <= 0) continue;
                if (worksheet.Column(c + 1).Width < requirements[c])
                    worksheet.Column(c + 1).Width = requirements[c];
            }
        }

        // ------------------------------------------------------------------
        // Data block: stripes, inner grid, outer border per block
        // ------------------------------------------------------------------

        private static void ApplyDataBlockFormatting(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount,
            FormattedExportStyles styles)
        {
            // For each run of consecutive Data rows from FindDataBlocks, this draws stripes, an
            // inner grid and an outer box. Group, footer and empty rows end a run, so each group
            // gets its own box.
            XLColor borderColor = XLColor.FromHtml(styles.BorderColorHex);

            foreach ((int blockStart, int blockEnd) in FindDataBlocks(rows))
            {
                // Zebra stripes (alternating data rows: odd offset gets the stripe color).
                if (styles.DataStripeEnabled)
                {
                    for (int ri = blockStart; ri <= blockEnd; ri++)
                    {
                        // Offsets count from each block's own start, so striping restarts in every
                        // block. For example, a block at indices 4 to 8 stripes indices 5 and 7,
                        // which are worksheet rows 6 and 8.
                        if ((ri - blockStart) % 2 != 1) continue; // odd offset → stripe
                        int excelRow = ri + 1;
                        ApplyFill(worksheet.Range(excelRow, 1, excelRow, columnCount), styles.DataStripeFillHex);
                    }
                }

                // Inner horizontal borders (between data rows)
                for (int ri = blockStart; ri < blockEnd; ri++)
                {
                    int r = ri + 1;
                    IXLRange innerH = worksheet.Range(r, 1, r, columnCount);
                    // Every row except the block's last gets a bottom line in the inner horizontal
                    // style; the last row's bottom edge belongs to the outer border.
                    innerH.Style.Border.BottomBorder        = ToBorderStyle(styles.DataInnerHorizontalBorderStyle);
                    innerH.Style.Border.BottomBorderColor   = borderColor;
                }

                // Inner vertical borders (between data columns)
                for (int col = 1; col < columnCount; col++)
                {
                    // Right edge of each column except the last, across the block's rows; the last
                    // column's right edge belongs to the outer border.
                    IXLRange innerV = worksheet.Range(blockStart + 1, col, blockEnd + 1, col);
                    innerV.Style.Border.RightBorder        = ToBorderStyle(styles.DataInnerVerticalBorderStyle);
                    innerV.Style.Border.RightBorderColor   = borderColor;
                }

                // Outer border of the whole data block
                IXLRange outerTop    = worksheet.Range(blockStart + 1, 1, blockStart + 1, columnCount);
                // The outer box uses DataOuterBorderStyle on the first and last row and the first
                // and last column of the block.
                outerTop.Style.Border.TopBorder        = ToBorderStyle(styles.DataOuterBorderStyle);
                outerTop.Style.Border.TopBorderColor   = borderColor;

                IXLRange outerBottom = worksheet.Range(blockEnd + 1, 1, blockEnd + 1, columnCount);
                outerBottom.Style.Border.BottomBorder        = ToBorderStyle(styles.DataOuterBorderStyle);
                outerBottom.Style.Border.BottomBorderColor   = borderColor;

                IXLRange outerLeft   = worksheet.Range(blockStart + 1, 1, blockEnd + 1, 1);
                outerLeft.Style.Border.LeftBorder        = ToBorderStyle(styles.DataOuterBorderStyle);
                outerLeft.Style.Border.LeftBorderColor   = borderColor;

                IXLRange outerRight  = worksheet.Range(blockStart + 1, columnCount, blockEnd + 1, columnCount);
                outerRight.Style.Border.RightBorder        = ToBorderStyle(styles.DataOuterBorderStyle);
                outerRight.Style.Border.RightBorderColor   = borderColor;
            }
        }

        /// <summary>
        /// Lazily yields inclusive (First, Last) index pairs for runs of consecutive Data rows. For
        /// example, kinds Title, TableHeader, Data, Data, GroupFooter, Data yield (2, 3) and (5,
        /// 5).
        /// </summary>
        private static IEnumerable<(int First, int Last)> FindDataBlocks(IReadOnlyList<FormattedScheduleRow> rows)
        {
            int blockStart = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                bool isData = rows[i].Kind == FormattedScheduleRowKind.Data;
                if (isData && blockStart < 0)
                {
                    blockStart = i;
                }
                else if (!isData && blockStart >= 0)
                {
                    // The first non-Data row after a run closes it at the previous index.
                    yield return (blockStart, i - 1);
                    blockStart = -1;
                }
            }
            // A run still open at the end of the list closes on the last row.
            if (blockStart >= 0) yield return (blockStart, rows.Count - 1);
        }

        // ------------------------------------------------------------------
        // Column widths, wrap, row heights
        // ------------------------------------------------------------------

        private static HashSet<int> ApplyColumnWidthsAndWrap(
            IXLWorksheet worksheet,
            Autodesk.Revit.DB.ViewSchedule schedule,
            int columnCount,
            IReadOnlyList<FormattedScheduleRow> rowsToExport,
            FormattedExportStyles styles)
        {
            // Width cap is the Excel-width equivalent of 400 pixels. Columns wider than this after
            // all adjustments are clamped and set to wrap.
            double maxWidth     = ExcelWidthConverter.PixelsToExcelWidth(400);
            int    rowCount     = rowsToExport.Count;

            // Content-fitted widths are the starting point; they remain for columns without a
            // positive Revit width.
            worksheet.Columns(1, columnCount).AdjustToContents();

            // Override with actual Revit column widths where available.
            if (schedule != null)
            {
                Autodesk.Revit.DB.TableSectionData sectionData = null;
                // Reading the body section may throw or give null; either way the content-fitted
                // widths stand.
                try { sectionData = schedule.GetTableData()?.GetSectionData(Autodesk.Revit.DB.SectionType.Body); }
                catch { }

                if (sectionData != null)
                {
                    for (int c = 0; c < columnCount; c++)
                    {
                        // A result of 0 means no usable width, so the column keeps its current
                        // width.
                        double revitWidth = TryGetRevitColumnWidth(sectionData, c);
                        if (revitWidth > 0)
                            worksheet.Column(c + 1).Width = RevitWidthToExcelWidth(revitWidth);
                    }
                }
            }

            // Header-text requirements can only widen columns after the Revit widths are applied,
            // so a narrow Revit column still fits its header before the cap below.
            EnsureHeaderColumnWidths(worksheet, rowsToExport, columnCount, styles);

            var wrappedColumns = new HashSet<int>();
            for (int c = 0; c < columnCount; c++)
            {
                if (worksheet.Column(c + 1).Width > maxWidth)
                {
                    worksheet.Column(c + 1).Width = maxWidth;
                    wrappedColumns.Add(c);
                }
            }

            // Wrap is set on every exported row of a clamped column, so long text there breaks
            // onto further lines.
            foreach (int c in wrappedColumns)
                worksheet.Range(1, c + 1, rowCount, c + 1).Style.Alignment.WrapText = true;

            return wrappedColumns;
        }

        /// <summary>
        /// Finds a public instance GetColumnWidth(int) on the section object by reflection and
        /// invokes it. No matching method, a non-double or non-positive result, or any exception
        /// gives 0.
        /// </summary>
        private static double TryGetRevitColumnWidth(Autodesk.Revit.DB.TableSectionData sectionData, int colIndex)
        {
            try
            {
                var mi = sectionData.GetType().GetMethod("GetColumnWidth",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new System.Type[] { typeof(int) }, null);
                if (mi != null)
                {
                    object result = mi.Invoke(sectionData, new object[] { colIndex });
                    if (result is double d && d > 0) return d;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Multiplies the width by 108 (12 × 9) with a floor of 5. For example, 0.5 gives 54, and
        /// anything under about 0.046 gives 5.
        /// </summary>
        private static double RevitWidthToExcelWidth(double revitFeet)
        {
            double pixels = revitFeet * 12.0 * 9.0;
            return Math.Max(5, pixels);
        }

        /// <summary>
        /// Sets each row's height from the library's content fit. Title rows and rows with a
        /// multi-column merge can be raised to an estimate over their merged width. The result is
        /// then clamped to 18–120 points.
        /// </summary>
        private static void ApplyRowHeights(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rowsToExport,
            int columnCount,
            HashSet<int> wrappedColumns,
            FormattedExportStyles styles)
        {
            for (int i = 0; i < rowsToExport.Count; i++)
            {
                FormattedScheduleRow row = rowsToExport[i];
                int excelRow = i + 1;

                bool needsCalculatedHeight =
                    row.Kind == FormattedScheduleRowKind.Title ||
                    (row.Merges != null && row.Merges.Any(m => m.ColSpan > 1));

                // A failing content fit is ignored, and the row's current height is used instead.
                try { worksheet.Row(excelRow).AdjustToContents(); } catch { }
                double current = worksheet.Row(excelRow).Height;

                if (needsCalculatedHeight)
                {
                    double calculated = EstimateMergedRowHeight(worksheet, row, columnCount, styles);
                    current = Math.Max(current, calculated);
                }

                // For example, an estimate of 150 is cut to 120, and a fitted height of 15 is
                // raised to 18.
                worksheet.Row(excelRow).Height = Math.Max(18.0, Math.Min(120.0, current));
            }
        }

        /// <summary>
        /// Takes the largest line count any merged text needs and returns lines × font size × 1.4.
        /// For example, 3 lines at size 10 give 42.
        /// </summary>
        private static double EstimateMergedRowHeight(IXLWorksheet worksheet, FormattedScheduleRow row, int columnCount, FormattedExportStyles styles)
        {
            double fontSize = GetRowFontSize(row.Kind, styles);
            double maxLines = 1;

            if (row.Kind == FormattedScheduleRowKind.Title)
            {
                // A title is measured from its first non-empty cell across the combined width of
                // all columns, matching the full-row merge from MergeTitleRows.
                string text = row.Cells.FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? string.Empty;
                double totalWidth = SumColumnWidthsPx(worksheet, 0, columnCount - 1);
                maxLines = Math.Max(maxLines, EstimateLineCount(text, totalWidth, fontSize));
            }
            else if (row.Merges != null)
            {
                foreach (CellMerge merge in row.Merges)
                {
                    if (merge.ColSpan <= 1) continue;
                    int startCol = merge.SectionColIndex;
                    // Each multi-column merge measures its start cell's text against the summed
                    // pixel width of its clipped span, and the worst case decides the height.
                    int endCol   = Math.Min(startCol + merge.ColSpan - 1, columnCount - 1);
                    string text  = startCol < row.Cells.Count ? row.Cells[startCol] : string.Empty;
                    double mergedWidth = SumColumnWidthsPx(worksheet, startCol, endCol);
                    maxLines = Math.Max(maxLines, EstimateLineCount(text, mergedWidth, fontSize));
                }
            }

            return maxLines * fontSize * 1.4;
        }

        /// <summary>
        /// Sums current widths in pixels over an inclusive zero-based column range, so it must run
        /// after widths are final.
        /// </summary>
        private static double SumColumnWidthsPx(IXLWorksheet worksheet, int startColZero, int endColZero)
        {
            double sum = 0;
            for (int c = startColZero; c <= endColZero; c++)
                sum += ExcelWidthConverter.ExcelWidthToPixels(worksheet.Column(c + 1).Width);
            return sum;
        }

        /// <summary>
        /// Assumes an average character width of 0.55 × font size and counts wrapped lines per
        /// newline-separated segment. For example, 200 pixels at size 10 fit about 36.4 characters,
        /// so an 80-character line needs ceil(2.2) = 3 lines. An empty segment still counts as one
        /// line.
        /// </summary>
        private static double EstimateLineCount(string text, double availableWidthPx, double fontSize)
        {
            if (string.IsNullOrEmpty(text) || availableWidthPx <= 0) return 1;
            double charsPerLine = Math.Max(1.0, availableWidthPx / (fontSize * 0.55));
            double lines = 0;
            foreach (string l in text.Split('\n'))
                lines += Math.Ceiling(Math.Max(1, l.Length) / charsPerLine);
            return Math.Max(1, lines);
        }

        /// <summary>
        /// Uses the longest newline-separated line at 0.55 × font size pixels per character,
        /// converts that to width units and adds 2. For example, 20 characters at size 10 start
        /// from 110 pixels.
        /// </summary>
        private static double EstimateTextExcelWidth(string text, double fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int maxLength = 0;
            foreach (string line in text.Split('\n'))
                maxLength = Math.Max(maxLength, line.Length);
            return ExcelWidthConverter.PixelsToExcelWidth(maxLength * fontSize * 0.55) + 2.0;
        }

        /// <summary>
        /// Picks the configured font size for a row kind, with 11 when it is not positive.
        /// TableFooter, Empty and any other kind fall to the data size.
        /// </summary>
        private static double GetRowFontSize(FormattedScheduleRowKind kind, FormattedExportStyles styles)
        {
            switch (kind)
            {
                case FormattedScheduleRowKind.Title:       return styles.TitleFontSize > 0 ? styles.TitleFontSize : 11;
                case FormattedScheduleRowKind.TableHeader: return styles.TableHeaderFontSize > 0 ? styles.TableHeaderFontSize : 11;
                case FormattedScheduleRowKind.GroupHeader:
                case FormattedScheduleRowKind.GroupFooter: return styles.GroupRowFontSize > 0 ? styles.GroupRowFontSize : 11;
                default:                                   return styles.DataFontSize > 0 ? styles.DataFontSize : 11;
            }
        }

        // ------------------------------------------------------------------
        // Freeze panes
        // ------------------------------------------------------------------

        private static void ApplyFreezePanes(IXLWorksheet worksheet, IReadOnlyList<FormattedScheduleRow> rows)
        {
            // Freezes every row down to the last TableHeader before the first Data row. For
            // example, a title at index 0 and headers at 1 and 2 freeze the top 3 rows. With no
            // header, nothing is frozen.
            int lastHeaderIdx = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == FormattedScheduleRowKind.Data) break;
                if (rows[i].Kind == FormattedScheduleRowKind.TableHeader) lastHeaderIdx = i;
            }
            if (lastHeaderIdx >= 0) worksheet.SheetView.FreezeRows(lastHeaderIdx + 1);
        }

        // ------------------------------------------------------------------
        // Print setup
        // ------------------------------------------------------------------

        private static void SetupPrintAndPageLayout(IXLWorksheet worksheet, int rowCount, int columnCount)
        {
            // The print area covers exactly the exported rows and columns.
            worksheet.PageSetup.PrintAreas.Add(1, 1, rowCount, columnCount);
            worksheet.PageSetup.CenterHorizontally = true;
            // Sheets with more than six columns print in landscape.
            worksheet.PageSetup.PageOrientation    = columnCount > 6
                ? XLPageOrientation.Landscape
                : XLPageOrientation.Portrait;
            // Scales to one page wide; a height of 0 leaves the number of pages tall
            // unconstrained.
            worksheet.PageSetup.FitToPages(1, 0);
        }

        // ------------------------------------------------------------------
        // Styling helpers
        // ------------------------------------------------------------------

        private static void ApplyRowFont(IXLRange range, string fontName, double fontSize, bool bold, bool italic, string fontColorHex)
        {
            // A blank font name falls back to Arial and a non-positive size to 11. A blank colour
            // leaves the font colour as it was.
            range.Style.Font.FontName = string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName;
            range.Style.Font.FontSize = fontSize > 0 ? fontSize : 11;
            range.Style.Font.Bold     = bold;
            range.Style.Font.Italic   = italic;
            if (!string.IsNullOrWhiteSpace(fontColorHex))
                range.Style.Font.FontColor = XLColor.FromHtml(fontColorHex);
        }

        /// <summary>
        /// Matching is case-insensitive after trimming, so " Right " gives Right. Blank or unknown
        /// text returns the caller's fallback.
        /// </summary>
        private static XLAlignmentHorizontalValues ParseHorizontalAlignment(string value, XLAlignmentHorizontalValues fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            switch (value.Trim().ToLowerInvariant())
            {
                case "left":        return XLAlignmentHorizontalValues.Left;
                case "right":       return XLAlignmentHorizontalValues.Right;
                case "center":      return XLAlignmentHorizontalValues.Center;
                case "justify":     return XLAlignmentHorizontalValues.Justify;
                case "fill":        return XLAlignmentHorizontalValues.Fill;
                case "distributed": return XLAlignmentHorizontalValues.Distributed;
                default:            return fallback;
            }
        }

        /// <summary>
        /// Same rules as the horizontal parser, with the vertical keywords top, bottom, center,
        /// justify and distributed.
        /// </summary>
        private static XLAlignmentVerticalValues ParseVerticalAlignment(string value, XLAlignmentVerticalValues fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            switch (value.Trim().ToLowerInvariant())
            {
                case "top":        return XLAlignmentVerticalValues.Top;
                case "bottom":     return XLAlignmentVerticalValues.Bottom;
                case "center":     return XLAlignmentVerticalValues.Center;
                case "justify":    return XLAlignmentVerticalValues.Justify;
                case "distributed":return XLAlignmentVerticalValues.Distributed;
                default:           return fallback;
            }
        }

        /// <summary>
        /// A blank colour does nothing, leaving the current fill; any other value sets a solid
        /// background in that colour.
        /// </summary>
        private static void ApplyFill(IXLRange range, string colorHex)
        {
            if (string.IsNullOrWhiteSpace(colorHex)) return;
            range.Style.Fill.PatternType       = XLFillPatternValues.Solid;
            range.Style.Fill.BackgroundColor   = XLColor.FromHtml(colorHex);
        }

        /// <summary>
        /// Maps the settings enum to ClosedXML border styles; any value not listed falls back to
        /// Thin.
        /// </summary>
        private static XLBorderStyleValues ToBorderStyle(FormattedBorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case FormattedBorderStyle.None:        return XLBorderStyleValues.None;
                case FormattedBorderStyle.ThinSolid:   return XLBorderStyleValues.Thin;
                case FormattedBorderStyle.MediumSolid: return XLBorderStyleValues.Medium;
                case FormattedBorderStyle.ThickSolid:  return XLBorderStyleValues.Thick;
                case FormattedBorderStyle.Dashed:      return XLBorderStyleValues.Dashed;
                default:                               return XLBorderStyleValues.Thin;
            }
        }

        // ------------------------------------------------------------------
        // File I/O helpers
        // ------------------------------------------------------------------

        private static string AskForOutputPath(string scheduleName, FlowLocalization localization)
        {
            // Suggests the sanitised schedule name with a "_formatted.xlsx" ending, in a save
            // dialog limited to .xlsx. Returns the chosen path, or null when the user cancels.
            string safeName = SanitizeFileName(scheduleName);
            var dlg = new SaveFileDialog
            {
                Filter           = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt       = ".xlsx",
                AddExtension     = true,
                FileName         = safeName + "_formatted.xlsx",
                Title            = localization?.T("feature.formatted_export.save_title", "Save formatted schedule export"),
            };
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Returns the selected folder, or null for any result other than OK; the dialog is
        /// disposed on return.
        /// </summary>
        private static string AskForOutputFolder(FlowLocalization localization)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = localization?.T("feature.formatted_export.folder_title", "Select folder for export files")
            })
            {
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>
        /// Names are registered lower-cased, since Excel treats sheet names case-insensitively. A
        /// clash appends " 2", " 3" and so on, first cutting a longer base to 28 characters. For
        /// example, a second "Doors" becomes "Doors 2".
        /// </summary>
        private static string EnsureUniqueWorksheetName(string name, HashSet<string> usedNames)
        {
            if (usedNames.Add(name.ToLowerInvariant())) return name;
            for (int suffix = 2; suffix < 999; suffix++)
            {
                string candidate = name.Length <= 28 ? $"{name} {suffix}" : $"{name.Substring(0, 28)} {suffix}";
                if (usedNames.Add(candidate.ToLowerInvariant())) return candidate;
            }
            return name;
        }

        /// <summary>
        /// A path is free when it is neither claimed in this run (case-insensitive) nor present on
        /// disk. Otherwise _2, _3 and so on go before the extension, so "Doors_formatted.xlsx"
        /// becomes "Doors_formatted_2.xlsx".
        /// </summary>
        private static string EnsureUniqueFilePath(string filePath, HashSet<string> usedPaths)
        {
            if (!usedPaths.Contains(filePath.ToLowerInvariant()) && !File.Exists(filePath))
                return filePath;

            string dir  = Path.GetDirectoryName(filePath);
            string name = Path.GetFileNameWithoutExtension(filePath);
            string ext  = Path.GetExtension(filePath);
            for (int i = 2; i < 9999; i++)
            {
                string candidate = Path.Combine(dir, $"{name}_{i}{ext}");
                if (!usedPaths.Contains(candidate.ToLowerInvariant()) && !File.Exists(candidate))
                    return candidate;
            }
            return filePath;
        }

        /// <summary>
        /// Blank names become "Schedule". Otherwise the trimmed name has each invalid file-name
        /// character replaced by an underscore and is cut to 31 characters, Excel's sheet-name
        /// limit.
        /// </summary>
        private static string BuildWorksheetName(string scheduleName)
        {
            string value = string.IsNullOrWhiteSpace(scheduleName) ? "Schedule" : scheduleName.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            if (value.Length > 31) value = value.Substring(0, 31);
            return value;
        }

        /// <summary>
        /// Same trimming and replacement as BuildWorksheetName but without the length cut, for use
        /// in file names.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string idx = string.IsNullOrWhiteSpace(value) ? "Schedule" : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) idx = idx.Replace(c, '_');
            return string.IsNullOrWhiteSpace(idx) ? "Schedule" : idx;
        }

        /// <summary>
        /// Opens the saved workbook through the shell's file association; any launch failure is
        /// swallowed.
        /// </summary>
        private static void TryOpenFile(string filePath)
        {
            try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
            catch { }
        }
    }
}
