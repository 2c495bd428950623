/*
 * Pairs the visible data rows of an itemized Revit schedule with model elements, using two
 * temporary schedule exports: an ordered one whose rows follow the visible schedule order, and an
 * unordered one whose rows line up by position with the resolved element list. PairRowsToElements
 * gives each unordered row the element at its index. It then groups both exports by a key built
 * from the comparable fields' display text and, inside each key bucket, pairs ordered rows with
 * unordered rows one to one by element id. The n-th visible data row then takes the identity held
 * by the n-th ordered temp row. The snapshot rows and temp row objects are changed in place, and
 * every outcome is returned as per-row identities, counters and debug lines. Further helpers score
 * a temp row against a candidate field by field with numeric tolerance, build family/type-prefixed
 * bucket keys, and normalize display text and numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Stateless: every helper is static and every call works only on its arguments, which it
    /// changes in place.
    /// </summary>
    internal sealed class CanonicalItemizedScheduleRowElementPairingService : IItemizedScheduleRowElementPairingService
    {
        #region Constants

        /// <summary>
        /// Lookup is ordinal, so entries must be upper case. IsFalseEquivalentToken passes each
        /// value through NormalizeDisplay, which upper-cases it, before the lookup, and it treats
        /// blank text as false without consulting this set.
        /// </summary>
        private static readonly HashSet<string> FalseEquivalentTokens =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "FALSE",
                "NO",
                "NE",
                "N",
                "0",
                "OFF",
                "НЕ",
                "НЕТ",
                "ЛОЖЬ"
            };

        /// <summary>
        /// These three ids are compared against ScheduleComparableField.ParameterId.Value to
        /// recognise the family, type and combined family-and-type fields when bucket keys are
        /// built.
        /// </summary>
        private const long FamilyParameterId = -1002051L;
        private const long TypeParameterId = -1002050L;
        private const long FamilyAndTypeParameterId = -1002052L;
        /// <summary>
        /// Written both to each resolved snapshot row's IdentityResolutionMethod and to the debug
        /// and trace lines, so the two can be matched up.
        /// </summary>
        private const string ElementIdTieBreakMethod = "TempOrderedToTempUnorderedBucketElementIdTieBreak";
        #endregion

        #region API

        /// <summary>
        /// Returns one ItemizedRowIdentity per data row in every case. Each guard that cannot
        /// proceed marks all data rows unresolved and returns early with the stats and debug lines
        /// gathered so far.
        /// </summary>
        public ItemizedPairingResult PairRowsToElements(
            ViewSchedule schedule,
            ScheduleClassificationResult classification,
            IReadOnlyList<TempRowComparableSignature> tempDataRows,
            IReadOnlyList<ElementComparableSignature> resolvedElements,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            ItemizedPairingOptions options)
        {
            // Prefers classification.Rows, then classification.Snapshot.Rows, then an empty list.
            // A null classification therefore yields no rows rather than an exception.
            var allRows = classification?.Rows
                    ?.ToList() ?? classification?.Snapshot?.Rows ?? new List<DLVRExportSnapshotRow>();
            // Null rows and non-data rows, such as headers or totals, are dropped. Sorting by
            // RowIndex fixes the visible sequence that later lines up position by position with
            // the ordered temp rows.
            var dataRows = allRows
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .OrderBy(row => row.RowIndex)
                .ToList();

            var stats = new DLVRIdentityResolutionStats
            {
                DataRows = dataRows.Count
            };

            // These counts are taken before any guard runs, so even an early return explains which
            // input was empty.
            var debug = new List<string>
            {
                $"ClassificationRowsCount={allRows.Count}",
                $"ClassificationDataRowsCount={dataRows.Count}",
                $"TempOrderedRows count={tempDataRows?.Count ?? 0}",
                $"TempUnorderedRows count={options?.TempUnorderedRows?.Count ?? 0}",
                $"ResolvedElements count={resolvedElements?.Count ?? 0}",
                $"IdentityFieldMapIncludedCount={comparableFields?.Count ?? 0}"
            };
            debug.AddRange(options?.TempScheduleDebugLines ?? Array.Empty<string>());
            foreach (var field in comparableFields ?? Array.Empty<ScheduleComparableField>())
            {
                debug.Add(
                    $"ComparableField|ScheduleFieldId={field.ScheduleFieldId?.IntegerValue.ToString(CultureInfo.InvariantCulture) ?? string.Empty}|" +
                    $"ParameterId={field.ParameterId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}|" +
                    $"FieldName={field.FieldName}|ColumnHeading={field.ColumnHeading}|" +
                    $"TempColumnIndex={field.TempFullColumnIndex}|IsInjectedFamilyAndType={field.WasInjectedFamilyAndType}|" +
                    $"IsVisibleOriginal={field.WasVisibleInOriginalSchedule}|IsHiddenOriginal={field.WasHiddenInOriginalSchedule}|" +
                    $"IsComparable={field.IsComparable}|ResolverSource={field.ResolverSource}");
            }

            // Runs only when there are data rows to resolve. With zero data rows and no temp rows,
            // control passes on to the next guard.
            if (dataRows.Count > 0 && (tempDataRows == null || tempDataRows.Count == 0))
            {
                stats.MissingTempComparableRows = dataRows.Count;
                stats.Unresolved = dataRows.Count;
                foreach (var dataRow in dataRows)
                {
                    MarkUnresolved(dataRow, "MissingTempComparableRows", "Identity pairing cannot run: classification has data rows but no temp comparable rows were passed to identity pipeline.");
                }

                debug.Add("Identity pairing cannot run: classification has data rows but no temp comparable rows were passed to identity pipeline.");
                return BuildResult(dataRows, stats, debug);
            }

            // Unlike the previous guard, this one fires even with zero data rows. In that case the
            // loop marks nothing and the stats stay at zero.
            if (resolvedElements == null || resolvedElements.Count == 0)
            {
                stats.MissingResolvedElements = dataRows.Count;
                stats.Unresolved = dataRows.Count;
                foreach (var dataRow in dataRows)
                {
                    MarkUnresolved(dataRow, "MissingResolvedElements", "Identity pairing cannot run: Shared/Schedules returned zero candidate elements.");
                }

                debug.Add("Identity pairing cannot run: Shared/Schedules returned zero candidate elements.");
                return BuildResult(dataRows, stats, debug);
            }

            // A key built from zero fields would be empty for every row and would put all rows
            // into one bucket, so pairing stops here instead.
            if ((comparableFields?.Count ?? 0) == 0)
            {
                stats.EmptyIdentityFieldMap = dataRows.Count;
                stats.Unresolved = dataRows.Count;
                foreach (var dataRow in dataRows)
                {
                    MarkUnresolved(dataRow, "EmptyIdentityFieldMap", "Identity pairing cannot run: no comparable fields were built.");
                }

                debug.Add("Identity pairing cannot run: no comparable fields were built.");
                return BuildResult(dataRows, stats, debug);
            }

            // The position of each row in this list, not its TempRowIndex value, is what later
            // maps it to the visible data row with the same position.
            var tempRows = (tempDataRows ?? Array.Empty<TempRowComparableSignature>())
                .OrderBy(row => row.TempRowIndex)
                .ToList();
            var unorderedTempRows = (options?.TempUnorderedRows ?? Array.Empty<TempRowComparableSignature>())
                .OrderBy(row => row.TempRowIndex)
                .ToList();
            // When no unordered export is supplied, the ordered rows are cloned without identity.
            // Each clone then gets the element at its index, so the ordered export's order has to
            // match the element list's order.
            if (unorderedTempRows.Count == 0)
            {
                unorderedTempRows = tempRows.Select(CloneTempRowWithoutIdentity).ToList();
            }

            debug.Add($"TempOrderedRows.Count={tempRows.Count}");
            debug.Add($"TempUnorderedRows.Count={unorderedTempRows.Count}");
            debug.Add($"ResolvedElements.Count={resolvedElements?.Count ?? 0}");

            // The positional assignment below needs one element per unordered row. For example, 12
            // unordered rows and 11 elements marks every data row with
            // TempUnorderedResolvedElementCountMismatch and returns without pairing.
            if (unorderedTempRows.Count != (resolvedElements?.Count ?? 0))
            {
                var mismatchMessage =
                    $"Itemized identity resolution failed: TempUnorderedRows.Count={unorderedTempRows.Count} differs from ResolvedElements.Count={resolvedElements?.Count ?? 0}.";
                stats.MissingResolvedElements = dataRows.Count;
                stats.Unresolved = dataRows.Count;
                foreach (var dataRow in dataRows)
                {
                    MarkUnresolved(dataRow, "TempUnorderedResolvedElementCountMismatch", mismatchMessage);
                }

                debug.Add(mismatchMessage);
                debug.Add("TempUnorderedRowIndices=" + string.Join(",", unorderedTempRows.Select(r => r.TempRowIndex.ToString(CultureInfo.InvariantCulture))));
                debug.Add("ResolvedElementIds=" + string.Join(",", (resolvedElements ?? Array.Empty<ElementComparableSignature>()).Select(e => e?.ElementId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty)));
                return BuildResult(dataRows, stats, debug);
            }

            // Writes identity onto the unordered row objects themselves, including those passed in
            // through options. A null element gives InvalidElementId and an empty UniqueId, and
            // such rows fail the validity check further down.
            for (var i = 0; i < unorderedTempRows.Count; i++)
            {
                unorderedTempRows[i].ElementId = resolvedElements[i]?.ElementId ?? ElementId.InvalidElementId;
                unorderedTempRows[i].UniqueId = resolvedElements[i]?.UniqueId ?? string.Empty;
            }

            // Debug only: records each row's key parts so a bucket mismatch can be traced to the
            // field value that differs.
            foreach (var row in tempRows)
            {
                debug.Add(
                    $"TempOrderedRowKeyParts|TempOrderedIndex={row.TempRowIndex}|Parts=" +
                    $"{string.Join(";", BuildScheduleCellKeyParts(row, comparableFields))}");
            }

            foreach (var row in unorderedTempRows)
            {
                debug.Add(
                    $"TempUnorderedRowKeyParts|TempUnorderedIndex={row.TempRowIndex}|ElementId={row.ElementId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}|" +
                    $"Parts={string.Join(";", BuildScheduleCellKeyParts(row, comparableFields))}");
            }

            // Rows whose display text is identical in every comparable field share a key. Those
            // duplicates are what the element-id ordering below has to tell apart.
            var orderedByKey = tempRows
                .GroupBy(row => BuildScheduleCellKey(row, comparableFields), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            var unorderedByKey = unorderedTempRows
                .GroupBy(row => BuildScheduleCellKey(row, comparableFields), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            // Keys from both sides are merged so that a bucket present on only one side is still
            // reported. Iterating in ordinal order keeps the debug output the same from run to
            // run.
            var allKeys = new HashSet<string>(orderedByKey.Keys, StringComparer.Ordinal);
            allKeys.UnionWith(unorderedByKey.Keys);

            foreach (var key in allKeys.OrderBy(item => item, StringComparer.Ordinal))
            {
                var ordered = orderedByKey.TryGetValue(key, out var orderedGroup)
                    ? orderedGroup.OrderBy(row => row.TempRowIndex).ToList()
                    : new List<TempRowComparableSignature>();

                // Unordered rows are sorted by element id. Null, invalid or oversized ids all sort
                // as int.MaxValue, and stable ordering keeps them in their list order after all
                // other ids.
                var unordered = unorderedByKey.TryGetValue(key, out var unorderedGroup)
                    ? unorderedGroup.OrderBy(row => GetElementIdSortValue(row.ElementId)).ToList()
                    : new List<TempRowComparableSignature>();

                debug.Add($"BucketCounts|RowKey={key}|OrderedCount={ordered.Count}|UnorderedCount={unordered.Count}");

                // With unequal counts no one-to-one pairing exists, so every ordered row in the
                // bucket is counted as ambiguous and gets no element here. For example, 3 ordered
                // rows against 2 elements adds 3 to Ambiguous.
                if (ordered.Count != unordered.Count)
                {
                    stats.Ambiguous += ordered.Count;
                    debug.Add(
                        $"UnresolvedBucket|RowKey={key}|OrderedBucketCount={ordered.Count}|" +
                        $"UnorderedBucketCount={unordered.Count}|OrderedRowIndices={string.Join(",", ordered.Select(r => r.TempRowIndex.ToString(CultureInfo.InvariantCulture)))}|" +
                        $"UnorderedRowIndicesAndElementIds={string.Join(",", unordered.Select(r => $"{r.TempRowIndex}:{r.ElementId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}"))}");

                    continue;
                }

                // Pairs by rank: the lowest TempRowIndex takes the lowest element id. For example,
                // ordered rows 4 and 9 with elements 501 and 733 give 4→501 and 9→733.
                // TempUnorderedIndex records which unordered row supplied the identity.
                for (var i = 0; i < ordered.Count; i++)
                {
                    ordered[i].ElementId = unordered[i].ElementId;
                    ordered[i].UniqueId = unordered[i].UniqueId ?? string.Empty;
                    ordered[i].TempUnorderedIndex = unordered[i].TempRowIndex;

                    debug.Add(
                        $"ResolvedOrderedRow|TempOrderedIndex={ordered[i].TempRowIndex}|TempUnorderedIndex={unordered[i].TempRowIndex}|" +
                        $"ElementId={ordered[i].ElementId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}|Method={ElementIdTieBreakMethod}");
                }
            }

            var rowsSorted = dataRows.OrderBy(row => row.RowIndex).ToList();
            // Visible data row i is paired with ordered temp row i. For example, 10 data rows and
            // 8 temp rows resolve sequences 0–7, and rows 8 and 9 fall to the loop after this one.
            var resolvedCount = Math.Min(rowsSorted.Count, tempRows.Count);

            for (var i = 0; i < resolvedCount; i++)
            {
                var row = rowsSorted[i];
                var temp = tempRows[i];
                // The key is rebuilt only to store debug parts and to look up how many ordered and
                // unordered rows shared this row's bucket.
                var key = BuildScheduleCellKey(temp, comparableFields);

                ApplyIdentityKeyDebug(row, key, BuildScheduleCellKeyParts(temp, comparableFields), Array.Empty<string>());
                row.CandidateRowCount = orderedByKey.TryGetValue(key, out var groupForDebug) ? groupForDebug.Count : 0;
                row.CandidateElementCount = unorderedByKey.TryGetValue(key, out var unorderedGroup) ? unorderedGroup.Count : 0;
                // long.MinValue stands in for a missing ElementId so that a single comparison
                // covers the null case.
                var elementIdForAssignment = temp.ElementId?.Value ?? long.MinValue;

                // A temp row reaches here without identity when its bucket counts differed or it
                // was paired with an invalid element. Both cases are reported under the
                // BucketCardinalityMismatch code.
                if (elementIdForAssignment == long.MinValue || temp.ElementId == ElementId.InvalidElementId || string.IsNullOrWhiteSpace(temp.UniqueId))
                {
                    MarkUnresolved(row, "BucketCardinalityMismatch", "Ordered/unordered temp schedule bucket counts differ; ElementId tie-break cannot be applied.");
                    continue;
                }

                // ElementIdInteger is a nullable int. Ids at or beyond either int bound are stored
                // as null, and that row is then counted as unresolved in the final tally.
                row.ElementIdInteger = elementIdForAssignment is > int.MinValue and < int.MaxValue
                    ? (int)elementIdForAssignment
                    : null;
                row.UniqueId = temp.UniqueId ?? string.Empty;
                row.IdentityResolutionMethod = ElementIdTieBreakMethod;
                row.IdentityResolutionReason = "Resolved by ordered/unordered temp schedule bucket ElementId tie-break.";
                row.IdentityDecisionTrace ??= new List<string>();
                row.IdentityDecisionTrace.Add(
                    $"ResolvedOrderedRow|TempOrderedIndex={temp.TempRowIndex}|TempUnorderedIndex={temp.TempUnorderedIndex}|" +
                    $"VisibleDataSequence={i}|ElementId={elementIdForAssignment.ToString(CultureInfo.InvariantCulture)}|Method={ElementIdTieBreakMethod}");
                stats.ResolvedByElementIdTieBreakWithinMatchedBucket++;
            }

            // Handles data rows beyond the number of ordered temp rows. They have no temp row at
            // their position and get no identity.
            for (var i = resolvedCount; i < rowsSorted.Count; i++)
            {
                MarkUnresolved(rowsSorted[i], "MissingTempComparableRows", "No ordered temp schedule row exists for this visible data row sequence.");
            }

            // Catches any row still lacking an id or UniqueId that has no reason code yet. Rows
            // already marked by MarkUnresolved keep their more specific code.
            foreach (var row in dataRows.Where(item => !item.ElementIdInteger.HasValue || string.IsNullOrWhiteSpace(item.UniqueId)))
            {
                if (string.IsNullOrWhiteSpace(row.IdentityResolutionReason))
                {
                    MarkUnresolved(row, "Unresolved", "No deterministic candidate was selected.");
                }
            }

            // Recounted from the final row state, so rows resolved by ElementId but with a null
            // ElementIdInteger are included. The count can overlap with Ambiguous.
            stats.Unresolved = dataRows.Count(row => !row.ElementIdInteger.HasValue || string.IsNullOrWhiteSpace(row.UniqueId));
            return BuildResult(dataRows, stats, debug);
        }

        #endregion

        #region Comparison

        /// <summary>
        /// Index fields fall back to -1 for a null row. The Values dictionary is copied into a new
        /// instance, but the ComparableValue objects in it are shared with the source row.
        /// ElementId and UniqueId keep their defaults so they can be assigned afresh.
        /// </summary>
        private static TempRowComparableSignature CloneTempRowWithoutIdentity(TempRowComparableSignature row)
        {
            return new TempRowComparableSignature
            {
                TempRowIndex = row?.TempRowIndex ?? -1,
                VisibleDataRowIndex = row?.VisibleDataRowIndex ?? -1,
                TempUnorderedIndex = row?.TempUnorderedIndex ?? -1,
                Values = row?.Values != null ? new Dictionary<ScheduleFieldId, ComparableValue>(row.Values) : new Dictionary<ScheduleFieldId, ComparableValue>(),
                FamilyAndType = row?.FamilyAndType ?? string.Empty,
                InjectedFamilyAndTypeFieldKey = row?.InjectedFamilyAndTypeFieldKey ?? string.Empty,
                StrongHash = row?.StrongHash ?? string.Empty,
                WeakHash = row?.WeakHash ?? string.Empty
            };
        }

        /// <summary>
        /// Joins the parts with "|". Ordered and unordered rows must use the same field list for
        /// their keys to line up.
        /// </summary>
        private static string BuildScheduleCellKey(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> fields)
        {
            return string.Join("|", BuildScheduleCellKeyParts(row, fields));
        }

        /// <summary>
        /// Every field with a ScheduleFieldId is included, whatever its IsComparable flag. Parts
        /// are ordered by temp column, then by field id. For example, field 7 at column 0 holding "
        /// 2 400 " and field 3 at column 1 holding "abc" give "C:7=2 400" and "C:3=ABC". A missing
        /// value gives "C:7=".
        /// </summary>
        private static List<string> BuildScheduleCellKeyParts(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> fields)
        {
            return (fields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field?.ScheduleFieldId != null)
                .OrderBy(field => field.TempFullColumnIndex)
                .ThenBy(field => field.ScheduleFieldId.IntegerValue)
                .Select(field => $"C:{field.ScheduleFieldId.IntegerValue}={NormalizeDisplay(GetTempFieldDisplayValue(row, field))}")
                .ToList();
        }

        /// <summary>
        /// Returns the raw display text, or an empty string when the row, its Values, the field or
        /// the field id is missing.
        /// </summary>
        private static string GetTempFieldDisplayValue(
            TempRowComparableSignature row,
            ScheduleComparableField field)
        {
            if (row?.Values == null || field?.ScheduleFieldId == null)
            {
                return string.Empty;
            }

            return row.Values.TryGetValue(field.ScheduleFieldId, out var value)
                ? value?.RawDisplayValue ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// ElementId is rebuilt from ElementIdInteger, so a row without an int id comes out as
        /// InvalidElementId. TempRowIndex is taken from MatchedTempDataRowIndex, which
        /// PairRowsToElements does not set.
        /// </summary>
        private static ItemizedPairingResult BuildResult(
            List<DLVRExportSnapshotRow> dataRows,
            DLVRIdentityResolutionStats stats,
            List<string> debug)
        {
            return new ItemizedPairingResult
            {
                Rows = (dataRows ?? new List<DLVRExportSnapshotRow>())
                    .Select(row => new ItemizedRowIdentity
                    {
                        TempRowIndex = row.MatchedTempDataRowIndex ?? -1,
                        VisibleRowIndex = row.RowIndex,
                        ElementId = row.ElementIdInteger.HasValue ? new ElementId((long)row.ElementIdInteger.Value) : ElementId.InvalidElementId,
                        UniqueId = row.UniqueId ?? string.Empty,
                        FamilyAndType = row.FamilyAndType ?? string.Empty,
                        IdentityMethod = row.IdentityResolutionMethod ?? string.Empty,
                        IdentityReason = row.IdentityResolutionReason ?? string.Empty,
                        FieldDiagnostics = row.IdentityDecisionTrace?.ToList() ?? new List<string>()
                    })
                    .ToList(),
                Stats = stats ?? new DLVRIdentityResolutionStats(),
                DebugLines = debug ?? new List<string>()
            };
        }

        /// <summary>
        /// IdentityResolutionReason holds the short code, while the long message goes to the
        /// warnings, only once per row, and to the decision trace on every call. A non-empty code
        /// stops the final sweep from overwriting it.
        /// </summary>
        private static void MarkUnresolved(DLVRExportSnapshotRow row, string reasonCode, string reason)
        {
            row.IdentityResolutionMethod = string.Empty;
            row.IdentityResolutionReason = reasonCode;
            row.WarningMessages ??= new List<string>();
            if (!row.WarningMessages.Contains(reason))
            {
                row.WarningMessages.Add(reason);
            }
            row.IdentityDecisionTrace ??= new List<string>();
            row.IdentityDecisionTrace.Add(reason);
        }

        /// <summary>
        /// Each parameter-backed comparable field adds 2 on a match and subtracts 1 on a mismatch.
        /// For example, two matches and one mismatch score 3. The mismatch name is that of the
        /// first failing field in the list's order, with FieldName preferred over ColumnHeading.
        /// </summary>
        private static (ElementComparableSignature candidate, double score, string mismatchField) EvaluateCandidate(
            TempRowComparableSignature row,
            ElementComparableSignature candidate,
            IReadOnlyList<ScheduleComparableField> comparableFields)
        {
            double score = 0;
            string mismatch = string.Empty;
            var compared = GetParameterComparisonFields(comparableFields);

            foreach (var field in compared)
            {
                if (field?.ScheduleFieldId == null)
                {
                    continue;
                }

                row.Values.TryGetValue(field.ScheduleFieldId, out var left);
                candidate.Values.TryGetValue(field.ScheduleFieldId, out var right);

                var l = NormalizeDisplay(left?.RawDisplayValue);
                var r = NormalizeDisplay(right?.RawDisplayValue);

                // Blank-or-false tokens on both sides count as equal, so "0" against "NO", or
                // blank against "OFF", scores as a match.
                if (AreFalseEquivalentValues(l, r))
                {
                    score += 2;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(l) && string.IsNullOrWhiteSpace(r))
                {
                    score += 2;
                    continue;
                }

                if (string.Equals(l, r, StringComparison.Ordinal))
                {
                    score += 2;
                    continue;
                }

                // The tolerance test applies only when numeric comparison is allowed and both
                // strings yield a number. Otherwise differing text falls through to the mismatch
                // penalty.
                if (CanUseNumericComparison(field, left, right, l, r) &&
                    TryParseNumber(l, out var leftNumber, out var leftDecimals) &&
                    TryParseNumber(r, out var rightNumber, out var rightDecimals))
                {
                    var tolerance = ComputeAdaptiveNumericTolerance(field, leftDecimals, rightDecimals);
                    if (Math.Abs(leftNumber - rightNumber) <= tolerance)
                    {
                        score += 2;
                        continue;
                    }
                }

                score -= 1;
                if (string.IsNullOrWhiteSpace(mismatch))
                {
                    mismatch = field.FieldName ?? field.ColumnHeading ?? string.Empty;
                }
            }

            return (candidate, score, mismatch);
        }

        private static bool AreFalseEquivalentValues(string left, string right)
        {
            return IsFalseEquivalentToken(left) && IsFalseEquivalentToken(right);
        }

        /// <summary>
        /// Blank text counts as false, so a blank value matches any listed false token.
        /// </summary>
        private static bool IsFalseEquivalentToken(string value)
        {
            var normalized = NormalizeDisplay(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return true;
            }

            return FalseEquivalentTokens.Contains(normalized);
        }

        /// <summary>
        /// Allows numeric comparison when either value or the field carries any numeric evidence: a
        /// numeric or integer value, an Integer or Double storage type, or a spec or unit type.
        /// Only without such evidence does it fall back to the text looking numeric on both sides.
        /// </summary>
        private static bool CanUseNumericComparison(
            ScheduleComparableField field,
            ComparableValue rowValue,
            ComparableValue candidateValue,
            string left,
            string right)
        {
            if ((rowValue?.NumericValueInternal.HasValue == true) ||
                (rowValue?.NumericValueDisplay.HasValue == true) ||
                (candidateValue?.NumericValueInternal.HasValue == true) ||
                (candidateValue?.NumericValueDisplay.HasValue == true))
            {
                return true;
            }

            if (rowValue?.IntegerValue.HasValue == true || candidateValue?.IntegerValue.HasValue == true)
            {
                return true;
            }

            if (rowValue?.StorageType == StorageType.Integer || candidateValue?.StorageType == StorageType.Integer)
            {
                return true;
            }

            if (rowValue?.StorageType == StorageType.Double || candidateValue?.StorageType == StorageType.Double)
            {
                return true;
            }

            if (field?.StorageType == StorageType.Integer || field?.StorageType == StorageType.Double)
            {
                return true;
            }

            if (field?.SpecTypeId != null || field?.UnitTypeId != null)
            {
                return true;
            }

            return LooksNumeric(left) && LooksNumeric(right);
        }

        /// <summary>
        /// Expects an optional sign, a leading digit, then digits, whitespace, dots or commas, and
        /// optionally a suffix starting with an upper-case letter or %. Inputs arrive upper-cased,
        /// so "12.5 MM" matches and "ABC" does not.
        /// </summary>
        private static bool LooksNumeric(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            return Regex.IsMatch(text, @"^[-+]?\d[\d\s\.,]*([A-Z%].*)?$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Keeps fields that are non-null, flagged comparable and backed by a real parameter id, in
        /// their input order.
        /// </summary>
        private static IEnumerable<ScheduleComparableField> GetParameterComparisonFields(IReadOnlyList<ScheduleComparableField> fields)
        {
            return (fields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field != null)
                .Where(field => field.IsComparable)
                .Where(IsParameterBackedField);
        }

        /// <summary>
        /// Rejects a null id, InvalidElementId and long.MinValue.
        /// </summary>
        private static bool IsParameterBackedField(ScheduleComparableField field)
        {
            if (field?.ParameterId == null)
            {
                return false;
            }

            if (field.ParameterId == ElementId.InvalidElementId)
            {
                return false;
            }

            return field.ParameterId.Value != long.MinValue;
        }

        /// <summary>
        /// Takes the larger of the field's tolerance, floored at 0.0001, and half a unit in the
        /// last decimal place shown by the less precise side. For example, "12.34" and "12.3" give
        /// decimals 1 and a tolerance of 0.05, so their 0.04 difference counts as a match.
        /// </summary>
        private static double ComputeAdaptiveNumericTolerance(ScheduleComparableField field, int leftDecimals, int rightDecimals)
        {
            var baseTolerance = Math.Max(field?.NumericTolerance ?? 0.0, 0.0001);
            var decimals = Math.Min(leftDecimals, rightDecimals);
            if (decimals < 0)
            {
                return baseTolerance;
            }

            var displayedRoundingTolerance = 0.5 * Math.Pow(10.0, -decimals);
            return Math.Max(baseTolerance, displayedRoundingTolerance);
        }

        /// <summary>
        /// Convenience overload for callers that need only the value, not the decimal count.
        /// </summary>
        private static bool TryParseNumber(string value, out double number)
        {
            return TryParseNumber(value, out number, out _);
        }

        /// <summary>
        /// Takes the first numeric run in the text and removes plain spaces. Whichever of comma or
        /// dot appears last is read as the decimal separator, and the other is dropped. For
        /// example, "1 234,5 MM" becomes 1234.5 with 1 decimal, and "1,234.5" also becomes 1234.5.
        /// A lone comma is read as decimal, so "1,234" gives 1.234 with 3 decimals.
        /// </summary>
        private static bool TryParseNumber(string value, out double number, out int decimalPlaces)
        {
            number = 0;
            decimalPlaces = -1;
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            var match = Regex.Match(text, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            var token = match.Value.Replace(" ", string.Empty);
            var lastComma = token.LastIndexOf(',');
            var lastDot = token.LastIndexOf('.');

            var normalized = token;
            if (lastComma >= 0 || lastDot >= 0)
            {
                var decimalSeparatorIndex = lastComma > lastDot ? lastComma : lastDot;
                // A trailing separator, as in "12.", leaves 0 decimals rather than -1, so the
                // tolerance is based on whole units.
                decimalPlaces = decimalSeparatorIndex >= 0 && decimalSeparatorIndex < token.Length - 1
                    ? token.Length - decimalSeparatorIndex - 1
                    : 0;

                var decimalSep = lastComma > lastDot ? ',' : '.';
                normalized = decimalSep == '.'
                    ? token.Replace(",", string.Empty)
                    : token.Replace(".", string.Empty).Replace(',', '.');
            }
            else
            {
                decimalPlaces = 0;
            }

            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Failures in the Revit API calls are swallowed. If the count cannot be read the result is
        /// empty, and a sort/group entry that throws is skipped. Ids keep their sort/group order,
        /// duplicates and int.MinValue are dropped.
        /// </summary>
        private static List<int> GetSortGroupFieldIds(ViewSchedule schedule)
        {
            var result = new List<int>();
            var definition = schedule?.Definition;
            if (definition == null)
            {
                return result;
            }

            var count = 0;
            try
            {
                count = definition.GetSortGroupFieldCount();
            }
            catch
            {
                count = 0;
            }

            for (var i = 0; i < count; i++)
            {
                try
                {
                    var fieldId = definition.GetSortGroupField(i)?.FieldId?.IntegerValue;
                    if (fieldId.HasValue && fieldId.Value != int.MinValue && !result.Contains(fieldId.Value))
                    {
                        result.Add(fieldId.Value);
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Bucket keys start with family/type parts and then add one numeric-aware part per bucket
        /// field. For the same row this can differ from BuildScheduleCellKey, which uses normalized
        /// display text.
        /// </summary>
        private static string BuildBucketKeyForTempRow(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            return string.Join("|", BuildBucketKeyPartsForTempRow(row, comparableFields, hasSeparateFamilyTypeFields));
        }

        /// <summary>
        /// Fields whose id resolves to int.MinValue add no part, so a row and a candidate produce
        /// parts only for the same field set.
        /// </summary>
        private static List<string> BuildBucketKeyPartsForTempRow(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            var parts = BuildFamilyTypePartsForTempRow(row, comparableFields, hasSeparateFamilyTypeFields);
            foreach (var field in GetBucketComparisonFields(comparableFields, hasSeparateFamilyTypeFields))
            {
                var id = field?.ScheduleFieldId?.IntegerValue ?? int.MinValue;
                if (id != int.MinValue)
                {
                    parts.Add($"C:{id}={NormalizeComparableValue(GetTempComparableValue(row, field))}");
                }
            }

            return parts;
        }

        private static string BuildBucketKeyForCandidate(
            ElementComparableSignature candidate,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            return string.Join("|", BuildBucketKeyPartsForCandidate(candidate, comparableFields, hasSeparateFamilyTypeFields));
        }

        /// <summary>
        /// Mirrors BuildBucketKeyPartsForTempRow part for part, so that a temp row and a candidate
        /// with equal values produce the same key.
        /// </summary>
        private static List<string> BuildBucketKeyPartsForCandidate(
            ElementComparableSignature candidate,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            var parts = BuildFamilyTypePartsForCandidate(candidate, comparableFields, hasSeparateFamilyTypeFields);
            foreach (var field in GetBucketComparisonFields(comparableFields, hasSeparateFamilyTypeFields))
            {
                var id = field?.ScheduleFieldId?.IntegerValue ?? int.MinValue;
                if (id != int.MinValue)
                {
                    parts.Add($"C:{id}={NormalizeComparableValue(GetCandidateComparableValue(candidate, field))}");
                }
            }

            return parts;
        }

        /// <summary>
        /// Family, type and family-and-type fields are left out because the family/type prefix
        /// already covers them. Virtual, non-comparable and non-parameter fields are dropped, and
        /// the rest are ordered by temp column, then by field id.
        /// </summary>
        private static IEnumerable<ScheduleComparableField> GetBucketComparisonFields(
            IReadOnlyList<ScheduleComparableField> fields,
            bool hasSeparateFamilyTypeFields)
        {
            return (fields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field != null)
                .Where(field => field.IsComparable)
                .Where(field => !field.IsVirtual)
                .Where(field => !IsFamilyParameterField(field))
                .Where(field => !IsTypeParameterField(field))
                .Where(field => !IsFamilyAndTypeField(field))
                .Where(IsParameterBackedField)
                .OrderBy(field => field.TempFullColumnIndex)
                .ThenBy(field => field.ScheduleFieldId?.IntegerValue ?? int.MaxValue);
        }

        /// <summary>
        /// With separate family and type fields the prefix is FAMILY= and TYPE=. When both come out
        /// blank, the combined FamilyAndType string is split instead. Without separate fields a
        /// single FAT= part holds the normalized combined string.
        /// </summary>
        private static List<string> BuildFamilyTypePartsForTempRow(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            if (hasSeparateFamilyTypeFields)
            {
                var family = ResolveTempFamily(row, comparableFields);
                var type = ResolveTempType(row, comparableFields);
                if (string.IsNullOrWhiteSpace(family) && string.IsNullOrWhiteSpace(type))
                {
                    SplitFamilyAndType(row?.FamilyAndType, out family, out type);
                }

                return new List<string> { "FAMILY=" + NormalizeDisplay(family), "TYPE=" + NormalizeDisplay(type) };
            }

            return new List<string> { "FAT=" + NormalizeFamilyAndType(row?.FamilyAndType) };
        }

        /// <summary>
        /// Candidate family and type each prefer their resolved name and fall back to the field
        /// value independently, so one can come from each source.
        /// </summary>
        private static List<string> BuildFamilyTypePartsForCandidate(
            ElementComparableSignature candidate,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            if (hasSeparateFamilyTypeFields)
            {
                var family = !string.IsNullOrWhiteSpace(candidate?.ResolvedFamilyName)
                    ? candidate.ResolvedFamilyName
                    : ResolveCandidateFamily(candidate, comparableFields);
                var type = !string.IsNullOrWhiteSpace(candidate?.ResolvedTypeName)
                    ? candidate.ResolvedTypeName
                    : ResolveCandidateType(candidate, comparableFields);
                if (string.IsNullOrWhiteSpace(family) && string.IsNullOrWhiteSpace(type))
                {
                    SplitFamilyAndType(candidate?.FamilyAndType, out family, out type);
                }

                return new List<string> { "FAMILY=" + NormalizeDisplay(family), "TYPE=" + NormalizeDisplay(type) };
            }

            return new List<string> { "FAT=" + NormalizeFamilyAndType(candidate?.FamilyAndType) };
        }

        /// <summary>
        /// Both a family field and a type field must be present. Either one alone still leads to
        /// the single combined FAT= part.
        /// </summary>
        private static bool HasSeparateFamilyTypeFields(IReadOnlyList<ScheduleComparableField> fields)
        {
            var hasFamily = (fields ?? Array.Empty<ScheduleComparableField>()).Any(IsFamilyParameterField);
            var hasType = (fields ?? Array.Empty<ScheduleComparableField>()).Any(IsTypeParameterField);
            return hasFamily && hasType;
        }

        private static bool IsFamilyParameterField(ScheduleComparableField field)
        {
            return field?.ParameterId?.Value == FamilyParameterId;
        }

        private static bool IsTypeParameterField(ScheduleComparableField field)
        {
            return field?.ParameterId?.Value == TypeParameterId;
        }

        /// <summary>
        /// A field counts as family-and-type if it was injected as such, whatever its ParameterId.
        /// </summary>
        private static bool IsFamilyAndTypeField(ScheduleComparableField field)
        {
            return field?.WasInjectedFamilyAndType == true || field?.ParameterId?.Value == FamilyAndTypeParameterId;
        }

        /// <summary>
        /// Uses the first family field in the list. When there is none, the value lookup returns
        /// null and the result is empty text.
        /// </summary>
        private static string ResolveTempFamily(TempRowComparableSignature row, IReadOnlyList<ScheduleComparableField> fields)
        {
            var field = (fields ?? Array.Empty<ScheduleComparableField>()).FirstOrDefault(IsFamilyParameterField);
            return GetTempComparableValue(row, field)?.RawDisplayValue ?? string.Empty;
        }

        private static string ResolveTempType(TempRowComparableSignature row, IReadOnlyList<ScheduleComparableField> fields)
        {
            var field = (fields ?? Array.Empty<ScheduleComparableField>()).FirstOrDefault(IsTypeParameterField);
            return GetTempComparableValue(row, field)?.RawDisplayValue ?? string.Empty;
        }

        private static string ResolveCandidateFamily(ElementComparableSignature candidate, IReadOnlyList<ScheduleComparableField> fields)
        {
            var field = (fields ?? Array.Empty<ScheduleComparableField>()).FirstOrDefault(IsFamilyParameterField);
            return GetCandidateComparableValue(candidate, field)?.RawDisplayValue ?? string.Empty;
        }

        private static string ResolveCandidateType(ElementComparableSignature candidate, IReadOnlyList<ScheduleComparableField> fields)
        {
            var field = (fields ?? Array.Empty<ScheduleComparableField>()).FirstOrDefault(IsTypeParameterField);
            return GetCandidateComparableValue(candidate, field)?.RawDisplayValue ?? string.Empty;
        }

        /// <summary>
        /// Returns null, not an empty value, when the row, its Values, the field or the id is
        /// missing, or the id has no entry.
        /// </summary>
        private static ComparableValue GetTempComparableValue(TempRowComparableSignature row, ScheduleComparableField field)
        {
            if (row?.Values == null || field?.ScheduleFieldId == null)
            {
                return null;
            }

            row.Values.TryGetValue(field.ScheduleFieldId, out var value);
            return value;
        }

        private static ComparableValue GetCandidateComparableValue(ElementComparableSignature candidate, ScheduleComparableField field)
        {
            if (candidate?.Values == null || field?.ScheduleFieldId == null)
            {
                return null;
            }

            candidate.Values.TryGetValue(field.ScheduleFieldId, out var value);
            return value;
        }

        /// <summary>
        /// Tries sources in a fixed order: internal numeric value, display numeric value, integer
        /// value, parsed display text, then normalized text. G17 gives invariant round-trip text,
        /// so "2 400 mm" and a numeric value of 2400 both become "2400".
        /// </summary>
        private static string NormalizeComparableValue(ComparableValue value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value.NumericValueInternal.HasValue)
            {
                return value.NumericValueInternal.Value.ToString("G17", CultureInfo.InvariantCulture);
            }

            if (value.NumericValueDisplay.HasValue)
            {
                return value.NumericValueDisplay.Value.ToString("G17", CultureInfo.InvariantCulture);
            }

            if (value.IntegerValue.HasValue)
            {
                return value.IntegerValue.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (TryParseNumber(value.RawDisplayValue, out var number))
            {
                return number.ToString("G17", CultureInfo.InvariantCulture);
            }

            return NormalizeDisplay(value.RawDisplayValue);
        }

        /// <summary>
        /// The lazy first group splits at the first colon and trims around it. "Door : 900x2100"
        /// gives family "Door" and type "900x2100", and "A:B:C" gives "A" and "B:C". Without a
        /// colon the whole value becomes the type and the family stays empty.
        /// </summary>
        private static void SplitFamilyAndType(string value, out string family, out string type)
        {
            family = string.Empty;
            type = string.Empty;
            var normalized = value ?? string.Empty;
            var match = Regex.Match(normalized, @"^\s*(.*?)\s*:\s*(.*?)\s*$", RegexOptions.CultureInvariant);
            if (match.Success)
            {
                family = match.Groups[1].Value;
                type = match.Groups[2].Value;
                return;
            }

            type = normalized;
        }

        /// <summary>
        /// A null row is ignored. The pairing loop passes an empty candidate sample, so
        /// CandidateIdentityKeyPartsSample is then cleared to an empty list.
        /// </summary>
        private static void ApplyIdentityKeyDebug(
            DLVRExportSnapshotRow row,
            string key,
            IEnumerable<string> rowParts,
            IEnumerable<string> candidateParts)
        {
            if (row == null)
            {
                return;
            }

            row.IdentityRowKey = key ?? string.Empty;
            row.IdentityRowKeyParts = (rowParts ?? Enumerable.Empty<string>()).ToList();
            row.CandidateIdentityKeyPartsSample = (candidateParts ?? Enumerable.Empty<string>()).ToList();
        }

        /// <summary>
        /// Samples the candidate with the lowest element id. Null, invalid and oversized ids sort
        /// last, and an empty list gives no parts.
        /// </summary>
        private static List<string> BuildCandidatePartsSample(
            IReadOnlyList<ElementComparableSignature> candidates,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            bool hasSeparateFamilyTypeFields)
        {
            var firstCandidate = (candidates ?? Array.Empty<ElementComparableSignature>())
                .OrderBy(item => GetElementIdSortValue(item?.ElementId))
                .FirstOrDefault();
            return firstCandidate != null
                ? BuildBucketKeyPartsForCandidate(firstCandidate, comparableFields, hasSeparateFamilyTypeFields)
                : new List<string>();
        }

        /// <summary>
        /// Matches on the integer field id by scanning the dictionary and takes the first hit in
        /// enumeration order. Empty text is returned when nothing matches.
        /// </summary>
        private static string GetTempFieldDisplayValue(TempRowComparableSignature row, int scheduleFieldId)
        {
            if (row?.Values == null)
            {
                return string.Empty;
            }

            var item = row.Values
                .Where(pair => pair.Key != null && pair.Key.IntegerValue == scheduleFieldId)
                .Select(pair => pair.Value)
                .FirstOrDefault();
            return item?.RawDisplayValue ?? string.Empty;
        }

        private static string GetCandidateFieldDisplayValue(ElementComparableSignature candidate, int scheduleFieldId)
        {
            if (candidate?.Values == null)
            {
                return string.Empty;
            }

            var item = candidate.Values
                .Where(pair => pair.Key != null && pair.Key.IntegerValue == scheduleFieldId)
                .Select(pair => pair.Value)
                .FirstOrDefault();

            return item?.RawDisplayValue ?? string.Empty;
        }

        /// <summary>
        /// A null, invalid or out-of-range id sorts as int.MaxValue. The checked cast throws on
        /// overflow, and that exception is caught here, so all such ids share the last sort
        /// position.
        /// </summary>
        private static int GetElementIdSortValue(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                return int.MaxValue;
            }

            try
            {
                return checked((int)id.Value);
            }
            catch
            {
                return int.MaxValue;
            }
        }

        private static string NormalizeDisplay(string value)
        {
            return Regex.Replace((value ?? string.Empty).Trim()
                            .Replace("\u00A0", " ")
                            .Replace("\u202F", " "), @"\s+", " ")
                .ToUpperInvariant();
        }

        /// <summary>
        /// Blank input gives an empty string. Spaces around every colon are removed and other
        /// whitespace runs collapse, so "Door : Single  Flush" becomes "DOOR:SINGLE FLUSH".
        /// </summary>
        private static string NormalizeFamilyAndType(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim();
            normalized = Regex.Replace(normalized, @"\s*:\s*", ":");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Both sides are normalized first. An ordinal match returns at once, and otherwise a
        /// case-insensitive comparison under the current culture decides.
        /// </summary>
        private static bool FamilyAndTypeEquals(string a, string b)
        {
            var left = NormalizeFamilyAndType(a);
            var right = NormalizeFamilyAndType(b);

            if (string.Equals(left, right, StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(left, right, StringComparison.CurrentCultureIgnoreCase);
        }
        #endregion
    }
}
