/*
 * Compares identity field values between schedule rows and candidate elements, and records on each
 * row why its element identity was or was not resolved. CaptureFirstMismatch walks the paired
 * field lists and uses AreFieldValuesEquivalent and ParseFieldToken to fill the row's mismatch
 * diagnostics. The resolve, unresolve, reset and finalize helpers write method, reason, counts,
 * trace and warnings onto the same mutable row objects. ResetIdentityDiagnostics clears what the
 * others write, and FinalizeUnresolvedRows keeps any reason MarkUnresolved already stored, falling
 * back to a default only when none is set. The remaining helpers read, locate, add and reorder
 * schedule fields so that family, type and mark columns can be found by parameter id or by label.
 */
using System;
using System.Linq;
using System.Globalization;

using System.Collections.Generic;

using Autodesk.Revit.DB;

using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Fields are paired by index only up to the shorter list, so extra fields on either side
        /// are ignored. The method returns after the first disagreement, so later differences are
        /// never recorded. If every pair is equivalent, the row is left untouched.
        /// </summary>
        private static void CaptureFirstMismatch(TempIdentityRow row, CandidateElementInfo candidate)
        {
            if (row == null || candidate == null)
            {
                return;
            }

            // A null list is treated as empty, which makes count zero and records nothing.
            List<IdentityFieldValue> rowFieldValues = row.IdentityFieldValues ?? new List<IdentityFieldValue>();
            List<IdentityFieldValue> candidateFieldValues = candidate.IdentityFieldValues ?? new List<IdentityFieldValue>();
            int count = Math.Min(rowFieldValues.Count, candidateFieldValues.Count);
            DeliverSnapshotIdentityKeyBuilder normalizer = new DeliverSnapshotIdentityKeyBuilder();

            for (int i = 0; i < count; i++)
            {
                IdentityFieldValue rowFieldValue = rowFieldValues[i];
                IdentityFieldValue candidateFieldValue = candidateFieldValues[i];

                if (!AreFieldValuesEquivalent(rowFieldValue, candidateFieldValue, out double usedTolerance, out double difference, out bool formattingOnly))
                {
                    // The key comes from the row side and falls back to the candidate only when
                    // the row value itself is null.
                    string fieldKey = rowFieldValue?.FieldKey ?? candidateFieldValue?.FieldKey ?? string.Empty;
                    (int fieldId, string fieldToken) = ParseFieldToken(fieldKey);
                    // For example, "FieldId:12:Mark" parses to (12, "Mark") and the name becomes
                    // "Mark". "FieldId:12" parses to (12, "") and the name falls back to the whole
                    // key.
                    row.FirstMismatchFieldName = string.IsNullOrWhiteSpace(fieldToken) ? fieldKey : fieldToken;
                    row.RowValue = rowFieldValue?.DisplayValue ?? string.Empty;
                    row.CandidateValue = candidateFieldValue?.DisplayValue ?? string.Empty;
                    // The precomputed ComparableText wins; the display value is normalized only
                    // when it is null.
                    row.NormalizedRowValue = rowFieldValue?.ComparableText ?? normalizer.Normalize(row.RowValue);
                    row.NormalizedCandidateValue = candidateFieldValue?.ComparableText ?? normalizer.Normalize(row.CandidateValue);
                    row.MismatchSpecTypeId = rowFieldValue?.UnitSpecId ?? candidateFieldValue?.UnitSpecId ?? string.Empty;
                    row.MismatchUnitTypeId = rowFieldValue?.UnitTypeId ?? candidateFieldValue?.UnitTypeId ?? string.Empty;
                    row.MismatchRowComparableDouble = rowFieldValue?.ComparableDouble;
                    row.MismatchCandidateComparableDouble = candidateFieldValue?.ComparableDouble;
                    // A zero tolerance, as from the ElementId and text paths, is stored as null,
                    // so the trace prints it as empty.
                    row.MismatchTolerance = usedTolerance > 0 ? usedTolerance : (double?)null;
                    row.MismatchDifference = difference;
                    row.MismatchFormattingOnly = formattingOnly;
                    // Doubles use the G17 invariant format so the logged numbers round-trip
                    // exactly. The raw and display slots both print the same display value.
                    row.CandidateResolutionTrace.Add(
                        $"IdentityFieldMismatch: scheduleFieldId={fieldId}, displayHeader='{fieldKey}', realFieldName='{row.FirstMismatchFieldName}', parameterIdentity='Unknown', specTypeId='{row.MismatchSpecTypeId}', unitTypeId='{row.MismatchUnitTypeId}', rowRawValue='{row.RowValue}', rowDisplayValue='{row.RowValue}', candidateRawValue='{row.CandidateValue}', candidateDisplayValue='{row.CandidateValue}', normalizedRowComparable='{row.NormalizedRowValue}', normalizedCandidateComparable='{row.NormalizedCandidateValue}', scheduleComparableDouble='{row.MismatchRowComparableDouble?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty}', candidateComparableDouble='{row.MismatchCandidateComparableDouble?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty}', tolerance='{row.MismatchTolerance?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty}', difference='{row.MismatchDifference?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty}', formattingOnly='{row.MismatchFormattingOnly?.ToString() ?? string.Empty}', mismatchReason='Normalized/comparable values differ'.");
                    return;
                }
            }
        }

        /// <summary>
        /// The first path that applies decides the result: numeric with tolerance when both sides
        /// carry ComparableDouble, exact text for two ElementId values, otherwise normalized text.
        /// The out values stay at zero/false except on the numeric path.
        /// </summary>
        private static bool AreFieldValuesEquivalent(
            IdentityFieldValue rowValue,
            IdentityFieldValue candidateValue,
            out double usedTolerance,
            out double difference,
            out bool formattingOnly)
        {
            usedTolerance = 0;
            difference = 0;
            formattingOnly = false;

            if (rowValue?.ComparableDouble is double rowComparableDouble
                && candidateValue?.ComparableDouble is double candidateComparableDouble)
            {
                // The tolerance is the largest of the two per-value tolerances and the default for
                // the spec, taken from the row or else the candidate. For example, a row tolerance
                // of 0.001, a null candidate tolerance and a default of 0.0005 give 0.001. Then
                // 10.0004 against 10.0 yields a difference of 0.0004, which is equivalent.
                usedTolerance = Math.Max(
                    rowValue.ComparisonTolerance ?? 0,
                    Math.Max(candidateValue.ComparisonTolerance ?? 0, GetDefaultTolerance(rowValue.UnitSpecId ?? candidateValue.UnitSpecId)));
                difference = Math.Abs(rowComparableDouble - candidateComparableDouble);
                bool equivalent = difference <= usedTolerance;
                // This is true only when the numbers match within tolerance but the display
                // strings differ ordinally, so the mismatch is purely presentational.
                formattingOnly = equivalent && !string.Equals(rowValue.DisplayValue ?? string.Empty, candidateValue.DisplayValue ?? string.Empty, StringComparison.Ordinal);
                return equivalent;
            }

            // ElementId values compare ComparableText ordinally with no normalization, so any
            // textual difference counts as a mismatch.
            if (rowValue?.StorageType == StorageType.ElementId
                && candidateValue?.StorageType == StorageType.ElementId)
            {
                return string.Equals(rowValue.ComparableText ?? string.Empty, candidateValue.ComparableText ?? string.Empty, StringComparison.Ordinal);
            }

            // The fallback prefers ComparableText over DisplayValue on each side, then normalizes
            // both with the key builder before an ordinal compare.
            DeliverSnapshotIdentityKeyBuilder builder = new DeliverSnapshotIdentityKeyBuilder();
            return string.Equals(
                builder.Normalize(rowValue?.ComparableText ?? rowValue?.DisplayValue ?? string.Empty),
                builder.Normalize(candidateValue?.ComparableText ?? candidateValue?.DisplayValue ?? string.Empty),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Parses keys of the form "FieldId:&lt;id&gt;:&lt;token&gt;". With no prefix it returns
        /// (-1, whole key). "FieldId:7" gives (7, ""), "FieldId:abc" gives (-1, "abc"), and
        /// "FieldId:x:Mark" gives (-1, "Mark"). The split is at the first colon after the prefix,
        /// so the token may itself contain colons.
        /// </summary>
        private static (int fieldId, string fieldToken) ParseFieldToken(string token)
        {
            string normalizedToken = token ?? string.Empty;
            if (!normalizedToken.StartsWith("FieldId:", StringComparison.Ordinal))
            {
                return (-1, normalizedToken);
            }

            string trimmed = normalizedToken.Substring("FieldId:".Length);
            int separatorIndex = trimmed.IndexOf(':');
            if (separatorIndex < 0)
            {
                return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int legacyFieldId)
                    ? (legacyFieldId, string.Empty)
                    : (-1, trimmed);
            }

            string idText = trimmed.Substring(0, separatorIndex);
            // A trailing colon, as in "FieldId:7:", yields an empty token.
            string fieldToken = separatorIndex < trimmed.Length - 1
                ? trimmed.Substring(separatorIndex + 1)
                : string.Empty;
            return int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedId)
                ? (parsedId, fieldToken)
                : (-1, fieldToken);
        }

        /// <summary>
        /// Splits at the first '='. "Mark=A1" gives "Mark"; a part with no '=' is returned whole.
        /// </summary>
        private static string ExtractPartFieldName(string part)
        {
            string normalizedPart = part ?? string.Empty;
            int separatorIndex = normalizedPart.IndexOf('=');
            return separatorIndex < 0 ? normalizedPart : normalizedPart.Substring(0, separatorIndex);
        }

        /// <summary>
        /// Splits at the first '=', so the value may contain further '=' characters. "Mark=A1"
        /// gives "A1", while "Mark=" or a part with no '=' gives an empty string.
        /// </summary>
        private static string ExtractPartValue(string part)
        {
            string normalizedPart = part ?? string.Empty;
            int separatorIndex = normalizedPart.IndexOf('=');
            return separatorIndex < 0 || separatorIndex == normalizedPart.Length - 1
                ? string.Empty
                : normalizedPart.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// A null UniqueId becomes empty but an existing one is kept. A null reason falls back to
        /// the TempScheduleElementIdReason constant.
        /// </summary>
        private static void AssignResolvedIdentityFromElementId(TempIdentityRow row, int elementIdInteger, string reason, int? candidateElementCount, int? candidateRowCount)
        {
            if (row == null)
            {
                return;
            }

            row.ElementIdInteger = elementIdInteger;
            row.UniqueId ??= string.Empty;
            row.ResolutionReason = reason ?? TempScheduleElementIdReason;
            row.IsResolved = true;
            row.CandidateElementCount = candidateElementCount;
            row.CandidateRowCount = candidateRowCount;
        }

        private static void MarkUnresolved(DLVRExportSnapshotRow row, string reason, int? candidateElementCount, int? candidateRowCount)
        {
            // A row that already has an ElementIdInteger is skipped, so marking a row unresolved
            // never downgrades a resolved one.
            if (row == null || HasIdentity(row))
            {
                return;
            }

            row.IdentityResolutionMethod = UnresolvedMethod;
            // A blank reason is replaced with UnresolvedNoCandidateReason. Missing counts are
            // printed as "null" in the trace.
            row.IdentityResolutionReason = string.IsNullOrWhiteSpace(reason) ? UnresolvedNoCandidateReason : reason;
            row.CandidateElementCount = candidateElementCount;
            row.CandidateRowCount = candidateRowCount;
            AddIdentityDecision(
                row,
                $"Unresolved: reason='{row.IdentityResolutionReason}', candidateElementCount={candidateElementCount?.ToString() ?? "null"}, candidateRowCount={candidateRowCount?.ToString() ?? "null"}.");
        }

        /// <summary>
        /// Works like the snapshot overload but checks IsResolved instead of ElementIdInteger and
        /// writes no trace entry.
        /// </summary>
        private static void MarkUnresolved(TempIdentityRow row, string reason, int? candidateElementCount, int? candidateRowCount)
        {
            if (row == null || row.IsResolved)
            {
                return;
            }

            row.ResolutionReason = string.IsNullOrWhiteSpace(reason) ? UnresolvedNoCandidateReason : reason;
            row.CandidateElementCount = candidateElementCount;
            row.CandidateRowCount = candidateRowCount;
        }

        /// <summary>
        /// The lists are cleared in place and created first if null, so later Add calls on them
        /// cannot hit null. Only identity warnings are removed; other warnings remain.
        /// </summary>
        private static void ResetIdentityDiagnostics(DLVRExportSnapshotRow row)
        {
            if (row == null)
            {
                return;
            }

            row.IdentityResolutionMethod = string.Empty;
            row.IdentityResolutionReason = string.Empty;
            row.CandidateElementCount = null;
            row.CandidateRowCount = null;
            row.IdentityDecisionTrace ??= new List<string>();
            row.IdentityDecisionTrace.Clear();
            row.IdentityRowKey = string.Empty;
            row.IdentityRowKeyParts ??= new List<string>();
            row.IdentityRowKeyParts.Clear();
            row.CandidateIdentityKeyPartsSample ??= new List<string>();
            row.CandidateIdentityKeyPartsSample.Clear();
            row.FirstMismatchFieldName = string.Empty;
            row.RowValue = string.Empty;
            row.CandidateValue = string.Empty;
            row.NormalizedRowValue = string.Empty;
            row.NormalizedCandidateValue = string.Empty;
            row.MismatchSpecTypeId = string.Empty;
            row.MismatchUnitTypeId = string.Empty;
            row.MismatchRowComparableDouble = null;
            row.MismatchCandidateComparableDouble = null;
            row.MismatchTolerance = null;
            row.MismatchDifference = null;
            row.MismatchFormattingOnly = null;
            ClearIdentityWarnings(row);
        }

        /// <summary>
        /// Sweeps rows still lacking an ElementIdInteger. A reason stored earlier by MarkUnresolved
        /// is kept, and only a blank one gets the default. Identity warnings are then replaced by
        /// that reason as a single warning.
        /// </summary>
        private static void FinalizeUnresolvedRows(IEnumerable<DLVRExportSnapshotRow> rows)
        {
            foreach (DLVRExportSnapshotRow row in rows ?? Array.Empty<DLVRExportSnapshotRow>())
            {
                if (row == null || HasIdentity(row))
                {
                    continue;
                }

                row.IdentityResolutionMethod = UnresolvedMethod;
                row.IdentityResolutionReason = string.IsNullOrWhiteSpace(row.IdentityResolutionReason)
                    ? UnresolvedNoCandidateReason
                    : row.IdentityResolutionReason;
                AddIdentityDecision(row, $"Finalize unresolved row: reason='{row.IdentityResolutionReason}'.");
                ClearIdentityWarnings(row);
                AddWarning(row, row.IdentityResolutionReason);
            }
        }

        /// <summary>
        /// Blank messages are dropped. Each entry is prefixed with a UTC timestamp in round-trip
        /// "O" format.
        /// </summary>
        private static void AddIdentityDecision(DLVRExportSnapshotRow row, string message)
        {
            if (row == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            row.IdentityDecisionTrace ??= new List<string>();
            row.IdentityDecisionTrace.Add($"[{DateTime.UtcNow:O}] {message}");
        }

        /// <summary>
        /// Line breaks become spaces and the result is trimmed, then capped at 240 characters plus
        /// "...". A 300-character key therefore yields 243 characters.
        /// </summary>
        private static string PreviewKey(string key)
        {
            string preview = (key ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return preview.Length <= 240 ? preview : $"{preview.Substring(0, 240)}...";
        }

        /// <summary>
        /// Identity here means only a non-null ElementIdInteger; a UniqueId alone does not count.
        /// </summary>
        private static bool HasIdentity(DLVRExportSnapshotRow row)
        {
            if (row == null)
            {
                return false;
            }

            return row.ElementIdInteger != null;
        }

        /// <summary>
        /// Removes, by ordinal match, the fixed unresolved message and anything starting with
        /// "Identity unresolved:".
        /// </summary>
        private static void ClearIdentityWarnings(DLVRExportSnapshotRow row)
        {
            if (row?.WarningMessages == null || row.WarningMessages.Count == 0)
            {
                return;
            }

            row.WarningMessages.RemoveAll(message =>
                string.Equals(message, "Element identity could not be resolved for this row.", StringComparison.Ordinal)
                || message.StartsWith("Identity unresolved:", StringComparison.Ordinal));
        }

        /// <summary>
        /// The list is created on demand, and duplicates are suppressed by ordinal comparison.
        /// </summary>
        private static void AddWarning(DLVRExportSnapshotRow row, string warning)
        {
            if (row == null || string.IsNullOrWhiteSpace(warning))
            {
                return;
            }

            row.WarningMessages ??= new List<string>();
            if (!row.WarningMessages.Contains(warning, StringComparer.Ordinal))
            {
                row.WarningMessages.Add(warning);
            }
        }

        /// <summary>
        /// The column heading wins unless it is blank or throws; the field's name is the next
        /// choice; empty is the last resort. API exceptions are swallowed at each step.
        /// </summary>
        private static string GetFieldLabel(ScheduleField field)
        {
            if (field == null)
            {
                return string.Empty;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(field.ColumnHeading))
                {
                    return field.ColumnHeading;
                }
            }
            catch
            {
            }

            try
            {
                return field.GetName() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Normalize(string value)
        {
            // For example, " Door\r\nType " becomes "DOOR\nTYPE"; line endings are unified before
            // upper-casing.
            return (value ?? string.Empty).Trim().Replace("\r\n", "\n").Replace('\r', '\n').ToUpperInvariant();
        }

        /// <summary>
        /// Returns null when the element has no valid type id or when the lookup throws.
        /// </summary>
        private static Element ResolveElementType(Element element, Document document)
        {
            try
            {
                ElementId typeId = element?.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    return document?.GetElement(typeId);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// VisibleIndex counts only non-hidden fields in the definition's field order. For fields
        /// A, B (hidden), C, the result is A at 0 and C at 1. Fields that throw on lookup are
        /// skipped without consuming an index.
        /// </summary>
        private static List<VisibleFieldInfo> GetVisibleFields(ViewSchedule schedule)
        {
            List<VisibleFieldInfo> visibleFields = new List<VisibleFieldInfo>();
            ScheduleDefinition definition = schedule?.Definition;
            if (definition == null)
            {
                return visibleFields;
            }

            int visibleIndex = 0;
            foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
            {
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(fieldId);
                }
                catch
                {
                }

                if (field == null || field.IsHidden)
                {
                    continue;
                }

                visibleFields.Add(new VisibleFieldInfo
                {
                    Field = field,
                    FieldId = fieldId.IntegerValue,
                    VisibleIndex = visibleIndex,
                    ParameterId = field.ParameterId,
                    Label = GetFieldLabel(field),
                    NormalizedLabel = NormalizeFieldLabel(GetFieldLabel(field))
                });
                visibleIndex++;
            }

            return visibleFields;
        }

        /// <summary>
        /// For each of family, type, mark and type mark, a parameter-id match takes priority. Label
        /// tokens are consulted only when that returns -1, and -1 remains when neither matches.
        /// </summary>
        private static IdentityColumnLayout BuildIdentityColumnLayout(List<VisibleFieldInfo> visibleFields)
        {
            return new IdentityColumnLayout
            {
                FamilyIndex = FindVisibleColumnByParameterIds(visibleFields, GetFamilyCandidateParameterIds()) is >= 0 and var familyIndex ? familyIndex : FindVisibleColumnByTokens(visibleFields, FamilyFieldTokens),
                TypeIndex = FindVisibleColumnByParameterIds(visibleFields, GetTypeCandidateParameterIds()) is >= 0 and var typeIndex ? typeIndex : FindVisibleColumnByTokens(visibleFields, TypeFieldTokens),
                MarkIndex = FindVisibleColumnByParameterIds(visibleFields, GetMarkCandidateParameterIds()) is >= 0 and var markIndex ? markIndex : FindVisibleColumnByTokens(visibleFields, MarkFieldTokens),
                TypeMarkIndex = FindVisibleColumnByParameterIds(visibleFields, GetTypeMarkCandidateParameterIds()) is >= 0 and var typeMarkIndex ? typeMarkIndex : FindVisibleColumnByTokens(visibleFields, TypeMarkFieldTokens)
            };
        }

        /// <summary>
        /// Returns the VisibleIndex of the first field, in visible order, whose parameter id is in
        /// the set. Fields without a ParameterId are looked up as long.MinValue.
        /// </summary>
        private static int FindVisibleColumnByParameterIds(List<VisibleFieldInfo> fields, IEnumerable<ElementId> parameterIds)
        {
            HashSet<long> parameterIdSet = new HashSet<long>(
                (parameterIds ?? Enumerable.Empty<ElementId>())
                .Where(id => id != null)
                .Select(id => id.Value));

            foreach (VisibleFieldInfo field in fields ?? new List<VisibleFieldInfo>())
            {
                long candidateId = field?.ParameterId?.Value ?? long.MinValue;
                if (parameterIdSet.Contains(candidateId))
                {
                    return field.VisibleIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// The first visible field whose normalized label contains any token wins, so column order
        /// breaks ties.
        /// </summary>
        private static int FindVisibleColumnByTokens(List<VisibleFieldInfo> fields, string[] tokens)
        {
            foreach (VisibleFieldInfo field in fields ?? new List<VisibleFieldInfo>())
            {
                if (ContainsAnyToken(field?.NormalizedLabel, tokens))
                {
                    return field.VisibleIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Scans every field, hidden ones included, and reuses and unhides an existing field for
        /// the parameter before adding a new one. This edits the schedule definition, which Revit
        /// allows only inside an open transaction. Any exception returns null.
        /// </summary>
        private static ScheduleFieldId TryAddFieldByParameterId(ScheduleDefinition definition, ElementId parameterId)
        {
            if (definition == null || parameterId == null)
            {
                return null;
            }

            try
            {
                for (int index = 0; index < definition.GetFieldCount(); index++)
                {
                    ScheduleField existingField = definition.GetField(index);
                    if (existingField?.ParameterId != null && existingField.ParameterId == parameterId)
                    {
                        existingField.IsHidden = false;
                        return existingField.FieldId;
                    }
                }

                SchedulableField schedulableField = definition.GetSchedulableFields()?.FirstOrDefault(f => f.ParameterId == parameterId);
                if (schedulableField == null)
                {
                    return null;
                }

                ScheduleField addedField = definition.AddField(schedulableField);
                addedField.IsHidden = false;
                return addedField.FieldId;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ids are tried in sequence and the first that yields a field wins, so the caller's
        /// ordering sets the priority.
        /// </summary>
        private static ScheduleFieldId TryAddFieldByParameterIds(ScheduleDefinition definition, IEnumerable<ElementId> parameterIds)
        {
            if (definition == null || parameterIds == null)
            {
                return null;
            }

            foreach (ElementId parameterId in parameterIds)
            {
                ScheduleFieldId fieldId = TryAddFieldByParameterId(definition, parameterId);
                if (fieldId != null)
                {
                    return fieldId;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetVisibleFields, this searches hidden fields too, by normalized label, and
        /// returns the first match by field index.
        /// </summary>
        private static ScheduleField FindFieldByTokens(ScheduleDefinition definition, string[] tokens)
        {
            if (definition == null)
            {
                return null;
            }

            for (int index = 0; index < definition.GetFieldCount(); index++)
            {
                ScheduleField field = definition.GetField(index);
                if (field != null && ContainsAnyToken(NormalizeFieldLabel(GetFieldLabel(field)), tokens))
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// An id whose field cannot be fetched leaves the order unchanged. The id is removed before
        /// being inserted at position 0, so it appears only once. Failures from SetFieldOrder are
        /// swallowed.
        /// </summary>
        private static void MoveFamilyAndTypeFieldToBeginning(ScheduleDefinition definition, ScheduleFieldId familyAndTypeFieldId)
        {
            if (definition == null || familyAndTypeFieldId == null)
            {
                return;
            }

            try
            {
                IList<ScheduleFieldId> fieldOrder = definition.GetFieldOrder().ToList();
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(familyAndTypeFieldId);
                }
                catch
                {
                    field = null;
                }

                if (field == null)
                {
                    return;
                }

                fieldOrder.Remove(familyAndTypeFieldId);
                fieldOrder.Insert(0, familyAndTypeFieldId);
                definition.SetFieldOrder(fieldOrder);
            }
            catch
            {
            }
        }
    }
}
