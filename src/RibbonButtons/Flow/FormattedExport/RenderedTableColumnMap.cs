/*
 * Builds a per-column description of the rendered schedule table and links each rendered column to
 * a schedule field. Build takes header texts from the visible table and normalizes them. When a
 * field map with columns is given, it matches fields to columns in three passes: exact heading
 * matches first, then positional filling of the leftover columns, then marking whatever remains
 * unresolved. Without a field map each column keeps only its index and header texts, and
 * MappingConfidence stays null.
 */
#nullable disable
using AlnoRex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class RenderedTableColumn
    {
        public int RenderedColumnIndex { get; set; }
        public string HeaderText { get; set; }
        public string NormalizedHeaderText { get; set; }
        public string MappedFieldId { get; set; }
        public string MappedFieldHeading { get; set; }
        public string MappingConfidence { get; set; }
    }

    public sealed class RenderedTableColumnMap
    {
        public List<RenderedTableColumn> Columns { get; } = new List<RenderedTableColumn>();
        public int RenderedColumnCount => Columns.Count;
    }

    public sealed class RenderedTableColumnMapBuilder
    {
        public RenderedTableColumnMap Build(FormattedScheduleTable visibleTable, VisibleScheduleColumnMap visibleFieldMap)
        {
            if (visibleTable == null)
                throw new ArgumentNullException(nameof(visibleTable));

            int cols = visibleTable.ColumnCount;
            // The array has exactly cols entries; a slot stays null when no header row supplies
            // text for it.
            string[] headerTexts = ExtractHeaderTexts(visibleTable, cols);

            var result = new RenderedTableColumnMap();
            for (int i = 0; i < cols; i++)
            {
                result.Columns.Add(new RenderedTableColumn
                {
                    RenderedColumnIndex   = i,
                    HeaderText            = headerTexts[i],
                    NormalizedHeaderText  = FormattedRowSignature.NormalizeCell(headerTexts[i])
                });
            }

            if (visibleFieldMap != null && visibleFieldMap.Columns.Count > 0)
                EnrichWithFieldMetadata(result, visibleFieldMap);

            return result;
        }

        private static string[] ExtractHeaderTexts(FormattedScheduleTable visibleTable, int columnCount)
        {
            string[] headerTexts = new string[columnCount];
            if (columnCount == 0) return headerTexts;

            var headerRows = visibleTable.Rows
                .Where(r => string.Equals(r.SourceSection, "Header", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (headerRows.Count == 0) return headerTexts;

            // The Header section may hold a title row as well as a heading row, so the row with
            // the most non-blank cells is taken. On a tie the earliest row wins, because
            // OrderByDescending is a stable sort.
            var bestRow = headerRows
                .OrderByDescending(r => r.Cells.Count(c => !string.IsNullOrWhiteSpace(c)))
                .First();

            // A best row shorter than columnCount leaves the remaining entries null.
            for (int i = 0; i < Math.Min(columnCount, bestRow.Cells.Count); i++)
                headerTexts[i] = bestRow.Cells[i] ?? string.Empty;

            return headerTexts;
        }

        /// <summary>
        /// Example: fields [A, B, C] and rendered headers [A, X, C, Y]. The first pass maps A to
        /// column 0 and C to column 2 as exact. The second pass gives B the first unclaimed column,
        /// 1, as nearest. Column 3 is then marked unresolved.
        /// </summary>
        private static void EnrichWithFieldMetadata(
            RenderedTableColumnMap renderedMap,
            VisibleScheduleColumnMap visibleFieldMap)
        {
            var usedRendered = new System.Collections.Generic.HashSet<int>();
            var usedField    = new System.Collections.Generic.HashSet<int>();

            for (int fi = 0; fi < visibleFieldMap.Columns.Count; fi++)
            {
                var fieldCol    = visibleFieldMap.Columns[fi];
                string fieldNorm = FormattedRowSignature.NormalizeCell(fieldCol.Heading);
                // A field whose heading normalizes to empty never gets an exact match and is left
                // for the positional pass.
                if (string.IsNullOrEmpty(fieldNorm)) continue;

                for (int ri = 0; ri < renderedMap.Columns.Count; ri++)
                {
                    // Each rendered column is claimed by at most one field; among equal headers,
                    // the leftmost unclaimed one wins.
                    if (usedRendered.Contains(ri)) continue;
                    if (!string.Equals(
                            renderedMap.Columns[ri].NormalizedHeaderText,
                            fieldNorm,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    renderedMap.Columns[ri].MappedFieldId      = fieldCol.FieldId?.ToString() ?? string.Empty;
                    renderedMap.Columns[ri].MappedFieldHeading = fieldCol.Heading;
                    renderedMap.Columns[ri].MappingConfidence  = "exact";
                    usedRendered.Add(ri);
                    usedField.Add(fi);
                    break;
                }
            }

            // lastMapped only moves forward, so leftover fields fill the unclaimed columns left to
            // right in field order. Once the columns run out, the remaining fields stay unmapped.
            int lastMapped = 0;
            for (int fi = 0; fi < visibleFieldMap.Columns.Count; fi++)
            {
                if (usedField.Contains(fi)) continue;

                while (lastMapped < renderedMap.Columns.Count && usedRendered.Contains(lastMapped))
                    lastMapped++;
                if (lastMapped >= renderedMap.Columns.Count) break;

                var fieldCol = visibleFieldMap.Columns[fi];
                renderedMap.Columns[lastMapped].MappedFieldId      = fieldCol.FieldId?.ToString() ?? string.Empty;
                renderedMap.Columns[lastMapped].MappedFieldHeading = fieldCol.Heading;
                renderedMap.Columns[lastMapped].MappingConfidence  = "nearest";
                usedRendered.Add(lastMapped);
                usedField.Add(fi);
                lastMapped++;
            }

            // Columns still unclaimed after both passes get this flag; their field id and heading
            // stay null.
            for (int i = 0; i < renderedMap.Columns.Count; i++)
            {
                if (!usedRendered.Contains(i))
                    renderedMap.Columns[i].MappingConfidence = "unresolved";
            }
        }
    }
}
