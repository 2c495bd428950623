/*
 * Scores how closely a schedule row matches a candidate element by comparing their resolved fields
 * pairwise, and resolves temporary rows to elements. CompareDirectFields walks both field lists by
 * position and passes each pair to CompareDirectFieldValue, which picks one match kind and a score
 * delta using the normalization and numeric helpers below. The diagnostics helpers then write
 * per-candidate traces and logs, and CaptureDirectFieldComparisonMismatch copies the first failing
 * field onto the row. ResolveTempRowsToElements assigns rows that carry an element id first, then
 * hands everything to ResolveTempRowsByComparableIdentity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Fields are paired by list position, not by field id. The longer list sets the count, so
        /// surplus fields become MissingField at -1000. For example, a row with 3 fields against an
        /// element with 2 gives 3 results, and the third one sinks the score.
        /// </summary>
        private static FieldComparisonEvaluation CompareDirectFields(
            TempRowComparable row,
            ElementComparable element)
        {
            // A null row or element, or an element with no id, leaves -1 in the ids and an empty
            // UniqueId rather than throwing.
            var evaluation = new FieldComparisonEvaluation
            {
                RowIndex = row?.RowIndex ?? -1,
                ElementIdInteger = (int)(element?.ElementId?.Value ?? -1L),
                UniqueId = element?.UniqueId ?? string.Empty
            };

            int fieldCount = Math.Max(row?.Fields?.Count ?? 0, element?.Fields?.Count ?? 0);
            for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                // Past the end of one list the slot is null, which CompareDirectFieldValue reports
                // as MissingField.
                var rowField = fieldIndex < (row?.Fields?.Count ?? 0) ? row.Fields[fieldIndex] : null;
                var elementField = fieldIndex < (element?.Fields?.Count ?? 0) ? element.Fields[fieldIndex] : null;
                var fieldResult = CompareDirectFieldValue(rowField, elementField);

                evaluation.FieldResults.Add(fieldResult);
                evaluation.Score += fieldResult.ScoreDelta;
                evaluation.ComparedFields++;

                // Every field raises exactly one counter, so MatchedFields, EmptyMatchedFields,
                // MissingFields and MismatchedFields always add up to ComparedFields. Mismatch and
                // EmptyMismatch both count as mismatched.
                if (fieldResult.MatchKind == "ExactNormalized" || fieldResult.MatchKind == "NumericUnitAware")
                {
                    evaluation.MatchedFields++;
                }
                else if (fieldResult.MatchKind == "BothEmpty")
                {
                    evaluation.EmptyMatchedFields++;
                }
                else if (fieldResult.MatchKind == "MissingField" || fieldResult.MatchKind == "IdentityMismatch")
                {
                    evaluation.MissingFields++;
                }
                else
                {
                    evaluation.MismatchedFields++;
                }
            }

            return evaluation;
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that applies wins. MissingField and
        /// IdentityMismatch score -1000, BothEmpty +5, EmptyMismatch -50, ExactNormalized +100,
        /// NumericUnitAware +90, and Mismatch -100. Field metadata comes from the row and falls
        /// back to the element, so a result is still labelled when one side is null.
        /// </summary>
        private static DirectFieldMatchResult CompareDirectFieldValue(
            ResolvedScheduleFieldValue rowField,
            ResolvedScheduleFieldValue elementField)
        {
            var result = new DirectFieldMatchResult
            {
                OrderIndex = rowField?.OrderIndex ?? elementField?.OrderIndex ?? -1,
                ScheduleFieldId = rowField?.ScheduleFieldId ?? elementField?.ScheduleFieldId ?? -1,
                ParameterId = rowField?.ParameterId ?? elementField?.ParameterId ?? -1L,
                FieldName = rowField?.FieldName ?? elementField?.FieldName ?? string.Empty,
                RowValue = rowField?.DisplayValue ?? string.Empty,
                ElementValue = elementField?.DisplayValue ?? string.Empty
            };

            if (rowField == null || elementField == null)
            {
                result.MatchKind = "MissingField";
                result.ScoreDelta = -1000;
                return result;
            }

            if (!HaveSameDirectFieldIdentity(rowField, elementField))
            {
                result.MatchKind = "IdentityMismatch";
                result.ScoreDelta = -1000;
                return result;
            }

            // Whitespace-only values count as empty. A blank and a missing display value are
            // treated the same way.
            bool rowIsEmpty = string.IsNullOrWhiteSpace(result.RowValue);
            bool elementIsEmpty = string.IsNullOrWhiteSpace(result.ElementValue);
            if (rowIsEmpty && elementIsEmpty)
            {
                result.MatchKind = "BothEmpty";
                result.ScoreDelta = 5;
                return result;
            }

            if (rowIsEmpty || elementIsEmpty)
            {
                result.MatchKind = "EmptyMismatch";
                result.ScoreDelta = -50;
                return result;
            }

            string normalizedRow = NormalizeDirectFieldValue(result.RowValue);
            string normalizedElement = NormalizeDirectFieldValue(result.ElementValue);
            // The normalized text check runs before the numeric one, so values that also parse as
            // equal numbers still get the higher +100.
            if (string.Equals(normalizedRow, normalizedElement, StringComparison.Ordinal))
            {
                result.MatchKind = "ExactNormalized";
                result.ScoreDelta = 100;
                return result;
            }

            // For example, "1200 mm" and "1200" differ as text, but both parse to 1200 and only
            // one side has leftover text, so they score +90.
            if (TryCompareDirectNumericDisplay(result.RowValue, result.ElementValue))
            {
                result.MatchKind = "NumericUnitAware";
                result.ScoreDelta = 90;
                return result;
            }

            result.MatchKind = "Mismatch";
            result.ScoreDelta = -100;
            return result;
        }

        /// <summary>
        /// If either field has a schedule field id (0 or more), the ids must be equal. A pair with
        /// 5 and -1 therefore fails. Only when both lack an id does the fallback apply: the same
        /// OrderIndex plus a matching parameter id or a matching normalized name.
        /// </summary>
        private static bool HaveSameDirectFieldIdentity(
            ResolvedScheduleFieldValue rowField,
            ResolvedScheduleFieldValue elementField)
        {
            if (rowField == null || elementField == null)
            {
                return false;
            }

            if (rowField.ScheduleFieldId >= 0 || elementField.ScheduleFieldId >= 0)
            {
                return rowField.ScheduleFieldId == elementField.ScheduleFieldId;
            }

            bool sameOrder = rowField.OrderIndex == elementField.OrderIndex;
            bool sameParameter = rowField.ParameterId == elementField.ParameterId;
            bool sameName = string.Equals(
                NormalizeDirectFieldValue(rowField.FieldName),
                NormalizeDirectFieldValue(elementField.FieldName),
                StringComparison.Ordinal);
            return sameOrder && (sameParameter || sameName);
        }

        /// <summary>
        /// Takes the first 5 evaluations in the order given when field details are wanted,
        /// otherwise the first 3. The trace gets every counter, while the log line carries only
        /// score, matched and mismatched counts.
        /// </summary>
        private static void AddDirectFieldComparisonDiagnostics(
            TempIdentityRow row,
            IReadOnlyList<FieldComparisonEvaluation> evaluations,
            bool includeFieldDetails)
        {
            if (row == null || evaluations == null || evaluations.Count == 0)
            {
                return;
            }

            foreach (var evaluation in evaluations.Take(includeFieldDetails ? 5 : 3))
            {
                row.CandidateResolutionTrace.Add(
                    $"DirectFieldComparisonCandidate: RowIndex={evaluation.RowIndex}, CandidateElementId={evaluation.ElementIdInteger}, Score={evaluation.Score}, " +
                    $"MatchedFields={evaluation.MatchedFields}, MismatchedFields={evaluation.MismatchedFields}, EmptyMatchedFields={evaluation.EmptyMatchedFields}, MissingFields={evaluation.MissingFields}.");
                DLVRLogService.Info(
                    $"Deliver DirectFieldComparisonCandidate: RowIndex={evaluation.RowIndex}, CandidateElementId={evaluation.ElementIdInteger}, " +
                    $"Score={evaluation.Score}, MatchedFields={evaluation.MatchedFields}, MismatchedFields={evaluation.MismatchedFields}.");

                if (!includeFieldDetails)
                {
                    continue;
                }

                // Field details cover every field result of the candidate, including matches, so
                // the trace can grow with the field count.
                foreach (var fieldResult in evaluation.FieldResults)
                {
                    row.CandidateResolutionTrace.Add(
                        $"DirectFieldComparisonField: OrderIndex={fieldResult.OrderIndex}, ScheduleFieldId={fieldResult.ScheduleFieldId}, ParameterId={fieldResult.ParameterId}, " +
                        $"FieldName='{fieldResult.FieldName}', RowValue='{fieldResult.RowValue}', ElementValue='{fieldResult.ElementValue}', " +
                        $"MatchKind='{fieldResult.MatchKind}', ScoreDelta={fieldResult.ScoreDelta}.");
                }
            }
        }

        /// <summary>
        /// Records only the first failing field in FieldResults order. BothEmpty, ExactNormalized
        /// and NumericUnitAware are skipped. If nothing failed, the row's mismatch properties are
        /// left untouched.
        /// </summary>
        private static void CaptureDirectFieldComparisonMismatch(
            TempIdentityRow row,
            FieldComparisonEvaluation evaluation)
        {
            if (row == null || evaluation == null)
            {
                return;
            }

            var mismatch = evaluation.FieldResults.FirstOrDefault(field =>
                field.MatchKind == "Mismatch" ||
                field.MatchKind == "EmptyMismatch" ||
                field.MatchKind == "MissingField" ||
                field.MatchKind == "IdentityMismatch");
            if (mismatch == null)
            {
                return;
            }

            row.FirstMismatchFieldName = mismatch.FieldName ?? string.Empty;
            row.RowValue = mismatch.RowValue ?? string.Empty;
            row.CandidateValue = mismatch.ElementValue ?? string.Empty;
            // The normalized copies show the exact strings the comparison used, which can explain
            // why two similar-looking values still failed.
            row.NormalizedRowValue = NormalizeDirectFieldValue(row.RowValue);
            row.NormalizedCandidateValue = NormalizeDirectFieldValue(row.CandidateValue);
        }

        /// <summary>
        /// Trims, turns non-breaking and narrow no-break spaces into plain spaces, and upper-cases
        /// with the invariant culture. It then forces colons to the form ": " and collapses
        /// whitespace runs to one space. For example, "  d1 :  x " becomes "D1: X".
        /// </summary>
        private static string NormalizeDirectFieldValue(string value)
        {
            string safe = value ?? string.Empty;
            string trimmed = safe.Trim().Replace("\u00A0", " ").Replace("\u202F", " ").ToUpperInvariant();
            string spacedColons = Regex.Replace(trimmed, @"\s*:\s*", ": ");
            return Regex.Replace(spacedColons, @"\s+", " ");
        }

        /// <summary>
        /// Tolerance is the larger of the two half-units of last decimal place. For example, with
        /// "12.5" against "12.54" the tolerances are 0.05 and 0.005, so 0.05 applies, and the
        /// difference of 0.04 passes.
        /// </summary>
        private static bool TryCompareDirectNumericDisplay(string rowValue, string elementValue)
        {
            if (!TryExtractDirectDisplayNumber(rowValue, out double rowNumber))
            {
                return false;
            }

            if (!TryExtractDirectDisplayNumber(elementValue, out double elementNumber))
            {
                return false;
            }

            double tolerance = Math.Max(
                DeriveDirectDisplayTolerance(rowValue),
                DeriveDirectDisplayTolerance(elementValue));
            // Keeps a minimum positive tolerance, so near-equal values are not rejected by a
            // tolerance of zero.
            if (tolerance <= 0d)
            {
                tolerance = 0.0001;
            }

            // Text outside the number may be missing on one side (a unit symbol), but when both
            // sides carry text it must agree, so "D1" and "W1" do not match.
            string rowRest = StripDirectDisplayNumber(rowValue);
            string elementRest = StripDirectDisplayNumber(elementValue);
            if (rowRest.Length > 0 && elementRest.Length > 0 && !string.Equals(rowRest, elementRest, StringComparison.Ordinal))
            {
                return false;
            }

            // The bound is inclusive: a difference exactly equal to the tolerance still matches.
            return Math.Abs(rowNumber - elementNumber) <= tolerance;
        }

        /// <summary>
        /// Removes only the first number run and normalizes what remains. For example, "1200 mm"
        /// leaves "MM". The same pattern is used for extraction, so both agree on where the number
        /// sits.
        /// </summary>
        private static string StripDirectDisplayNumber(string value)
        {
            string text = (value ?? string.Empty).Trim();
            Match match = Regex.Match(text, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            string rest = match.Success ? text.Remove(match.Index, match.Length) : text;
            return NormalizeDirectFieldValue(rest);
        }

        /// <summary>
        /// Reads only the first number run in the text. Any prefix or suffix, such as the "D" in
        /// "D1", is ignored here and checked by StripDirectDisplayNumber instead.
        /// </summary>
        private static bool TryExtractDirectDisplayNumber(string value, out double number)
        {
            number = 0d;
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            // The pattern needs a leading digit and then takes any following digits, spaces, dots
            // and commas, so "1 200,5" is captured as one run.
            Match match = Regex.Match(text, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            // Spaces inside the run are treated as digit grouping and removed, so "1 200" becomes
            // "1200".
            string numericText = match.Value.Replace("\u00A0", " ").Replace("\u202F", " ").Replace(" ", string.Empty);
            int lastComma = numericText.LastIndexOf(',');
            int lastDot = numericText.LastIndexOf('.');
            string normalized = numericText;
            // Whichever of comma or dot appears last is taken as the decimal separator, and the
            // other is dropped as grouping. So "1.234,5" and "1,234.5" both become "1234.5".
            if (lastComma >= 0 || lastDot >= 0)
            {
                normalized = lastComma > lastDot
                    ? numericText.Replace(".", string.Empty).Replace(',', '.')
                    : numericText.Replace(",", string.Empty);
            }

            // Malformed runs still fail here. For example, "1.2.3" keeps both dots, does not
            // parse, and the numeric comparison returns false.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Returns half a unit in the last written decimal place. "12.50" gives 0.005, "1200" gives
        /// 0.5, and text with no number gives 0.0001.
        /// </summary>
        private static double DeriveDirectDisplayTolerance(string value)
        {
            Match match = Regex.Match(value ?? string.Empty, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return 0.0001;
            }

            string numericText = match.Value.Replace("\u00A0", " ").Replace("\u202F", " ").Replace(" ", string.Empty);
            // Counts the digits after the last dot or comma, whichever is later, matching the
            // separator rule used in extraction.
            int lastSeparatorIndex = Math.Max(numericText.LastIndexOf('.'), numericText.LastIndexOf(','));
            int decimalDigits = lastSeparatorIndex >= 0
                ? numericText.Length - lastSeparatorIndex - 1
                : 0;

            return 0.5 * Math.Pow(10d, -decimalDigits);
        }

        /// <summary>
        /// Candidates whose element id appears more than once are left out of the lookup, so they
        /// cannot be resolved by id here. Rows without an element id are skipped in this pass and
        /// left for the comparable-identity pass.
        /// </summary>
        private static void ResolveTempRowsToElements(
            IList<TempIdentityRow> tempRows,
            IList<CandidateElementInfo> candidateElements)
        {
            var candidateByElementId = candidateElements
                .Where(candidate => candidate != null)
                .GroupBy(candidate => candidate.ElementIdInteger)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var group in tempRows
                .Where(row => row.ElementIdInteger.HasValue)
                .GroupBy(row => row.ElementIdInteger.Value))
            {
                // Among rows sharing an id, only the one with the lowest RowIndex receives the
                // identity. Every later duplicate is marked unresolved.
                var rows = group.OrderBy(row => row.RowIndex).ToList();
                if (candidateByElementId.TryGetValue(group.Key, out var candidate) && !candidate.IsMatched)
                {
                    AssignResolvedIdentity(rows[0], candidate, TempScheduleElementIdReason, 1, rows.Count);
                    // The candidate is flagged as taken before ResolveTempRowsByComparableIdentity
                    // runs over the same candidate list.
                    candidate.IsMatched = true;
                }
                else
                {
                    // With no unique unmatched candidate, the row is still given the identity
                    // straight from its element id, with 0 in place of the 1 passed in the
                    // candidate branch.
                    AssignResolvedIdentityFromElementId(rows[0], group.Key, TempScheduleElementIdReason, 0, rows.Count);
                }

                for (int i = 1; i < rows.Count; i++)
                {
                    MarkUnresolved(rows[i], UnresolvedCandidateMismatchReason, 1, rows.Count);
                }
            }

            // Runs after the id pass, over all rows and candidates.
            ResolveTempRowsByComparableIdentity(tempRows, candidateElements);
        }
    }
}
