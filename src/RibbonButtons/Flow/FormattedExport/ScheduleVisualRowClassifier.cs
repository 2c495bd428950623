/*
 * Labels each row of a rendered schedule as data, title, table header, group header, group footer,
 * table footer or empty by comparing it with the data-only rows of a stripped copy. Classify
 * copies the rows first. MarkDataRows then matches Body rows in order against the data-only
 * signatures, and AssignNonDataRowKinds places every other row by its position relative to the
 * matched data rows. PromoteVerticalMergeRows extends table-header status down vertical merges,
 * and AssignHeaderLevels numbers the header rows above the first data row. The input table is left
 * unchanged; a new table with the same name and column count is returned.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class ScheduleVisualRowClassifier
    {
        public FormattedScheduleTable Classify(
            FormattedScheduleTable visibleTable,
            IReadOnlyList<IReadOnlyList<string>> dataOnlyRows)
        {
            if (visibleTable == null) throw new ArgumentNullException(nameof(visibleTable));

            // The copies take fresh cell and merge lists, so classifying never alters the table
            // passed in. Kind starts at Unknown on each copy, and ClassificationReason and
            // MatchedDataOnlyRowIndex are not carried over.
            var rows = visibleTable.Rows.Select(row => new FormattedScheduleRow(row.Cells)
            {
                SourceSection              = row.SourceSection,
                SourceSectionRowIndex      = row.SourceSectionRowIndex,
                RawCellsJoined             = row.RawCellsJoined,
                NormalizedSignature        = row.NormalizedSignature,
                Merges                     = new List<CellMerge>(row.Merges ?? Enumerable.Empty<CellMerge>()),
                ContainsHorizontalMergedCells = row.ContainsHorizontalMergedCells,
                ContainsVerticalMergedCells   = row.ContainsVerticalMergedCells,
                HeaderLevel                = row.HeaderLevel
            }).ToList();

            // A null dataOnlyRows gives no signatures, so no row becomes Data and every row goes
            // through top-area classification.
            var dataSignatures = (dataOnlyRows ?? Array.Empty<IReadOnlyList<string>>()).Select(BuildMatchSignature).ToList();
            var dataRowIndexes = MarkDataRows(rows, dataSignatures);

            AssignNonDataRowKinds(rows, visibleTable.ColumnCount, visibleTable.ScheduleName, dataRowIndexes);
            PromoteVerticalMergeRows(rows);
            AssignHeaderLevels(rows);

            return new FormattedScheduleTable(visibleTable.ScheduleName, visibleTable.ColumnCount, rows);
        }

        private static List<int> MarkDataRows(
            List<FormattedScheduleRow> rows,
            List<string> dataSignatures)
        {
            var dataIndexes = new List<int>();
            // dataSearchStart only moves forward, so each data-only row is used at most once and
            // matches follow the data-only order. Example: data signatures [a, b, a] and body rows
            // a, x, a, b. The first a matches 0, x matches nothing, the second a matches 2
            // (passing b at 1), and then b finds nothing after 2 and stays unmatched.
            int dataSearchStart = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                if (!string.Equals(rows[i].SourceSection, "Body", StringComparison.OrdinalIgnoreCase))
                    continue;

                string signature = BuildMatchSignature(rows[i].Cells);
                // Body rows get the trimmed match signature in place of the reader's; rows from
                // other sections keep theirs.
                rows[i].NormalizedSignature = signature;

                int dataIndex = FindNextMatch(signature, dataSignatures, dataSearchStart);
                if (dataIndex < 0) continue;

                rows[i].Kind = FormattedScheduleRowKind.Data;
                rows[i].MatchedDataOnlyRowIndex = dataIndex;
                rows[i].ClassificationReason = "matched-data-row";
                dataIndexes.Add(i);
                dataSearchStart = dataIndex + 1;
            }

            return dataIndexes;
        }

        private static int FindNextMatch(
            string signature,
            List<string> dataSignatures,
            int startIndex)
        {
            for (int i = Math.Max(0, startIndex); i < dataSignatures.Count; i++)
            {
                if (string.Equals(signature, dataSignatures[i], StringComparison.Ordinal))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Build the classifier match signature for a row. Trailing empty
        /// cells are dropped before the signature is built, so rendered rows
        /// padded to a wider table still match the data-only rows.
        /// </summary>
        private static string BuildMatchSignature(IReadOnlyList<string> cells)
        {
            // Null, empty or all-blank input gives an empty signature, and two empty signatures
            // compare equal, so a blank body row can match a blank data-only row.
            if (cells == null || cells.Count == 0)
                return string.Empty;

            // Find the last non-empty cell.
            int last = cells.Count - 1;
            while (last >= 0 && string.IsNullOrWhiteSpace(cells[last]))
                last--;

            if (last < 0)
                return string.Empty;

            // Whitespace-only cells inside the kept range stay in the signature; only trailing
            // blank cells are dropped.
            var normalized = new string[last + 1];
            for (int i = 0; i <= last; i++)
                normalized[i] = cells[i];

            return FormattedRowSignature.BuildSignature(normalized);
        }

        private static void AssignNonDataRowKinds(
            List<FormattedScheduleRow> rows,
            int columnCount,
            string scheduleName,
            List<int> dataRowIndexes)
        {
            if (rows.Count == 0) return;

            // dataRowIndexes were added in row order, so the first and last entries bound the data
            // area.
            int firstDataRow = dataRowIndexes.Count > 0 ? dataRowIndexes[0] : -1;
            int lastDataRow  = dataRowIndexes.Count > 0 ? dataRowIndexes[dataRowIndexes.Count - 1] : -1;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Fills a signature only where none was set, which applies to rows outside Body
                // with a blank reader signature.
                if (string.IsNullOrWhiteSpace(row.NormalizedSignature))
                    row.NormalizedSignature = FormattedRowSignature.BuildSignature(row.Cells);

                if (row.Kind == FormattedScheduleRowKind.Data)
                    continue;

                bool isEmpty = IsEmpty(row.Cells);

                // No data rows were matched: classify every row as a top-area row.
                if (dataRowIndexes.Count == 0)
                {
                    var (techKind, techReason) = ClassifyTopAreaRow(row, columnCount, scheduleName);
                    row.Kind = techKind;
                    row.ClassificationReason = techReason;
                    continue;
                }

                // Rows above the first data row go through ClassifyTopAreaRow, which separates
                // titles and table headers from group headers.
                if (i < firstDataRow)
                {
                    var (kind, reason) = ClassifyTopAreaRow(row, columnCount, scheduleName);
                    row.Kind = kind;
                    row.ClassificationReason = reason;
                    continue;
                }

                // Everything below the last data row is either empty or part of the table footer.
                if (i > lastDataRow)
                {
                    row.Kind = isEmpty ? FormattedScheduleRowKind.Empty : FormattedScheduleRowKind.TableFooter;
                    row.ClassificationReason = isEmpty ? "empty-row" : "table-footer-after-last-data";
                    continue;
                }

                if (isEmpty)
                {
                    row.Kind = FormattedScheduleRowKind.Empty;
                    row.ClassificationReason = "empty-row";
                    continue;
                }

                int prevData = FindPreviousDataRow(dataRowIndexes, i);
                int nextData = FindNextDataRow(dataRowIndexes, i);

                if (prevData < 0)
                {
                    row.Kind = FormattedScheduleRowKind.GroupHeader;
                    row.ClassificationReason = "group-header-before-data-block";
                    continue;
                }

                if (nextData < 0)
                {
                    row.Kind = FormattedScheduleRowKind.GroupFooter;
                    row.ClassificationReason = "footer-after-data-block";
                    continue;
                }

                // A row between data rows goes to the nearer data row. If it is closer to the next
                // one it becomes a group header; otherwise, ties included, it becomes a group
                // footer. Example: data at rows 3 and 7. Row 6 has distances 3 and 1, so it is a
                // GroupHeader; row 5 has 2 and 2, so it is a GroupFooter.
                int beforeDistance = i - prevData;
                int afterDistance  = nextData - i;
                if (afterDistance < beforeDistance)
                {
                    row.Kind = FormattedScheduleRowKind.GroupHeader;
                    row.ClassificationReason = "group-header-before-data-block";
                }
                else
                {
                    row.Kind = FormattedScheduleRowKind.GroupFooter;
                    row.ClassificationReason = "footer-after-data-block";
                }
            }
        }

        /// <summary>
        /// Checks run in order and the first hit wins: blank row, a single cell equal to the
        /// normalized schedule name, any Header-section row, any merged row, a row filled across
        /// every column; anything else is a group header. Because the title check comes first, a
        /// Header row holding only the schedule name becomes Title. Example: with 4 columns, an
        /// unmerged Body row with 4 non-empty cells is a TableHeader, but with 2 it is a
        /// GroupHeader.
        /// </summary>
        private static (FormattedScheduleRowKind Kind, string Reason) ClassifyTopAreaRow(
            FormattedScheduleRow row,
            int columnCount,
            string scheduleName)
        {
            var cells = row.Cells;
            int nonEmpty = CountNonEmpty(cells);

            if (nonEmpty == 0)
                return (FormattedScheduleRowKind.Empty, "empty-row");

            string scheduleNorm = NormalizeCell(scheduleName);
            if (nonEmpty == 1 && ContainsNormalizedValue(cells, scheduleNorm))
                return (FormattedScheduleRowKind.Title, "title-single-cell");

            if (string.Equals(row.SourceSection, "Header", StringComparison.OrdinalIgnoreCase))
                return (FormattedScheduleRowKind.TableHeader, "header-section-row");

            if (row.ContainsHorizontalMergedCells || row.ContainsVerticalMergedCells)
                return (FormattedScheduleRowKind.TableHeader, "merged-cells-header");

            // A columnCount of 0 disables this rule.
            if (columnCount > 0 && nonEmpty >= columnCount)
                return (FormattedScheduleRowKind.TableHeader, "header-before-data");

            return (FormattedScheduleRowKind.GroupHeader, "group-header-before-data-block");
        }

        /// <summary>
        /// dataRows is ascending, so scanning from the end returns the nearest data row above
        /// rowIndex.
        /// </summary>
        private static int FindPreviousDataRow(List<int> dataRows, int rowIndex)
        {
            for (int i = dataRows.Count - 1; i >= 0; i--)
                if (dataRows[i] < rowIndex) return dataRows[i];
            return -1;
        }

        private static int FindNextDataRow(List<int> dataRows, int rowIndex)
        {
            for (int i = 0; i < dataRows.Count; i++)
                if (dataRows[i] > rowIndex) return dataRows[i];
            return -1;
        }

        private static bool ContainsNormalizedValue(IEnumerable<string> cells, string normalizedValue)
        {
            // A blank schedule name never matches, so no row can become a Title.
            if (string.IsNullOrWhiteSpace(normalizedValue)) return false;
            foreach (string cell in cells ?? Enumerable.Empty<string>())
                if (string.Equals(FormattedRowSignature.NormalizeCell(cell), normalizedValue, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static int CountNonEmpty(IEnumerable<string> cells)
        {
            int count = 0;
            foreach (string c in cells ?? Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(c)) count++;
            return count;
        }

        private static bool IsEmpty(IEnumerable<string> cells) => CountNonEmpty(cells) == 0;

        private static string NormalizeCell(string value) => FormattedRowSignature.NormalizeCell(value);

        // Promote rows covered by a vertical merge of a TableHeader row in the
        // same section to TableHeader, unless they were matched as data rows.
        private static void PromoteVerticalMergeRows(List<FormattedScheduleRow> rows)
        {
            // Maps a section name and row index within that section to a list position, since
            // merge spans count rows within the section.
            var lookup = new Dictionary<(string section, int sectionRowIndex), int>();
            for (int i = 0; i < rows.Count; i++)
            {
                string sec = rows[i].SourceSection ?? string.Empty;
                lookup[(sec, rows[i].SourceSectionRowIndex)] = i;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Kind != FormattedScheduleRowKind.TableHeader) continue;
                if (!row.ContainsVerticalMergedCells) continue;

                string sec = row.SourceSection ?? string.Empty;
                foreach (var merge in row.Merges)
                {
                    if (merge.RowSpan <= 1) continue;

                    // Covered rows come later in the list, so a promoted row with vertical merges
                    // of its own is reached in turn and can promote further rows. Spans running
                    // past the section end find no entry and are skipped. Example: a TableHeader
                    // at Header row 0 with RowSpan 3 promotes Header rows 1 and 2.
                    for (int dy = 1; dy < merge.RowSpan; dy++)
                    {
                        int targetSecIdx = row.SourceSectionRowIndex + dy;
                        if (!lookup.TryGetValue((sec, targetSecIdx), out int targetIdx)) continue;

                        var target = rows[targetIdx];
                        if (target.Kind == FormattedScheduleRowKind.Data) continue;

                        target.Kind = FormattedScheduleRowKind.TableHeader;
                        target.ClassificationReason = "promoted-by-vertical-merge";
                    }
                }
            }
        }

        // Number the TableHeader rows that come before the first data row.
        private static void AssignHeaderLevels(List<FormattedScheduleRow> rows)
        {
            // Levels count up from 0 in row order. The loop stops at the first Data row, so later
            // header rows keep the HeaderLevel copied from the input; if there is no Data row,
            // every TableHeader row gets a level.
            int level = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Kind == FormattedScheduleRowKind.Data) break;
                if (row.Kind == FormattedScheduleRowKind.TableHeader)
                    row.HeaderLevel = level++;
            }
        }
    }
}
