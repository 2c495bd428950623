/*
 * Scores how closely one schedule row's field values agree with one candidate element's values,
 * then picks the best element among the scored candidates. BuildComparableFieldMap filters and
 * de-duplicates the field definitions. EvaluateCandidate walks that map, looks up the row and
 * element value under each FieldIdentity and sends each pair to CompareFieldValues. That method
 * tries successively looser tests: presence, emptiness, raw text, normalized text, then numbers
 * within a tolerance. It tallies the match kinds into a score and a strategy label, and
 * SelectBestCandidate ranks the evaluations and reports ties. All methods are static, hold no
 * shared state, and accept null inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Result of SelectBestCandidate; when no evaluations are given, Selected stays null,
    /// IsAmbiguous false and TiedElementIds empty.
    /// </summary>
    internal sealed class DLVRBestCandidateSelection
    {
        public DLVRCandidateMatchEvaluation Selected { get; set; }

        public bool IsAmbiguous { get; set; }

        /// <summary>
        /// Ids of every evaluation whose score equals the best within 1e-7, in ascending id order;
        /// its first entry is the Selected element.
        /// </summary>
        public List<int> TiedElementIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Per-candidate outcome of EvaluateCandidate, holding one FieldResults entry per compared
    /// field and counters that ComputeScore and ResolveStrategy read.
    /// </summary>
    internal sealed class DLVRCandidateMatchEvaluation
    {
        public int ElementId { get; set; }

        public string UniqueId { get; set; } = string.Empty;

        public bool IsFullMatch { get; set; }

        public bool HasStrongConflict { get; set; }

        /// <summary>
        /// Includes EmptyBoth results, so it can exceed the sum of the three exact and numeric
        /// counters.
        /// </summary>
        public int MatchedFieldCount { get; set; }

        public int ComparedFieldCount { get; set; }

        public int NumericUnitAwareMatchCount { get; set; }

        public int ExactTextMatchCount { get; set; }

        public int ExactNormalizedMatchCount { get; set; }

        public int MissingFieldCount { get; set; }

        public int MismatchCount { get; set; }

        public double Score { get; set; }

        public string Strategy { get; set; } = string.Empty;

        public List<DLVRFieldValueMatchResult> FieldResults { get; set; } = new List<DLVRFieldValueMatchResult>();
    }

    /// <summary>
    /// Describes one schedule field that can be compared. FieldIdentity is the key looked up in
    /// both the row and element value dictionaries, so it must be spelled identically on both sides
    /// (ordinal comparison).
    /// </summary>
    internal sealed class DLVRComparableFieldIdentity
    {
        public string FieldIdentity { get; set; } = string.Empty;

        public int ScheduleFieldId { get; set; } = -1;

        public long ParameterElementId { get; set; } = -1;

        public string SharedParameterGuid { get; set; } = string.Empty;

        public string RealFieldName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public long? BuiltInParameterId { get; set; }

        /// <summary>
        /// When true, a whole-number display value such as "12" gets a ±0.5 tolerance in
        /// DeriveDisplayTolerance instead of 0.0001.
        /// </summary>
        public bool AllowIntegerDisplayRoundingTolerance { get; set; }

        public string SourceKind { get; set; } = string.Empty;

        /// <summary>
        /// Fields with this false are dropped by BuildComparableFieldMap.
        /// </summary>
        public bool IsComparable { get; set; } = true;
    }

    internal sealed class DLVRComparableValue
    {
        public string FieldIdentity { get; set; } = string.Empty;

        public string RawValue { get; set; } = string.Empty;

        public string NormalizedValue { get; set; } = string.Empty;

        public string UnitSpecId { get; set; } = string.Empty;

        public double? ComparableDouble { get; set; }

        /// <summary>
        /// Per-value tolerance. ResolveTolerance uses the larger of the row and element tolerances,
        /// so either side can widen the numeric match window but never narrow it below the other
        /// limits.
        /// </summary>
        public double? ComparisonTolerance { get; set; }
    }

    internal sealed class DLVRElementComparableIdentity
    {
        public int ElementId { get; set; }

        public string UniqueId { get; set; } = string.Empty;

        public string FamilyAndType { get; set; } = string.Empty;

        /// <summary>
        /// Ordinal keys: identities differing only in case are treated as different fields and show
        /// up as missing.
        /// </summary>
        public Dictionary<string, DLVRComparableValue> ValuesByFieldIdentity { get; set; } = new Dictionary<string, DLVRComparableValue>(StringComparer.Ordinal);

        public List<string> OrderedValues { get; set; } = new List<string>();

        public List<string> Diagnostics { get; set; } = new List<string>();
    }

    internal sealed class DLVRFieldValueMatchResult
    {
        public string FieldIdentity { get; set; } = string.Empty;

        public DLVRFieldValueMatchKind MatchKind { get; set; }

        public double Confidence { get; set; }

        public string RowRawValue { get; set; } = string.Empty;

        public string ElementRawValue { get; set; } = string.Empty;

        public string RowNormalizedValue { get; set; } = string.Empty;

        public string ElementNormalizedValue { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Row-side counterpart of DLVRElementComparableIdentity; only ValuesByFieldIdentity and
    /// RowIndex are read by the matching code.
    /// </summary>
    internal sealed class DLVRRowComparableIdentity
    {
        public int RowIndex { get; set; }

        public Dictionary<string, DLVRComparableValue> ValuesByFieldIdentity { get; set; } = new Dictionary<string, DLVRComparableValue>(StringComparer.Ordinal);

        public List<string> OrderedValues { get; set; } = new List<string>();

        public List<string> Diagnostics { get; set; } = new List<string>();
    }

    internal static class DLVRComparableMatchingCore
    {
        public static IReadOnlyList<DLVRComparableFieldIdentity> BuildComparableFieldMap(IEnumerable<DLVRComparableFieldIdentity> fields)
        {
            // Keeps the first occurrence of each identity and preserves input order, because LINQ
            // GroupBy yields groups in order of first appearance. Nulls, non-comparable fields and
            // blank identities are removed.
            return (fields ?? Enumerable.Empty<DLVRComparableFieldIdentity>())
                .Where(field => field != null && field.IsComparable && !string.IsNullOrWhiteSpace(field.FieldIdentity))
                .GroupBy(field => field.FieldIdentity, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Row or element may be null; their values then count as missing fields, and a null
        /// element yields ElementId -1.
        /// </summary>
        public static DLVRCandidateMatchEvaluation EvaluateCandidate(
            DLVRRowComparableIdentity row,
            DLVRElementComparableIdentity element,
            IReadOnlyList<DLVRComparableFieldIdentity> orderedFieldMap)
        {
            var result = new DLVRCandidateMatchEvaluation
            {
                ElementId = element?.ElementId ?? -1,
                UniqueId = element?.UniqueId ?? string.Empty
            };

            var fields = (orderedFieldMap ?? Array.Empty<DLVRComparableFieldIdentity>()).ToList();
            // With no fields, Score stays 0 and IsFullMatch false. The strategy is then replaced
            // by the diagnostic text.
            if (fields.Count == 0)
            {
                result.Strategy = "NoComparableFields";
                EmitZeroComparableFieldsDiagnostics(result, row, element);
                return result;
            }

            foreach (DLVRComparableFieldIdentity field in fields)
            {
                DLVRComparableValue rowValue = null;
                DLVRComparableValue elementValue = null;
                row?.ValuesByFieldIdentity?.TryGetValue(field.FieldIdentity, out rowValue);
                element?.ValuesByFieldIdentity?.TryGetValue(field.FieldIdentity, out elementValue);

                DLVRFieldValueMatchResult comparison = CompareFieldValues(field, rowValue, elementValue);
                result.FieldResults.Add(comparison);
                // Incremented once per field in the map, even for missing fields, so missing
                // values prevent a full match.
                result.ComparedFieldCount++;

                switch (comparison.MatchKind)
                {
                    case DLVRFieldValueMatchKind.ExactText:
                        result.MatchedFieldCount++;
                        result.ExactTextMatchCount++;
                        break;

                    case DLVRFieldValueMatchKind.ExactNormalizedText:
                        result.MatchedFieldCount++;
                        result.ExactNormalizedMatchCount++;
                        break;

                    case DLVRFieldValueMatchKind.NumericUnitAware:
                        result.MatchedFieldCount++;
                        result.NumericUnitAwareMatchCount++;
                        break;

                    // Both sides blank counts as matched but adds to no exact counter. A full
                    // match containing such a field is therefore labelled
                    // "AllComparableFieldsNormalized" rather than exact text.
                    case DLVRFieldValueMatchKind.EmptyBoth:
                        result.MatchedFieldCount++;
                        break;

                    case DLVRFieldValueMatchKind.MissingFieldOnElement:
                    case DLVRFieldValueMatchKind.MissingFieldOnRow:
                        result.MissingFieldCount++;
                        break;

                    case DLVRFieldValueMatchKind.EmptyMismatch:
                    case DLVRFieldValueMatchKind.TextMismatch:
                    case DLVRFieldValueMatchKind.NumericMismatch:
                        result.MismatchCount++;
                        break;
                }
            }

            // Only EmptyMismatch, TextMismatch and NumericMismatch count as a strong conflict;
            // missing fields do not.
            result.HasStrongConflict = result.MismatchCount > 0;
            // True only when every compared field matched, so a single missing or mismatched field
            // rules it out.
            result.IsFullMatch = result.MatchedFieldCount == result.ComparedFieldCount && result.ComparedFieldCount > 0;
            result.Score = ComputeScore(result);
            result.Strategy = ResolveStrategy(result);
            return result;
        }

        /// <summary>
        /// Packs a multi-line report of the row, the element and the identity keys on each side
        /// into evaluation.Strategy. Newlines are replaced by " | " so the report fits on one line.
        /// </summary>
        private static void EmitZeroComparableFieldsDiagnostics(
            DLVRCandidateMatchEvaluation evaluation,
            DLVRRowComparableIdentity row,
            DLVRElementComparableIdentity element)
        {
            if (evaluation == null)
            {
                return;
            }

            var diagnostics = new System.Text.StringBuilder();
            diagnostics.AppendLine("CRITICAL: ComparableFieldIdentity list is EMPTY - resolver cannot safely pair identities.");
            diagnostics.AppendLine($"RowIndex: {row?.RowIndex ?? -1}");
            diagnostics.AppendLine($"ElementId: {element?.ElementId ?? -1}");
            diagnostics.AppendLine($"RowValuesByFieldIdentity count: {row?.ValuesByFieldIdentity?.Count ?? 0}");
            diagnostics.AppendLine($"ElementValuesByFieldIdentity count: {element?.ValuesByFieldIdentity?.Count ?? 0}");

            if (row?.ValuesByFieldIdentity != null && row.ValuesByFieldIdentity.Count > 0)
            {
                diagnostics.AppendLine("Row field identities present:");
                foreach (string fieldIdentity in row.ValuesByFieldIdentity.Keys.OrderBy(k => k))
                {
                    diagnostics.AppendLine($"  - {fieldIdentity}");
                }
            }

            if (element?.ValuesByFieldIdentity != null && element.ValuesByFieldIdentity.Count > 0)
            {
                diagnostics.AppendLine("Element field identities present:");
                foreach (string fieldIdentity in element.ValuesByFieldIdentity.Keys.OrderBy(k => k))
                {
                    diagnostics.AppendLine($"  - {fieldIdentity}");
                }
            }

            diagnostics.AppendLine("This indicates:");
            diagnostics.AppendLine("1. Temp schedule field definition may not have been properly extracted");
            diagnostics.AppendLine("2. Row/Element IdentityFieldValues may not have been populated");
            diagnostics.AppendLine("3. Injected helper fields (e.g., Rodina a typ) may be missing from field map");
            diagnostics.AppendLine("4. Field identity keys may be inconsistent between temp rows and resolved elements");

            evaluation.Strategy = $"NoComparableFields_DIAGNOSTIC: {diagnostics.ToString().Replace(Environment.NewLine, " | ")}";
        }

        private static DLVRFieldValueMatchResult CompareFieldValues(
            DLVRComparableFieldIdentity field,
            DLVRComparableValue rowValue,
            DLVRComparableValue elementValue)
        {
            // Normalized values prefer the precomputed NormalizedValue, fall back to RawValue, and
            // both pass through NormalizeText. Two values normalized differently upstream can
            // therefore still compare equal here.
            var result = new DLVRFieldValueMatchResult
            {
                FieldIdentity = field?.FieldIdentity ?? string.Empty,
                RowRawValue = rowValue?.RawValue ?? string.Empty,
                ElementRawValue = elementValue?.RawValue ?? string.Empty,
                RowNormalizedValue = NormalizeText(rowValue?.NormalizedValue ?? rowValue?.RawValue),
                ElementNormalizedValue = NormalizeText(elementValue?.NormalizedValue ?? elementValue?.RawValue)
            };

            // The row is checked before the element, so when both are absent the result is
            // MissingFieldOnRow.
            if (rowValue == null)
            {
                result.MatchKind = DLVRFieldValueMatchKind.MissingFieldOnRow;
                result.Confidence = 0.0;
                result.Reason = "Field identity not present in row comparable values.";
                return result;
            }

            if (elementValue == null)
            {
                result.MatchKind = DLVRFieldValueMatchKind.MissingFieldOnElement;
                result.Confidence = 0.0;
                result.Reason = "Field identity not present in element comparable values.";
                return result;
            }

            // Emptiness is judged on raw display text only, not on normalized text or numbers.
            bool rowEmpty = string.IsNullOrWhiteSpace(result.RowRawValue);
            bool elementEmpty = string.IsNullOrWhiteSpace(result.ElementRawValue);
            if (rowEmpty && elementEmpty)
            {
                result.MatchKind = DLVRFieldValueMatchKind.EmptyBoth;
                result.Confidence = 1.0;
                result.Reason = "Both values are empty.";
                return result;
            }

            if (rowEmpty != elementEmpty)
            {
                result.MatchKind = DLVRFieldValueMatchKind.EmptyMismatch;
                result.Confidence = 0.0;
                result.Reason = "One side is empty while the other has a value.";
                return result;
            }

            // The checks run from strictest to loosest; the first hit decides the kind, and the
            // confidence drops from 1.0 to 0.95 to 0.9.
            if (string.Equals(result.RowRawValue, result.ElementRawValue, StringComparison.Ordinal))
            {
                result.MatchKind = DLVRFieldValueMatchKind.ExactText;
                result.Confidence = 1.0;
                result.Reason = "Exact raw display text match.";
                return result;
            }

            if (string.Equals(result.RowNormalizedValue, result.ElementNormalizedValue, StringComparison.Ordinal))
            {
                result.MatchKind = DLVRFieldValueMatchKind.ExactNormalizedText;
                result.Confidence = 0.95;
                result.Reason = "Normalized text match (spacing/case/unit formatting differences only).";
                return result;
            }

            // Reached only when the texts differ. For example, a row showing "12,35" (tolerance
            // 0.005) and an element parsed as 12.352 differ by 0.002, which gives
            // NumericUnitAware.
            if (TryCompareNumeric(field, rowValue, elementValue, out double numericDifference, out double usedTolerance))
            {
                result.MatchKind = DLVRFieldValueMatchKind.NumericUnitAware;
                result.Confidence = 0.9;
                result.Reason = $"Numeric unit-aware match (difference={numericDifference.ToString("G17", CultureInfo.InvariantCulture)}, tolerance={usedTolerance.ToString("G17", CultureInfo.InvariantCulture)}).";
                return result;
            }

            // Any digit on both sides is enough here. "Type A1" against "Type B2" is therefore
            // reported as NumericMismatch, though it counts the same as TextMismatch.
            if (LooksNumeric(result.RowRawValue) && LooksNumeric(result.ElementRawValue))
            {
                result.MatchKind = DLVRFieldValueMatchKind.NumericMismatch;
                result.Confidence = 0.0;
                result.Reason = "Numeric values differ beyond allowed tolerance.";
                return result;
            }

            result.MatchKind = DLVRFieldValueMatchKind.TextMismatch;
            result.Confidence = 0.0;
            result.Reason = "Text values differ after normalization.";
            return result;
        }

        private static bool TryCompareNumeric(
            DLVRComparableFieldIdentity field,
            DLVRComparableValue rowValue,
            DLVRComparableValue elementValue,
            out double difference,
            out double usedTolerance)
        {
            difference = 0.0;
            usedTolerance = 0.0;

            if (!TryGetComparableNumber(rowValue, out double rowNumber))
            {
                return false;
            }

            if (!TryGetComparableNumber(elementValue, out double elementNumber))
            {
                return false;
            }

            // The tolerance is resolved only after both numbers parse; until then both outputs
            // stay 0.
            usedTolerance = ResolveTolerance(field, rowValue, elementValue);
            difference = Math.Abs(rowNumber - elementNumber);
            return difference <= usedTolerance;
        }

        private static double ResolveTolerance(
            DLVRComparableFieldIdentity field,
            DLVRComparableValue rowValue,
            DLVRComparableValue elementValue)
        {
            const double globalDefaultTolerance = 0.0001;
            double rowTolerance = rowValue?.ComparisonTolerance ?? 0.0;
            double elementTolerance = elementValue?.ComparisonTolerance ?? 0.0;
            // The display precision comes from the row's raw text only.
            double displayTolerance = DeriveDisplayTolerance(rowValue?.RawValue, field?.AllowIntegerDisplayRoundingTolerance ?? false);
            // Takes the largest of the four, so the window is never tighter than 0.0001.
            return Math.Max(globalDefaultTolerance, Math.Max(displayTolerance, Math.Max(rowTolerance, elementTolerance)));
        }

        /// <summary>
        /// The precomputed ComparableDouble wins; otherwise the raw text is parsed, then the
        /// normalized text.
        /// </summary>
        private static bool TryGetComparableNumber(DLVRComparableValue value, out double number)
        {
            number = 0.0;
            if (value != null && value.ComparableDouble.HasValue)
            {
                number = value.ComparableDouble.Value;
                return true;
            }

            if (TryExtractNumeric(value?.RawValue ?? string.Empty, out number))
            {
                return true;
            }

            return TryExtractNumeric(value?.NormalizedValue ?? string.Empty, out number);
        }

        private static bool TryExtractNumeric(string input, out double number)
        {
            number = 0.0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Spaces of every kind are stripped, so "1 234,5" becomes "1234,5" before matching;
            // caret powers are collapsed to plain digits.
            string cleaned = (input ?? string.Empty)
                .Trim()
                .Replace("\u00A0", " ")
                .Replace("\u202F", " ")
                .Replace(" ", string.Empty)
                .ToLowerInvariant()
                .Replace("m^2", "m2")
                .Replace("m^3", "m3");

            // Takes the first signed digit run with any separators. In "DN150x2,5" it matches
            // "150", not "2,5".
            Match match = Regex.Match(cleaned, @"[-+]?\d+[\d\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            string raw = match.Value;
            int commaIndex = raw.LastIndexOf(',');
            int dotIndex = raw.LastIndexOf('.');
            // Whichever separator appears last is taken as the decimal point and the other as a
            // thousands separator. "1.234,5" becomes "1234.5", "1,234.5" becomes "1234.5", and
            // "12,5" becomes "12.5".
            string normalized = commaIndex >= 0 || dotIndex >= 0
                ? (commaIndex > dotIndex
                    ? raw.Replace(".", string.Empty).Replace(',', '.')
                    : raw.Replace(",", string.Empty))
                : raw;

            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return true;
            }

            // Fallback that parses the unmodified digit run with cs-CZ number formatting and
            // thousands separators allowed.
            if (double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.GetCultureInfo("cs-CZ"), out number))
            {
                return true;
            }

            return false;
        }

        private static bool LooksNumeric(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            return Regex.IsMatch(input, @"[-+]?\d", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Half a unit in the last shown decimal place, on the view that the display may be
        /// rounded. "12,35" has 2 decimals, giving 0.005.
        /// </summary>
        private static double DeriveDisplayTolerance(string value, bool allowIntegerRoundingTolerance)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0.0;
            }

            Match match = Regex.Match(value, @"[-+]?\d+[\d\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return 0.0;
            }

            string numeric = match.Value.Replace("\u00A0", " ").Replace("\u202F", " ").Replace(" ", string.Empty);
            int separator = Math.Max(numeric.LastIndexOf('.'), numeric.LastIndexOf(','));
            int decimals = separator >= 0 ? numeric.Length - separator - 1 : 0;
            // An integer display gives 0.0001 unless the field allows integer rounding, in which
            // case the formula below gives 0.5.
            if (decimals == 0 && !allowIntegerRoundingTolerance)
            {
                return 0.0001;
            }

            return 0.5 * Math.Pow(10.0, -decimals);
        }

        private static string NormalizeText(string input)
        {
            string normalized = (input ?? string.Empty).Trim().Replace("\u00A0", " ").Replace("\u202F", " ");
            normalized = normalized.ToLowerInvariant()
                .Replace("m^2", "m2")
                .Replace("m²", "m2")
                .Replace("m^3", "m3")
                .Replace("m³", "m3");
            // Spacing around colons is unified, so "Beton :C30" and "beton: c30" both become
            // "BETON: C30".
            normalized = Regex.Replace(normalized, @"\s*:\s*", ": ");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            // The text is lowercased first so the unit replacements match, then uppercased for the
            // ordinal comparison.
            return normalized.ToUpperInvariant();
        }

        private static double ComputeScore(DLVRCandidateMatchEvaluation evaluation)
        {
            if (evaluation == null)
            {
                return 0.0;
            }

            // Full matches fall into three bands, plus the matched count: 9000 when every
            // non-empty match is numeric only, 10000 for normalized text without any raw exact
            // match, and 11000 when at least one field matched raw text exactly. For example, 2
            // exact and 1 numeric gives 11003.
            if (evaluation.IsFullMatch)
            {
                if (evaluation.NumericUnitAwareMatchCount > 0
                    && evaluation.ExactTextMatchCount == 0
                    && evaluation.ExactNormalizedMatchCount == 0)
                {
                    return 9000 + evaluation.MatchedFieldCount;
                }

                if (evaluation.ExactNormalizedMatchCount > 0 && evaluation.ExactTextMatchCount == 0)
                {
                    return 10000 + evaluation.MatchedFieldCount;
                }

                return 11000 + evaluation.MatchedFieldCount;
            }

            int matched = evaluation.MatchedFieldCount;
            int mismatch = evaluation.MismatchCount;
            int missing = evaluation.MissingFieldCount;
            // Partial score: 4 matched, 1 mismatch and 1 missing gives 40 - 20 - 5 = 15. A partial
            // candidate needs more than 900 matched fields to reach the lowest full-match band.
            return (matched * 10) - (mismatch * 20) - (missing * 5);
        }

        private static string ResolveStrategy(DLVRCandidateMatchEvaluation evaluation)
        {
            if (evaluation == null)
            {
                return "None";
            }

            if (evaluation.IsFullMatch)
            {
                // Requires every field to be an ExactText match; any EmptyBoth or normalized match
                // falls through.
                if (evaluation.ExactTextMatchCount == evaluation.ComparedFieldCount)
                {
                    return "AllComparableFieldsExactText";
                }

                if (evaluation.NumericUnitAwareMatchCount > 0 && evaluation.ExactTextMatchCount == 0)
                {
                    return "AllComparableFieldsNumericUnitAware";
                }

                return "AllComparableFieldsNormalized";
            }

            // No conflicts, but some fields are missing, and at least one matched.
            if (evaluation.MismatchCount == 0 && evaluation.MatchedFieldCount > 0)
            {
                return "MostComparableFieldsMatchNoStrongConflicts";
            }

            return "PartialOrConflicting";
        }

        public static DLVRBestCandidateSelection SelectBestCandidate(IReadOnlyList<DLVRCandidateMatchEvaluation> evaluations)
        {
            var selection = new DLVRBestCandidateSelection();
            // Nulls are dropped. Ties on score fall back to ascending ElementId, so the result is
            // repeatable.
            var ordered = (evaluations ?? Array.Empty<DLVRCandidateMatchEvaluation>())
                .Where(item => item != null)
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.ElementId)
                .ToList();

            if (ordered.Count == 0)
            {
                return selection;
            }

            DLVRCandidateMatchEvaluation best = ordered[0];
            // Scores within 1e-7 of the best count as equal; the lowest ElementId is selected, and
            // IsAmbiguous flags that others tied.
            var tied = ordered
                .Where(item => Math.Abs(item.Score - best.Score) < 0.0000001)
                .OrderBy(item => item.ElementId)
                .ToList();

            selection.Selected = tied[0];
            selection.IsAmbiguous = tied.Count > 1;
            selection.TiedElementIds = tied.Select(item => item.ElementId).ToList();
            return selection;
        }
    }
}
