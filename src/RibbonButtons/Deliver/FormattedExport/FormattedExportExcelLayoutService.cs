/*
 * Helpers used while laying out a formatted schedule on a worksheet. They build the auto-fit
 * options, convert widths, pick fonts for each row kind, read merge data from schedule rows,
 * estimate sizes from column widths, and set up the AutoFilter, freeze panes and print settings.
 * The methods share no state. Those that read the worksheet need its column widths set first.
 * ApplyAutoFilter, ApplyFreezePanes and FindLastNonEmptyWorksheetRow take schedule row i to be
 * worksheet row i + 1.
 */
using System;
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using System.Linq;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    internal static class FormattedExportExcelLayoutService
    {
        /// <summary>
        /// Only DataFontSize is read from styles, floored at 9, and null styles give 11.
        /// </summary>
        public static ExcelRowHeightOptions BuildRowHeightAutoFitOptions(FormattedExportStyles styles)
        {
            return new ExcelRowHeightOptions
            {
                MinRowHeight = 15,
                MaxRowHeight = 409,
                DefaultFontName = "Arial",
                DefaultFontSize = Math.Max(9, styles?.DataFontSize ?? 11),

                // Wrapped text usually needs more than a perfect estimate
                LineHeightMultiplier = 1.25,
                VerticalPadding = 5,
                MinimumExtraPadding = 3,

                // Slightly more generous wrap width because actual rendered fonts are wider
                BoldWidthMultiplier = 1.06,

                // Global safety
                SafetyMultiplier = 1.15,

                // Only protect narrow columns a little
                NarrowColumnPenaltyMultiplier = 1.10,

                // Merged cells tend to clip in practice
                MergedCellSafetyMultiplier = 1.10
            };
        }

        /// <summary>
        /// Clamps MaxColumnWidth to the range 10 to 300, with 100 when options is null. For
        /// example, 5 becomes 10 and 500 becomes 300.
        /// </summary>
        public static double GetEffectiveMaxColumnWidth(FormattedExportOptions options)
        {
            int v = options?.MaxColumnWidth ?? 100;
            if (v < 10) v = 10;
            if (v > 300) v = 300;
            return Math.Max(10.0, Math.Min(300.0, v));
        }

        public static double RevitWidthToExcelWidth(double revitFeet)
        {
            // Revit → inches → Excel char width (approx ×9)
            double inches = revitFeet * 12.0;
            // Example: 0.5 ft is 6 in, which gives 54. 0.02 ft gives 2.16, which is raised to the
            // floor of 5.
            double excelWidth = inches * 9.0;
            return Math.Max(5.0, excelWidth);
        }

        /// <summary>
        /// Expects non-null styles. Data and Empty rows, and any kind not listed, use DataFontName,
        /// and a blank name becomes Arial.
        /// </summary>
        public static string GetRowFontFamily(FormattedScheduleRowKind kind, FormattedExportStyles styles)
        {
            string family;

            switch (kind)
            {
                case FormattedScheduleRowKind.Title:
                    family = styles.TitleFontName;
                    break;

                case FormattedScheduleRowKind.TableHeader:
                    family = styles.TableHeaderFontName;
                    break;

                case FormattedScheduleRowKind.GroupHeader:
                case FormattedScheduleRowKind.SectionNonDataRow:
                    family = styles.GroupHeaderFontName;
                    break;

                case FormattedScheduleRowKind.GroupFooter:
                    family = styles.GroupFooterFontName;
                    break;

                case FormattedScheduleRowKind.TableFooter:
                    family = styles.TableFooterFontName;
                    break;

                case FormattedScheduleRowKind.Empty:
                    family = styles.DataFontName;
                    break;

                default:
                    family = styles.DataFontName;
                    break;
            }

            return string.IsNullOrWhiteSpace(family) ? "Arial" : family;
        }

        /// <summary>
        /// Kinds that are not listed use UnknownRowFontSize. A size of zero or less from any branch
        /// becomes 11.
        /// </summary>
        public static double GetRowFontSize(FormattedScheduleRowKind kind, FormattedExportStyles styles)
        {
            double size;

            switch (kind)
            {
                case FormattedScheduleRowKind.Title:
                    size = styles.TitleFontSize;
                    break;

                case FormattedScheduleRowKind.TableHeader:
                    size = styles.TableHeaderFontSize;
                    break;

                case FormattedScheduleRowKind.GroupHeader:
                case FormattedScheduleRowKind.SectionNonDataRow:
                    size = styles.GroupHeaderFontSize;
                    break;

                case FormattedScheduleRowKind.GroupFooter:
                    size = styles.GroupFooterFontSize;
                    break;

                case FormattedScheduleRowKind.TableFooter:
                    size = styles.TableFooterFontSize;
                    break;

                case FormattedScheduleRowKind.Data:
                case FormattedScheduleRowKind.Empty:
                    size = styles.DataFontSize;
                    break;

                default:
                    size = styles.UnknownRowFontSize;
                    break;
            }

            return size > 0 ? size : 11;
        }

        /// <summary>
        /// Returns true if the column lies inside a merge but is not the merge anchor.
        /// </summary>
        public static bool IsMergeContinuation(FormattedScheduleRow row, int colZero)
        {
            if (row.Merges == null) return false;
            foreach (CellMerge merge in row.Merges)
            {
                // Example: a merge at index 2 with ColSpan 3 covers 2..4. Columns 3 and 4 return
                // true, and column 2 (the anchor) returns false.
                if (merge.SectionColIndex < colZero &&
                    merge.SectionColIndex + merge.ColSpan > colZero)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the span of a merge anchored at colZero, or 1. Merges with ColSpan of 1 or less
        /// are treated as no merge, and the first matching merge wins.
        /// </summary>
        public static int GetCellMergeSpan(FormattedScheduleRow row, int colZero)
        {
            if (row.Merges != null)
            {
                foreach (CellMerge merge in row.Merges)
                {
                    if (merge.SectionColIndex == colZero && merge.ColSpan > 1)
                        return merge.ColSpan;
                }
            }
            return 1;
        }

        /// <summary>Sums Excel column pixel widths from startColZero to endColZero inclusive (0-based).</summary>
        public static double SumColumnWidthsPx(IXLWorksheet worksheet, int startColZero, int endColZero)
        {
            double total = 0;
            // Indexes are 0-based and are shifted to ClosedXML's 1-based columns. A start after
            // the end returns 0.
            for (int c = startColZero; c <= endColZero; c++)
                total += ExcelWidthConverter.ExcelWidthToPixels(worksheet.Column(c + 1).Width);
            return total;
        }

        /// <summary>
        /// Estimates how many lines a text block would wrap into given available column width.
        /// Splits on explicit \n first.
        /// </summary>
        public static double EstimateLineCount(string text, double availableWidthPx, double fontSize)
        {
            // Example: at font size 10 each character is about 5.5 px, so 120 px holds about 21.8
            // characters. A 50-character line then needs ceil(2.29) = 3 lines. An empty line still
            // counts as one.
            if (string.IsNullOrEmpty(text) || availableWidthPx <= 0) return 1;
            // Approximate: characters per line ≈ width_px / (fontSize * 0.55)
            double charsPerLine = Math.Max(1, availableWidthPx / (fontSize * 0.55));
            string[] lines = text.Split('\n');
            double total = 0;
            foreach (string line in lines)
                total += Math.Ceiling(Math.Max(1, line.Length) / charsPerLine);
            return Math.Max(1, total);
        }

        /// <summary>Returns estimated excel column width (characters) for fitting the given text.</summary>
        public static double EstimateTextExcelWidth(string text, double fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            string[] lines = text.Split('\n');
            int maxLen = 0;
            foreach (string line in lines)
                maxLen = Math.Max(maxLen, line.Length);
            // Uses the longest line and the same 0.55 × size px-per-character estimate as
            // EstimateLineCount.
            double px = maxLen * fontSize * 0.55;
            return ExcelWidthConverter.PixelsToExcelWidth(px) + 2; // +2 for padding
        }

        /// <summary>Returns estimated row height in points for wrapped text.</summary>
        public static double EstimateWrappedRowHeight(
            IXLWorksheet worksheet,
            FormattedScheduleRow row,
            int columnCount,
            FormattedExportStyles styles,
            Func<string, double, string, double, double> measureWrappedHeightPt)
        {
            // The callback takes (text, width px, font family, font size) and returns a height in
            // points. The row's font size and family apply to every cell of the row.
            double fontSize = GetRowFontSize(row.Kind, styles);
            string fontFamily = GetRowFontFamily(row.Kind, styles);
            // This minimum height, fontSize × 1.4, is also used as the running maximum returned
            // below.
            double defaultPadding = fontSize * 1.4; // a bit of vertical padding

            int cellCount = row.Cells?.Count ?? 0;

            // Title rows: single merged cell, use total sheet width
            if (row.Kind == FormattedScheduleRowKind.Title)
            {
                // Only the first non-empty cell of a title is measured, across the full width of
                // columnCount columns.
                string titleText = row.Cells?.FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? string.Empty;
                double fullWidth = SumColumnWidthsPx(worksheet, 0, columnCount - 1);
                double neededHeight = measureWrappedHeightPt(titleText, fullWidth, fontFamily, fontSize);
                return Math.Max(defaultPadding, neededHeight);
            }

            // Data and all other rows: check each text-bearing cell
            for (int c = 0; c < columnCount; c++)
            {
                if (IsMergeContinuation(row, c))
                    continue;
                // Columns past the end of row.Cells are treated as empty.
                string text = c < cellCount ? (row.Cells[c] ?? string.Empty) : string.Empty;
                if (string.IsNullOrEmpty(text))
                    continue;
                int span = GetCellMergeSpan(row, c);
                // The span is clipped so a merge cannot reach past the last exported column.
                int lastCol = Math.Min(c + span - 1, columnCount - 1);

                double availableWidthPx = SumColumnWidthsPx(worksheet, c, lastCol);
                double neededHeight = measureWrappedHeightPt(text, availableWidthPx, fontFamily, fontSize);
                defaultPadding = Math.Max(defaultPadding, neededHeight);
            }

            return defaultPadding;
        }

        /// <summary>Applies an AutoFilter to the DataTable header row range for pivot/sort support.</summary>
        public static void ApplyAutoFilter(
            IXLWorksheet worksheet,
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount)
        {
            // Find the table header row: last TableHeader before the first Data row
            int headerRowIndex = -1;
            // Only a TableHeader found before the first Data row counts, and the last such header
            // wins.
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == FormattedScheduleRowKind.Data)
                    break;
                if (rows[i].Kind == FormattedScheduleRowKind.TableHeader)
                    headerRowIndex = i;
            }
            if (headerRowIndex < 0)
                return;

            int excelHeaderRow = headerRowIndex + 1; // TableHeader row (1-based)
            int lastRow = FindLastNonEmptyWorksheetRow(rows, columnCount);

            // The filter needs at least one row below the header, so a header with nothing after
            // it gets no filter.
            if (lastRow <= excelHeaderRow)
                return;

            try
            {
                // Any exception from creating the filter is swallowed, and the sheet is left
                // without one.
                worksheet.Range(excelHeaderRow, 1, lastRow, columnCount).SetAutoFilter();
            }
            catch { }
        }

        /// <summary>
        /// Returns the 1-based worksheet row of the last row with a non-blank cell among its first
        /// columnCount cells, or 0 when none has one. Null rows or cell lists are skipped.
        /// </summary>
        public static int FindLastNonEmptyWorksheetRow(
            IReadOnlyList<FormattedScheduleRow> rows,
            int columnCount)
        {
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                FormattedScheduleRow row = rows[i];
                if (row?.Cells == null)
                    continue;

                int limit = Math.Min(columnCount, row.Cells.Count);
                for (int c = 0; c < limit; c++)
                {
                    if (!string.IsNullOrWhiteSpace(row.Cells[c]))
                        return i + 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Attempts to get the Revit-computed column width (in feet) from TableSectionData.
        /// Returns 0 if the method is not available in the Revit version in use.
        /// </summary>
        public static double TryGetRevitColumnWidth(TableSectionData sectionData, int colIndex)
        {
            try
            {
                // The method is looked up at run time, taking one int argument. A missing method,
                // a non-double or non-positive result, or any exception gives 0.
                var method = sectionData.GetType().GetMethod(
                    "GetColumnWidth",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(int) },
                    null);

                if (method != null)
                {
                    object result = method.Invoke(sectionData, new object[] { colIndex });
                    if (result is double d && d > 0)
                        return d;
                }
            }
            catch { }
            return 0;
        }

        public static void ApplyFreezePanes(IXLWorksheet worksheet, IReadOnlyList<FormattedScheduleRow> rows)
        {
            // Freeze rows to keep Title + TableHeader visible (Excel only)
            int lastHeaderRow = -1;
            // Uses the same header search as ApplyAutoFilter, so the frozen rows end at the same
            // header row that carries the filter.
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == FormattedScheduleRowKind.Data)
                    break;
                if (rows[i].Kind == FormattedScheduleRowKind.TableHeader)
                    lastHeaderRow = i;
            }

            if (lastHeaderRow >= 0)
            {
                // XLSheetView.FreezeRows(n) freezes the first n rows
                worksheet.SheetView.FreezeRows(lastHeaderRow + 1);
            }
        }

        public static void SetupPrintAndPageLayout(
            IXLWorksheet worksheet,
            int rowCount,
            int columnCount,
            FormattedExportOptions options)
        {
            // The print area starts at A1 and covers rowCount × columnCount cells.
            worksheet.PageSetup.PrintAreas.Add(1, 1, rowCount, columnCount);
            worksheet.PageSetup.CenterHorizontally = true;

            // An explicit orientation wins. Otherwise more than 6 columns gives landscape.
            if (options?.RequestedOrientation.HasValue == true)
            {
                worksheet.PageSetup.PageOrientation =
                    options.RequestedOrientation.Value == DLVROrientation.Landscape
                        ? XLPageOrientation.Landscape
                        : XLPageOrientation.Portrait;
            }
            else
            {
                worksheet.PageSetup.PageOrientation =
                    columnCount > 6
                        ? XLPageOrientation.Landscape
                        : XLPageOrientation.Portrait;
            }

            XLPaperSize? resolvedPaperSize =
                FormattedExportPaperSizeResolver.ResolvePaperSize(options?.RequestedPaperFormatId);

            // An unknown paper format leaves the sheet's paper size as it is.
            if (resolvedPaperSize.HasValue)
                worksheet.PageSetup.PaperSize = resolvedPaperSize.Value;

            // Scales printing to one page wide, with the page count in height left open.
            worksheet.PageSetup.FitToPages(1, 0);
        }
    }
}
