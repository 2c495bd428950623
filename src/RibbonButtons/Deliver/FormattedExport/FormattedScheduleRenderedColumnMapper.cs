/*
 * Maps each rendered schedule column to a visible field. Header text comes from the visible
 * table's "Header"-section row with the most non-blank cells. Visible field headings are then
 * matched to rendered columns by normalized text and marked "exact". Remaining fields go to the
 * free columns in left-to-right order and are marked "nearest". Columns still left over are marked
 * "unresolved".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Маппинг колонок рендеринга расписания.
    /// Использует заголовки видимого списка полей для сопоставления rendered column → field.
    /// </summary>
    public sealed class RenderedTableColumnMapBuilder
    {
        /// <summary>
        /// Creates one entry per ColumnCount. When the field map is null or empty, the mapping
        /// fields, MappingConfidence included, stay null rather than "unresolved".
        /// </summary>
        public RenderedTableColumnMap Build(
            FormattedScheduleTable visibleTable,
            VisibleScheduleColumnMap visibleFieldMap)
        {
            if (visibleTable == null) throw new ArgumentNullException(nameof(visibleTable));

            var renderedColCount = visibleTable.ColumnCount;
            var renderedHeaderTexts = ExtractHeaderTexts(visibleTable, renderedColCount);

            var result = new RenderedTableColumnMap();
            for (int i = 0; i < renderedColCount; i++)
            {
                result.Columns.Add(new RenderedTableColumn
                {
                    RenderedColumnIndex = i,
                    HeaderText = renderedHeaderTexts[i],
                    NormalizedHeaderText = FormattedRowSignature.NormalizeCell(renderedHeaderTexts[i])
                });
            }

            if (visibleFieldMap != null && visibleFieldMap.Columns.Count > 0)
                EnrichWithFieldMetadata(result, visibleFieldMap);

            return result;
        }

        /// <summary>
        /// Ties between header rows go to the earliest row, because OrderByDescending is a stable
        /// sort. Slots beyond that row's cell count stay null.
        /// </summary>
        private static string[] ExtractHeaderTexts(FormattedScheduleTable visibleTable, int columnCount)
        {
            var headerTexts = new string[columnCount];
            if (columnCount == 0) return headerTexts;

            var headerRows = visibleTable.Rows
                .Where(r => string.Equals(r.SourceSection, "Header", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (headerRows.Count == 0) return headerTexts;

            var lastHeaderRow = headerRows
                .OrderByDescending(r => r.Cells.Count(c => !string.IsNullOrWhiteSpace(c)))
                .First();

            for (int i = 0; i < Math.Min(columnCount, lastHeaderRow.Cells.Count); i++)
                headerTexts[i] = lastHeaderRow.Cells[i] ?? string.Empty;

            return headerTexts;
        }

        private static void EnrichWithFieldMetadata(
            RenderedTableColumnMap renderedMap,
            VisibleScheduleColumnMap visibleFieldMap)
        {
            // First pass: each visible column, in order, takes the first unused rendered column
            // whose normalized header is equal. Duplicate headings therefore fill successive
            // columns. Blank headings are left for the second pass.
            var usedRenderedIndices = new HashSet<int>();
            var usedVisibleIndices = new HashSet<int>();

            for (int vi = 0; vi < visibleFieldMap.Columns.Count; vi++)
            {
                var vc = visibleFieldMap.Columns[vi];
                var visibleNorm = FormattedRowSignature.NormalizeCell(vc.Heading);
                if (string.IsNullOrEmpty(visibleNorm)) continue;

                for (int ri = 0; ri < renderedMap.Columns.Count; ri++)
                {
                    if (usedRenderedIndices.Contains(ri)) continue;

                    if (string.Equals(
                        renderedMap.Columns[ri].NormalizedHeaderText,
                        visibleNorm,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        renderedMap.Columns[ri].MappedFieldId = vc.FieldId?.ToString() ?? string.Empty;
                        renderedMap.Columns[ri].MappedFieldHeading = vc.Heading;
                        renderedMap.Columns[ri].MappingConfidence = "exact";
                        usedRenderedIndices.Add(ri);
                        usedVisibleIndices.Add(vi);
                        break;
                    }
                }
            }

            // Second pass: ptr walks the rendered columns left to right, skipping used ones. For
            // example, rendered [A,B,C] and visible [A,X,C] give A→0 and C→2 in the first pass and
            // X→1 "nearest" here. Once the free columns run out, the remaining visible columns
            // stay unmapped.
            int ptr = 0;
            for (int vi = 0; vi < visibleFieldMap.Columns.Count; vi++)
            {
                if (usedVisibleIndices.Contains(vi)) continue;

                while (ptr < renderedMap.Columns.Count && usedRenderedIndices.Contains(ptr))
                    ptr++;

                if (ptr >= renderedMap.Columns.Count) break;

                var vc = visibleFieldMap.Columns[vi];
                renderedMap.Columns[ptr].MappedFieldId = vc.FieldId?.ToString() ?? string.Empty;
                renderedMap.Columns[ptr].MappedFieldHeading = vc.Heading;
                renderedMap.Columns[ptr].MappingConfidence = "nearest";
                usedRenderedIndices.Add(ptr);
                usedVisibleIndices.Add(vi);
                ptr++;
            }

            // Columns marked "unresolved" keep a null MappedFieldId and MappedFieldHeading.
            for (int ri = 0; ri < renderedMap.Columns.Count; ri++)
            {
                if (!usedRenderedIndices.Contains(ri))
                    renderedMap.Columns[ri].MappingConfidence = "unresolved";
            }
        }
    }

    public sealed class RenderedTableColumnMap
    {
        public int RenderedColumnCount => Columns.Count;
        public List<RenderedTableColumn> Columns { get; } = new List<RenderedTableColumn>();
    }

    public sealed class RenderedTableColumn
    {
        public int RenderedColumnIndex { get; set; }
        public string HeaderText { get; set; }
        public string NormalizedHeaderText { get; set; }
        public string MappedFieldId { get; set; }
        public string MappedFieldHeading { get; set; }
        public string MappingConfidence { get; set; }
    }
}
