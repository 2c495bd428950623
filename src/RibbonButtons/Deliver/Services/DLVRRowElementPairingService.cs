/*
 * Copies element identities that were resolved on a temporary schedule back onto original-schedule
 * rows that still lack an element id. ApplyTempBridgeToOriginalRows first tries a straight
 * positional mapping when the original schedule is itemized and the row counts agree. It then runs
 * a cascade of key passes through MatchOriginalRowsToTempRows, from the most specific key to the
 * weakest. The passes share state: originals that gain an ElementIdInteger and temp rows flagged
 * IsMappedToOriginal drop out of every later pass, so the order of the passes decides which key
 * wins. ApplyTempDiagnosticsToOriginalRow carries the temp row's comparison diagnostics and trace
 * onto the original row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Both lists are mutated in place: originals receive identities and decisions, and temp
        /// rows are flagged as consumed.
        /// </summary>
        private static void ApplyTempBridgeToOriginalRows(
            IList<DLVRExportSnapshotRow> unresolvedRows,
            List<TempIdentityRow> tempRows,
            IdentityColumnLayout originalLayout,
            ViewSchedule originalSchedule)
        {
            // A null schedule or definition, or any exception while reading IsItemized, is treated
            // as itemized, so the positional mapping stays possible.
            bool isItemized;
            try
            {
                isItemized = originalSchedule?.Definition?.IsItemized ?? true;
            }
            catch
            {
                isItemized = true;
            }

            // Pairing by position is only meaningful when each visible row is one element and both
            // schedules yield the same number of rows.
            if (isItemized && unresolvedRows.Count == tempRows.Count)
            {
                // Both sides are sorted by RowIndex so that the nth original pairs with the nth
                // temp row, whatever order the lists arrived in.
                var orderedOriginals = unresolvedRows
                    .OrderBy((row) => row.RowIndex)
                    .ToList();
                var orderedTempRows = tempRows
                    .OrderBy((row) => row.RowIndex)
                    .ToList();

                for (int rowIndex = 0; rowIndex < orderedOriginals.Count; rowIndex++)
                {
                    var originalRow = orderedOriginals[rowIndex];
                    var tempRow = orderedTempRows[rowIndex];
                    // The flag is set even when the temp row has no id. After this loop every temp
                    // row is consumed, so the key passes below only log "no matching temp rows"
                    // for originals still lacking an id.
                    tempRow.IsMappedToOriginal = true;

                    if (tempRow.ElementIdInteger.HasValue)
                    {
                        AddIdentityDecision(
                            originalRow,
                            $"Temp bridge itemized order mapping: originalRowIndex={originalRow.RowIndex}, tempRowIndex={tempRow.RowIndex}, resolvedElementId={tempRow.ElementIdInteger.Value}.");

                        ApplyTempDiagnosticsToOriginalRow(originalRow, tempRow);
                        // Setting ElementIdInteger removes this original from every later pass,
                        // because MatchOriginalRowsToTempRows only buckets rows without a value.
                        originalRow.ElementIdInteger = tempRow.ElementIdInteger;
                        originalRow.UniqueId = tempRow.UniqueId ?? string.Empty;
                        // A blank method from the temp row falls back to TempScheduleMethod, and a
                        // null reason falls back to TempScheduleSignatureReason.
                        originalRow.IdentityResolutionMethod = string.IsNullOrWhiteSpace(tempRow.ResolutionMethod)
                            ? TempScheduleMethod
                            : tempRow.ResolutionMethod;
                        originalRow.IdentityResolutionReason = tempRow.ResolutionReason ?? TempScheduleSignatureReason;
                        originalRow.CandidateElementCount = tempRow.CandidateElementCount;
                        originalRow.CandidateRowCount = tempRow.CandidateRowCount;
                        ClearIdentityWarnings(originalRow);
                    }
                    else
                    {
                        // This path records the temp row's unresolved reason and candidate counts
                        // without copying its diagnostics or logging a decision line.
                        MarkUnresolved(
                            originalRow,
                            tempRow.ResolutionReason,
                            tempRow.CandidateElementCount,
                            tempRow.CandidateRowCount);
                    }
                }
            }

            // First key pass: the full visible cell text signature, the most specific key
            // available.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => BuildRowSignature(row.VisibleCellTexts),
                (tempRow) => tempRow.OriginalVisibleSignature,
                requireExactCount: false,
                originalLayout: originalLayout);

            // A null semantic key becomes empty, and empty keys are dropped from bucketing, so
            // rows without one simply sit out this pass.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => row.SemanticRowKey ?? string.Empty,
                (tempRow) => tempRow.OriginalSemanticKey,
                requireExactCount: false,
                originalLayout: originalLayout);

            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => row.DuplicateBucketKey ?? string.Empty,
                (tempRow) => tempRow.OriginalDuplicateBucketKey,
                requireExactCount: false,
                originalLayout: originalLayout);

            // Family, type, mark and type mark together, read from the original layout's column
            // indexes, compared with the temp row's CompositeKey.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => BuildCompositeKey(
                    familyAndType: null,
                    family: ExtractIdentityValue(row, originalLayout.FamilyIndex),
                    type: ExtractIdentityValue(row, originalLayout.TypeIndex),
                    mark: ExtractIdentityValue(row, originalLayout.MarkIndex),
                    typeMark: ExtractIdentityValue(row, originalLayout.TypeMarkIndex)),
                (tempRow) => tempRow.CompositeKey,
                requireExactCount: false,
                originalLayout: originalLayout);

            // Same composite without type mark, matched against SecondaryKey, for rows whose type
            // mark differs or is missing.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => BuildCompositeKey(
                    familyAndType: null,
                    family: ExtractIdentityValue(row, originalLayout.FamilyIndex),
                    type: ExtractIdentityValue(row, originalLayout.TypeIndex),
                    mark: ExtractIdentityValue(row, originalLayout.MarkIndex),
                    typeMark: null),
                (tempRow) => tempRow.SecondaryKey,
                requireExactCount: false,
                originalLayout: originalLayout);

            // Family and type with type mark but no mark, matched against TertiaryKey.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => BuildCompositeKey(
                    familyAndType: null,
                    family: ExtractIdentityValue(row, originalLayout.FamilyIndex),
                    type: ExtractIdentityValue(row, originalLayout.TypeIndex),
                    mark: null,
                    typeMark: ExtractIdentityValue(row, originalLayout.TypeMarkIndex)),
                (tempRow) => tempRow.TertiaryKey,
                requireExactCount: false,
                originalLayout: originalLayout);

            // Family and type alone can be shared by many rows, so pairing by order is only
            // allowed when both buckets are the same size. For example, three originals and two
            // temp rows under one key pair nothing, and each original gets a decision line
            // instead.
            MatchOriginalRowsToTempRows(
                unresolvedRows,
                tempRows,
                (row) => BuildCompositeKey(
                    familyAndType: null,
                    family: ExtractIdentityValue(row, originalLayout.FamilyIndex),
                    type: ExtractIdentityValue(row, originalLayout.TypeIndex),
                    mark: null,
                    typeMark: null),
                (tempRow) => tempRow.WeakKey,
                requireExactCount: true,
                originalLayout: originalLayout);
        }

        /// <summary>
        /// Buckets unresolved originals by key and pairs each bucket, in RowIndex order, with
        /// unconsumed temp rows whose key matches exactly with ordinal comparison.
        /// </summary>
        private static void MatchOriginalRowsToTempRows(
            IList<DLVRExportSnapshotRow> originalRows,
            IList<TempIdentityRow> tempRows,
            Func<DLVRExportSnapshotRow, string> originalKeySelector,
            Func<TempIdentityRow, string> tempKeySelector,
            bool requireExactCount,
            IdentityColumnLayout originalLayout)
        {
            // Originals that already have an id are skipped. A null key is turned into empty and
            // then, like whitespace-only keys, excluded, so blank keys never match each other.
            var originalBuckets = originalRows
                .Where((row) => !row.ElementIdInteger.HasValue)
                .Select((row) => new KeyValuePair<string, DLVRExportSnapshotRow>(originalKeySelector(row) ?? string.Empty, row))
                .Where((pair) => !string.IsNullOrWhiteSpace(pair.Key))
                .GroupBy((pair) => pair.Key, (pair) => pair.Value, StringComparer.Ordinal);

            foreach (var originalBucket in originalBuckets)
            {
                var orderedOriginals = originalBucket
                    .OrderBy((row) => row.RowIndex)
                    .ToList();
                // Temp rows are filtered anew for every bucket, so rows consumed by an earlier
                // bucket in this same pass are not offered again.
                var orderedTempRows = tempRows
                    .Where((row) => !row.IsMappedToOriginal)
                    .Where((row) => string.Equals(tempKeySelector(row) ?? string.Empty, originalBucket.Key, StringComparison.Ordinal))
                    .OrderBy((row) => row.RowIndex)
                    .ToList();

                // An empty temp bucket only adds a decision line to each original; the originals
                // stay unresolved for later passes.
                if (orderedTempRows.Count == 0)
                {
                    foreach (var originalRow in orderedOriginals)
                    {
                        AddIdentityDecision(originalRow, $"Temp bridge: no matching temp rows for key='{PreviewKey(originalBucket.Key)}'.");
                    }

                    continue;
                }

                // With requireExactCount, a size mismatch rejects the whole bucket rather than
                // guessing which rows correspond.
                if (requireExactCount && orderedTempRows.Count != orderedOriginals.Count)
                {
                    foreach (var originalRow in orderedOriginals)
                    {
                        AddIdentityDecision(
                            originalRow,
                            $"Temp bridge: key='{PreviewKey(originalBucket.Key)}' requires exact count but rowBucket={orderedOriginals.Count}, tempBucket={orderedTempRows.Count}.");
                    }

                    continue;
                }

                // Unequal buckets pair only the overlap. With three originals and two temp rows,
                // the first two originals by RowIndex are paired, and the third is left untouched
                // with no decision line, so a later pass may still resolve it.
                int pairCount = Math.Min(orderedOriginals.Count, orderedTempRows.Count);
                for (int pairIndex = 0; pairIndex < pairCount; pairIndex++)
                {
                    var tempRow = orderedTempRows[pairIndex];
                    var originalRow = orderedOriginals[pairIndex];
                    // A temp row is consumed once paired, whether or not it carries an id, so it
                    // cannot be paired again in later passes.
                    tempRow.IsMappedToOriginal = true;

                    if (tempRow.ElementIdInteger.HasValue)
                    {
                        AddIdentityDecision(
                            originalRow,
                            $"Temp bridge: key='{PreviewKey(originalBucket.Key)}', pairIndex={pairIndex}, tempRowIndex={tempRow.RowIndex}, resolvedElementId={tempRow.ElementIdInteger.Value}, reason='{tempRow.ResolutionReason ?? TempScheduleSignatureReason}'.");

                        ApplyTempDiagnosticsToOriginalRow(originalRow, tempRow);
                        originalRow.ElementIdInteger = tempRow.ElementIdInteger;
                        originalRow.UniqueId = tempRow.UniqueId ?? string.Empty;
                        originalRow.IdentityResolutionMethod = string.IsNullOrWhiteSpace(tempRow.ResolutionMethod)
                            ? TempScheduleMethod
                            : tempRow.ResolutionMethod;
                        originalRow.IdentityResolutionReason = tempRow.ResolutionReason ?? TempScheduleSignatureReason;
                        originalRow.CandidateElementCount = tempRow.CandidateElementCount;
                        originalRow.CandidateRowCount = tempRow.CandidateRowCount;
                        ClearIdentityWarnings(originalRow);
                    }
                    else
                    {
                        // When the temp row has no id, the original gets that row's diagnostics
                        // and unresolved reason, but ElementIdInteger is not assigned here, so a
                        // later, weaker pass can still bucket it.
                        AddIdentityDecision(
                            originalRow,
                            $"Temp bridge: key='{PreviewKey(originalBucket.Key)}', pairIndex={pairIndex}, tempRowIndex={tempRow.RowIndex}, unresolvedReason='{tempRow.ResolutionReason}'.");

                        ApplyTempDiagnosticsToOriginalRow(originalRow, tempRow);
                        MarkUnresolved(
                            originalRow,
                            tempRow.ResolutionReason,
                            tempRow.CandidateElementCount,
                            tempRow.CandidateRowCount);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the original row's identity key, key parts and mismatch fields with the temp
        /// row's values, then appends the temp row's resolution trace to the original's decision
        /// log.
        /// </summary>
        private static void ApplyTempDiagnosticsToOriginalRow(DLVRExportSnapshotRow originalRow, TempIdentityRow tempRow)
        {
            // A null on either side makes this a no-op rather than throwing.
            if (originalRow == null || tempRow == null)
            {
                return;
            }

            // Null temp values become empty strings or new empty lists, so these properties on the
            // original are never left null. The numeric mismatch fields are copied as they are.
            originalRow.IdentityRowKey = tempRow.FullComparableSignature ?? string.Empty;
            originalRow.IdentityRowKeyParts = tempRow.FullComparableKeyParts ?? new List<string>();
            originalRow.CandidateIdentityKeyPartsSample = tempRow.CandidateKeySamples ?? new List<string>();
            originalRow.FirstMismatchFieldName = tempRow.FirstMismatchFieldName ?? string.Empty;
            originalRow.RowValue = tempRow.RowValue ?? string.Empty;
            originalRow.CandidateValue = tempRow.CandidateValue ?? string.Empty;
            originalRow.NormalizedRowValue = tempRow.NormalizedRowValue ?? string.Empty;
            originalRow.NormalizedCandidateValue = tempRow.NormalizedCandidateValue ?? string.Empty;
            originalRow.MismatchSpecTypeId = tempRow.MismatchSpecTypeId ?? string.Empty;
            originalRow.MismatchUnitTypeId = tempRow.MismatchUnitTypeId ?? string.Empty;
            originalRow.MismatchRowComparableDouble = tempRow.MismatchRowComparableDouble;
            originalRow.MismatchCandidateComparableDouble = tempRow.MismatchCandidateComparableDouble;
            originalRow.MismatchTolerance = tempRow.MismatchTolerance;
            originalRow.MismatchDifference = tempRow.MismatchDifference;
            originalRow.MismatchFormattingOnly = tempRow.MismatchFormattingOnly;

            // Trace entries are added after any decisions already recorded for this row, keeping
            // the bridge decision line ahead of the temp trace. A null trace adds nothing.
            foreach (var trace in tempRow.CandidateResolutionTrace ?? new List<string>())
            {
                AddIdentityDecision(originalRow, trace);
            }
        }
    }
}
