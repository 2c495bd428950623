/*
 * Reorders a flow table's data rows together with its parallel element lists, then renumbers all
 * rows. Apply pairs the first N elements with the first N data rows by position into bundles.
 * OrderBundles picks one ordering: by element id, by Revit's sorted row text, by Revit's sorted id
 * list, by the table's retrieved sort settings, or a fallback. Apply then writes the result back
 * into TableElements, RevitElements and Rows. Column indices throughout are 1-based field
 * positions that match cell Ids. A cancellation callback is polled between stages, and the table
 * is only changed after the last poll passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    internal sealed class TableFinalSortService
    {
        public TableFinalSortService(Autodesk.Revit.DB.Document document)
        {
        }

        public void Apply(
            FlowTable.Table table,
            Settings.FlowElementSortMode sortMode,
            bool typeExport)
        {
            // Passing null makes the full overload substitute a callback that never requests
            // cancellation.
            Apply(table, sortMode, typeExport, null);
        }

        public void Apply(
            FlowTable.Table table,
            Settings.FlowElementSortMode sortMode,
            bool typeExport,
            Func<bool> isCancellationRequested)
        {
            if (isCancellationRequested == null)
            {
                isCancellationRequested = () => false;
            }

            // Every early return before the write-back below leaves the table exactly as it was,
            // including its row numbering.
            if (isCancellationRequested())
            {
                return;
            }

            if (table == null || table.TableElements == null || table.Rows == null)
            {
                return;
            }

            // Only rows flagged as data take part; null rows and non-data rows are set aside and
            // later placed ahead of the sorted data rows.
            var dataRows = table.Rows
                .Where(row => row != null && row.TableRowType == Utils.Enums.TableRowTypes.Data)
                .ToList();

            // Elements and data rows are paired by position, so when the lists differ in length
            // only the first Min(a, b) of each are reordered. With 10 elements and 8 data rows,
            // the last 2 elements keep their place at the end of TableElements.
            int count = Math.Min(table.TableElements.Count, dataRows.Count);
            // Zero or one paired row has nothing to reorder, so the table is left untouched.
            if (count <= 1)
            {
                return;
            }

            // Each bundle keeps one element, its Revit element and its row together so they move
            // as a unit. OriginalIndex is the pairing position and serves as the last tie-break,
            // which makes every ordering deterministic. A null or too-short RevitElements list
            // yields null for that slot.
            var bundles = Enumerable.Range(0, count)
                .Select(i => new RowBundle(
                    i,
                    table.RevitElements != null && i < table.RevitElements.Count ? table.RevitElements[i] : null,
                    table.TableElements[i],
                    dataRows[i]))
                .ToList();

            if (isCancellationRequested())
            {
                return;
            }

            // OrderBundles returns a deferred LINQ query; nothing is sorted until ToList below,
            // which is why cancellation is checked again after materializing.
            IEnumerable<RowBundle> ordered = OrderBundles(bundles, table, sortMode, typeExport);

            if (isCancellationRequested())
            {
                return;
            }

            var orderedBundles = ordered.ToList();
            if (isCancellationRequested())
            {
                return;
            }

            // Sorted elements come first, then any elements beyond the paired count in their
            // previous order.
            table.TableElements = orderedBundles
                .Select(bundle => bundle.TableElement)
                .Concat(table.TableElements.Skip(count))
                .ToList();

            // RevitElements is rewritten only when it had entries, so a null or empty list stays
            // as it was.
            if (table.RevitElements != null && table.RevitElements.Count > 0)
            {
                table.RevitElements = orderedBundles
                    .Select(bundle => bundle.RevitElement)
                    .Concat(table.RevitElements.Skip(count))
                    .ToList();
            }

            // Rows are rebuilt as non-data rows, then sorted data rows, then unpaired data rows. A
            // table of header, data A, subtotal, data B sorted to B, A becomes header, subtotal,
            // B, A, so non-data rows no longer sit between data rows.
            var nonDataRows = table.Rows.Where(row => row == null || row.TableRowType != Utils.Enums.TableRowTypes.Data).ToList();
            var orderedRows = orderedBundles.Select(bundle => bundle.Row).ToList();
            table.Rows = nonDataRows.Concat(orderedRows).Concat(dataRows.Skip(count)).ToList();

            // Ids and cell back-references must follow the new list positions, since the row order
            // has just changed.
            RenumberRows(table.Rows);
        }

        /// <summary>
        /// Chooses one ordering in a fixed precedence. ByElementId mode wins outright. For non-type
        /// exports, Revit's sorted row text is preferred, then Revit's sorted id list. Next come
        /// rules built from the table's retrieved sort settings, and otherwise a fallback. Every
        /// branch ends with element id or OriginalIndex tie-breaks.
        /// </summary>
        private IEnumerable<RowBundle> OrderBundles(
            IList<RowBundle> bundles,
            FlowTable.Table table,
            Settings.FlowElementSortMode sortMode,
            bool typeExport)
        {
            if (sortMode == Settings.FlowElementSortMode.ByElementId)
            {
                ArcLogger.Action($"Flow final sort: schedule='{table?.Name}', mode=ByElementId, rows={bundles.Count}.");
                // Rows without an element id get long.MinValue and so sort first.
                return bundles
                    .OrderBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                    .ThenBy(bundle => bundle.OriginalIndex);
            }

            if (!typeExport)
            {
                var srtRows = table?.RevitSortedBodyData;
                var rules = BuildRules(table);
                if (srtRows != null && srtRows.Count > 0)
                {
                    ArcLogger.Action($"Flow final sort: schedule='{table?.Name}', mode=BySrtReferenceRowsStrict, referenceRows={srtRows.Count}, rows={bundles.Count}, sortColumns={rules.Count}.");
                    return OrderBySrtReferenceRowsStrict(bundles, table, srtRows, rules);
                }

                var revitSortedIds = table?.RevitSortedElementIds;
                if (revitSortedIds != null && revitSortedIds.Count > 0)
                {
                    ArcLogger.Action($"Flow final sort: schedule='{table?.Name}', mode=ByRevitReferenceIds, referenceIds={revitSortedIds.Count}, rows={bundles.Count}.");
                    return OrderByRevitReference(bundles, revitSortedIds);
                }
            }

            var rulesByTableSettings = BuildRules(table);
            if (rulesByTableSettings.Count > 0)
            {
                ArcLogger.Action($"Flow final sort: schedule='{table?.Name}', mode=ByTableSettings, rules={rulesByTableSettings.Count}, rows={bundles.Count}.");
                ArcLogger.Action("Flow final sort rules: " + string.Join(", ", rulesByTableSettings.Select((r, i) => $"#{i + 1}:col={r.ColumnIndex}:{(r.Descending ? "DESC" : "ASC")}")));
                IOrderedEnumerable<RowBundle> ordered = null;
                // Each rule adds one more ThenBy level in Position order. Keys are trimmed cell
                // text compared case-insensitively in the current culture, so numbers compare as
                // text: "10" sorts before "9", and an empty cell sorts before any text.
                foreach (ScheduleSortRule rule in rulesByTableSettings)
                {
                    Func<RowBundle, string> keySelector = bundle => GetCellContent(bundle.Row, rule.ColumnIndex);
                    ordered = ordered == null
                        ? rule.Descending
                            ? bundles.OrderByDescending(keySelector, StringComparer.CurrentCultureIgnoreCase)
                            : bundles.OrderBy(keySelector, StringComparer.CurrentCultureIgnoreCase)
                        : rule.Descending
                            ? ordered.ThenByDescending(keySelector, StringComparer.CurrentCultureIgnoreCase)
                            : ordered.ThenBy(keySelector, StringComparer.CurrentCultureIgnoreCase);
                }

                return (ordered ?? bundles.OrderBy(bundle => bundle.OriginalIndex))
                    .ThenBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                    .ThenBy(bundle => bundle.OriginalIndex);
            }

            ArcLogger.Warn($"Flow final sort: schedule='{table?.Name}' has no usable retrieved sort/group rules; fallback applied.");
            // With no rules, non-type exports keep the original pairing order, while type exports
            // try the family and type columns.
            if (!typeExport)
            {
                return bundles.OrderBy(bundle => bundle.OriginalIndex);
            }

            return OrderTypeFallback(bundles, table);
        }

        /// <summary>
        /// Places each bundle at the first position its element id appears in the reference list;
        /// duplicate ids keep their earliest position. Ids not in the list, including a missing id,
        /// get the list length as position, so they follow all known rows, ordered by id then
        /// original index. For reference [30, 10, 20, 10], ids 10, 20, 30 and 40 get positions 1,
        /// 2, 0 and 4.
        /// </summary>
        private static IEnumerable<RowBundle> OrderByRevitReference(
            IList<RowBundle> bundles,
            IList<long> revitSortedElementIds)
        {
            var position = new Dictionary<long, int>(revitSortedElementIds.Count);
            for (int i = 0; i < revitSortedElementIds.Count; i++)
            {
                long elementId = revitSortedElementIds[i];
                if (!position.ContainsKey(elementId))
                {
                    position[elementId] = i;
                }
            }

            int unknownStart = revitSortedElementIds.Count;
            return bundles
                .OrderBy(bundle =>
                {
                    long id = bundle.TableElement?.ElementId?.Value ?? long.MinValue;
                    return position.TryGetValue(id, out int pos) ? pos : unknownStart;
                })
                .ThenBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                .ThenBy(bundle => bundle.OriginalIndex);
        }

        /// <summary>
        /// Matches output rows to Revit's sorted row text through RowSignatureSortCore. It returns
        /// the bundles in the order of the result entries, finding each one again by its
        /// OriginalIndex.
        /// </summary>
        private static IEnumerable<RowBundle> OrderBySrtReferenceRowsStrict(
            IList<RowBundle> bundles,
            FlowTable.Table table,
            IList<IList<string>> revitSortedRows,
            IList<ScheduleSortRule> rules)
        {
            if (bundles == null || bundles.Count == 0)
            {
                return bundles ?? Enumerable.Empty<RowBundle>();
            }

            if (revitSortedRows == null || revitSortedRows.Count == 0)
            {
                return bundles.OrderBy(bundle => bundle.OriginalIndex);
            }

            List<RowSignatureField> fields = CreateRowSignatureFields(table);
            List<RowSignatureRow> outputRows = CreateRowSignatureRows(bundles);

            // Sort rule columns below 3 are left out of the candidate match columns, and a column
            // used by several rules is kept once; a null rule list gives an empty candidate list.
            List<int> matchColumns = (rules == null
                ? null
                : rules
                    .Where(rule => rule != null && rule.ColumnIndex >= 3)
                    .Select(rule => rule.ColumnIndex)
                    .Distinct()
                    .ToList())
                ?? new List<int>();

            // Null reference rows become empty rows so that every reference index stays in place.
            List<IReadOnlyList<string>> referenceRows = revitSortedRows
                .Select<IList<string>, IReadOnlyList<string>>(row => (IReadOnlyList<string>)(row ?? Array.Empty<string>()))
                .ToList();

            List<int> resolvedMatchColumns = RowSignatureSortCore.ResolveMatchColumns(fields, outputRows, referenceRows, matchColumns);
            AlnoRex.Utils.ArcLogger.Action("Flow final sort strict columns: " + string.Join(", ", resolvedMatchColumns.Select(c => $"#{c}")));

            StrictRowSortResult result = RowSignatureSortCore
                .OrderByReferenceRowsStrict(outputRows, referenceRows, resolvedMatchColumns);

            Dictionary<int, RowBundle> bundlesByIndex = bundles
                .ToDictionary(bundle => bundle.OriginalIndex);

            // Per-row logging stops after 30 entries; the summary below still covers all rows.
            int logged = 0;
            foreach (StrictRowSortEntry entry in result.Entries)
            {
                if (logged >= 30)
                {
                    break;
                }

                if (entry.Matched)
                {
                    AlnoRex.Utils.ArcLogger.Action(
                        $"Flow final sort strict match: outputRow={entry.Row.OriginalIndex} -> srtRow={entry.ReferenceIndex}.");
                }
                else
                {
                    AlnoRex.Utils.ArcLogger.Action(
                        $"Flow final sort strict unmatched: outputRow={entry.Row.OriginalIndex} -> fallbackIndex={entry.SortPosition}.");
                }

                logged++;
            }

            AlnoRex.Utils.ArcLogger.Action(
                $"Flow final sort strict summary: matched={result.MatchedCount}, unmatched={result.UnmatchedCount}, consumedReferenceRows={result.MatchedCount}.");

            return result.Entries
                .Select(entry => bundlesByIndex[entry.Row.OriginalIndex]);
        }

        /// <summary>
        /// Describes each field by its 1-based position, the same number used as the cell Id. Only
        /// the YesNo and FunctionEnum value kinds are carried over, and all others are reported as
        /// Unknown.
        /// </summary>
        private static List<RowSignatureField> CreateRowSignatureFields(FlowTable.Table table)
        {
            if (table?.Fields == null)
            {
                return new List<RowSignatureField>();
            }

            var result = new List<RowSignatureField>(table.Fields.Count);
            for (int i = 0; i < table.Fields.Count; i++)
            {
                FlowTable.TableField field = table.Fields[i];
                RowSignatureFieldValueKind valueKind = RowSignatureFieldValueKind.Unknown;
                if (field?.ValueKind == FlowTable.FlowParameterValueKind.YesNo)
                {
                    valueKind = RowSignatureFieldValueKind.YesNo;
                }
                else if (field?.ValueKind == FlowTable.FlowParameterValueKind.FunctionEnum)
                {
                    valueKind = RowSignatureFieldValueKind.FunctionEnum;
                }

                result.Add(new RowSignatureField(
                    i + 1,
                    valueKind));
            }

            return result;
        }

        private static List<RowSignatureRow> CreateRowSignatureRows(IList<RowBundle> bundles)
        {
            if (bundles == null)
            {
                return new List<RowSignatureRow>();
            }

            var result = new List<RowSignatureRow>(bundles.Count);
            foreach (RowBundle bundle in bundles)
            {
                // Cell text is keyed by cell Id; when several cells share an Id the first one
                // wins, and null content becomes an empty string. Unlike GetCellContent, the text
                // is not trimmed.
                Dictionary<int, string> values = bundle?.Row?.Cells == null
                    ? null
                    : bundle.Row.Cells
                        .Where(cell => cell != null)
                        .GroupBy(cell => cell.Id)
                        .ToDictionary(group => group.Key, group => group.First().Content ?? string.Empty);

                if (values == null)
                {
                    values = new Dictionary<int, string>();
                }

                result.Add(new RowSignatureRow(
                    bundle?.OriginalIndex ?? -1,
                    bundle?.TableElement?.ElementId?.Value ?? long.MinValue,
                    values));
            }

            return result;
        }

        /// <summary>
        /// Settings are applied in ascending Position, and the stable OrderBy keeps list order for
        /// equal positions. Settings whose field cannot be located are dropped, so the rule count
        /// can be smaller than the settings count.
        /// </summary>
        private static IList<ScheduleSortRule> BuildRules(FlowTable.Table table)
        {
            var result = new List<ScheduleSortRule>();

            IList<FlowTable.ScheduleSortSetting> settings = table?.RetrievedSortSettings;
            if (settings == null || settings.Count == 0)
            {
                return result;
            }

            foreach (FlowTable.ScheduleSortSetting setting in settings.OrderBy(s => s.Position))
            {
                int columnIndex = FindFieldColumnIndex(
                    table,
                    setting.FieldId,
                    setting.ParameterId?.Value,
                    setting.FieldName,
                    setting.ColumnHeading);
                if (columnIndex <= 0)
                {
                    continue;
                }

                result.Add(new ScheduleSortRule(columnIndex, setting.Descending));
            }

            return result;
        }

        /// <summary>
        /// Used only for type exports without usable rules. Prefers the pair of columns in
        /// familyCol and typeCol, then the single combinedCol, and otherwise sorts by element id.
        /// Each column is located by the field's parameter id.
        /// </summary>
        private static IEnumerable<RowBundle> OrderTypeFallback(
            IList<RowBundle> bundles,
            FlowTable.Table table)
        {
            int familyCol = FindFieldColumnIndex(table, -1002002L);
            int typeCol = FindFieldColumnIndex(table, -1002050L);
            int combinedCol = FindFieldColumnIndex(table, -1002052L);
            if (familyCol > 0 && typeCol > 0)
            {
                return bundles
                    .OrderBy(bundle => GetCellContent(bundle.Row, familyCol), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(bundle => GetCellContent(bundle.Row, typeCol), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                    .ThenBy(bundle => bundle.OriginalIndex);
            }

            if (combinedCol > 0)
            {
                return bundles
                    .OrderBy(bundle => GetCellContent(bundle.Row, combinedCol), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                    .ThenBy(bundle => bundle.OriginalIndex);
            }

            return bundles
                .OrderBy(bundle => bundle.TableElement?.ElementId?.Value ?? long.MinValue)
                .ThenBy(bundle => bundle.OriginalIndex);
        }

        private static int FindFieldColumnIndex(FlowTable.Table table, long parameterId)
        {
            return FindFieldColumnIndex(table, null, parameterId, null, null);
        }

        /// <summary>
        /// Locates a field by trying, in order, field id, parameter id, field name and column
        /// heading. The first criterion with a match decides, and within it the first matching
        /// field wins. Returns the 1-based position, or -1 when nothing matches or the table has no
        /// fields. Name and heading comparisons ignore case in the current culture.
        /// </summary>
        private static int FindFieldColumnIndex(
            FlowTable.Table table,
            int? fieldId,
            long? parameterId,
            string fieldName,
            string columnHeading)
        {
            if (table?.Fields == null)
            {
                return -1;
            }

            if (fieldId.HasValue)
            {
                for (int i = 0; i < table.Fields.Count; i++)
                {
                    if (table.Fields[i] != null && table.Fields[i].Id == fieldId.Value)
                    {
                        return i + 1;
                    }
                }
            }

            if (parameterId.HasValue)
            {
                for (int i = 0; i < table.Fields.Count; i++)
                {
                    if (table.Fields[i]?.ParameterId?.Value == parameterId.Value)
                    {
                        return i + 1;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(fieldName))
            {
                for (int i = 0; i < table.Fields.Count; i++)
                {
                    if (string.Equals(table.Fields[i]?.Name, fieldName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return i + 1;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(columnHeading))
            {
                for (int i = 0; i < table.Fields.Count; i++)
                {
                    if (string.Equals(table.Fields[i]?.DisplayName, columnHeading, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return i + 1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// A column index of zero or less, or no cell with that Id, yields an empty string.
        /// </summary>
        private static string GetCellContent(FlowTable.TableRow row, int columnIndex)
        {
            if (row?.Cells == null || columnIndex <= 0)
            {
                return string.Empty;
            }

            return row.Cells
                .FirstOrDefault(c => c != null && c.Id == columnIndex)?.Content?.Trim()
                ?? string.Empty;
        }

        /// <summary>
        /// Ids run from 1 by list position, and a null row still uses up its number, so the row
        /// after it is numbered as if it were there. Each cell gets the new RowId and a reference
        /// back to its row.
        /// </summary>
        private static void RenumberRows(IList<FlowTable.TableRow> rows)
        {
            if (rows == null)
            {
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                FlowTable.TableRow row = rows[i];
                if (row == null)
                {
                    continue;
                }

                int rowIndex = i + 1;
                row.Id = rowIndex;

                if (row.Cells == null)
                {
                    continue;
                }

                foreach (FlowTable.TableCell cell in row.Cells.Where(c => c != null))
                {
                    cell.RowId = rowIndex;
                    cell.TableRow = row;
                }
            }
        }

        /// <summary>
        /// Holds the four values from the same pairing position so that sorting never separates an
        /// element from its row.
        /// </summary>
        private sealed class RowBundle
        {
            public RowBundle(
                int originalIndex,
                Autodesk.Revit.DB.Element revitElement,
                FlowTable.TableElement tableElement,
                FlowTable.TableRow row)
            {
                OriginalIndex = originalIndex;
                RevitElement = revitElement;
                TableElement = tableElement;
                Row = row;
            }

            public int OriginalIndex { get; }

            public Autodesk.Revit.DB.Element RevitElement { get; }

            public FlowTable.TableElement TableElement { get; }

            public FlowTable.TableRow Row { get; }
        }

        /// <summary>
        /// One sort level: a 1-based field column matching cell Ids, and its direction.
        /// </summary>
        private sealed class ScheduleSortRule
        {
            public ScheduleSortRule(int columnIndex, bool descending)
            {
                ColumnIndex = columnIndex;
                Descending = descending;
            }

            public int ColumnIndex { get; }

            public bool Descending { get; }
        }
    }
}
