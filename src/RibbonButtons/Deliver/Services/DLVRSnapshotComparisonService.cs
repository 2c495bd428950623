/*
 * Compares two schedule export snapshots and builds a row-by-row diff with per-status counts, row
 * lists and settings warnings. Compare flags fingerprint or mode differences as warnings and picks
 * itemized or grouped pairing; if the two snapshot modes differ it stops with no row diffs.
 * Otherwise it pairs data rows and structural non-data rows separately, merges them, sorts them by
 * row position and numbers the output order. Itemized data rows pair by element id, then by a
 * greedy family/type similarity fallback; grouped rows pair by persisted identity; structural rows
 * pair by composed role keys. Every pair gets cell diffs, by column position or, when the field
 * layout changed, by field key, and all helpers are static with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRSnapshotComparisonService
    {
        /// <summary>
        /// Entry point; each call builds a fresh result. With either snapshot null it returns a
        /// result carrying only the intent, with no diffs, counts or warnings.
        /// </summary>
        public DLVRComparisonResult Compare(
            DLVRExportSnapshot previous,
            DLVRExportSnapshot current,
            DLVRComparisonIntent comparisonIntent = DLVRComparisonIntent.DataDelivery)
        {
            var result = new DLVRComparisonResult
            {
                ComparisonIntent = comparisonIntent
            };

            if (previous == null || current == null)
            {
                return result;
            }

            // Fingerprints are compared with string equality, so a null and an empty fingerprint
            // count as different here, while the warning builder treats them as equal.
            result.ComparisonBasisChanged =
                previous.ScheduleFingerprint != current.ScheduleFingerprint ||
                previous.FieldFingerprint != current.FieldFingerprint ||
                previous.SortGroupFingerprint != current.SortGroupFingerprint ||
                previous.FilterFingerprint != current.FilterFingerprint ||
                previous.ItemizationMode != current.ItemizationMode ||
                previous.ComparisonMode != current.ComparisonMode;

            // The flag does not stop the comparison; it only adds the warnings, and rows are still
            // paired under the current settings.
            if (result.ComparisonBasisChanged)
            {
                result.Warnings.AddRange(BuildSettingsChangeWarnings(previous, current));
            }

            // The pairing label set here is replaced when the snapshot modes conflict just below.
            DLVRSnapshotMode mode = ResolveMode(previous, current);
            result.PairingMode = mode == DLVRSnapshotMode.Itemized ? "Itemized" : "NotItemized";

            // Both snapshots are non-null at this point, so this compares the two SnapshotMode
            // values directly. On a mismatch the result keeps its warnings but has empty row diffs
            // and zero counts.
            if ((previous?.SnapshotMode ?? mode) != (current?.SnapshotMode ?? mode))
            {
                result.Warnings.Add($"Snapshot modes differ: previous='{previous?.SnapshotMode}', current='{current?.SnapshotMode}'. Comparison is unsafe.");
                result.PairingMode = "IncompatibleSnapshotMode";
                return result;
            }

            // Null and empty field fingerprints are treated as equal here. The flag makes
            // BuildCellDiffs match cells by field key rather than by column position.
            bool fieldStructureChanged = !string.Equals(previous.FieldFingerprint ?? string.Empty, current.FieldFingerprint ?? string.Empty, StringComparison.Ordinal);

            var dataDiffs = mode == DLVRSnapshotMode.Itemized
                ? CompareItemized(previous, current, fieldStructureChanged, comparisonIntent)
                : CompareNotItemized(previous, current, fieldStructureChanged);

            // Structural rows are paired independently of the data rows and are never used by the
            // family/type fallback.
            var nonDataDiffs = CompareGroupedNonDataRows(previous, current, fieldStructureChanged);

            // Sorts on the old row index when a row has one, else the new index. Example: a pair
            // at old 5/new 7 sorts at 5, ahead of an added row at new 6. Old and new positions
            // share one axis, and data and structural rows interleave by position.
            result.RowDiffs = dataDiffs
                .Concat(nonDataDiffs)
                .OrderBy(d => d.OldRow?.RowIndex ?? d.NewRow?.RowIndex ?? int.MaxValue)
                .ThenBy(d => d.OldRow?.RowIndex ?? int.MaxValue)
                .ThenBy(d => d.NewRow?.RowIndex ?? int.MaxValue)
                .ToList();

            // Counters are only incremented, so this relies on the result being newly created
            // above with zero counts.
            CountStatuses(result);
            // Added and changed rows report the current-snapshot row, and removed rows report the
            // previous-snapshot row.
            result.AddedRows = result.RowDiffs
                .Where(d => d.Status == DLVRRowCompareStatus.Added)
                .Select(d => d.NewRow)
                .Where(r => r != null)
                .ToList();
            result.RemovedRows = result.RowDiffs
                .Where(d => d.Status == DLVRRowCompareStatus.Deleted)
                .Select(d => d.OldRow)
                .Where(r => r != null)
                .ToList();
            result.ChangedRows = result.RowDiffs
                .Where(d => d.Status == DLVRRowCompareStatus.Changed)
                .Select(d => d.NewRow)
                .Where(r => r != null)
                .ToList();

            // Output order is numbered only after the final sort, so it matches the RowDiffs order
            // exactly.
            for (int i = 0; i < result.RowDiffs.Count; i++)
            {
                result.RowDiffs[i].OutputOrderIndex = i;
            }

            return result;
        }

        /// <summary>
        /// Pairs itemized data rows in three stages: exact element id, then the family/type
        /// fallback on what is left (skipped for ElementAudit intent), and finally the leftovers as
        /// deleted or added rows.
        /// </summary>
        private static List<DLVRRowDiff> CompareItemized(
            DLVRExportSnapshot previous,
            DLVRExportSnapshot current,
            bool fieldStructureChanged,
            DLVRComparisonIntent comparisonIntent)
        {
            var oldRows = GetDataRows(previous);
            var newRows = GetDataRows(current);
            var diffs = new List<DLVRRowDiff>();

            // Each element id maps to a queue of new-row indexes in RowIndex order. Rows without
            // an element id get no queue and can only pair through the fallback.
            var waitingByElementId = new Dictionary<int, Queue<int>>();
            for (int i = 0; i < newRows.Count; i++)
            {
                int? newElementId = newRows[i]?.ElementIdInteger;
                if (!newElementId.HasValue)
                {
                    continue;
                }

                int elementId = newElementId.Value;
                if (!waitingByElementId.TryGetValue(elementId, out var queue))
                {
                    queue = new Queue<int>();
                    waitingByElementId[elementId] = queue;
                }

                queue.Enqueue(i);
            }

            var consumedNew = new HashSet<int>();
            var unmatchedOldIndexes = new List<int>();
            var unmatchedNewIndexes = Enumerable.Range(0, newRows.Count).ToList();

            // Old rows are walked in RowIndex order, so duplicate ids pair in order. Example: id
            // 42 on old rows a, b and new rows x, y gives a–x and b–y; a third old row with id 42
            // goes unmatched.
            for (int oldIndex = 0; oldIndex < oldRows.Count; oldIndex++)
            {
                var oldRow = oldRows[oldIndex];
                int? elementId = oldRow?.ElementIdInteger;
                if (elementId == null || !waitingByElementId.TryGetValue(elementId.Value, out var waiting) || waiting.Count == 0)
                {
                    unmatchedOldIndexes.Add(oldIndex);
                    continue;
                }

                // Removing the index from the unmatched list keeps it out of the fallback and out
                // of the added rows.
                int newIndex = waiting.Dequeue();
                consumedNew.Add(newIndex);
                unmatchedNewIndexes.Remove(newIndex);
                diffs.Add(BuildPairedDiff(
                    oldRow,
                    newRows[newIndex],
                    DLVRRowPairingConfidence.ExactElementIdentity,
                    fieldStructureChanged,
                    "ElementId",
                    "ElementIdInteger matched.",
                    SnapshotListIndex(previous, oldRow),
                    SnapshotListIndex(current, newRows[newIndex])));
            }

            // Deeper conservative fallback for itemized rows that were recreated by Revit.
            var fallbackPairs = comparisonIntent == DLVRComparisonIntent.ElementAudit
                ? new List<FallbackPair>()
                : PairUnmatchedRows(oldRows, newRows, unmatchedOldIndexes, unmatchedNewIndexes);
            var pairedOld = new HashSet<int>();
            var pairedNew = new HashSet<int>();

            // Fallback pairs are marked StrongSemanticMatch and carry their score. Under
            // ElementAudit the list is empty, so every row without an id match ends up as deleted
            // or added.
            foreach (var pair in fallbackPairs)
            {
                pairedOld.Add(pair.OldIndex);
                pairedNew.Add(pair.NewIndex);
                var oldRow = oldRows[pair.OldIndex];
                var newRow = newRows[pair.NewIndex];
                var diff = BuildPairedDiff(
                    oldRow,
                    newRow,
                    DLVRRowPairingConfidence.StrongSemanticMatch,
                    fieldStructureChanged,
                    "ItemizedRecreatedByFamilyTypeClosestValues",
                    pair.Reason,
                    SnapshotListIndex(previous, oldRow),
                    SnapshotListIndex(current, newRow));
                diff.SimilarityScore = pair.SimilarityScore;
                diffs.Add(diff);
            }

            // Old rows left unpaired by both stages become deleted diffs, and new rows left
            // unpaired become added diffs below.
            foreach (int oldIndex in unmatchedOldIndexes.Where(i => !pairedOld.Contains(i)))
            {
                diffs.Add(BuildDeletedDiff(oldRows[oldIndex], SnapshotListIndex(previous, oldRows[oldIndex])));
            }

            foreach (int newIndex in unmatchedNewIndexes.Where(i => !pairedNew.Contains(i)))
            {
                diffs.Add(BuildAddedDiff(newRows[newIndex], SnapshotListIndex(current, newRows[newIndex])));
            }

            return diffs
                .OrderBy(d => d.NewRow?.RowIndex ?? d.OldRow?.RowIndex ?? int.MaxValue)
                .ThenBy(d => d.OldRow?.RowIndex ?? int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Pairs grouped data rows only through the identity persisted on each row. A row with a
        /// blank Identity never pairs and is reported as deleted or added.
        /// </summary>
        private static List<DLVRRowDiff> CompareNotItemized(
            DLVRExportSnapshot previous,
            DLVRExportSnapshot current,
            bool fieldStructureChanged)
        {
            var oldRows = GetDataRows(previous);
            var newRows = GetDataRows(current);
            var diffs = new List<DLVRRowDiff>();

            // Identities are compared ordinally and case-sensitively. Duplicate identities pair in
            // row order through the queue, just as element ids do in itemized mode.
            var waiting = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            for (int i = 0; i < newRows.Count; i++)
            {
                string identity = ResolveRowIdentity(newRows[i], DLVRSnapshotMode.NotItemized);
                if (string.IsNullOrWhiteSpace(identity))
                {
                    continue;
                }

                if (!waiting.TryGetValue(identity, out var queue))
                {
                    queue = new Queue<int>();
                    waiting[identity] = queue;
                }

                queue.Enqueue(i);
            }

            var consumedNew = new HashSet<int>();
            foreach (var oldRow in oldRows)
            {
                string identity = ResolveRowIdentity(oldRow, DLVRSnapshotMode.NotItemized);
                if (!string.IsNullOrWhiteSpace(identity) && waiting.TryGetValue(identity, out var queue) && queue.Count > 0)
                {
                    int newIndex = queue.Dequeue();
                    consumedNew.Add(newIndex);
                    diffs.Add(BuildPairedDiff(
                        oldRow,
                        newRows[newIndex],
                        DLVRRowPairingConfidence.StrongSemanticMatch,
                        fieldStructureChanged,
                        "NotItemizedRowId",
                        "Persisted RowId identity matched.",
                        SnapshotListIndex(previous, oldRow),
                        SnapshotListIndex(current, newRows[newIndex])));
                }
                else
                {
                    diffs.Add(BuildDeletedDiff(oldRow, SnapshotListIndex(previous, oldRow)));
                }
            }

            // Any new row that no old row consumed, including every new row with a blank identity,
            // becomes an added diff.
            for (int i = 0; i < newRows.Count; i++)
            {
                if (!consumedNew.Contains(i))
                {
                    diffs.Add(BuildAddedDiff(newRows[i], SnapshotListIndex(current, newRows[i])));
                }
            }

            return diffs
                .OrderBy(d => d.NewRow?.RowIndex ?? d.OldRow?.RowIndex ?? int.MaxValue)
                .ThenBy(d => d.OldRow?.RowIndex ?? int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Pairs title, header, footer, group and blank rows by the keys from
        /// ResolveNonDataIdentity, with the same queue scheme as grouped data rows. The result is
        /// left unsorted because Compare sorts the merged list.
        /// </summary>
        private static List<DLVRRowDiff> CompareGroupedNonDataRows(
            DLVRExportSnapshot previous,
            DLVRExportSnapshot current,
            bool fieldStructureChanged)
        {
            var oldRows = GetComparableNonDataRows(previous);
            var newRows = GetComparableNonDataRows(current);
            var diffs = new List<DLVRRowDiff>();

            var waiting = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            for (int i = 0; i < newRows.Count; i++)
            {
                string identity = ResolveNonDataIdentity(newRows[i]);
                if (string.IsNullOrWhiteSpace(identity))
                {
                    continue;
                }

                if (!waiting.TryGetValue(identity, out var queue))
                {
                    queue = new Queue<int>();
                    waiting[identity] = queue;
                }

                queue.Enqueue(i);
            }

            var consumedNew = new HashSet<int>();
            foreach (var oldRow in oldRows)
            {
                string identity = ResolveNonDataIdentity(oldRow);
                if (!string.IsNullOrWhiteSpace(identity) && waiting.TryGetValue(identity, out var queue) && queue.Count > 0)
                {
                    int newIndex = queue.Dequeue();
                    consumedNew.Add(newIndex);
                    diffs.Add(BuildPairedDiff(
                        oldRow,
                        newRows[newIndex],
                        DLVRRowPairingConfidence.StrongSemanticMatch,
                        fieldStructureChanged,
                        "StructuralIdentity",
                        "Structural role/group identity matched.",
                        SnapshotListIndex(previous, oldRow),
                        SnapshotListIndex(current, newRows[newIndex])));
                }
                else
                {
                    diffs.Add(BuildDeletedDiff(oldRow, SnapshotListIndex(previous, oldRow)));
                }
            }

            for (int i = 0; i < newRows.Count; i++)
            {
                if (!consumedNew.Contains(i))
                {
                    diffs.Add(BuildAddedDiff(newRows[i], SnapshotListIndex(current, newRows[i])));
                }
            }

            return diffs;
        }

        /// <summary>
        /// Gives the row's position in the snapshot's full Rows list, including non-data rows,
        /// rather than its position in the filtered lists. If the row is not found there, it falls
        /// back to RowIndex. It returns null for a null row or a snapshot without Rows.
        /// </summary>
        private static int? SnapshotListIndex(DLVRExportSnapshot snapshot, DLVRExportSnapshotRow row)
        {
            if (snapshot?.Rows == null || row == null)
            {
                return null;
            }

            int index = snapshot.Rows.IndexOf(row);
            if (index >= 0)
            {
                return index;
            }

            return row.RowIndex;
        }

        /// <summary>
        /// Builds candidate pairs among unmatched itemized rows, then picks them greedily. A
        /// candidate needs both rows to have a complete family and type, equal after upper-case
        /// normalization, and a ScoreRows score of at least 0.6. Every old row is tried against
        /// every new row.
        /// </summary>
        private static List<FallbackPair> PairUnmatchedRows(
            IList<DLVRExportSnapshotRow> oldRows,
            IList<DLVRExportSnapshotRow> newRows,
            IList<int> oldUnmatched,
            IList<int> newUnmatched)
        {
            var candidates = new List<FallbackCandidate>();

            foreach (int oldIndex in oldUnmatched)
            {
                var oldRow = oldRows[oldIndex];
                // Rows whose family or type cannot be resolved are skipped here and stay
                // unmatched.
                var oldAnchor = ResolveFamilyType(oldRow);
                if (!oldAnchor.IsComplete)
                {
                    continue;
                }

                foreach (int newIndex in newUnmatched)
                {
                    var newRow = newRows[newIndex];
                    var newAnchor = ResolveFamilyType(newRow);
                    if (!newAnchor.IsComplete)
                    {
                        continue;
                    }

                    if (!string.Equals(oldAnchor.Family, newAnchor.Family, StringComparison.Ordinal) ||
                        !string.Equals(oldAnchor.Type, newAnchor.Type, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var score = ScoreRows(oldRow, newRow);
                    // Candidates scoring below 0.6 are dropped outright, so such rows can only end
                    // up as deleted or added.
                    if (score.Score < 0.6)
                    {
                        continue;
                    }

                    bool sameGroup = SameGroupBucket(oldRow, newRow);
                    candidates.Add(new FallbackCandidate
                    {
                        OldIndex = oldIndex,
                        NewIndex = newIndex,
                        Score = score.Score,
                        ChangedValues = score.ChangedValues,
                        ComparedValues = score.ComparedValues,
                        SameGroup = sameGroup,
                        Family = oldAnchor.Family,
                        Type = oldAnchor.Type
                    });
                }
            }

            // usedOld and usedNew ensure that each row joins at most one fallback pair.
            var pairs = new List<FallbackPair>();
            var usedOld = new HashSet<int>();
            var usedNew = new HashSet<int>();

            // Ranking: higher score first, then same group bucket (true sorts first when
            // descending), then fewer changed values, then earlier old row.
            foreach (var candidate in candidates
                         .OrderByDescending(c => c.Score)
                         .ThenByDescending(c => c.SameGroup)
                         .ThenBy(c => c.ChangedValues)
                         .ThenBy(c => oldRows[c.OldIndex]?.RowIndex ?? int.MaxValue))
            {
                if (usedOld.Contains(candidate.OldIndex) || usedNew.Contains(candidate.NewIndex))
                {
                    continue;
                }

                // A candidate is refused when an alternative still open on the same old or new row
                // ties with it. Example: A(old1,new1) and B(old1,new2) tie; A is skipped because
                // of B, and B because of A. Row old1 is then left unpaired, though a lower-ranked
                // candidate may still claim new1 or new2.
                bool ambiguousWithOldAlternative = candidates.Any(c => c.OldIndex == candidate.OldIndex && c.NewIndex != candidate.NewIndex && !usedNew.Contains(c.NewIndex) && IsTie(candidate, c));
                bool ambiguousWithNewAlternative = candidates.Any(c => c.NewIndex == candidate.NewIndex && c.OldIndex != candidate.OldIndex && !usedOld.Contains(c.OldIndex) && IsTie(candidate, c));
                if (ambiguousWithOldAlternative || ambiguousWithNewAlternative)
                {
                    continue;
                }

                usedOld.Add(candidate.OldIndex);
                usedNew.Add(candidate.NewIndex);
                // The reason text uses the invariant culture with up to three decimals, so a score
                // of 0.83333 appears as 0.833.
                pairs.Add(new FallbackPair
                {
                    OldIndex = candidate.OldIndex,
                    NewIndex = candidate.NewIndex,
                    SimilarityScore = candidate.Score,
                    Reason = $"Family/Type matched; score={candidate.Score.ToString("0.###", CultureInfo.InvariantCulture)}; changedValues={candidate.ChangedValues}; comparedValues={candidate.ComparedValues}; sameGroup={candidate.SameGroup}."
                });
            }

            return pairs;
        }

        /// <summary>
        /// Builds a paired diff whose status is Changed if any cell diff is changed. A pair with no
        /// comparable cells at all is reported as Unchanged. Null method and reason strings become
        /// empty.
        /// </summary>
        private static DLVRRowDiff BuildPairedDiff(
            DLVRExportSnapshotRow oldRow,
            DLVRExportSnapshotRow newRow,
            DLVRRowPairingConfidence confidence,
            bool fieldStructureChanged,
            string pairingMethod,
            string pairingReason,
            int? oldListIndex,
            int? newListIndex)
        {
            var cellDiffs = BuildCellDiffs(oldRow, newRow, fieldStructureChanged);
            bool changed = cellDiffs.Any(c => c.IsChanged);

            return new DLVRRowDiff
            {
                OldRow = oldRow,
                NewRow = newRow,
                OldListIndex = oldListIndex,
                NewListIndex = newListIndex,
                Status = changed ? DLVRRowCompareStatus.Changed : DLVRRowCompareStatus.Unchanged,
                PairingConfidence = confidence,
                CellDiffs = cellDiffs,
                Message = changed ? "Row values changed." : "Row values unchanged.",
                PairingMethod = pairingMethod ?? string.Empty,
                PairingReason = pairingReason ?? string.Empty
            };
        }

        /// <summary>
        /// Added diffs have no old row, no old index and no cell diffs.
        /// </summary>
        private static DLVRRowDiff BuildAddedDiff(DLVRExportSnapshotRow row, int? newListIndex)
        {
            return new DLVRRowDiff
            {
                OldRow = null,
                NewRow = row,
                OldListIndex = null,
                NewListIndex = newListIndex,
                Status = DLVRRowCompareStatus.Added,
                PairingConfidence = DLVRRowPairingConfidence.UnpairedAdded,
                CellDiffs = new List<DLVRCellDiff>(),
                Message = "Added row.",
                PairingMethod = "UnpairedCurrent",
                PairingReason = "No matching previous snapshot row."
            };
        }

        /// <summary>
        /// Deleted diffs mirror added ones, with only the old row and old index set.
        /// </summary>
        private static DLVRRowDiff BuildDeletedDiff(DLVRExportSnapshotRow row, int? oldListIndex)
        {
            return new DLVRRowDiff
            {
                OldRow = row,
                NewRow = null,
                OldListIndex = oldListIndex,
                NewListIndex = null,
                Status = DLVRRowCompareStatus.Deleted,
                PairingConfidence = DLVRRowPairingConfidence.UnpairedDeleted,
                CellDiffs = new List<DLVRCellDiff>(),
                Message = "Deleted row.",
                PairingMethod = "UnpairedPrevious",
                PairingReason = "No matching current snapshot row."
            };
        }

        /// <summary>
        /// Returns the non-null data rows, sorted by RowIndex. The sort is stable, so rows with
        /// equal RowIndex keep their list order. A null snapshot or null Rows yields an empty list.
        /// </summary>
        private static List<DLVRExportSnapshotRow> GetDataRows(DLVRExportSnapshot snapshot)
        {
            return (snapshot?.Rows ?? new List<DLVRExportSnapshotRow>())
                .Where(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data)
                .OrderBy(r => r.RowIndex)
                .ToList();
        }

        /// <summary>
        /// Keeps only the six structural kinds listed and drops every other non-data kind, so those
        /// rows take no part in the comparison.
        /// </summary>
        private static List<DLVRExportSnapshotRow> GetComparableNonDataRows(DLVRExportSnapshot snapshot)
        {
            return (snapshot?.Rows ?? new List<DLVRExportSnapshotRow>())
                .Where(r => r != null && r.RowKind != DLVRExportSnapshotRowKind.Data && (
                    r.RowKind == DLVRExportSnapshotRowKind.GroupHeader ||
                    r.RowKind == DLVRExportSnapshotRowKind.GroupFooter ||
                    r.RowKind == DLVRExportSnapshotRowKind.TableTitle ||
                    r.RowKind == DLVRExportSnapshotRowKind.TableHeader ||
                    r.RowKind == DLVRExportSnapshotRowKind.TableFooter ||
                    r.RowKind == DLVRExportSnapshotRowKind.BlankRow))
                .OrderBy(r => r.RowIndex)
                .ToList();
        }

        /// <summary>
        /// A non-itemized SnapshotMode on the current snapshot wins, then one on the previous
        /// snapshot. Otherwise an ItemizationMode of "Grouped", in any case and taken from current
        /// before previous, selects NotItemized. Example: both modes Itemized and current
        /// ItemizationMode "grouped" gives NotItemized.
        /// </summary>
        private static DLVRSnapshotMode ResolveMode(DLVRExportSnapshot previous, DLVRExportSnapshot current)
        {
            var explicitMode = current?.SnapshotMode ?? DLVRSnapshotMode.Itemized;
            var oldMode = previous?.SnapshotMode ?? DLVRSnapshotMode.Itemized;
            if (current != null && explicitMode != DLVRSnapshotMode.Itemized)
            {
                return explicitMode;
            }

            if (previous != null && oldMode != DLVRSnapshotMode.Itemized)
            {
                return oldMode;
            }

            string itemizationMode = current?.ItemizationMode ?? previous?.ItemizationMode ?? string.Empty;
            return string.Equals(itemizationMode, "Grouped", StringComparison.OrdinalIgnoreCase)
                ? DLVRSnapshotMode.NotItemized
                : DLVRSnapshotMode.Itemized;
        }

        /// <summary>
        /// Lazily yields one warning for each setting that differs, in a fixed order: itemization,
        /// fields, sort/group, filters, overall schedule, comparison mode. Null strings compare as
        /// empty, and a missing comparison mode counts as ExportOnly.
        /// </summary>
        private static IEnumerable<string> BuildSettingsChangeWarnings(DLVRExportSnapshot previous, DLVRExportSnapshot current)
        {
            if (!string.Equals(previous?.ItemizationMode ?? string.Empty, current?.ItemizationMode ?? string.Empty, StringComparison.Ordinal))
            {
                yield return $"Schedule settings changed: itemization changed from '{previous?.ItemizationMode ?? string.Empty}' to '{current?.ItemizationMode ?? string.Empty}'.";
            }

            if (!string.Equals(previous?.FieldFingerprint ?? string.Empty, current?.FieldFingerprint ?? string.Empty, StringComparison.Ordinal))
            {
                yield return "Schedule settings changed: columns/field identities/order/visibility changed.";
            }

            if (!string.Equals(previous?.SortGroupFingerprint ?? string.Empty, current?.SortGroupFingerprint ?? string.Empty, StringComparison.Ordinal))
            {
                yield return "Schedule settings changed: sort/group settings changed.";
            }

            if (!string.Equals(previous?.FilterFingerprint ?? string.Empty, current?.FilterFingerprint ?? string.Empty, StringComparison.Ordinal))
            {
                yield return "Schedule settings changed: filters changed.";
            }

            if (!string.Equals(previous?.ScheduleFingerprint ?? string.Empty, current?.ScheduleFingerprint ?? string.Empty, StringComparison.Ordinal))
            {
                yield return "Schedule settings changed: overall schedule fingerprint changed; comparison continues only for overlapping comparable structure.";
            }

            if ((previous?.ComparisonMode ?? DLVRComparisonMode.ExportOnly) != (current?.ComparisonMode ?? DLVRComparisonMode.ExportOnly))
            {
                yield return $"Schedule comparison mode changed from '{previous?.ComparisonMode}' to '{current?.ComparisonMode}'.";
            }
        }

        /// <summary>
        /// Returns the persisted Identity when it is not blank. Only in itemized mode does it fall
        /// back to the element id as text; otherwise a row without an identity gets an empty key
        /// and cannot pair.
        /// </summary>
        private static string ResolveRowIdentity(DLVRExportSnapshotRow row, DLVRSnapshotMode mode)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(row.Identity))
            {
                return row.Identity;
            }

            if (mode == DLVRSnapshotMode.Itemized)
            {
                return row.ElementIdInteger?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the pairing key for a structural row. Group header and footer keys combine the
        /// normalized group identity, the kind and the level. Example: group path "Level 1",
        /// header, level 2 gives "GROUP_NONDATA|LEVEL 1|GroupHeader|LEVEL:2".
        /// </summary>
        private static string ResolveNonDataIdentity(DLVRExportSnapshotRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            switch (row.RowKind)
            {
                case DLVRExportSnapshotRowKind.GroupHeader:
                case DLVRExportSnapshotRowKind.GroupFooter:
                    return $"GROUP_NONDATA|{ResolveGroupIdentity(row)}|{row.RowKind}|LEVEL:{row.GroupLevel?.ToString() ?? "-"}";

                case DLVRExportSnapshotRowKind.TableFooter:
                    // All table footers share one key, so only the first old footer pairs with the
                    // first new one and any extra footers become deleted or added.
                    return "SECTION|TableFooter";

                case DLVRExportSnapshotRowKind.TableTitle:
                case DLVRExportSnapshotRowKind.TableHeader:
                    // Title and header keys include the section key, which falls back to "TABLE"
                    // when no section or stable key exists.
                    return $"SECTION|{row.RowKind}|{ResolveStructuralSectionKey(row)}";

                case DLVRExportSnapshotRowKind.BlankRow:
                    string groupIdentity = ResolveGroupIdentity(row);
                    if (!string.IsNullOrWhiteSpace(groupIdentity))
                    {
                        // Blank rows are keyed by group when one resolves, else by section kind.
                        // The slot comes from StructuralSlotIndex, then SectionPosition, then "0",
                        // so several blank rows without either index share one key and pair in
                        // order.
                        return $"BLANK|GROUP:{groupIdentity}|SLOT:{row.StructuralSlotIndex?.ToString() ?? row.SectionPosition?.ToString() ?? "0"}";
                    }

                    return $"BLANK|SECTION:{row.SectionKind}|SLOT:{row.StructuralSlotIndex?.ToString() ?? row.SectionPosition?.ToString() ?? "0"}";

                // Kinds not handled above fall back to StableKey, and to an empty key that never
                // pairs when it is null.
                default:
                    return row.StableKey ?? string.Empty;
            }
        }

        /// <summary>
        /// Counts the changed cells under positional comparison, since it always passes false for
        /// the field-structure flag.
        /// </summary>
        private static int CellDistance(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow)
        {
            return BuildCellDiffs(oldRow, newRow, false).Count(c => c.IsChanged);
        }

        /// <summary>
        /// Keyed matching is used only when the field layout changed and both rows carry field keys
        /// and data-only texts; in every other case cells are compared by position.
        /// </summary>
        private static List<DLVRCellDiff> BuildCellDiffs(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow, bool fieldStructureChanged)
        {
            if (fieldStructureChanged && HasUsableFieldKeys(oldRow) && HasUsableFieldKeys(newRow))
            {
                return BuildFieldKeyCellDiffs(oldRow, newRow);
            }

            return BuildIndexCellDiffs(oldRow, newRow);
        }

        /// <summary>
        /// Compares cells by column position over the longer of the two visible-cell lists. Cells
        /// missing on one side read as empty. Example: 3 old cells against 4 new cells gives 4
        /// diffs, the last comparing "" with the new text.
        /// </summary>
        private static List<DLVRCellDiff> BuildIndexCellDiffs(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow)
        {
            int count = Math.Max(oldRow?.VisibleCellTexts?.Count ?? 0, newRow?.VisibleCellTexts?.Count ?? 0);
            var diffs = new List<DLVRCellDiff>(count);

            for (int i = 0; i < count; i++)
            {
                string oldText = GetAt(oldRow?.VisibleCellTexts, i);
                string newText = GetAt(newRow?.VisibleCellTexts, i);
                string oldHash = GetAt(oldRow?.VisibleCellHashes, i);
                string newHash = GetAt(newRow?.VisibleCellHashes, i);

                // Hashes decide when either side has one, so a hash present on only one side marks
                // the cell as changed.
                bool changed = !string.Equals(oldHash, newHash, StringComparison.Ordinal);
                // Only when both hashes are blank are the raw texts compared, exactly and with no
                // whitespace or case normalization.
                if (string.IsNullOrWhiteSpace(oldHash) && string.IsNullOrWhiteSpace(newHash))
                {
                    changed = !string.Equals(oldText, newText, StringComparison.Ordinal);
                }

                diffs.Add(new DLVRCellDiff
                {
                    ColumnIndex = i,
                    OldColumnIndex = i,
                    NewColumnIndex = i,
                    OldText = oldText,
                    NewText = newText,
                    OldHash = oldHash,
                    NewHash = newHash,
                    IsChanged = changed
                });
            }

            return diffs;
        }

        /// <summary>
        /// Compares only fields whose keys exist in both rows. Columns that were added or removed
        /// produce no cell diff, so they alone never make a pair Changed.
        /// </summary>
        private static List<DLVRCellDiff> BuildFieldKeyCellDiffs(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow)
        {
            var oldKeys = BuildFieldIndexMap(oldRow?.DataOnlyFieldKeys);
            var newKeys = BuildFieldIndexMap(newRow?.DataOnlyFieldKeys);
            var commonKeys = newKeys.Keys.Where(k => oldKeys.ContainsKey(k)).ToList();
            var diffs = new List<DLVRCellDiff>(commonKeys.Count);

            foreach (string key in commonKeys)
            {
                int oldIndex = oldKeys[key];
                int newIndex = newKeys[key];
                string oldText = GetAt(oldRow?.DataOnlyCellTexts, oldIndex);
                string newText = GetAt(newRow?.DataOnlyCellTexts, newIndex);
                // Texts are compared after whitespace collapsing and upper-casing, so "abc  d" and
                // "ABC d" count as unchanged.
                bool changed = !string.Equals(NormalizeComparableCell(oldText), NormalizeComparableCell(newText), StringComparison.Ordinal);

                diffs.Add(new DLVRCellDiff
                {
                    ColumnIndex = newIndex,
                    OldColumnIndex = oldIndex,
                    NewColumnIndex = newIndex,
                    FieldKey = key,
                    OldText = oldText,
                    NewText = newText,
                    IsChanged = changed
                });
            }

            // ColumnIndex is the new-side position, so the diffs come out in current column order.
            return diffs.OrderBy(d => d.ColumnIndex).ToList();
        }

        private static bool HasUsableFieldKeys(DLVRExportSnapshotRow row)
        {
            return row?.DataOnlyFieldKeys != null && row.DataOnlyCellTexts != null && row.DataOnlyFieldKeys.Count > 0 && row.DataOnlyCellTexts.Count > 0;
        }

        /// <summary>
        /// Maps each field key to the index of its first occurrence, ordinally. Blank keys are
        /// skipped and later duplicates are ignored.
        /// </summary>
        private static Dictionary<string, int> BuildFieldIndexMap(IList<string> keys)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            if (keys == null)
            {
                return map;
            }

            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i] ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(key) && !map.ContainsKey(key))
                {
                    map[key] = i;
                }
            }

            return map;
        }

        /// <summary>
        /// Returns an empty string for a null list, an index out of range or a null entry, which
        /// lets callers compare lists of unequal length.
        /// </summary>
        private static string GetAt(IList<string> list, int index)
        {
            if (list == null || index < 0 || index >= list.Count)
            {
                return string.Empty;
            }

            return list[index] ?? string.Empty;
        }

        private static string Normalize(string value)
        {
            return CollapseWhitespace(value).Trim();
        }

        /// <summary>
        /// Produces the comparison form used throughout this class: single-spaced, trimmed and
        /// upper-cased with the invariant culture.
        /// </summary>
        private static string NormalizeComparableCell(string value)
        {
            return CollapseWhitespace(value).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Turns CRLF and CR into LF, splits on space, tab and LF with empty parts dropped, and
        /// joins with single spaces. Example: "  A\t\r\nB " becomes "A B". Other whitespace
        /// characters are kept as they are.
        /// </summary>
        private static string CollapseWhitespace(string value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Returns the first non-blank group source in priority order: GroupPath, then
        /// GroupKeyValues joined with "|", then DuplicateBucketKey, then GroupId. Each is
        /// normalized, and an empty string means no group.
        /// </summary>
        private static string ResolveGroupIdentity(DLVRExportSnapshotRow row)
        {
            if (!string.IsNullOrWhiteSpace(row?.GroupPath))
            {
                return NormalizeComparableCell(row.GroupPath);
            }

            if (row?.GroupKeyValues != null && row.GroupKeyValues.Count > 0)
            {
                return string.Join("|", row.GroupKeyValues.Select(NormalizeComparableCell));
            }

            if (!string.IsNullOrWhiteSpace(row?.DuplicateBucketKey))
            {
                return NormalizeComparableCell(row.DuplicateBucketKey);
            }

            if (!string.IsNullOrWhiteSpace(row?.GroupId))
            {
                return NormalizeComparableCell(row.GroupId);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the normalized StructuralSection, else the normalized StableKey, else "TABLE",
        /// so a title or header key is never blank.
        /// </summary>
        private static string ResolveStructuralSectionKey(DLVRExportSnapshotRow row)
        {
            if (!string.IsNullOrWhiteSpace(row?.StructuralSection))
            {
                return NormalizeComparableCell(row.StructuralSection);
            }

            if (!string.IsNullOrWhiteSpace(row?.StableKey))
            {
                return NormalizeComparableCell(row.StableKey);
            }

            return "TABLE";
        }

        /// <summary>
        /// Returns false when the old row has no group, so two ungrouped rows do not count as
        /// sharing a bucket.
        /// </summary>
        private static bool SameGroupBucket(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow)
        {
            string oldGroup = ResolveGroupIdentity(oldRow);
            string newGroup = ResolveGroupIdentity(newRow);
            return !string.IsNullOrWhiteSpace(oldGroup) && string.Equals(oldGroup, newGroup, StringComparison.Ordinal);
        }

        /// <summary>
        /// Two candidates tie when their scores differ by less than 0.0001 and their changed-value
        /// counts and same-group flags are equal. The old row index, the last ranking key, is not
        /// part of the tie test.
        /// </summary>
        private static bool IsTie(FallbackCandidate a, FallbackCandidate b)
        {
            return Math.Abs(a.Score - b.Score) < 0.0001
                && a.ChangedValues == b.ChangedValues
                && a.SameGroup == b.SameGroup;
        }

        /// <summary>
        /// Builds normalized values keyed by field key, leaving out identity-like fields and
        /// keeping the first occurrence of each key. Only positions present in both key and text
        /// lists are read.
        /// </summary>
        private static Dictionary<string, string> BuildComparableValueMap(DLVRExportSnapshotRow row)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (row?.DataOnlyFieldKeys != null && row.DataOnlyCellTexts != null)
            {
                for (int i = 0; i < row.DataOnlyFieldKeys.Count && i < row.DataOnlyCellTexts.Count; i++)
                {
                    string key = row.DataOnlyFieldKeys[i] ?? string.Empty;
                    if (!IsIgnoredIdentityField(key) && !values.ContainsKey(key))
                    {
                        values[key] = NormalizeComparableCell(row.DataOnlyCellTexts[i]);
                    }
                }
            }

            // When no keyed values remain, every visible cell is keyed by its position as
            // "VISIBLE:i".
            if (values.Count == 0 && row?.VisibleCellTexts != null)
            {
                for (int i = 0; i < row.VisibleCellTexts.Count; i++)
                {
                    values[$"VISIBLE:{i}"] = NormalizeComparableCell(row.VisibleCellTexts[i]);
                }
            }

            return values;
        }

        /// <summary>
        /// Matches on substrings of the upper-cased key. Example: "Element Id" becomes "ELEMENT ID"
        /// and is ignored, as is any key containing IDENTITY or SNAPSHOT.
        /// </summary>
        private static bool IsIgnoredIdentityField(string key)
        {
            string normalized = NormalizeComparableCell(key);
            return normalized.Contains("ELEMENTID") || normalized.Contains("ELEMENT ID") || normalized.Contains("UNIQUEID") || normalized.Contains("UNIQUE ID") || normalized.Contains("SNAPSHOT") || normalized.Contains("IDENTITY");
        }

        /// <summary>
        /// Takes family and type from the first data-only columns whose keys look like family or
        /// type fields, read up to the shorter of the two lists. Whichever part is still blank is
        /// then filled from FamilyAndType.
        /// </summary>
        private static FamilyTypeAnchor ResolveFamilyType(DLVRExportSnapshotRow row)
        {
            string family = string.Empty;
            string type = string.Empty;

            if (row?.DataOnlyFieldKeys != null && row.DataOnlyCellTexts != null)
            {
                for (int i = 0; i < row.DataOnlyFieldKeys.Count && i < row.DataOnlyCellTexts.Count; i++)
                {
                    string key = row.DataOnlyFieldKeys[i] ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(family) && IsFamilyField(key))
                    {
                        family = NormalizeFamilyTypePart(row.DataOnlyCellTexts[i]);
                    }

                    if (string.IsNullOrWhiteSpace(type) && IsTypeField(key))
                    {
                        type = NormalizeFamilyTypePart(row.DataOnlyCellTexts[i]);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(family) || string.IsNullOrWhiteSpace(type))
            {
                SplitFamilyAndType(row?.FamilyAndType, out string parsedFamily, out string parsedType);
                if (string.IsNullOrWhiteSpace(family)) family = parsedFamily;
                if (string.IsNullOrWhiteSpace(type)) type = parsedType;
            }

            return new FamilyTypeAnchor { Family = family, Type = type };
        }

        private static bool IsFamilyField(string key)
        {
            string normalized = NormalizeComparableCell(key);
            return normalized.Contains("FAMILY") || normalized.Contains("RODINA") || normalized.Contains("CELED") || normalized.Contains("ČELED");
        }

        /// <summary>
        /// A substring match on "TYP" also covers "TYPE", so keys such as "Type Mark" count as type
        /// fields.
        /// </summary>
        private static bool IsTypeField(string key)
        {
            string normalized = NormalizeComparableCell(key);
            return normalized.Contains("TYPE") || normalized.Contains("TYP");
        }

        private static string NormalizeFamilyTypePart(string value)
        {
            return NormalizeComparableCell(value);
        }

        /// <summary>
        /// Splits at the first colon, with the family matched lazily. Example: "Door: 900 x 2100"
        /// gives family "DOOR" and type "900 X 2100", and "A: B: C" gives "A" and "B: C". Without a
        /// colon both parts stay empty, which leaves the anchor incomplete.
        /// </summary>
        private static void SplitFamilyAndType(string value, out string family, out string type)
        {
            family = string.Empty;
            type = string.Empty;

            string normalized = CollapseWhitespace(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            var match = Regex.Match(normalized, "^(?<family>.*?)\\s*:\\s*(?<type>.*)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                family = NormalizeFamilyTypePart(match.Groups["family"].Value);
                type = NormalizeFamilyTypePart(match.Groups["type"].Value);
            }
        }

        /// <summary>
        /// Adds one to the counter that matches each diff's status. Statuses without a case are not
        /// counted.
        /// </summary>
        private static void CountStatuses(DLVRComparisonResult result)
        {
            foreach (var diff in result.RowDiffs ?? new List<DLVRRowDiff>())
            {
                switch (diff.Status)
                {
                    case DLVRRowCompareStatus.Unchanged:
                        result.UnchangedCount++;
                        break;
                    case DLVRRowCompareStatus.Changed:
                        result.ChangedCount++;
                        break;
                    case DLVRRowCompareStatus.Added:
                        result.AddedCount++;
                        break;
                    case DLVRRowCompareStatus.Deleted:
                        result.DeletedCount++;
                        break;
                    case DLVRRowCompareStatus.Repaired:
                        result.RepairedCount++;
                        break;
                    case DLVRRowCompareStatus.Uncertain:
                        result.UncertainCount++;
                        break;
                }
            }
        }

        /// <summary>
        /// A chosen fallback pairing with the indexes it joins in the filtered old and new data-row
        /// lists, plus its score and the reason text.
        /// </summary>
        private sealed class FallbackPair
        {
            public int OldIndex { get; set; }
            public int NewIndex { get; set; }
            public double SimilarityScore { get; set; }
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// A possible fallback pairing with the data used for ranking and tie checks: score,
        /// changed and compared value counts, and whether both rows share a group bucket.
        /// </summary>
        private sealed class FallbackCandidate
        {
            public int OldIndex { get; set; }
            public int NewIndex { get; set; }
            public double Score { get; set; }
            public int ChangedValues { get; set; }
            public int ComparedValues { get; set; }
            public bool SameGroup { get; set; }
            public string Family { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
        }

        /// <summary>
        /// A score together with the counts of changed and compared values.
        /// </summary>
        private sealed class SimilarityScore
        {
            public double Score { get; set; }
            public int ChangedValues { get; set; }
            public int ComparedValues { get; set; }
        }

        /// <summary>
        /// The normalized family and type of a row; an anchor is complete only when both are
        /// non-blank.
        /// </summary>
        private sealed class FamilyTypeAnchor
        {
            public bool IsComplete => !string.IsNullOrWhiteSpace(Family) && !string.IsNullOrWhiteSpace(Type);
            public string Family { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
        }
    }
}
