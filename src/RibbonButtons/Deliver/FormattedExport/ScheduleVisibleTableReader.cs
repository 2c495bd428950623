/*
 * Reads a Revit schedule's cell text as it appears on screen, section by section, into rows of
 * strings. ReadVisibleTable collects header, body and footer rows together with merged-cell spans
 * and pads every row to the widest section. It then drops trailing all-blank columns and
 * recomputes each row's joined and signature strings from the final cells. ReadBodyRows does the
 * same read for the body only, without merge detection, and returns just the cell lists. Revit
 * errors are absorbed: a section, cell or merge that cannot be read is skipped or left empty
 * instead of failing the read.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Reads the VISIBLE Revit schedule table grid (header + body), including merge detection.
    /// </summary>
    public sealed class ScheduleVisibleTableReader
    {
        /// <summary>
        /// Throws only on a null schedule. A refresh is tried first so cell text reflects current
        /// model data; if it fails, the read goes on with the data already there.
        /// </summary>
        public FormattedScheduleTable ReadVisibleTable(ViewSchedule schedule)
        {
            if (schedule is null)
            {
                throw new System.ArgumentNullException(nameof(schedule));
            }

            try
            {
                if (schedule.IsDataOutOfDate())
                {
                    schedule.RefreshData();
                }
            }
            catch
            {
                // Ignore refresh errors.
            }

            var rows    = new System.Collections.Generic.List<FormattedScheduleRow>();
            int columnCount = 0;

            // Sections are read in a fixed order, so header rows come first, then body, then
            // footer. columnCount ends as the widest of the three.
            ReadSection(schedule, SectionType.Header, rows, ref columnCount, detectMerges: true);
            ReadSection(schedule, SectionType.Body,   rows, ref columnCount, detectMerges: true);
            ReadSection(schedule, SectionType.Footer, rows, ref columnCount, detectMerges: true);

            // Padding must come before trimming: RemoveTrailingEmptyColumns looks at each column
            // across rows, and the strings below then see cell lists of equal length.
            NormalizeRowWidths(rows, columnCount);
            columnCount = RemoveTrailingEmptyColumns(rows, columnCount);

            // Rebuild canonical strings after column removal
            for (int i = 0; i < rows.Count; i++)
            {
                // Both strings come from the final padded and trimmed cells, so a removed trailing
                // blank column adds no separator.
                rows[i].RawCellsJoined        = FormattedRowSignature.JoinCellsVisible(rows[i].Cells);
                rows[i].NormalizedSignature   = FormattedRowSignature.BuildSignature(rows[i].Cells);
            }

            // The table holds the schedule name, the final column count and the rows in read
            // order.
            return new FormattedScheduleTable(schedule.Name, columnCount, rows);
        }

        /// <summary>
        /// Reads only Body rows (no Header/Footer).
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>> ReadBodyRows(ViewSchedule schedule)
        {
            if (schedule is null)
            {
                throw new System.ArgumentNullException(nameof(schedule));
            }

            try
            {
                if (schedule.IsDataOutOfDate())
                {
                    schedule.RefreshData();
                }
            }
            catch
            {
                // Ignore refresh errors.
            }

            // Reads only the body, without merge detection. Trailing blank columns are still
            // removed, so every returned list has the trimmed width.
            var rows      = new System.Collections.Generic.List<FormattedScheduleRow>();
            int columnCount = 0;

            ReadSection(schedule, SectionType.Body, rows, ref columnCount, detectMerges: false);
            NormalizeRowWidths(rows, columnCount);
            columnCount = RemoveTrailingEmptyColumns(rows, columnCount);

            // Returns each row's own Cells list, typed as a read-only view.
            return rows.Select<FormattedScheduleRow, System.Collections.Generic.IReadOnlyList<string>>(row => row.Cells).ToList();
        }

        /// <summary>
        /// Appends one FormattedScheduleRow per section row to the shared list and widens
        /// columnCount to this section's column count. A section that cannot be fetched, is null or
        /// has no rows adds nothing and leaves columnCount unchanged.
        /// </summary>
        private static void ReadSection(
            ViewSchedule schedule,
            SectionType sectionType,
            System.Collections.Generic.List<FormattedScheduleRow> rows,
            ref int columnCount,
            bool detectMerges = false)
        {
            TableSectionData sectionData;
            try
            {
                sectionData = schedule.GetTableData()?.GetSectionData(sectionType);
            }
            catch
            {
                return;
            }

            if (sectionData is null) return;

            try
            {
                if (sectionData.IsDataOutOfDate())
                {
                    sectionData.RefreshData();
                }
            }
            catch { }

            // Negative counts are clamped to zero.
            int sectionColumns = System.Math.Max(0, sectionData.NumberOfColumns);
            int sectionRows    = System.Math.Max(0, sectionData.NumberOfRows);

            // Returning before columnCount is raised keeps an empty section's columns from
            // widening the table.
            if (sectionRows == 0) return;

            columnCount = System.Math.Max(columnCount, sectionColumns);

            for (int r = 0; r < sectionRows; r++)
            {
                var cells = new System.Collections.Generic.List<string>(sectionColumns);
                for (int c = 0; c < sectionColumns; c++)
                {
                    string text;
                    try
                    {
                        // r is the row index within this section, not within the whole table. A
                        // cell that fails or returns null becomes "".
                        text = schedule.GetCellText(sectionType, r, c) ?? string.Empty;
                    }
                    catch
                    {
                        text = string.Empty;
                    }

                    cells.Add(text);
                }

                // The kind is left as Unknown. SourceSection and SourceSectionRowIndex let later
                // code map the row back to its place in the schedule.
                var row = new FormattedScheduleRow(cells, FormattedScheduleRowKind.Unknown)
                {
                    SourceSection        = sectionType.ToString(),
                    SourceSectionRowIndex = r,
                };

                if (detectMerges)
                {
                    DetectRowMerges(sectionData, r, sectionColumns, row);
                }

                rows.Add(row);
            }
        }

        /// <summary>
        /// Detects merged cell spans in a single row via reflection on TableSectionData.
        /// </summary>
        private static void DetectRowMerges(
            TableSectionData sectionData,
            int sectionRow,
            int sectionColumns,
            FormattedScheduleRow row)
        {
            // GetMergedCell is found by reflection with an (int, int) signature. If this
            // TableSectionData has no such public method, the row gets no merges.
            MethodInfo getMergedCellMethod = sectionData.GetType()
                .GetMethod("GetMergedCell",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(int), typeof(int) },
                    null);

            if (getMergedCellMethod is null)
            {
                return;
            }

            for (int sectionCol = 0; sectionCol < sectionColumns; sectionCol++)
            {
                try
                {
                    object mergedCell = getMergedCellMethod.Invoke(
                        sectionData,
                        new object[] { sectionRow, sectionCol });

                    if (mergedCell is null)
                    {
                        continue;
                    }

                    Type mergedType = mergedCell.GetType();

                    // Convert.ToInt32 turns null into 0, so a property that is missing reads as
                    // index 0.
                    int top    = System.Convert.ToInt32(mergedType.GetProperty("Top")?.GetValue(mergedCell));
                    int bottom = System.Convert.ToInt32(mergedType.GetProperty("Bottom")?.GetValue(mergedCell));
                    int left   = System.Convert.ToInt32(mergedType.GetProperty("Left")?.GetValue(mergedCell));
                    int right  = System.Convert.ToInt32(mergedType.GetProperty("Right")?.GetValue(mergedCell));

                    // Only record the origin cell of a merge group
                    if (top != sectionRow || left != sectionCol)
                    {
                        continue;
                    }

                    // The bounds are inclusive. Example: a merge over columns 2 to 4 of one row
                    // gives colSpan 3 and rowSpan 1.
                    int rowSpan = bottom - top + 1;
                    int colSpan = right - left + 1;

                    if (rowSpan == 1 && colSpan == 1)
                    {
                        continue; // no real merge
                    }

                    // Each merge is recorded once, at its top-left cell, using the column index
                    // within the section. The flags on the row show whether any horizontal or
                    // vertical span starts in it.
                    row.Merges.Add(new CellMerge
                    {
                        SectionColIndex = sectionCol,
                        RowSpan         = rowSpan,
                        ColSpan         = colSpan,
                    });

                    if (colSpan > 1)
                    {
                        row.ContainsHorizontalMergedCells = true;
                    }

                    if (rowSpan > 1)
                    {
                        row.ContainsVerticalMergedCells = true;
                    }
                }
                catch
                {
                    // Best-effort merge detection; ignore per-cell errors.
                }
            }
        }

        /// <summary>
        /// Pads each row with empty strings up to columnCount.
        /// </summary>
        private static void NormalizeRowWidths(
            System.Collections.Generic.List<FormattedScheduleRow> rows,
            int columnCount)
        {
            if (rows is null) return;

            for (int i = 0; i < rows.Count; i++)
            {
                while (rows[i].Cells.Count < columnCount)
                {
                    rows[i].Cells.Add(string.Empty);
                }
            }
        }

        /// <summary>
        /// Removes trailing columns that are entirely empty across all rows.
        /// </summary>
        private static int RemoveTrailingEmptyColumns(
            System.Collections.Generic.List<FormattedScheduleRow> rows,
            int columnCount)
        {
            if (rows is null || rows.Count == 0 || columnCount <= 0)
            {
                return columnCount;
            }

            // Scans from the right for the first column that has any non-blank cell.
            // Whitespace-only cells count as empty, and a row too short for the column is skipped.
            int lastUsedColumn = -1;
            for (int col = columnCount - 1; col >= 0; col--)
            {
                bool isEmpty = true;
                foreach (var row in rows)
                {
                    if (col >= row.Cells.Count) continue;
                    if (!string.IsNullOrWhiteSpace(row.Cells[col]))
                    {
                        isEmpty = false;
                        break;
                    }
                }

                if (!isEmpty)
                {
                    lastUsedColumn = col;
                    break;
                }
            }

            // At least one column is always kept. Example: with columnCount 5 and the last
            // non-blank cell in column 2, the new count is 3 and columns 3 and 4 are removed from
            // every row. If every cell is blank, lastUsedColumn stays -1 and the count becomes 1.
            int newColumnCount = System.Math.Max(1, lastUsedColumn + 1);
            if (newColumnCount < columnCount)
            {
                foreach (var row in rows)
                {
                    while (row.Cells.Count > newColumnCount)
                    {
                        row.Cells.RemoveAt(row.Cells.Count - 1);
                    }
                }
            }

            return newColumnCount;
        }
    }
}
