/*
 * Classifies the rows of a Revit schedule table that has already been rendered as visible text,
 * labelling each as title, table header, data, empty or unknown. Classify copies every row with
 * its kind reset to Unknown and marks body rows as data by matching them, in order, against
 * normalized signatures of the data-only rows. It then uses the schedule definition's grouping
 * settings to find where the column-header band in the body section ends, and classifies each row
 * by its section and position. Finally it numbers the table-header rows that come before the first
 * data row. Every helper is static, and state passes only through the row list and a boundary
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Holds no fields, so one instance can be reused for any number of schedules.
    /// </summary>
    public sealed class ScheduleVisualRowClassifier
    {
        /// <summary>
        /// Throws if the schedule or the visible table is null; a null dataOnlyRows is treated as
        /// empty, so no row becomes Data. Returns a new table with the input's name and column
        /// count and the reclassified copies of its rows.
        /// </summary>
        public FormattedScheduleTable Classify(
            ViewSchedule sourceSchedule,
            FormattedScheduleTable visibleTable,
            IReadOnlyList<IReadOnlyList<string>> dataOnlyRows)
        {
            if (sourceSchedule == null)
            {
                throw new ArgumentNullException(nameof(sourceSchedule));
            }

            if (visibleTable == null)
            {
                throw new ArgumentNullException(nameof(visibleTable));
            }

            // Kind is reset to Unknown so that earlier classifications do not leak in, and the
            // Merges list is copied so that edits do not alias the input row.
            // MatchedDataOnlyRowIndex and ClassificationReason are not carried over; later steps
            // set them.
            var rows = visibleTable.Rows.Select(row =>
                new FormattedScheduleRow(row.Cells, FormattedScheduleRowKind.Unknown)
                {
                    SourceSection = row.SourceSection,
                    SourceSectionRowIndex = row.SourceSectionRowIndex,
                    RawCellsJoined = row.RawCellsJoined,
                    NormalizedSignature = row.NormalizedSignature,
                    Merges = new List<CellMerge>(row.Merges ?? Enumerable.Empty<CellMerge>()),
                    ContainsHorizontalMergedCells = row.ContainsHorizontalMergedCells,
                    ContainsVerticalMergedCells = row.ContainsVerticalMergedCells,
                    HeaderLevel = row.HeaderLevel,
                    DebugIsEmptyRow = row.DebugIsEmptyRow,
                    DebugIsHeaderSectionRow = row.DebugIsHeaderSectionRow,
                    DebugIsBodySectionRow = row.DebugIsBodySectionRow,
                    DebugMatchedDataSignature = row.DebugMatchedDataSignature,
                    DebugHeaderCursor = row.DebugHeaderCursor,
                    DebugShowTitle = row.DebugShowTitle,
                    DebugShowHeaders = row.DebugShowHeaders,
                    DebugDecisionBranch = row.DebugDecisionBranch,
                    DebugMergedRanges = row.DebugMergedRanges,
                    DebugHasGroupHeader = row.DebugHasGroupHeader,
                    DebugHasGroupBlankLine = row.DebugHasGroupBlankLine,
                    DebugFirstDataBodyRow = row.DebugFirstDataBodyRow,
                    DebugFirstGroupHeaderBodyRow = row.DebugFirstGroupHeaderBodyRow,
                    DebugLastTableHeaderBodyRow = row.DebugLastTableHeaderBodyRow
                })
                .ToList();

            ScheduleDefinition definition = sourceSchedule.Definition;
            // Comparing with true makes a missing definition count as hidden title and hidden
            // headers.
            bool showTitle = definition?.ShowTitle == true;
            bool showHeaders = definition?.ShowHeaders == true;

            TableSectionData runtimeHeaderSection = null;
            TableSectionData runtimeBodySection = null;
            // Any exception thrown while refreshing is swallowed, so classification still runs on
            // the visible table as given.
            try
            {
                if (sourceSchedule.IsDataOutOfDate())
                {
                    sourceSchedule.RefreshData();
                }

                var runtimeTableData = sourceSchedule.GetTableData();
                runtimeHeaderSection = runtimeTableData?.GetSectionData(SectionType.Header);
                runtimeBodySection = runtimeTableData?.GetSectionData(SectionType.Body);

                if (runtimeHeaderSection != null && runtimeHeaderSection.IsDataOutOfDate())
                {
                    runtimeHeaderSection.RefreshData();
                }

                if (runtimeBodySection != null && runtimeBodySection.IsDataOutOfDate())
                {
                    runtimeBodySection.RefreshData();
                }
            }
            catch
            {
            }

            // Data-only rows go through the same normalization as body rows, so differences in
            // line breaks, repeated whitespace or trailing blank cells do not block a match.
            var dataSignatures = (dataOnlyRows ?? Array.Empty<IReadOnlyList<string>>())
                .Select(BuildMatchSignature)
                .ToList();

            // Must run before BuildBodyHeaderBoundary, which finds the first data row by reading
            // the Data kind set here.
            MarkDataRows(rows, dataSignatures);

            BodyHeaderBoundary boundary = BuildBodyHeaderBoundary(rows, definition, showHeaders);

            // ClassifyRows has to come before AssignHeaderLevels, which reads the final kinds.
            ClassifyRows(rows, showTitle, showHeaders, boundary);
            AssignHeaderLevels(rows);

            return new FormattedScheduleTable(
                visibleTable.ScheduleName,
                visibleTable.ColumnCount,
                rows);
        }

        /// <summary>
        /// A greedy, in-order match with a single cursor: each data-only row can claim at most one
        /// body row, and a body row that fails to match does not move the cursor. For example,
        /// signatures [A,B] against body rows [X,A,Y,B] mark rows A and B with indices 0 and 1. If
        /// one data-only row never appears, every later one stays unmatched.
        /// </summary>
        private static void MarkDataRows(
            List<FormattedScheduleRow> rows,
            List<string> dataSignatures)
        {
            int dataCursor = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                FormattedScheduleRow row = rows[i];

                if (!string.Equals(row.SourceSection, "Body", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Once every data-only row is matched, the remaining body rows keep the
                // NormalizedSignature copied from the input.
                if (dataCursor >= dataSignatures.Count)
                {
                    break;
                }

                string rowSignature = BuildMatchSignature(row.Cells);
                row.NormalizedSignature = rowSignature;

                if (string.Equals(rowSignature, dataSignatures[dataCursor], StringComparison.Ordinal))
                {
                    row.Kind = FormattedScheduleRowKind.Data;
                    row.MatchedDataOnlyRowIndex = dataCursor;
                    row.ClassificationReason = "matched-data-row";
                    row.DebugMatchedDataSignature = true;
                    row.DebugDecisionBranch = "body:signature-match";
                    dataCursor++;
                }
            }
        }

        /// <summary>
        /// Header-section rows are classified by their position among header rows. Body rows are
        /// classified by whether they matched data or fall at or above the header-band boundary.
        /// Rows from any other section become only Empty or Unknown. Debug fields are filled for
        /// every row before it is decided.
        /// </summary>
        private static void ClassifyRows(
            List<FormattedScheduleRow> rows,
            bool showTitle,
            bool showHeaders,
            BodyHeaderBoundary boundary)
        {
            // API truth comes from schedule definition/header placement.
            // No row-shape, merge-shape, or color heuristic participates in Header/Body ownership.
            int headerCursor = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                FormattedScheduleRow row = rows[i];
                bool isEmpty = IsEmpty(row.Cells);
                bool isHeaderSection = string.Equals(row.SourceSection, "Header", StringComparison.OrdinalIgnoreCase);
                bool isBodySection = string.Equals(row.SourceSection, "Body", StringComparison.OrdinalIgnoreCase);

                row.DebugIsEmptyRow = isEmpty;
                row.DebugIsHeaderSectionRow = isHeaderSection;
                row.DebugIsBodySectionRow = isBodySection;
                row.DebugShowTitle = showTitle;
                row.DebugShowHeaders = showHeaders;
                row.DebugHasGroupHeader = boundary.HasGroupHeader;
                row.DebugHasGroupBlankLine = boundary.HasGroupBlankLine;
                row.DebugFirstDataBodyRow = boundary.FirstDataBodyRow.GetValueOrDefault(-1);
                row.DebugFirstGroupHeaderBodyRow = boundary.FirstGroupHeaderBodyRow.GetValueOrDefault(-1);
                row.DebugLastTableHeaderBodyRow = boundary.LastTableHeaderBodyRow.GetValueOrDefault(-1);
                row.DebugHeaderCursor = headerCursor;
                row.DebugMergedRanges = BuildMergedRangesDebug(row);

                if (isHeaderSection)
                {
                    // With the title shown, the first header-section row is the title. For
                    // example, showTitle true and showHeaders false give row 0 Title, and every
                    // later header row becomes Empty or Unknown.
                    if (showTitle && headerCursor == 0)
                    {
                        row.Kind = FormattedScheduleRowKind.Title;
                        row.ClassificationReason = "api-header-title";
                        row.DebugDecisionBranch = "header:title";
                    }
                    else if (showHeaders && headerCursor >= (showTitle ? 1 : 0))
                    {
                        row.Kind = FormattedScheduleRowKind.TableHeader;
                        row.ClassificationReason = "api-header-table-header";
                        row.DebugDecisionBranch = "header:table-header";
                    }
                    else
                    {
                        row.Kind = isEmpty ? FormattedScheduleRowKind.Empty : FormattedScheduleRowKind.Unknown;
                        row.ClassificationReason = isEmpty ? "empty-header-row" : "api-header-not-visible";
                        row.DebugDecisionBranch = isEmpty ? "header:empty" : "header:non-data";
                    }

                    headerCursor++;
                    continue;
                }

                if (isBodySection)
                {
                    // Rows matched in MarkDataRows keep the Data kind; only their reason and
                    // branch are restated.
                    if (row.Kind == FormattedScheduleRowKind.Data)
                    {
                        row.ClassificationReason = "matched-data-row";
                        row.DebugDecisionBranch = "body:data";
                        continue;
                    }

                    // The comparison uses the row's index within its section, not its position in
                    // the list, because the boundary is expressed in section indices.
                    if (showHeaders &&
                        boundary.LastTableHeaderBodyRow.HasValue &&
                        row.SourceSectionRowIndex <= boundary.LastTableHeaderBodyRow.Value)
                    {
                        if (isEmpty)
                        {
                            row.Kind = FormattedScheduleRowKind.Empty;
                            row.ClassificationReason = "body-header-band-empty";
                            row.DebugDecisionBranch = "body:header-empty";
                        }
                        else
                        {
                            row.Kind = FormattedScheduleRowKind.TableHeader;
                            row.ClassificationReason = "body-header-band";
                            row.DebugDecisionBranch = "body:table-header-band";
                        }
                    }
                    else
                    {
                        row.Kind = isEmpty ? FormattedScheduleRowKind.Empty : FormattedScheduleRowKind.Unknown;
                        row.ClassificationReason = isEmpty ? "empty-body-row" : "body-non-data-row";
                        row.DebugDecisionBranch = isEmpty ? "body:empty" : "body:non-data";
                    }

                    continue;
                }

                row.Kind = isEmpty ? FormattedScheduleRowKind.Empty : FormattedScheduleRowKind.Unknown;
                row.ClassificationReason = isEmpty ? "empty-non-body-row" : "non-body-row";
                row.DebugDecisionBranch = isEmpty ? "other:empty" : "other:non-data";
            }
        }

        /// <summary>
        /// Finds the last body row that belongs to the column-header band. Without group headers,
        /// it is the nearest body row before the first data row. With group headers, the nearest
        /// non-empty row above the first data row is taken as the first group header, and the
        /// nearest non-empty row above that ends the band. Example: body rows 0 headings, 1 blank,
        /// 2 group label, 3 data give a first group header of 2 and a band ending at 0.
        /// </summary>
        private static BodyHeaderBoundary BuildBodyHeaderBoundary(
            IReadOnlyList<FormattedScheduleRow> rows,
            ScheduleDefinition definition,
            bool showHeaders)
        {
            var boundary = new BodyHeaderBoundary
            {
                HasGroupHeader = HasAnyGroupHeader(definition),
                HasGroupBlankLine = HasAnyGroupBlankLine(definition),
                FirstDataBodyRow = FindFirstDataBodyRow(rows)
            };

            // When headers are hidden, LastTableHeaderBodyRow stays null, so no body row is placed
            // in the header band.
            if (!showHeaders)
            {
                return boundary;
            }

            // Keyed by section row index; if several rows share an index, the first one's cells
            // are used.
            Dictionary<int, IReadOnlyList<string>> bodyRows = rows
                .Where(r => string.Equals(r.SourceSection, "Body", StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => r.SourceSectionRowIndex)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.First().Cells);

            // With no body rows or no matched data row, there is nothing to measure from, and the
            // band stays undefined.
            if (bodyRows.Count == 0 || !boundary.FirstDataBodyRow.HasValue)
            {
                return boundary;
            }

            if (!boundary.HasGroupHeader)
            {
                // PreviousRowBefore ignores emptiness, so a blank row directly before the data
                // still ends the band, and everything at or above it counts as header band.
                boundary.LastTableHeaderBodyRow = PreviousRowBefore(boundary.FirstDataBodyRow.Value, bodyRows);
                return boundary;
            }

            boundary.FirstGroupHeaderBodyRow = FindNearestNonEmptyRowAbove(
                boundary.FirstDataBodyRow.Value,
                bodyRows,
                bodyRows.Keys.Min());

            // If no non-empty row lies above the first data row, this falls back to the
            // no-group-header rule.
            if (!boundary.FirstGroupHeaderBodyRow.HasValue)
            {
                boundary.LastTableHeaderBodyRow = PreviousRowBefore(boundary.FirstDataBodyRow.Value, bodyRows);
                return boundary;
            }

            // If nothing non-empty lies above the group header, this returns null and no body row
            // is treated as header band.
            boundary.LastTableHeaderBodyRow = FindNearestNonEmptyRowAbove(
                boundary.FirstGroupHeaderBodyRow.Value,
                bodyRows,
                bodyRows.Keys.Min());

            return boundary;
        }

        /// <summary>
        /// Returns the smallest section index among matched body rows rather than the first one in
        /// list order, or null if none matched.
        /// </summary>
        private static int? FindFirstDataBodyRow(IReadOnlyList<FormattedScheduleRow> rows)
        {
            int? first = null;

            foreach (FormattedScheduleRow row in rows)
            {
                if (!string.Equals(row.SourceSection, "Body", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (row.Kind != FormattedScheduleRowKind.Data)
                {
                    continue;
                }

                if (!first.HasValue || row.SourceSectionRowIndex < first.Value)
                {
                    first = row.SourceSectionRowIndex;
                }
            }

            return first;
        }

        /// <summary>
        /// Scans upward from the row just above row down to minRow, skipping indices that are
        /// missing from the dictionary or whose cells are all blank.
        /// </summary>
        private static int? FindNearestNonEmptyRowAbove(
            int row,
            IReadOnlyDictionary<int, IReadOnlyList<string>> bodyRows,
            int minRow)
        {
            for (int r = row - 1; r >= minRow; r--)
            {
                if (bodyRows.TryGetValue(r, out IReadOnlyList<string> cells) && !IsEmpty(cells))
                {
                    return r;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the closest existing index below row, whether or not that row is blank, and
        /// stops at 0 so negative indices are never probed.
        /// </summary>
        private static int? PreviousRowBefore(
            int row,
            IReadOnlyDictionary<int, IReadOnlyList<string>> bodyRows)
        {
            for (int r = row - 1; r >= 0; r--)
            {
                if (bodyRows.ContainsKey(r))
                {
                    return r;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true as soon as any sort/group field shows a header; a null definition or no
        /// grouping gives false.
        /// </summary>
        private static bool HasAnyGroupHeader(ScheduleDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            int grouped = definition.GetSortGroupFieldCount();
            for (int i = 0; i < grouped; i++)
            {
                ScheduleSortGroupField group = definition.GetSortGroupField(i);
                if (group != null && group.ShowHeader)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan for blank lines between groups; the result is reported only in debug fields
        /// and does not affect classification.
        /// </summary>
        private static bool HasAnyGroupBlankLine(ScheduleDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            int grouped = definition.GetSortGroupFieldCount();
            for (int i = 0; i < grouped; i++)
            {
                ScheduleSortGroupField group = definition.GetSortGroupField(i);
                if (group != null && group.ShowBlankLine)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trailing blank cells are dropped so that rows which differ only in empty trailing
        /// columns still match. For example, ["A", " B  c ", "", " "] normalizes to ["A", "B c"]
        /// before being handed to FormattedRowSignature.BuildSignature.
        /// </summary>
        private static string BuildMatchSignature(IReadOnlyList<string> cells)
        {
            if (cells == null || cells.Count == 0)
            {
                return string.Empty;
            }

            int last = cells.Count - 1;
            while (last >= 0 && string.IsNullOrWhiteSpace(cells[last]))
            {
                last--;
            }

            if (last < 0)
            {
                return string.Empty;
            }

            string[] normalized = new string[last + 1];
            for (int i = 0; i <= last; i++)
            {
                normalized[i] = NormalizeForMatch(cells[i]);
            }

            return FormattedRowSignature.BuildSignature(normalized);
        }

        /// <summary>
        /// Unifies CRLF and CR to LF, trims the whole value, and collapses whitespace within each
        /// line while keeping the line breaks. For example, "a \r\n  b   c" becomes "a\nb c".
        /// </summary>
        private static string NormalizeForMatch(string value)
        {
            string[] lines = (value ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim()
                .Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = CollapseWhitespace(lines[i]);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Turns each run of whitespace into one space and trims the result. The buffer is sized to
        /// the input because the output can never be longer.
        /// </summary>
        private static string CollapseWhitespace(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            char[] output = new char[input.Length];
            int outputLength = 0;
            bool wroteSpace = false;

            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];

                if (char.IsWhiteSpace(ch))
                {
                    if (!wroteSpace)
                    {
                        output[outputLength++] = ' ';
                        wroteSpace = true;
                    }

                    continue;
                }

                output[outputLength++] = ch;
                wroteSpace = false;
            }

            return new string(output, 0, outputLength).Trim();
        }

        /// <summary>
        /// A null sequence counts as empty, as does a row whose cells are all null or whitespace.
        /// </summary>
        private static bool IsEmpty(IEnumerable<string> cells)
        {
            foreach (string cell in cells ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(cell))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Numbers TableHeader rows 0, 1, 2… in list order and stops at the first Data row; title
        /// rows are not counted. For example, Title, TableHeader, TableHeader, Data gives levels 0
        /// and 1. Header rows after the first data row keep the level copied from the input.
        /// </summary>
        private static void AssignHeaderLevels(List<FormattedScheduleRow> rows)
        {
            int headerCursor = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                FormattedScheduleRow row = rows[i];

                if (row.Kind == FormattedScheduleRowKind.Data)
                {
                    break;
                }

                if (row.Kind == FormattedScheduleRowKind.TableHeader)
                {
                    row.HeaderLevel = headerCursor++;
                }
            }
        }

        /// <summary>
        /// Produces text such as "r4c2-&gt;r4c4" for a merge starting at column 2 with ColSpan 3 on
        /// section row 4. Spans below 1 are treated as 1, and negative indices are clamped to 0.
        /// </summary>
        private static string BuildMergedRangesDebug(FormattedScheduleRow row)
        {
            if (row?.Merges == null || row.Merges.Count == 0)
            {
                return string.Empty;
            }

            int start = Math.Max(0, row.SourceSectionRowIndex);
            var ranges = new List<string>();

            foreach (CellMerge merge in row.Merges)
            {
                int r1 = start;
                int c1 = Math.Max(0, merge.SectionColIndex);
                int r2 = r1 + Math.Max(1, merge.RowSpan) - 1;
                int c2 = c1 + Math.Max(1, merge.ColSpan) - 1;
                ranges.Add($"r{r1}c{c1}->r{r2}c{c2}");
            }

            return string.Join(";", ranges);
        }

        /// <summary>
        /// Row values are section row indices within the body, and null means that position was not
        /// found.
        /// </summary>
        private sealed class BodyHeaderBoundary
        {
            public bool HasGroupHeader { get; set; }
            public bool HasGroupBlankLine { get; set; }
            public int? FirstDataBodyRow { get; set; }
            public int? FirstGroupHeaderBodyRow { get; set; }
            public int? LastTableHeaderBodyRow { get; set; }
        }
    }
}
