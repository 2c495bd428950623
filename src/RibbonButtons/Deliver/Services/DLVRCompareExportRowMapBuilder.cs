/*
 * Builds a row map that ties each row of a comparison between an older and a newer export to its
 * rendered position and, for rows of the newer export, to its worksheet row. Diffs are put in
 * output order. Their old and new rows are split into contiguous section blocks, and blocks are
 * paired by section key. Matched, added and deleted blocks are then interleaved by a numeric sort
 * key, and rows inside a matched pair are merged around anchor rows present on both sides.
 * Rendered current rows are then paired with sheet rows by equal visible-cell signatures, taken
 * first-come. Every entry is logged to the planner debug list and status-checked, and that check
 * throws on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using ClosedXML.Excel;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Keeps section-local renderer occurrence order but merges matched/added/deleted sections
    /// by best-effort insertion index instead of emitting appended sections at file end.
    /// </summary>
    public sealed class DLVRCompareExportRowMapBuilder
    {
        /// <summary>
        /// Pairs a row with its position in the old or new comparable list. That position is what
        /// section ranges, anchors and the diff lookups are keyed on.
        /// </summary>
        private sealed class IndexedRow
        {
            public IndexedRow(int index, DLVRExportSnapshotRow row)
            {
                Index = index;
                Row = row;
            }

            public int Index { get; }
            public DLVRExportSnapshotRow Row { get; }
        }

        /// <summary>
        /// A run of consecutive rows, in list-index order, that share one section key. The same key
        /// can recur later as a separate block.
        /// </summary>
        private sealed class SectionBlock
        {
            public string SectionKey { get; set; } = string.Empty;
            public List<IndexedRow> Rows { get; } = new List<IndexedRow>();
            /// <summary>
            /// StartIndex and EndIndex are the list indexes of the first and last row added to the
            /// block. Because blocks are cut from an index-sorted list, any index between them
            /// belongs to this block or to no row on that side.
            /// </summary>
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
            public int Ordinal { get; set; }

            /// <summary>
            /// Both Contains methods do the same inclusive range test. The two names only mark
            /// whether the caller passes a new-list or an old-list index.
            /// </summary>
            public bool ContainsNewIndex(int index)
            {
                return index >= StartIndex && index <= EndIndex;
            }

            public bool ContainsOldIndex(int index)
            {
                return index >= StartIndex && index <= EndIndex;
            }
        }

        /// <summary>
        /// One row in merged render order. Synthetic rows carry only SnapshotRow, added or new-only
        /// rows carry only CurrentRow, and anchor rows in matched sections carry both.
        /// </summary>
        private sealed class RenderRow
        {
            public int FinalRenderIndex { get; set; }
            public DLVRCompareRenderSourceKind SourceKind { get; set; }
            public DLVRRowCompareStatus Status { get; set; }
            /// <summary>
            /// Stays -1 when the row has no diff, so such rows can be told apart from a real output
            /// position of 0.
            /// </summary>
            public int OutputOrderIndex { get; set; } = -1;
            public int? ComparableOldListIndex { get; set; }
            public int? ComparableNewListIndex { get; set; }
            public string SectionKey { get; set; } = string.Empty;
            public string GroupPath { get; set; } = string.Empty;
            public string StableKey { get; set; } = string.Empty;
            public string VisibleSignature { get; set; } = string.Empty;
            public string RowKey { get; set; } = string.Empty;
            public DLVRExportSnapshotRow SnapshotRow { get; set; }
            public DLVRExportSnapshotRow CurrentRow { get; set; }
            public DLVRRowDiff DiffRef { get; set; }
            public List<int> ChangedCellIndexes { get; set; } = new List<int>();
            public List<string> CellTexts { get; set; } = new List<string>();
        }

        private sealed class OrderedSection
        {
            public OrderedSectionKind Kind { get; set; }
            public SectionBlock SnapshotSection { get; set; }
            public SectionBlock CurrentSection { get; set; }
            /// <summary>
            /// Matched and added sections get ten times their position among current sections, for
            /// example 0, 10 and 20. That leaves gaps where deleted sections can be slotted in.
            /// </summary>
            public double SortKey { get; set; }
            /// <summary>
            /// Breaks ties on equal SortKey. Deleted is 0, matched 1 and added 2, so a deleted
            /// section whose key lands exactly on a current section's key is rendered before it.
            /// </summary>
            public int KindPriority { get; set; }
        }

        private enum OrderedSectionKind
        {
            Deleted = 0,
            Matched = 1,
            Added = 2
        }

        /// <summary>
        /// Returns an empty map when the sheet or the diff list is missing. Otherwise the render
        /// order and sheet lookup must both be built before entries are created, because each entry
        /// needs its Excel row number.
        /// </summary>
        public DLVRCompareExportRowMap Build(IXLWorksheet sheet, DLVRComparisonResult comparison)
        {
            var map = new DLVRCompareExportRowMap();
            if (sheet == null || comparison?.RowDiffs == null)
            {
                return map;
            }

            // Both are 0 on an empty sheet. ReadExcelRows then yields no rows, and every current
            // row ends up with a "No Excel queue entry" warning.
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            map.TotalExcelRows = lastRow;

            // A diff with a negative OutputOrderIndex falls back to its position in RowDiffs. Null
            // diffs are dropped after that position is taken, and OrderBy is stable, so ties keep
            // their list order. Example: OutputOrderIndex values 5, -1, 0 give keys 5, 1, 0, which
            // sort to positions 2, 1, 0.
            var orderedDiffs = comparison.RowDiffs
                .Select((d, i) => (outputIndex: d?.OutputOrderIndex >= 0 ? d.OutputOrderIndex : i, diff: d))
                .Where(x => x.diff != null)
                .OrderBy(x => x.outputIndex)
                .ToList();

            var diffByOutputIndex = orderedDiffs
                .Where(x => x.diff.OutputOrderIndex >= 0)
                .ToDictionary(x => x.diff.OutputOrderIndex, x => x.diff);

            var renderRows = BuildSectionAwareRenderRows(orderedDiffs, map.PlannerDebug);

            var excelRows = ReadExcelRows(sheet, lastRow, lastCol);
            // Keyed by new-list index, with the 1-based sheet row number as the value.
            var currentToExcelRowNumber = MatchCurrentRowsToExcelByOrdinalBuckets(renderRows, excelRows, map.BuildWarnings);

            int finalRenderIndex = 0;
            foreach (var render in renderRows)
            {
                // TryGetValue leaves this at 0 when there is no match. So synthetic rows and
                // current rows with no equal sheet signature both report Excel row 0.
                int excelRowNumber = 0;
                if (render.SourceKind == DLVRCompareRenderSourceKind.Current
                    && render.ComparableNewListIndex.HasValue)
                {
                    currentToExcelRowNumber.TryGetValue(render.ComparableNewListIndex.Value, out excelRowNumber);
                }

                string changedCellsText = render.ChangedCellIndexes != null && render.ChangedCellIndexes.Count > 0
                    ? string.Join(",", render.ChangedCellIndexes)
                    : "-";

                // Both Excel row fields get the same value here, and IsSynthetic is true for every
                // source kind other than Current.
                var entry = new DLVRCompareExportRowEntry
                {
                    FinalRenderIndex = finalRenderIndex++,
                    ExcelRowNumberBeforeSyntheticInsertion = excelRowNumber,
                    ExcelRowNumberFinal = excelRowNumber,
                    SnapshotRowIndex = render.SnapshotRow?.RowIndex,
                    CurrentSnapshotRowIndex = render.CurrentRow?.RowIndex,
                    SnapshotRowKind = render.SnapshotRow?.RowKind,
                    CurrentSnapshotRowKind = render.CurrentRow?.RowKind,
                    ComparableOldListIndex = render.ComparableOldListIndex,
                    ComparableNewListIndex = render.ComparableNewListIndex,
                    OutputOrderIndex = render.OutputOrderIndex,
                    SourceKind = render.SourceKind,
                    SyntheticSourceKind = render.SourceKind.ToString(),
                    IsSynthetic = render.SourceKind != DLVRCompareRenderSourceKind.Current,
                    SectionKey = render.SectionKey,
                    GroupPath = render.GroupPath,
                    StableKey = render.StableKey,
                    VisibleSignature = render.VisibleSignature,
                    RowKey = render.RowKey,
                    ComparisonStatus = render.Status,
                    ChangedCellIndexes = render.ChangedCellIndexes.ToList(),
                    CellTexts = render.CellTexts.ToList()
                };

                // Runs before the entry is added, so a status mismatch throws before the offending
                // row reaches map.Entries.
                AssertStatusConsistency(entry, render.DiffRef, map.BuildWarnings);
                map.PlannerDebug.Add($"FinalRenderRow final={entry.FinalRenderIndex} status={entry.ComparisonStatus} output={entry.OutputOrderIndex} oldIdx={entry.ComparableOldListIndex?.ToString() ?? "null"} newIdx={entry.ComparableNewListIndex?.ToString() ?? "null"} snapRow={entry.SnapshotRowIndex?.ToString() ?? "null"} currRow={entry.CurrentSnapshotRowIndex?.ToString() ?? "null"} source={entry.SourceKind} synthetic={entry.IsSynthetic} synthKind={entry.SyntheticSourceKind} section='{entry.SectionKey ?? string.Empty}' group='{entry.GroupPath ?? string.Empty}' stable='{entry.StableKey ?? string.Empty}' rowKey='{entry.RowKey ?? string.Empty}' excelBefore={entry.ExcelRowNumberBeforeSyntheticInsertion} excelFinal={entry.ExcelRowNumberFinal} changedCells={changedCellsText}");
                map.Entries.Add(entry);
            }

            DLVRLogService.Info($"DLVRCompareExportRowMap built: finalRows={map.Entries.Count}, warnings={map.BuildWarnings.Count}.");
            return map;
        }

        /// <summary>
        /// Produces the merged render order. Rows are cut into section blocks, old blocks are
        /// paired with new blocks by key, and the blocks are ordered. Each block is then expanded
        /// into rows, with FinalRenderIndex numbered last.
        /// </summary>
        private static List<RenderRow> BuildSectionAwareRenderRows(
            List<(int outputIndex, DLVRRowDiff diff)> diffs,
            List<string> debug)
        {
            // When several diffs share one old index, GroupBy keeps the first in output order. The
            // list is then sorted by index, which BuildSections relies on to form contiguous
            // blocks.
            var snapshotRows = diffs
                .Where(d => d.diff.OldRow != null && d.diff.OldListIndex.HasValue)
                .Select(d => new IndexedRow(d.diff.OldListIndex!.Value, d.diff.OldRow))
                .GroupBy(r => r.Index)
                .Select(g => g.First())
                .OrderBy(r => r.Index)
                .ToList();

            var currentRows = diffs
                .Where(d => d.diff.NewRow != null && d.diff.NewListIndex.HasValue)
                .Select(d => new IndexedRow(d.diff.NewListIndex!.Value, d.diff.NewRow))
                .GroupBy(r => r.Index)
                .Select(g => g.First())
                .OrderBy(r => r.Index)
                .ToList();

            // Unlike the row lists above, these lookups are not deduplicated. ToDictionary throws
            // ArgumentException if two diffs share an old index, or two diffs share a new index.
            var diffByOldIndex = diffs
                .Where(d => d.diff.OldListIndex.HasValue)
                .ToDictionary(d => d.diff.OldListIndex!.Value, d => d.diff);

            var diffByNewIndex = diffs
                .Where(d => d.diff.NewListIndex.HasValue)
                .ToDictionary(d => d.diff.NewListIndex!.Value, d => d.diff);

            var snapshotSections = BuildSections(snapshotRows, true);
            var currentSections = BuildSections(currentRows, false);

            debug.Add($"Snapshot sections: {snapshotSections.Count}, Current sections: {currentSections.Count}");

            // Blocks with the same key queue up in current order. Each snapshot block, taken in
            // snapshot order, pairs with the next unused current block of its key. For example,
            // old blocks A, B, A and new blocks A, A pair first-with-first and second-with-second,
            // and B becomes deleted.
            var currentBySectionKeyQueue = currentSections
                .GroupBy(s => s.SectionKey)
                .ToDictionary(g => g.Key, g => new Queue<SectionBlock>(g), StringComparer.Ordinal);

            var matched = new Dictionary<SectionBlock, SectionBlock>();
            var deleted = new List<SectionBlock>();

            foreach (var snapSection in snapshotSections)
            {
                if (currentBySectionKeyQueue.TryGetValue(snapSection.SectionKey, out var queue)
                    && queue.Count > 0)
                {
                    matched[snapSection] = queue.Dequeue();
                }
                else
                {
                    deleted.Add(snapSection);
                }
            }

            // Any current block that no snapshot block dequeued is an added section.
            var matchedCurrentSections = new HashSet<SectionBlock>(matched.Values);
            var added = currentSections
                .Where(s => !matchedCurrentSections.Contains(s))
                .ToList();

            debug.Add($"Matched sections: {matched.Count}, Added sections: {added.Count}, Deleted sections: {deleted.Count}");

            var orderedSections = BuildMergedSectionOrder(
                snapshotSections,
                currentSections,
                matched,
                added,
                deleted,
                debug);

            var output = new List<RenderRow>();

            // Deleted sections are placed by KindPriority only on exact SortKey ties. Deleted
            // sections that share a SortKey keep the order BuildMergedSectionOrder added them in,
            // which is snapshot order, because OrderBy is stable.
            foreach (var ordered in orderedSections
                         .OrderBy(o => o.SortKey)
                         .ThenBy(o => o.KindPriority))
            {
                if (ordered.Kind == OrderedSectionKind.Matched)
                {
                    RenderMatchedSectionRows(ordered.SnapshotSection, ordered.CurrentSection,
                        diffByOldIndex, diffByNewIndex, output, debug);
                    continue;
                }

                // Every row of an added block is rendered as Current. Its status comes from its
                // diff, and defaults to Added only when no diff has that new index.
                if (ordered.Kind == OrderedSectionKind.Added)
                {
                    foreach (var current in ordered.CurrentSection.Rows)
                    {
                        var diff = diffByNewIndex.TryGetValue(current.Index, out var v) ? v : null;
                        var changed = ResolveChangedVisibleCellIndexes(diff);
                        output.Add(new RenderRow
                        {
                            SourceKind = DLVRCompareRenderSourceKind.Current,
                            Status = diff?.Status ?? DLVRRowCompareStatus.Added,
                            OutputOrderIndex = diff?.OutputOrderIndex ?? -1,
                            SectionKey = ordered.CurrentSection.SectionKey,
                            GroupPath = current.Row?.GroupPath ?? string.Empty,
                            StableKey = current.Row?.StableKey ?? string.Empty,
                            VisibleSignature = BuildVisibleSignature(current.Row?.VisibleCellTexts),
                            RowKey = BuildRowKey(current.Row),
                            CurrentRow = current.Row,
                            ComparableNewListIndex = current.Index,
                            ComparableOldListIndex = diff?.OldListIndex,
                            DiffRef = diff,
                            ChangedCellIndexes = changed,
                            CellTexts = ResolveCellTexts(diff, current.Row?.VisibleCellTexts, preferOld: false)
                        });
                    }

                    continue;
                }

                // Deleted-section branch. Old rows whose diff still has a new counterpart are
                // skipped, because that counterpart is rendered where its current row falls. Only
                // rows with no diff, a Deleted status or no new index become synthetic rows.
                foreach (var snapshot in ordered.SnapshotSection.Rows)
                {
                    var diff = diffByOldIndex.TryGetValue(snapshot.Index, out var v) ? v : null;
                    var hasCurrent = diff != null
                        && diff.Status != DLVRRowCompareStatus.Deleted
                        && diff.NewListIndex.HasValue;
                    if (!hasCurrent)
                    {
                        output.Add(new RenderRow
                        {
                            SourceKind = ResolveSyntheticSourceKind(snapshot.Row),
                            Status = diff?.Status ?? DLVRRowCompareStatus.Deleted,
                            OutputOrderIndex = diff?.OutputOrderIndex ?? -1,
                            SectionKey = ordered.SnapshotSection.SectionKey,
                            GroupPath = snapshot.Row?.GroupPath ?? string.Empty,
                            StableKey = snapshot.Row?.StableKey ?? string.Empty,
                            VisibleSignature = BuildVisibleSignature(snapshot.Row?.VisibleCellTexts),
                            RowKey = BuildRowKey(snapshot.Row),
                            SnapshotRow = snapshot.Row,
                            ComparableOldListIndex = snapshot.Index,
                            ComparableNewListIndex = diff?.NewListIndex,
                            DiffRef = diff,
                            CellTexts = ResolveCellTexts(diff, snapshot.Row?.VisibleCellTexts, preferOld: true)
                        });
                    }
                }
            }

            // Numbers rows 0..n-1 in their final order. Build assigns the same numbers again from
            // its own counter.
            for (int i = 0; i < output.Count; i++)
            {
                output[i].FinalRenderIndex = i;
            }

            return output;
        }

        /// <summary>
        /// Merges one paired block. Old rows whose diff points into the current block's index range
        /// are anchors. Rows of either side that fall before an anchor and are not anchored here
        /// are emitted first, old side then new side, and then the anchor itself is emitted as one
        /// row carrying both versions.
        /// </summary>
        private static void RenderMatchedSectionRows(
            SectionBlock snapshotSection,
            SectionBlock currentSection,
            Dictionary<int, DLVRRowDiff> diffByOldIndex,
            Dictionary<int, DLVRRowDiff> diffByNewIndex,
            List<RenderRow> output,
            List<string> debug)
        {
            // An anchor needs only a diff whose new index lies in the current block's range. Its
            // status is not checked here, unlike the per-row tests below. Anchors are walked in
            // old-index order.
            var orderedAnchorNew = snapshotSection.Rows
                .Select(r => r.Index)
                .Where(oldIndex =>
                {
                    return diffByOldIndex.TryGetValue(oldIndex, out var d)
                           && d.NewListIndex.HasValue
                           && currentSection.ContainsNewIndex(d.NewListIndex.Value);
                })
                .Select(oldIndex => new { oldIndex, diff = diffByOldIndex[oldIndex] })
                .Select(x => new { x.oldIndex, newIndex = x.diff.NewListIndex!.Value, x.diff })
                .OrderBy(x => x.oldIndex)
                .ThenBy(x => x.newIndex)
                .ToList();

            // Starting one below each block's first index makes the first gap include the block's
            // first row.
            int prevOld = snapshotSection.StartIndex - 1;
            int prevNew = currentSection.StartIndex - 1;

            // A sentinel one past both block ends has a null diff. It flushes the remaining rows
            // of both sides after the last anchor without emitting an anchor row of its own.
            foreach (var anchor in orderedAnchorNew.Concat(new[]
                     {
                         new
                         {
                             oldIndex = snapshotSection.EndIndex + 1,
                             newIndex = currentSection.EndIndex + 1,
                             diff = (DLVRRowDiff)null
                         }
                     }))
            {
                // Old rows in the gap before this anchor. Old rows that map into this current
                // block are left out here, because each of them is emitted as its own anchor.
                foreach (var snapshot in snapshotSection.Rows.Where(r => r.Index > prevOld && r.Index < anchor.oldIndex))
                {
                    var diff = diffByOldIndex.TryGetValue(snapshot.Index, out var d) ? d : null;
                    bool isMatchedForSnapshot = diff != null
                        && diff.Status != DLVRRowCompareStatus.Deleted
                        && diff.NewListIndex.HasValue
                        && currentSection.ContainsNewIndex(diff.NewListIndex.Value);
                    if (!isMatchedForSnapshot)
                    {
                        output.Add(new RenderRow
                        {
                            SourceKind = ResolveSyntheticSourceKind(snapshot.Row),
                            Status = diff?.Status ?? DLVRRowCompareStatus.Deleted,
                            OutputOrderIndex = diff?.OutputOrderIndex ?? -1,
                            SectionKey = snapshotSection.SectionKey,
                            GroupPath = snapshot.Row?.GroupPath ?? string.Empty,
                            StableKey = snapshot.Row?.StableKey ?? string.Empty,
                            VisibleSignature = BuildVisibleSignature(snapshot.Row?.VisibleCellTexts),
                            RowKey = BuildRowKey(snapshot.Row),
                            SnapshotRow = snapshot.Row,
                            ComparableOldListIndex = snapshot.Index,
                            ComparableNewListIndex = diff?.NewListIndex,
                            DiffRef = diff,
                            CellTexts = ResolveCellTexts(diff, snapshot.Row?.VisibleCellTexts, preferOld: true)
                        });
                    }
                }

                // New rows in the gap before this anchor. Rows whose diff comes from this snapshot
                // block are skipped, since they appear as anchors instead. Whatever remains (added
                // rows, or rows moved in from elsewhere) renders in new-list order.
                foreach (var current in currentSection.Rows.Where(r => r.Index > prevNew && r.Index < anchor.newIndex))
                {
                    var diff = diffByNewIndex.TryGetValue(current.Index, out var d) ? d : null;
                    bool isMatchedForCurrent = diff != null
                        && diff.Status != DLVRRowCompareStatus.Added
                        && diff.OldListIndex.HasValue
                        && snapshotSection.ContainsOldIndex(diff.OldListIndex.Value);
                    if (!isMatchedForCurrent)
                    {
                        var changed = ResolveChangedVisibleCellIndexes(diff);
                        output.Add(new RenderRow
                        {
                            SourceKind = DLVRCompareRenderSourceKind.Current,
                            Status = diff?.Status ?? DLVRRowCompareStatus.Added,
                            OutputOrderIndex = diff?.OutputOrderIndex ?? -1,
                            SectionKey = currentSection.SectionKey,
                            GroupPath = current.Row?.GroupPath ?? string.Empty,
                            StableKey = current.Row?.StableKey ?? string.Empty,
                            VisibleSignature = BuildVisibleSignature(current.Row?.VisibleCellTexts),
                            RowKey = BuildRowKey(current.Row),
                            CurrentRow = current.Row,
                            ComparableNewListIndex = current.Index,
                            ComparableOldListIndex = diff?.OldListIndex,
                            DiffRef = diff,
                            ChangedCellIndexes = changed,
                            CellTexts = ResolveCellTexts(diff, current.Row?.VisibleCellTexts, preferOld: false)
                        });
                    }
                }

                // The sentinel is never emitted. An anchor without a NewRow is also skipped, but
                // it still advances the gap bounds below.
                if (anchor.diff != null && anchor.diff.NewRow != null)
                {
                    var changed = ResolveChangedVisibleCellIndexes(anchor.diff);
                    output.Add(new RenderRow
                    {
                        SourceKind = DLVRCompareRenderSourceKind.Current,
                        Status = anchor.diff.Status,
                        OutputOrderIndex = anchor.diff.OutputOrderIndex,
                        SectionKey = currentSection.SectionKey,
                        GroupPath = anchor.diff.NewRow?.GroupPath ?? string.Empty,
                        StableKey = anchor.diff.NewRow?.StableKey ?? string.Empty,
                        VisibleSignature = BuildVisibleSignature(anchor.diff.NewRow?.VisibleCellTexts),
                        RowKey = BuildRowKey(anchor.diff.NewRow),
                        CurrentRow = anchor.diff.NewRow,
                        SnapshotRow = anchor.diff.OldRow,
                        ComparableNewListIndex = anchor.newIndex,
                        ComparableOldListIndex = anchor.oldIndex,
                        DiffRef = anchor.diff,
                        ChangedCellIndexes = changed,
                        CellTexts = ResolveCellTexts(anchor.diff, anchor.diff.NewRow?.VisibleCellTexts, preferOld: false)
                    });
                }

                prevOld = anchor.oldIndex;
                // Taking the max keeps new rows from being emitted twice when anchors cross.
                // Example: anchors old 10 to new 22, then old 11 to new 20. The first emits
                // unmatched new row 21 and then 22. The second finds no new rows above 22 and
                // below 20, so it emits only 20.
                prevNew = Math.Max(prevNew, anchor.newIndex);
            }

            debug.Add($"Matched section '{snapshotSection.SectionKey}' rendered.");
        }

        /// <summary>
        /// Gives each section a SortKey in current-section position space. Matched and added
        /// sections take their own position times ten. Deleted sections are placed relative to the
        /// nearest matched snapshot neighbours on either side.
        /// </summary>
        private static List<OrderedSection> BuildMergedSectionOrder(
            List<SectionBlock> snapshotSections,
            List<SectionBlock> currentSections,
            Dictionary<SectionBlock, SectionBlock> matched,
            List<SectionBlock> added,
            List<SectionBlock> deleted,
            List<string> debug)
        {
            var ordered = new List<OrderedSection>();
            var currentIndexes = currentSections
                .Select((s, i) => new { s, i })
                .ToDictionary(x => x.s, x => x.i);
            var snapshotIndexes = snapshotSections
                .Select((s, i) => new { s, i })
                .ToDictionary(x => x.s, x => x.i);

            foreach (var current in currentSections)
            {
                // This is a linear search of the pairs. For an unmatched block the default
                // KeyValuePair has a null Key, which makes the section Added.
                var snapshotMatch = matched.FirstOrDefault(kv => kv.Value == current).Key;
                ordered.Add(new OrderedSection
                {
                    Kind = snapshotMatch != null ? OrderedSectionKind.Matched : OrderedSectionKind.Added,
                    SnapshotSection = snapshotMatch,
                    CurrentSection = current,
                    SortKey = currentIndexes[current] * 10,
                    KindPriority = snapshotMatch != null ? 1 : 2
                });
            }

            foreach (var deletedSection in deleted)
            {
                var prevMatched = FindPrevMatched(snapshotSections, snapshotIndexes[deletedSection], matched);
                var nextMatched = FindNextMatched(snapshotSections, snapshotIndexes[deletedSection], matched);
                double sortKey;
                if (prevMatched != null && nextMatched != null)
                {
                    // With both neighbours, the key is the mean of their keys. Neighbours at
                    // current positions 2 and 5 give 35. Neighbours at 1 and 3 give 20, which ties
                    // with position 2 and sorts before it through KindPriority.
                    sortKey = (currentIndexes[matched[prevMatched]] * 10 + currentIndexes[matched[nextMatched]] * 10) / 2.0;
                }
                else if (prevMatched != null)
                {
                    // With only a previous neighbour, adding 5 puts the section just after that
                    // neighbour and before the next current section. For example, neighbour
                    // position 3 gives 35. With only a next neighbour, subtracting 5 puts it just
                    // before it, so position 0 gives -5.
                    sortKey = currentIndexes[matched[prevMatched]] * 10 + 5;
                }
                else if (nextMatched != null)
                {
                    sortKey = currentIndexes[matched[nextMatched]] * 10 - 5;
                }
                else
                {
                    // With no matched neighbour at all, sections go in front of everything, in
                    // snapshot order. Snapshot position 4 gives -996.
                    sortKey = -1000 + snapshotIndexes[deletedSection];
                }

                ordered.Add(new OrderedSection
                {
                    Kind = OrderedSectionKind.Deleted,
                    SnapshotSection = deletedSection,
                    SortKey = sortKey,
                    KindPriority = 0
                });

                debug.Add($"Deleted section placement: key='{deletedSection.SectionKey}', sortKey={sortKey:0.###}");
            }

            return ordered;
        }

        /// <summary>
        /// Walks backward from the block's snapshot position and returns the nearest block that has
        /// a current match, or null if none does. FindNextMatched below does the same walking
        /// forward.
        /// </summary>
        private static SectionBlock FindPrevMatched(List<SectionBlock> snapshotSections, int index, Dictionary<SectionBlock, SectionBlock> matched)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (matched.ContainsKey(snapshotSections[i]))
                {
                    return snapshotSections[i];
                }
            }

            return null;
        }

        private static SectionBlock FindNextMatched(List<SectionBlock> snapshotSections, int index, Dictionary<SectionBlock, SectionBlock> matched)
        {
            for (int i = index + 1; i < snapshotSections.Count; i++)
            {
                if (matched.ContainsKey(snapshotSections[i]))
                {
                    return snapshotSections[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Expects rows sorted by index. A new block starts whenever the key differs from the
        /// previous row's key, so keys A, A, B, A give three blocks. The snapshot flag has no
        /// effect on the result.
        /// </summary>
        private static List<SectionBlock> BuildSections(List<IndexedRow> rows, bool snapshot)
        {
            var result = new List<SectionBlock>();
            SectionBlock current = null;
            string currentKey = null;
            int ord = 0;

            foreach (var r in rows)
            {
                string key = ResolveSectionKey(r.Row);
                if (string.IsNullOrWhiteSpace(key))
                {
                    key = "__ROOT__";
                }

                // Keys compare ordinally, so keys differing only in case start separate blocks.
                if (!string.Equals(key, currentKey, StringComparison.Ordinal))
                {
                    current = new SectionBlock
                    {
                        SectionKey = key,
                        StartIndex = r.Index,
                        Ordinal = ord++
                    };
                    result.Add(current);
                    currentKey = key;
                }

                current.Rows.Add(r);
                current.EndIndex = r.Index;
            }

            return result;
        }

        /// <summary>
        /// Picks the section key from the first source that yields one. Group headers and footers
        /// come first, then GroupPath, then header or footer display signatures, then the second
        /// segment of a GROUP_ or DATA stable key, then SemanticRowKey, and finally __ROOT__.
        /// Example: stable key "DATA|abc|x" gives "abc".
        /// </summary>
        private static string ResolveSectionKey(DLVRExportSnapshotRow row)
        {
            if (row == null)
            {
                return "__ROOT__";
            }

            // Kind and level are part of the key, so a group's header, its footer and its data
            // rows (keyed by GroupPath) fall into separate blocks.
            if (row.RowKind == DLVRExportSnapshotRowKind.GroupHeader
                || row.RowKind == DLVRExportSnapshotRowKind.GroupFooter)
            {
                string groupIdentity = ResolveGroupIdentity(row);
                return $"GROUP:{groupIdentity}|KIND:{row.RowKind}|LEVEL:{row.GroupLevel?.ToString() ?? "-"}";
            }

            if (!string.IsNullOrWhiteSpace(row.GroupPath))
            {
                return Normalize(row.GroupPath);
            }

            if (row.SectionKind == DLVRSectionRowKind.Header || row.SectionKind == DLVRSectionRowKind.Footer)
            {
                var sig = Normalize(row.DisplaySignature);
                if (!string.IsNullOrWhiteSpace(sig))
                {
                    return "HDR:" + sig;
                }
            }

            if (!string.IsNullOrWhiteSpace(row.StableKey))
            {
                string[] parts = row.StableKey.Split('|');
                if (parts.Length >= 2 && (parts[0].StartsWith("GROUP_", StringComparison.Ordinal) || parts[0].StartsWith("DATA", StringComparison.Ordinal)))
                {
                    return Normalize(parts[1]);
                }
            }

            if (!string.IsNullOrWhiteSpace(row.SemanticRowKey))
            {
                return Normalize(row.SemanticRowKey);
            }

            return "__ROOT__";
        }

        /// <summary>
        /// Cell diffs flagged IsChanged come first, positioned by NewColumnIndex or else
        /// ColumnIndex. They are limited to the visible cell count when one is known. Only when
        /// none survive are the old and new visible texts compared position by position.
        /// </summary>
        private static List<int> ResolveChangedVisibleCellIndexes(DLVRRowDiff diff)
        {
            if (diff?.CellDiffs == null || diff.CellDiffs.Count == 0)
            {
                return new List<int>();
            }

            int visibleCount = Math.Max(diff.NewRow?.VisibleCellTexts?.Count ?? 0, diff.OldRow?.VisibleCellTexts?.Count ?? 0);
            var fromKeyedStructural = diff.CellDiffs
                .Where(c => c != null && c.IsChanged)
                .Select(c => c.NewColumnIndex ?? c.ColumnIndex)
                .Where(i => i >= 0 && (visibleCount == 0 || i < visibleCount))
                .Distinct()
                .OrderBy(i => i)
                .ToList();

            if (fromKeyedStructural.Count > 0)
            {
                return fromKeyedStructural;
            }

            // Missing or null cells count as empty, and texts are compared after Normalize. Old
            // "a","b" against new "a","b ","c" gives [2]: "b " normalizes to "b", and position 2
            // compares empty with "c".
            var oldTexts = (diff.OldRow?.VisibleCellTexts ?? new List<string>()).Select(c => c ?? string.Empty).ToList();
            var newTexts = (diff.NewRow?.VisibleCellTexts ?? new List<string>()).Select(c => c ?? string.Empty).ToList();
            int max = Math.Max(oldTexts.Count, newTexts.Count);
            var changed = new List<int>();
            for (int i = 0; i < max; i++)
            {
                string ot = i < oldTexts.Count ? oldTexts[i] : string.Empty;
                string nt = i < newTexts.Count ? newTexts[i] : string.Empty;
                if (!string.Equals(Normalize(ot), Normalize(nt), StringComparison.Ordinal))
                {
                    changed.Add(i);
                }
            }

            return changed;
        }

        /// <summary>
        /// Chooses group identity in order: GroupPath, then joined GroupKeyValues, then GroupId,
        /// then StableKey, then __GROUP__. Key values are joined only if the result is not all
        /// whitespace.
        /// </summary>
        private static string ResolveGroupIdentity(DLVRExportSnapshotRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(row.GroupPath))
            {
                return Normalize(row.GroupPath);
            }

            if (row.GroupKeyValues != null && row.GroupKeyValues.Count > 0)
            {
                string keys = string.Join("|", row.GroupKeyValues.Select(v => Normalize(v ?? string.Empty)));
                if (!string.IsNullOrWhiteSpace(keys))
                {
                    return keys;
                }
            }

            if (!string.IsNullOrWhiteSpace(row.GroupId))
            {
                return Normalize(row.GroupId);
            }

            if (!string.IsNullOrWhiteSpace(row.StableKey))
            {
                return Normalize(row.StableKey);
            }

            return "__GROUP__";
        }

        /// <summary>
        /// StableKey is returned unnormalized. A display signature is normalized and prefixed with
        /// SIG:. A null row gives ROW:-1.
        /// </summary>
        private static string BuildRowKey(DLVRExportSnapshotRow row)
        {
            if (!string.IsNullOrWhiteSpace(row?.StableKey))
            {
                return row.StableKey;
            }

            if (!string.IsNullOrWhiteSpace(row?.DisplaySignature))
            {
                return "SIG:" + Normalize(row.DisplaySignature);
            }

            return $"ROW:{row?.RowIndex ?? -1}";
        }

        /// <summary>
        /// Old-only header and footer rows keep their section role. Every other old-only row,
        /// including a null row, counts as SnapshotDeleted.
        /// </summary>
        private static DLVRCompareRenderSourceKind ResolveSyntheticSourceKind(DLVRExportSnapshotRow row)
        {
            if (row?.SectionKind == DLVRSectionRowKind.Header)
            {
                return DLVRCompareRenderSourceKind.SyntheticSectionHeader;
            }

            if (row?.SectionKind == DLVRSectionRowKind.Footer)
            {
                return DLVRCompareRenderSourceKind.SyntheticSectionFooter;
            }

            return DLVRCompareRenderSourceKind.SnapshotDeleted;
        }

        /// <summary>
        /// Fills one queue per sheet-row signature in ascending row order. Each current render row,
        /// in render order, takes the earliest unused sheet row with exactly its signature, so the
        /// nth render row with signature S gets the nth sheet row with S.
        /// </summary>
        private static Dictionary<int, int> MatchCurrentRowsToExcelByOrdinalBuckets(
            List<RenderRow> renderRows,
            List<(int excelRowNumber, List<string> cells)> excelRows,
            List<string> warnings)
        {
            var result = new Dictionary<int, int>();

            // Sheet signatures include a separator for every column up to the last used one. For
            // example, cells "a", empty, empty give "a||", which the one-cell row "a" does not
            // equal.
            var excelBuckets = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            foreach (var row in excelRows)
            {
                int rowNumber = row.excelRowNumber;
                string sig = BuildVisibleSignature(row.cells);
                if (!excelBuckets.TryGetValue(sig, out var q))
                {
                    q = new Queue<int>();
                    excelBuckets[sig] = q;
                }
                q.Enqueue(rowNumber);
            }

            foreach (var current in renderRows.Where(r => r.SourceKind == DLVRCompareRenderSourceKind.Current && r.ComparableNewListIndex.HasValue))
            {
                // VisibleSignature is built by BuildVisibleSignature, the same way as the sheet
                // signatures.
                string sig = !string.IsNullOrWhiteSpace(current.VisibleSignature)
                    ? current.VisibleSignature
                    : BuildVisibleSignature(current.CellTexts);
                // Rows with no signature or no remaining sheet row are only warned about and left
                // out of the result. Build then reports Excel row 0 for them.
                if (string.IsNullOrWhiteSpace(sig))
                {
                    warnings.Add($"No visible signature for current row newIndex={current.ComparableNewListIndex.Value}, rowKey='{current.RowKey}'.");
                    continue;
                }

                if (!excelBuckets.TryGetValue(sig, out var queue) || queue.Count == 0)
                {
                    warnings.Add($"No Excel queue entry for current row newIndex={current.ComparableNewListIndex.Value}, key='{sig}', rowKey='{current.RowKey}'.");
                    continue;
                }

                result[current.ComparableNewListIndex.Value] = queue.Dequeue();
            }

            return result;
        }

        /// <summary>
        /// Reads every row from 1 to lastRow, and every column from 1 to lastCol, so each row has
        /// the same cell count. Empty cells become empty strings, and other cell text is trimmed.
        /// </summary>
        private static List<(int excelRowNumber, List<string> cells)> ReadExcelRows(IXLWorksheet sheet, int lastRow, int lastCol)
        {
            var rows = new List<(int excelRowNumber, List<string> cells)>(lastRow);
            for (int r = 1; r <= lastRow; r++)
            {
                var cells = new List<string>(lastCol);
                for (int c = 1; c <= lastCol; c++)
                {
                    var cell = sheet.Cell(r, c);
                    cells.Add(cell.IsEmpty() ? string.Empty : cell.GetString()?.Trim() ?? string.Empty);
                }

                rows.Add((r, cells));
            }

            return rows;
        }

        /// <summary>
        /// Cells are trimmed, with null treated as empty, then joined by "|" and passed through
        /// Normalize, which collapses inner whitespace runs. Example: " a  b", null, "c" gives "a
        /// b||c". A null or empty list gives an empty string.
        /// </summary>
        private static string BuildVisibleSignature(IReadOnlyList<string> cellTexts)
        {
            if (cellTexts == null || cellTexts.Count == 0)
            {
                return string.Empty;
            }

            return Normalize(string.Join("|", cellTexts.Select(c => c?.Trim() ?? string.Empty)));
        }

        /// <summary>
        /// Skipped when either the entry or the diff is absent. On a mismatch the warning is
        /// recorded, logged and then thrown, which aborts the whole Build.
        /// </summary>
        private static void AssertStatusConsistency(DLVRCompareExportRowEntry entry, DLVRRowDiff diff, List<string> warnings)
        {
            if (entry == null || diff == null)
            {
                return;
            }

            if (entry.ComparisonStatus != diff.Status)
            {
                string warning =
                    $"StatusMismatch: output={entry.OutputOrderIndex}, final={entry.FinalRenderIndex}, " +
                    $"diffStatus={diff.Status}, mapStatus={entry.ComparisonStatus}, oldIdx={entry.ComparableOldListIndex?.ToString() ?? "null"}, newIdx={entry.ComparableNewListIndex?.ToString() ?? "null"}, " +
                    $"rowKey='{entry.RowKey}'.";
                warnings?.Add(warning);
                DLVRLogService.Warn(warning);
                throw new InvalidOperationException(warning);
            }
        }

        /// <summary>
        /// Uses the row's own visible cells if any is non-blank. Otherwise it uses the cell diffs'
        /// old or new texts ordered by ColumnIndex, with null entries last. After that it tries the
        /// diff's old or new row texts, and finally returns an empty list.
        /// </summary>
        private static List<string> ResolveCellTexts(
            DLVRRowDiff rowDiff,
            IReadOnlyList<string> preferredCells,
            bool preferOld)
        {
            if (preferredCells != null && preferredCells.Count > 0)
            {
                if (preferredCells.Any(c => !string.IsNullOrWhiteSpace(c)))
                {
                    return preferredCells.Select(c => c ?? string.Empty).ToList();
                }
            }

            if (rowDiff?.CellDiffs != null && rowDiff.CellDiffs.Count > 0)
            {
                return rowDiff.CellDiffs
                    .OrderBy(c => c?.ColumnIndex ?? int.MaxValue)
                    .Select(c => preferOld ? (c?.OldText ?? string.Empty) : (c?.NewText ?? string.Empty))
                    .ToList();
            }

            var fallback = preferOld ? rowDiff?.OldRow?.VisibleCellTexts : rowDiff?.NewRow?.VisibleCellTexts;
            if (fallback != null && fallback.Count > 0)
            {
                return fallback.Select(c => c ?? string.Empty).ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Turns CR and CRLF into LF, drops every space, tab and newline run, and joins the
        /// remaining words with single spaces. Example: "  a\r\n\tb " gives "a b". Null gives an
        /// empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
