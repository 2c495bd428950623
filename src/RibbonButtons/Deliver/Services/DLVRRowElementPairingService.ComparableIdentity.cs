/*
 * Pairs temporary identity rows with candidate elements by comparing their per-field identity
 * values. One ordered field map is built from the field keys of all rows and candidates. Then, for
 * each unresolved row in RowIndex order, the code narrows the unmatched candidates by
 * FamilyAndType and by whether they carry field values, and scores each survivor through
 * DLVRComparableMatchingCore. The best candidate is accepted only when it is unambiguous and meets
 * the match-ratio rule. An accepted candidate has IsMatched set, so the candidate pool shrinks
 * from row to row and the order of rows affects the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Updates rows and candidates in place; null rows, null candidates and rows already
        /// resolved are skipped, and each rejection is recorded through MarkUnresolved with a
        /// reason constant.
        /// </summary>
        private static void ResolveTempRowsByComparableIdentity(IList<TempIdentityRow> tempRows, IList<CandidateElementInfo> candidateElements)
        {
            // The map is built once, before the row loop, so every row is compared against the
            // same fields in the same positions.
            List<DLVRComparableFieldIdentity> orderedFieldMap = BuildComparableFieldMapFromRows(tempRows, candidateElements);
            // With no fields there is nothing to compare, so every pending row is marked
            // unresolved with the empty-map reason and no candidate is scored.
            if (orderedFieldMap.Count == 0)
            {
                DLVRLogService.Error(
                    "Deliver Comparable field map is empty although real resolvable fields exist. Field source mismatch or filter bug.",
                    null);
                EmitZeroComparableFieldsDiagnostics(tempRows, candidateElements);

                foreach (TempIdentityRow row in tempRows
                    .Where(item => item != null && !item.IsResolved))
                {
                    row.CandidateResolutionTrace.Add("Stage 1 failed: identityFieldMap count=0.");
                    MarkUnresolved(row, UnresolvedEmptyIdentityFieldMapReason, 0, 1);
                }

                return;
            }

            EmitFirstComparableLookupDiagnostic(tempRows, candidateElements, orderedFieldMap);

            // Rows go in ascending RowIndex because a candidate claimed by an earlier row drops
            // out of the pool for later rows.
            foreach (TempIdentityRow row in tempRows
                .Where(item => item != null && !item.IsResolved)
                .OrderBy(item => item.RowIndex))
            {
                DLVRRowComparableIdentity rowIdentity;
                DLVRCandidateMatchEvaluation best;
                // The pool is rebuilt for each row because IsMatched changes as rows resolve;
                // ordering by ElementIdInteger keeps the candidate order deterministic.
                List<CandidateElementInfo> avail = candidateElements
                    .Where(candidate => candidate != null && !candidate.IsMatched)
                    .OrderBy(candidate => candidate.ElementIdInteger)
                    .ToList();

                int candidateCountBeforeFilter = avail.Count;
                if (avail.Count == 0)
                {
                    row.CandidateResolutionTrace.Add("ComparableMatch: no unmatched candidates remain.");
                    row.CandidateResolutionTrace.Add(
                        $"Stage counters: identityFieldMapCount={orderedFieldMap.Count}, candidateElementCountBeforeFilter={candidateCountBeforeFilter}, candidateElementCountAfterFamilyAndTypeFilter=0, candidateElementCountAfterComparableFieldFilter=0.");
                    MarkUnresolved(row, UnresolvedNoResolvedElementsReason, 0, 1);
                    continue;
                }

                // A row with a blank FamilyAndType skips this filter. Candidates with a blank
                // FamilyAndType act as wildcards. For a row "A : B", candidates "A : B", "" and "C
                // : D" leave the first two, compared after Normalize with ordinal equality.
                if (!string.IsNullOrWhiteSpace(row.FamilyAndType))
                {
                    avail = avail
                        .Where(candidate => candidate != null &&
                            (string.IsNullOrWhiteSpace(candidate.FamilyAndType)
                                || string.Equals(Normalize(candidate.FamilyAndType), Normalize(row.FamilyAndType), StringComparison.Ordinal)))
                        .OrderBy(candidate => candidate.ElementIdInteger)
                        .ToList();
                }

                int candidateCountAfterFamilyAndType = avail.Count;
                if (avail.Count == 0)
                {
                    row.CandidateResolutionTrace.Add(
                        $"Stage counters: identityFieldMapCount={orderedFieldMap.Count}, candidateElementCountBeforeFilter={candidateCountBeforeFilter}, candidateElementCountAfterFamilyAndTypeFilter=0, candidateElementCountAfterComparableFieldFilter=0.");
                    row.CandidateResolutionTrace.Add("Stage 3 failed: FamilyAndType filter rejected all candidates.");
                    MarkUnresolved(row, UnresolvedFamilyAndTypeFilteredAllCandidatesReason, candidateCountBeforeFilter, 1);
                    continue;
                }

                // A candidate without any identity field values cannot be scored against the row,
                // so it is removed here rather than scored as all-missing.
                List<CandidateElementInfo> availableWithComparableFields = avail
                    .Where(candidate => candidate.IdentityFieldValues != null && candidate.IdentityFieldValues.Count > 0)
                    .ToList();
                int candidateCountAfterComparableFieldFilter = availableWithComparableFields.Count;

                row.CandidateResolutionTrace.Add(
                    $"Stage counters: identityFieldMapCount={orderedFieldMap.Count}, candidateElementCountBeforeFilter={candidateCountBeforeFilter}, candidateElementCountAfterFamilyAndTypeFilter={candidateCountAfterFamilyAndType}, candidateElementCountAfterComparableFieldFilter={candidateCountAfterComparableFieldFilter}.");

                if (candidateCountAfterComparableFieldFilter == 0)
                {
                    row.CandidateResolutionTrace.Add("Stage 4 failed: candidates have no comparable values.");
                    MarkUnresolved(row, UnresolvedNoComparableCandidateValuesReason, candidateCountAfterFamilyAndType, 1);
                    continue;
                }

                // The row identity is built once per row and then compared with each candidate
                // identity built from the same orderedFieldMap.
                rowIdentity = BuildRowComparableIdentity(row, orderedFieldMap);
                // Evaluations are sorted by descending score, and equal scores go to the lower
                // ElementIdInteger. The final Select copies the candidate's ids onto each
                // evaluation so the selection and the later lookup can tie an evaluation back to
                // its element.
                List<DLVRCandidateMatchEvaluation> scored = availableWithComparableFields
                    .Select(candidate => new
                    {
                        Candidate = candidate,
                        Evaluation = DLVRComparableMatchingCore.EvaluateCandidate(
                            rowIdentity,
                            BuildElementComparableIdentity(candidate, orderedFieldMap),
                            orderedFieldMap)
                    })
                    .OrderByDescending(item => item.Evaluation.Score)
                    .ThenBy(item => item.Candidate.ElementIdInteger)
                    .Select(item =>
                    {
                        item.Evaluation.ElementId = item.Candidate.ElementIdInteger;
                        item.Evaluation.UniqueId = item.Candidate.UniqueId ?? string.Empty;
                        return item.Evaluation;
                    })
                    .ToList();

                // The selection reports both the chosen evaluation and whether it is tied, and the
                // tie is acted on below.
                DLVRBestCandidateSelection selection = DLVRComparableMatchingCore.SelectBestCandidate(scored);
                best = selection.Selected;
                if (best == null)
                {
                    row.CandidateResolutionTrace.Add("ComparableMatch: no candidate evaluations were produced.");
                    MarkUnresolved(row, UnresolvedNoComparableCandidateValuesReason, candidateCountAfterComparableFieldFilter, 1);
                    continue;
                }

                // A full match passes outright. Otherwise the best candidate needs no strong
                // conflict and a matched-to-compared ratio of at least 0.8: 4 of 5 fields (0.8)
                // passes, 3 of 4 (0.75) fails. The positive-count checks keep the division away
                // from zero.
                bool minMatchRatioPassed = best.IsFullMatch ||
                    (!best.HasStrongConflict &&
                        best.MatchedFieldCount > 0 &&
                        best.ComparedFieldCount > 0 &&
                        ((double)best.MatchedFieldCount / best.ComparedFieldCount) >= 0.8d);

                bool isAmbiguous = selection.IsAmbiguous;

                row.CandidateResolutionTrace.Add(
                    $"ComparableMatchSummary: rowIndex={row.RowIndex}, candidateCount={avail.Count}, comparedFields={best.ComparedFieldCount}, matchedFields={best.MatchedFieldCount}, mismatches={best.MismatchCount}, missingFields={best.MissingFieldCount}, bestScore={best.Score.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}, strategy='{best.Strategy}', acceptable={minMatchRatioPassed}, ambiguous={isAmbiguous}.");

                // Only the top six scores are traced, to keep the trace short when there are many
                // candidates.
                foreach (DLVRCandidateMatchEvaluation evaluation in scored.Take(6))
                {
                    row.CandidateResolutionTrace.Add(
                        $"ComparableCandidateScore: rowIndex={row.RowIndex}, elementId={evaluation.ElementId}, score={evaluation.Score.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}, fullMatch={evaluation.IsFullMatch}, strategy='{evaluation.Strategy}', matched={evaluation.MatchedFieldCount}/{evaluation.ComparedFieldCount}, mismatches={evaluation.MismatchCount}, missing={evaluation.MissingFieldCount}.");
                }

                // Ambiguity is checked before the ratio rule, so a tie leaves the row unresolved
                // even when the best candidate would pass. The tieBreak text is written to the
                // trace only; no candidate is picked here.
                if (isAmbiguous)
                {
                    string rivalIds = string.Join(",", selection.TiedElementIds.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    row.CandidateResolutionTrace.Add(
                        $"ComparableMatchAmbiguous: rowIndex={row.RowIndex}, tiedCandidateElementIds=[{rivalIds}], tieBreak='LowestElementId'.");
                    MarkUnresolved(row, UnresolvedAmbiguousCandidatesReason, candidateCountAfterComparableFieldFilter, 1);
                    continue;
                }

                // The best candidate's field details are captured before rejection, so the trace
                // shows which fields kept it below the threshold.
                if (!minMatchRatioPassed)
                {
                    CaptureBestCandidateFieldDiagnostics(row, best);
                    MarkUnresolved(row, UnresolvedAllCandidatesRejectedByMismatchReason, candidateCountAfterComparableFieldFilter, 1);
                    continue;
                }

                // The evaluation is mapped back to its CandidateElementInfo by ElementId, because
                // IsMatched has to be set on the candidate object itself.
                CandidateElementInfo selected = availableWithComparableFields.FirstOrDefault(candidate => candidate.ElementIdInteger == best.ElementId);
                if (selected == null)
                {
                    MarkUnresolved(row, UnresolvedNoComparableCandidateValuesReason, candidateCountAfterComparableFieldFilter, 1);
                    continue;
                }

                // Claiming the candidate here removes it from every later row's pool.
                selected.IsMatched = true;
                // A full match gets the signature reason. A partial match on a candidate with a
                // blank FamilyAndType, which got through the family filter only as a wildcard,
                // gets the semantic reason. Any other partial match gets the weighted-values text.
                string reason = best.IsFullMatch
                    ? TempScheduleSignatureReason
                    : (string.IsNullOrWhiteSpace(selected.FamilyAndType)
                        ? TempScheduleSemanticReason
                        : "Temp schedule identity bridge matched by field-identity weighted comparable values.");

                AssignResolvedIdentity(
                    row,
                    selected,
                    reason,
                    candidateCountAfterComparableFieldFilter,
                    1);
                CaptureBestCandidateFieldDiagnostics(row, best);
                // The samples are the first three filtered candidates in element-id order, not the
                // three best scores.
                row.CandidateKeySamples = availableWithComparableFields
                    .Take(3)
                    .Select(candidate => candidate?.FullComparableSignature ?? string.Empty)
                    .ToList();
            }
        }

        /// <summary>
        /// Builds one entry per field in map order, even when the row has no value for it. This way
        /// OrderedValues lines up by position with orderedFieldMap and with a candidate's identity.
        /// A missing value becomes an empty comparable value, and a null row gets RowIndex -1.
        /// </summary>
        private static DLVRRowComparableIdentity BuildRowComparableIdentity(
            TempIdentityRow row,
            IReadOnlyList<DLVRComparableFieldIdentity> orderedFieldMap)
        {
            var identity = new DLVRRowComparableIdentity
            {
                RowIndex = row?.RowIndex ?? -1
            };

            Dictionary<string, Models.IdentityFieldValue> valueMap = BuildIdentityFieldValueMap(row?.IdentityFieldValues);
            foreach (DLVRComparableFieldIdentity field in orderedFieldMap ?? Array.Empty<DLVRComparableFieldIdentity>())
            {
                Models.IdentityFieldValue value;
                valueMap.TryGetValue(field.FieldIdentity, out value);
                DLVRComparableValue comparableValue = ToComparableValue(field.FieldIdentity, value);
                identity.ValuesByFieldIdentity[field.FieldIdentity] = comparableValue;
                identity.OrderedValues.Add(comparableValue?.RawValue ?? string.Empty);
            }

            return identity;
        }

        /// <summary>
        /// Mirrors BuildRowComparableIdentity for a candidate, so both identities share the same
        /// keys and positions for EvaluateCandidate. A null candidate gets ElementId -1 and empty
        /// strings.
        /// </summary>
        private static DLVRElementComparableIdentity BuildElementComparableIdentity(
            CandidateElementInfo candidate,
            IReadOnlyList<DLVRComparableFieldIdentity> orderedFieldMap)
        {
            var identity = new DLVRElementComparableIdentity
            {
                ElementId = candidate?.ElementIdInteger ?? -1,
                UniqueId = candidate?.UniqueId ?? string.Empty,
                FamilyAndType = candidate?.FamilyAndType ?? string.Empty
            };

            Dictionary<string, Models.IdentityFieldValue> valueMap = BuildIdentityFieldValueMap(candidate?.IdentityFieldValues);
            foreach (DLVRComparableFieldIdentity field in orderedFieldMap ?? Array.Empty<DLVRComparableFieldIdentity>())
            {
                Models.IdentityFieldValue value;
                valueMap.TryGetValue(field.FieldIdentity, out value);
                DLVRComparableValue comparableValue = ToComparableValue(field.FieldIdentity, value);
                identity.ValuesByFieldIdentity[field.FieldIdentity] = comparableValue;
                identity.OrderedValues.Add(comparableValue?.RawValue ?? string.Empty);
            }

            return identity;
        }

        /// <summary>
        /// Keys are compared ordinally and are case-sensitive. Null values and blank keys are
        /// dropped, and when a key repeats the first value wins, so later duplicates never replace
        /// it.
        /// </summary>
        private static Dictionary<string, Models.IdentityFieldValue> BuildIdentityFieldValueMap(IEnumerable<Models.IdentityFieldValue> values)
        {
            var result = new Dictionary<string, Models.IdentityFieldValue>(StringComparer.Ordinal);
            foreach (Models.IdentityFieldValue value in values ?? Array.Empty<Models.IdentityFieldValue>())
            {
                string key = value?.FieldKey ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// A null value yields empty strings and null numeric fields. EvaluateCandidate therefore
        /// receives a value object for every field, with empty content where the source had
        /// nothing.
        /// </summary>
        private static DLVRComparableValue ToComparableValue(string fieldIdentity, Models.IdentityFieldValue value)
        {
            return new DLVRComparableValue
            {
                FieldIdentity = fieldIdentity ?? string.Empty,
                RawValue = value?.DisplayValue ?? string.Empty,
                NormalizedValue = value?.ComparableText ?? string.Empty,
                ComparableDouble = value?.ComparableDouble,
                ComparisonTolerance = value?.ComparisonTolerance,
                UnitSpecId = value?.UnitSpecId ?? string.Empty
            };
        }

        /// <summary>
        /// Field keys are collected in order of first appearance, with all row values before all
        /// candidate values, so a key found only on candidates comes after every row key.
        /// </summary>
        private static List<DLVRComparableFieldIdentity> BuildComparableFieldMapFromRows(
            IEnumerable<TempIdentityRow> tempRows,
            IEnumerable<CandidateElementInfo> candidateElements)
        {
            var result = new List<DLVRComparableFieldIdentity>();

            // Null rows and null value lists add nothing, so they never cause an exception here.
            IEnumerable<Models.IdentityFieldValue> rowValues = (tempRows ?? Array.Empty<TempIdentityRow>())
                .Where(row => row != null)
                .SelectMany(row => row.IdentityFieldValues ?? new List<Models.IdentityFieldValue>());
            IEnumerable<Models.IdentityFieldValue> candidateValues = (candidateElements ?? Array.Empty<CandidateElementInfo>())
                .Where(candidate => candidate != null)
                .SelectMany(candidate => candidate.IdentityFieldValues ?? new List<Models.IdentityFieldValue>());

            foreach (Models.IdentityFieldValue value in rowValues.Concat(candidateValues))
            {
                string fieldKey = value?.FieldKey ?? string.Empty;
                // Each key is kept once. Blank keys are skipped, and a key already present is
                // skipped through the linear Any check.
                if (string.IsNullOrWhiteSpace(fieldKey) || result.Any(field => string.Equals(field.FieldIdentity, fieldKey, StringComparison.Ordinal)))
                {
                    continue;
                }

                int scheduleFieldId;
                string displayName;
                (scheduleFieldId, displayName) = ParseFieldToken(fieldKey);

                // RealFieldName and the numeric-rounding flag come from the first value seen for
                // this key; later values with the same key do not change them.
                result.Add(new DLVRComparableFieldIdentity
                {
                    FieldIdentity = fieldKey,
                    ScheduleFieldId = scheduleFieldId,
                    RealFieldName = value?.ResolutionSource ?? string.Empty,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? fieldKey : displayName,
                    SourceKind = "ScheduleField",
                    IsComparable = true,
                    AllowIntegerDisplayRoundingTolerance = LooksNumeric(value?.DisplayValue)
                });
            }

            // The list returned by BuildComparableFieldMap, not the raw collected list, becomes
            // the orderedFieldMap used by every row.
            return DLVRComparableMatchingCore.BuildComparableFieldMap(result).ToList();
        }
    }
}
