/*
 * Turns a Revit schedule's rendered table into string rows. ReadVisibleTable reads the Header,
 * Body and Footer sections in that order into one list, recording each row's section, index within
 * that section and any merged cells. It pads every row to the widest section, trims columns that
 * are blank in every row, and fills in each row's joined text and signature. ReadBodyRows does the
 * same for the Body section alone, without merge detection, and returns bare cell lists. Read
 * failures turn into skipped sections or empty cells rather than exceptions.
 */
#nullable disable
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class ScheduleVisibleTableReader
    {
        public FormattedScheduleTable ReadVisibleTable(ViewSchedule schedule)
        {
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));

            var rows = new List<FormattedScheduleRow>();
            int columns = 0;

            // Later classification works by position relative to data rows, so Header rows must
            // come before Body rows and Footer rows after them.
            ReadSection(schedule, SectionType.Header, rows, ref columns, detectMerges: true);
            ReadSection(schedule, SectionType.Body, rows, ref columns, detectMerges: true);
            ReadSection(schedule, SectionType.Footer, rows, ref columns, detectMerges: true);

            NormalizeRowWidths(rows, columns);
            // columns is reassigned because trimming may shrink it. Padding runs first so every
            // row is full width before the scan.
            columns = RemoveTrailingEmptyColumns(rows, columns);

            for (int i = 0; i < rows.Count; i++)
            {
                // These are built from the full trimmed cells. The classifier later replaces the
                // signature of Body rows with one that ignores trailing blank cells.
                rows[i].RawCellsJoined   = FormattedRowSignature.JoinCellsVisible(rows[i].Cells);
                rows[i].NormalizedSignature = FormattedRowSignature.BuildSignature(rows[i].Cells);
            }

            return new FormattedScheduleTable(schedule.Name, columns, rows);
        }

        public List<IReadOnlyList<string>> ReadBodyRows(ViewSchedule schedule)
        {
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));

            var rows = new List<FormattedScheduleRow>();
            int columns = 0;
            ReadSection(schedule, SectionType.Body, rows, ref columns, detectMerges: false);
            NormalizeRowWidths(rows, columns);
            // After padding and trimming, every returned list has the same length.
            columns = RemoveTrailingEmptyColumns(rows, columns);

            return rows.Select(row => (IReadOnlyList<string>)row.Cells).ToList();
        }

        private static void ReadSection(
            ViewSchedule schedule,
            SectionType sectionType,
            List<FormattedScheduleRow> rows,
            ref int columnCount,
            bool detectMerges = false)
        {
            TableSectionData section;
            try
            {
                // If GetTableData or GetSectionData throws, or the section is null, the section is
                // skipped rather than failing the read.
                section = schedule.GetTableData()?.GetSectionData(sectionType);
            }
            catch
            {
                return;
            }

            if (section == null) return;

            int sectionColumns = Math.Max(0, section.NumberOfColumns);
            int sectionRows    = Math.Max(0, section.NumberOfRows);
            if (sectionRows == 0) return;

            // columnCount holds the widest section seen so far across calls; rows are padded to it
            // afterwards.
            columnCount = Math.Max(columnCount, sectionColumns);

            for (int r = 0; r < sectionRows; r++)
            {
                var cells = new List<string>(sectionColumns);
                for (int c = 0; c < sectionColumns; c++)
                {
                    string text = string.Empty;
                    // A cell that fails to read becomes an empty string, so one bad cell does not
                    // drop the row.
                    try { text = schedule.GetCellText(sectionType, r, c) ?? string.Empty; }
                    catch { text = string.Empty; }
                    cells.Add(text);
                }

                var rowModel = new FormattedScheduleRow(cells, FormattedScheduleRowKind.Unknown)
                {
                    SourceSection        = sectionType.ToString(),
                    SourceSectionRowIndex = r
                };

                if (detectMerges)
                    DetectRowMerges(section, r, sectionColumns, rowModel);

                rows.Add(rowModel);
            }
        }

        private static void DetectRowMerges(
            TableSectionData sectionData,
            int sectionRow,
            int sectionColumns,
            FormattedScheduleRow row)
        {
            // GetMergedCell is looked up by reflection with an (int, int) signature; if the
            // section type has no such method, no merges are recorded.
            MethodInfo getMerged = sectionData.GetType().GetMethod(
                "GetMergedCell",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int), typeof(int) },
                null);

            if (getMerged == null) return;

            for (int col = 0; col < sectionColumns; col++)
            {
                // Any failure on one column skips only that column. A missing Top, Bottom, Left or
                // Right property reads as 0, because Convert.ToInt32 turns null into 0.
                try
                {
                    object extent = getMerged.Invoke(sectionData, new object[] { sectionRow, col });
                    if (extent == null) continue;

                    Type extType  = extent.GetType();
                    int top    = Convert.ToInt32(extType.GetProperty("Top")?.GetValue(extent));
                    int bottom = Convert.ToInt32(extType.GetProperty("Bottom")?.GetValue(extent));
                    int left   = Convert.ToInt32(extType.GetProperty("Left")?.GetValue(extent));
                    int right  = Convert.ToInt32(extType.GetProperty("Right")?.GetValue(extent));

                    // Only the cell at the block's top-left corner records the merge, so a block
                    // is added once even if other covered cells report the same extent.
                    if (top != sectionRow || left != col) continue;

                    // Example: Top 2, Bottom 3, Left 0, Right 2 gives a rowSpan of 2 and a colSpan
                    // of 3.
                    int rowSpan = bottom - top + 1;
                    int colSpan = right - left + 1;
                    if (rowSpan == 1 && colSpan == 1) continue;

                    row.Merges.Add(new CellMerge
                    {
                        SectionColIndex = col,
                        RowSpan         = rowSpan,
                        ColSpan         = colSpan
                    });

                    if (colSpan > 1) row.ContainsHorizontalMergedCells = true;
                    if (rowSpan > 1) row.ContainsVerticalMergedCells   = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Only pads; rows already at or above columnCount are left untouched.
        /// </summary>
        private static void NormalizeRowWidths(List<FormattedScheduleRow> rows, int columnCount)
        {
            if (rows == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                while (rows[i].Cells.Count < columnCount)
                    rows[i].Cells.Add(string.Empty);
            }
        }

        /// <summary>
        /// Scans from the right for the rightmost column holding text in any row, then cuts every
        /// row to that width. Whitespace counts as empty, and rows too short to reach a column are
        /// skipped. At least one column is kept, so an all-blank table reports width 1. Example: 5
        /// columns with text only up to index 2 gives 3.
        /// </summary>
        private static int RemoveTrailingEmptyColumns(List<FormattedScheduleRow> rows, int columnCount)
        {
            if (rows == null || rows.Count == 0 || columnCount <= 0)
                return columnCount;

            int lastNonEmpty = -1;
            for (int c = columnCount - 1; c >= 0; c--)
            {
                bool allEmpty = true;
                foreach (var row in rows)
                {
                    if (c >= row.Cells.Count) continue;
                    if (!string.IsNullOrWhiteSpace(row.Cells[c])) { allEmpty = false; break; }
                }

                if (!allEmpty) { lastNonEmpty = c; break; }
            }

            int newCount = Math.Max(1, lastNonEmpty + 1);
            if (newCount < columnCount)
            {
                foreach (var row in rows)
                {
                    while (row.Cells.Count > newCount)
                        row.Cells.RemoveAt(row.Cells.Count - 1);
                }
            }

            return newCount;
        }
    }
}
