/*
 * Puts schedule rows in the order of a reference table by matching text signatures built from
 * chosen columns. ResolveMatchColumns picks the columns. OrderByReferenceRowsStrict then turns
 * each reference row and each live row into a signature with the same normalization, and pairs
 * them first come, first served. A matched row takes its reference row's index as its sort
 * position. Unmatched rows follow after every reference position, in input order. The small
 * classes carry the inputs (field kinds, row cells) and the result with its matched and unmatched
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    internal sealed class RowSignatureField
    {
        public RowSignatureField(int columnIndex, RowSignatureFieldValueKind valueKind)
        {
            ColumnIndex = columnIndex;
            ValueKind = valueKind;
        }

        public int ColumnIndex { get; }
        public RowSignatureFieldValueKind ValueKind { get; }
    }

    internal sealed class RowSignatureRow
    {
        /// <summary>
        /// Cells is keyed by the column index itself, while reference rows are plain lists read at
        /// index minus one. A null map becomes an empty one.
        /// </summary>
        public RowSignatureRow(int originalIndex, long elementId, IReadOnlyDictionary<int, string> cells)
        {
            OriginalIndex = originalIndex;
            ElementId = elementId;
            Cells = cells ?? new Dictionary<int, string>();
        }

        public int OriginalIndex { get; }
        public long ElementId { get; }
        public IReadOnlyDictionary<int, string> Cells { get; }
    }

    internal sealed class StrictRowSortEntry
    {
        public StrictRowSortEntry(RowSignatureRow row, int sortPosition, bool matched, int? referenceIndex)
        {
            Row = row;
            SortPosition = sortPosition;
            Matched = matched;
            ReferenceIndex = referenceIndex;
        }

        public RowSignatureRow Row { get; }
        public int SortPosition { get; }
        public bool Matched { get; }
        public int? ReferenceIndex { get; }
    }

    internal sealed class StrictRowSortResult
    {
        public StrictRowSortResult(IReadOnlyList<StrictRowSortEntry> entries, int matchedCount)
        {
            Entries = entries ?? Array.Empty<StrictRowSortEntry>();
            MatchedCount = matchedCount;
            UnmatchedCount = Entries.Count - matchedCount;
        }

        public IReadOnlyList<StrictRowSortEntry> Entries { get; }
        public int MatchedCount { get; }
        public int UnmatchedCount { get; }
    }

    internal static class RowSignatureSortCore
    {
        public static List<int> ResolveMatchColumns(
            IReadOnlyList<RowSignatureField> fields,
            IReadOnlyList<RowSignatureRow> rows,
            IReadOnlyList<IReadOnlyList<string>> referenceRows,
            IReadOnlyList<int> preferredColumns)
        {
            // Columns below 3 are never matched. Duplicates are dropped with first-seen order
            // kept, and a null list counts as empty.
            var preferred = preferredColumns?
                .Where(columnIndex => columnIndex >= 3)
                .Distinct()
                .ToList() ?? new List<int>();

            if (preferred.Count > 0) return preferred;

            // Width is the larger of the highest live cell key and the longest reference row, each
            // defaulting to 2. For example, keys up to 6 and reference rows of length 5 give
            // columns 3 to 6, while a width of 2 gives an empty result.
            int maxColumns = Math.Max(
                rows?.Where(row => row is not null).SelectMany(row => row.Cells?.Keys ?? Enumerable.Empty<int>()).DefaultIfEmpty(2).Max() ?? 2,
                referenceRows?.Where(row => row is not null).Select(row => row.Count).DefaultIfEmpty(2).Max() ?? 2);

            var result = new List<int>();
            for (int columnIndex = 3; columnIndex <= maxColumns; columnIndex++)
            {
                if (IsLocaleVariantFallbackColumn(fields, columnIndex)) continue;
                result.Add(columnIndex);
            }

            // If every candidate was a YesNo or FunctionEnum column, all candidates are used after
            // all rather than matching on nothing.
            if (result.Count == 0)
            {
                for (int columnIndex = 3; columnIndex <= maxColumns; columnIndex++)
                {
                    result.Add(columnIndex);
                }
            }

            return result;
        }

        /// <summary>
        /// Example: reference signatures A, B, A give the queues A=[0,2] and B=[1]. Live rows A, C,
        /// A, A get positions 0, 3 (first unmatched, after the three reference slots), 2 and 4 (A's
        /// queue is used up). The output order is therefore input rows 1, 3, 2, 4.
        /// </summary>
        public static StrictRowSortResult OrderByReferenceRowsStrict(
            IReadOnlyList<RowSignatureRow> rows,
            IReadOnlyList<IReadOnlyList<string>> referenceRows,
            IReadOnlyList<int> matchColumns)
        {
            if (rows is null || rows.Count == 0)
                return new StrictRowSortResult(Array.Empty<StrictRowSortEntry>(), 0);

            // Without a reference, rows keep their OriginalIndex order and all of them count as
            // unmatched.
            if (referenceRows is null || referenceRows.Count == 0)
            {
                return new StrictRowSortResult(
                    rows.OrderBy(row => row.OriginalIndex).Select((row, index) => new StrictRowSortEntry(row, index, false, null)).ToArray(),
                    0);
            }

            // Each queue holds the reference indexes that share a signature, in ascending order,
            // so duplicate signatures pair off in order.
            var referenceMatches = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);

            for (int referenceIndex = 0; referenceIndex < referenceRows.Count; referenceIndex++)
            {
                var signature = BuildReferenceRowSignature(referenceRows[referenceIndex], matchColumns);
                // Blank signatures, such as a single match column whose cell is empty, are never
                // offered for matching.
                if (string.IsNullOrWhiteSpace(signature)) continue;

                if (!referenceMatches.TryGetValue(signature, out var queue))
                {
                    queue = new Queue<int>();
                    referenceMatches[signature] = queue;
                }

                queue.Enqueue(referenceIndex);
            }

            // Unmatched positions start at the reference count, so they never collide with a
            // matched reference index and always sort after every matched row.
            int unmatchedBase = referenceRows.Count;
            int unmatchedIndex = 0;
            int matchedCount = 0;
            var entries = new List<StrictRowSortEntry>(rows.Count);

            foreach (var row in rows)
            {
                var signature = BuildRowSignature(row, matchColumns);
                if (!string.IsNullOrWhiteSpace(signature) &&
                    referenceMatches.TryGetValue(signature, out var queue) &&
                    queue.Count > 0)
                {
                    var referenceIndex = queue.Dequeue();
                    entries.Add(new StrictRowSortEntry(row, referenceIndex, true, referenceIndex));
                    matchedCount++;
                    continue;
                }

                var sortPosition = unmatchedBase + unmatchedIndex;
                entries.Add(new StrictRowSortEntry(row, sortPosition, false, null));
                unmatchedIndex++;
            }

            // Sort positions are all distinct, so the first key alone fixes the order.
            var ordered = entries
                .OrderBy(entry => entry.SortPosition)
                .ThenBy(entry => entry.Row.ElementId)
                .ThenBy(entry => entry.Row.OriginalIndex)
                .ToArray();

            return new StrictRowSortResult(ordered, matchedCount);
        }

        /// <summary>
        /// YesNo and FunctionEnum columns are left out of the default match set. Columns with no
        /// field entry, or a null field list, stay in.
        /// </summary>
        private static bool IsLocaleVariantFallbackColumn(IReadOnlyList<RowSignatureField> fields, int columnIndex)
        {
            if (fields is null || columnIndex <= 0) return false;
            var candidate = fields.FirstOrDefault(candidate => candidate is not null && candidate.ColumnIndex == columnIndex);
            if (candidate is null) return false;

            return candidate.ValueKind == RowSignatureFieldValueKind.YesNo || candidate.ValueKind == RowSignatureFieldValueKind.FunctionEnum;
        }

        /// <summary>
        /// Reads each 1-based match column at index minus one. Columns beyond the row's length
        /// count as empty, so short reference rows still yield a signature of full width.
        /// </summary>
        private static string BuildReferenceRowSignature(IReadOnlyList<string> row, IReadOnlyList<int> matchColumns)
        {
            if (row is null || row.Count == 0 || matchColumns is null || matchColumns.Count == 0) return string.Empty;

            var values = matchColumns
                .Select(columnIndex =>
                {
                    int zeroBasedIndex = columnIndex - 1;
                    return NormalizeCellValue(
                        zeroBasedIndex >= 0 && zeroBasedIndex < row.Count ? row[zeroBasedIndex] : string.Empty);
                });

            // Values are joined with a control character that ordinary cell text is unlikely to
            // hold, so 'A B' + 'C' and 'A' + 'B C' stay distinct.
            return string.Join("\u001F", values);
        }

        private static string BuildRowSignature(RowSignatureRow row, IReadOnlyList<int> matchColumns)
        {
            // Looks up the Cells map by column index directly. Missing keys count as empty, as
            // they do for reference rows.
            if (row?.Cells is null || row.Cells.Count == 0 || matchColumns is null || matchColumns.Count == 0) return string.Empty;

            var values = matchColumns.Select(columnIndex => NormalizeCellValue(GetCellContent(row, columnIndex)));
            return string.Join("\u001F", values);
        }

        private static string GetCellContent(RowSignatureRow row, int columnIndex)
        {
            if (row?.Cells is null || columnIndex <= 0) return string.Empty;
            if (!row.Cells.TryGetValue(columnIndex, out var value)) return string.Empty;

            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Trims, collapses each whitespace run to one space and upper-cases with the invariant
        /// culture, so '  ab\t\t c ' becomes 'AB C'. Null or all-whitespace input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeCellValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            var builder = new System.Text.StringBuilder(trimmed.Length);
            bool lastWhitespace = false;

            foreach (var ch in trimmed)
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!lastWhitespace)
                        builder.Append(' ');
                    lastWhitespace = true;
                    continue;
                }

                builder.Append(char.ToUpperInvariant(ch));
                lastWhitespace = false;
            }

            return builder.ToString();
        }
    }
}
