/*
 * Turns schedule data into per-row and per-element comparison signatures so that rows of a
 * schedule can be matched to the model elements behind them. BuildComparableFields chooses which
 * schedule fields take part, using the field keys found in classified snapshot rows.
 * BuildTempComparableRows and BuildResolvedElementSignatures then turn snapshot rows and
 * provider-resolved elements into signatures keyed by ScheduleFieldId, with hashes built the same
 * way on both sides. BuildTempScheduleRows works separately: inside a transaction that is always
 * rolled back, it duplicates the schedule, strips it down to itemized data rows, and reads its
 * cell text in sorted and, where needed, unsorted order. The same family-and-type field detection,
 * NormalizeDisplay and "FID:n" key format are shared by all of these paths.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Shared.Schedules;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Stateless helper: every method works only on its arguments and on the Revit document passed
    /// in, so calls can come in any order except that BuildComparableFields must run before the
    /// methods that take its field list.
    /// </summary>
    internal static class DLVRItemizedIdentityPipelineBuilder
    {
        /// <summary>
        /// Schedule field id treated as the family-and-type column even when no other signal marks
        /// it; it is also the fallback key "FID:63" when a row carries it.
        /// </summary>
        private const int InjectedFamilyAndTypeFieldId = 63;
        /// <summary>
        /// Parameter id compared against field ParameterId values to flag the family-and-type
        /// field; it is also given to the descriptor injected in BuildComparableFields, so that
        /// descriptor passes IsParameterBackedField.
        /// </summary>
        private const long FamilyAndTypeParameterId = -1002052L;
        /// <summary>
        /// Parameter id used in DetectInjectedFamilyAndTypeFieldKeyFromRow to find the family-name
        /// column among the comparable fields.
        /// </summary>
        private const long FamilyParameterId = -1002051L;
        /// <summary>
        /// Parameter id used in DetectInjectedFamilyAndTypeFieldKeyFromRow to find the type-name
        /// column among the comparable fields.
        /// </summary>
        private const long TypeNameParameterId = -1002050L;

        /// <summary>
        /// Gets the schedule's field descriptors and keeps only those whose field id also shows up
        /// as an "FID:n" key in some data row. If the rows carry a key that the extraction lacks,
        /// that key is added as a family-and-type descriptor first. The result excludes formula,
        /// percentage, count and combined fields, and any field without a usable ParameterId.
        /// </summary>
        public static List<ScheduleComparableField> BuildComparableFields(
            ViewSchedule schedule,
            IReadOnlyList<DLVRExportSnapshotRow> classifiedRows)
        {
            // The extraction goes through two service steps, and the second one receives the
            // result of the first.
            ScheduleElementFieldExtractionResult extraction =
                ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule);
            extraction = ScheduleElementFieldExtractionService.EnsureFamilyAndTypeAugmented(extraction);

            // A null row list is handled as an empty one, which leaves no comparable fields, so
            // the method returns an empty list.
            IReadOnlyList<DLVRExportSnapshotRow> snapshotRows = classifiedRows ?? Array.Empty<DLVRExportSnapshotRow>();
            // Collects, across all data rows, every field id that has a parseable "FID:n" key;
            // malformed keys are dropped here.
            var tempFieldIds = snapshotRows
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .SelectMany(row => row.DataOnlyFieldKeys ?? new List<string>())
                .Select(TryParseFieldIdFromKey)
                .Where(id => id.HasValue)
                .Select(id => id.Value)
                .ToHashSet();
            // Stores, for each field id, its column position in the first data row that has it.
            // Later rows never overwrite that position, so the first row decides.
            var firstTempColumnIndexByFieldId = new Dictionary<int, int>();
            foreach (DLVRExportSnapshotRow row in snapshotRows.Where(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data))
            {
                List<string> keys = row.DataOnlyFieldKeys ?? new List<string>();
                for (int i = 0; i < keys.Count; i++)
                {
                    int? fieldId = TryParseFieldIdFromKey(keys[i]);
                    if (!fieldId.HasValue || firstTempColumnIndexByFieldId.ContainsKey(fieldId.Value))
                    {
                        continue;
                    }

                    firstTempColumnIndexByFieldId[fieldId.Value] = i;
                }
            }

            // Ids of fields the extraction already knows about. A temp key outside this set marks
            // a column that exists only in the snapshot rows.
            HashSet<int> extractedFieldIds = new HashSet<int>(
                (extraction.Fields ?? new List<ScheduleResolvedFieldDescriptor>())
                    .Where(field => field != null)
                    .Select(field => field.FieldId));

            // Picks the unknown temp field that appears furthest left, with ties broken by lowest
            // id. Example: a row with keys FID:5, FID:9, FID:2 where only 5 is extracted gives
            // candidates 9 (column 1) and 2 (column 2), so 9 is chosen. The cast to int? makes
            // FirstOrDefault return null, not 0, when there are no candidates.
            int? injectedFamilyFieldId = tempFieldIds
                .Where(id => !extractedFieldIds.Contains(id))
                .OrderBy(id => firstTempColumnIndexByFieldId.TryGetValue(id, out int index) ? index : int.MaxValue)
                .ThenBy(id => id)
                .Cast<int?>()
                .FirstOrDefault();
            // Only one unknown field is ever injected; any other unknown temp ids are ignored.
            if (injectedFamilyFieldId.HasValue)
            {
                // OrderIndex -1 puts the injected descriptor ahead of every extracted field when
                // the list is sorted by OrderIndex.
                extraction.Fields.Insert(0, new ScheduleResolvedFieldDescriptor
                {
                    OrderIndex = -1,
                    FieldId = injectedFamilyFieldId.Value,
                    Name = "Rodina a typ",
                    Heading = "Rodina a typ",
                    FieldTypeName = ScheduleFieldType.Instance.ToString(),
                    ParameterId = new ElementId(FamilyAndTypeParameterId),
                    IsHidden = false
                });
            }

            // Builds a ScheduleComparableField for every descriptor, including non-comparable
            // ones; the filter at the end removes those that should not take part.
            var result = new List<ScheduleComparableField>();
            foreach (ScheduleResolvedFieldDescriptor descriptor in extraction.Fields
                         .Where(item => item != null)
                         .OrderBy(item => item.OrderIndex))
            {
                // A field is comparable only if the snapshot rows actually carry a value for it,
                // so a field the rows do not show cannot drive matching.
                bool isComparable = tempFieldIds.Contains(descriptor.FieldId);
                // Any of three signals marks the family-and-type field: the injected id chosen
                // above, the fixed id 63, or the family-and-type parameter id.
                bool isInjectedFamilyAndType = (injectedFamilyFieldId.HasValue && descriptor.FieldId == injectedFamilyFieldId.Value)
                    || descriptor.FieldId == InjectedFamilyAndTypeFieldId
                    || (descriptor.ParameterId?.Value ?? long.MinValue) == FamilyAndTypeParameterId;
                // Prefers the real column position from the snapshot rows; falls back to the
                // descriptor's OrderIndex when the rows never carry this field.
                int tempFullColumnIndex = firstTempColumnIndexByFieldId.TryGetValue(
                    descriptor.FieldId,
                    out int dataColumnIndex)
                    ? dataColumnIndex
                    : descriptor.OrderIndex;
                // A negative field id (such as one from an injected descriptor) gives a null
                // ScheduleFieldId. The later methods skip storing values for fields with a null
                // id.
                result.Add(new ScheduleComparableField
                {
                    ComparableFieldIndex = descriptor.OrderIndex,
                    ScheduleFieldId = descriptor.FieldId >= 0 ? new ScheduleFieldId(descriptor.FieldId) : null,
                    ParameterId = descriptor.ParameterId,
                    FieldName = descriptor.Name ?? string.Empty,
                    ColumnHeading = descriptor.Heading ?? string.Empty,
                    WasVisibleInOriginalSchedule = !descriptor.IsHidden,
                    WasHiddenInOriginalSchedule = descriptor.IsHidden,
                    WasInjectedFamilyAndType = isInjectedFamilyAndType,
                    IsVirtual = false,
                    IsCalculated = string.Equals(
                        descriptor.FieldTypeName,
                        ScheduleFieldType.Formula.ToString(),
                        StringComparison.OrdinalIgnoreCase)
                        || string.Equals(
                            descriptor.FieldTypeName,
                            ScheduleFieldType.Percentage.ToString(),
                            StringComparison.OrdinalIgnoreCase),
                    IsCombined = string.Equals(
                        descriptor.FieldTypeName,
                        ScheduleFieldType.CombinedParameter.ToString(),
                        StringComparison.OrdinalIgnoreCase),
                    IsComparable = isComparable,
                    FieldTypeName = descriptor.FieldTypeName ?? string.Empty,
                    // Baseline-only temp collection indexes; never use these as source Schedule field order.
                    TempFullColumnIndex = tempFullColumnIndex,
                    OriginalVisibleColumnIndex = descriptor.IsHidden ? (int?)null : descriptor.OrderIndex,
                    StorageType = StorageType.None,
                    NumericTolerance = 1e-4,
                    ResolverSource = "Shared/Schedules"
                });
            }

            // The filters run in order: comparable first, then the identity exclusions by field
            // type, then the ParameterId check.
            return result
                .Where(field => field.IsComparable)
                .Where(field => !IsExcludedIdentityField(field))
                .Where(IsParameterBackedField)
                .ToList();
        }

        /// <summary>
        /// Creates one signature per data snapshot row, reading the rows' own "FID:n" keyed cell
        /// texts for each comparable field. Rows come out ordered by their matched temp index, or
        /// by their own RowIndex when no match is recorded.
        /// </summary>
        public static List<TempRowComparableSignature> BuildTempComparableRows(
            IReadOnlyList<DLVRExportSnapshotRow> classifiedRows,
            IReadOnlyList<ScheduleComparableField> comparableFields)
        {
            IReadOnlyList<DLVRExportSnapshotRow> rows = classifiedRows ?? Array.Empty<DLVRExportSnapshotRow>();
            // Rows without a MatchedTempDataRowIndex sort by RowIndex within the same ordering, so
            // matched and unmatched rows mix by number.
            List<DLVRExportSnapshotRow> dataRows = rows
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .OrderBy(row => row.MatchedTempDataRowIndex ?? row.RowIndex)
                .ToList();

            var result = new List<TempRowComparableSignature>();
            foreach (DLVRExportSnapshotRow row in dataRows)
            {
                // Keys are compared case-insensitively, so "fid:12" and "FID:12" refer to the same
                // cell; if a key repeats, the later cell wins.
                var tempValuesByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<string> keys = row.DataOnlyFieldKeys ?? new List<string>();
                List<string> values = row.DataOnlyCellTexts ?? new List<string>();
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = keys[i] ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    // When the text list is shorter than the key list, the missing cells count as
                    // empty strings and are not skipped.
                    string cellText = i < values.Count ? (values[i] ?? string.Empty) : string.Empty;
                    tempValuesByKey[key] = cellText;
                }

                // The injected column key is found from the field flags or the id-63 key first.
                // Only if both fail is it inferred from the cell values of this row.
                string injectedFieldKey = ResolveInjectedFamilyAndTypeFieldKey(
                    comparableFields,
                    tempValuesByKey.Keys);
                // Inference from cell values runs separately for every row, so different rows can
                // end up with different injected keys.
                if (string.IsNullOrWhiteSpace(injectedFieldKey))
                {
                    injectedFieldKey = DetectInjectedFamilyAndTypeFieldKeyFromRow(comparableFields, tempValuesByKey);
                }

                // FamilyAndType starts from the snapshot row's own value and may be replaced twice
                // below: first by the injected column's cell, then by a non-blank comparable field
                // marked as family-and-type.
                var signature = new TempRowComparableSignature
                {
                    TempRowIndex = row.MatchedTempDataRowIndex ?? row.RowIndex,
                    VisibleDataRowIndex = row.RowIndex,
                    FamilyAndType = row.FamilyAndType ?? string.Empty,
                    InjectedFamilyAndTypeFieldKey = injectedFieldKey
                };
                // A key found in the row is used even when its cell is empty, which can blank out
                // the snapshot row's FamilyAndType.
                if (!string.IsNullOrWhiteSpace(injectedFieldKey)
                    && tempValuesByKey.TryGetValue(injectedFieldKey, out string injectedValue))
                {
                    signature.FamilyAndType = injectedValue ?? string.Empty;
                }

                // Fields with no value in this row still get an empty entry, so every signature
                // has the same set of field ids and the hashes line up position by position.
                foreach (ScheduleComparableField field in comparableFields ?? Array.Empty<ScheduleComparableField>())
                {
                    // int.MinValue stands for "no field id"; such a field gets an empty key and
                    // always reads as empty.
                    int fieldId = field.ScheduleFieldId?.IntegerValue ?? int.MinValue;
                    string fieldKey = fieldId != int.MinValue ? $"FID:{fieldId}" : string.Empty;
                    string value = !string.IsNullOrWhiteSpace(fieldKey) && tempValuesByKey.TryGetValue(fieldKey, out string fieldValue)
                        ? (fieldValue ?? string.Empty)
                        : string.Empty;

                    var comparableValue = new ComparableValue
                    {
                        FieldId = field.ScheduleFieldId,
                        RawDisplayValue = value,
                        NormalizedDisplayValue = NormalizeDisplay(value),
                        StringValue = value,
                        StorageType = StorageType.None,
                        HasValue = !string.IsNullOrWhiteSpace(value),
                        IsComparable = field.IsComparable
                    };

                    // A field whose ScheduleFieldId is null is not stored, so it does not appear
                    // in either hash.
                    if (field.ScheduleFieldId != null)
                    {
                        signature.Values[field.ScheduleFieldId] = comparableValue;
                    }

                    // Comparable fields are visited in list order, so with several matching
                    // family-and-type fields the last non-blank value decides.
                    if (field.WasInjectedFamilyAndType
                        || string.Equals(fieldKey, injectedFieldKey, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            signature.FamilyAndType = value;
                        }
                    }
                }

                // Both hashes join values in ascending field-id order with "|". StrongHash uses
                // the normalized text, so "a  b" and "A B" give the same value. WeakHash keeps the
                // raw text. BuildResolvedElementSignatures builds its hashes the same way, so the
                // two sides can be compared directly.
                signature.StrongHash = string.Join("|", signature.Values
                    .OrderBy(pair => pair.Key.IntegerValue)
                    .Select(pair => pair.Value.NormalizedDisplayValue));
                signature.WeakHash = string.Join("|", signature.Values
                    .OrderBy(pair => pair.Key.IntegerValue)
                    .Select(pair => pair.Value.RawDisplayValue));

                result.Add(signature);
            }

            return result;
        }

        /// <summary>
        /// Produces a throwaway copy of the schedule and reads its itemized body text. OrderedRows
        /// keeps the original sorting, and UnorderedRows is read after sort and group rules are
        /// cleared. The copy lives only inside a transaction that is rolled back, so the document
        /// is left unchanged whether the method succeeds or fails.
        /// </summary>
        public static ItemizedTempScheduleRows BuildTempScheduleRows(ViewSchedule originalSchedule)
        {
            var result = new ItemizedTempScheduleRows();
            // No transaction is opened here: the result has empty row lists and a single debug
            // line giving the reason.
            if (originalSchedule?.Document == null)
            {
                result.DebugLines.Add("TempScheduleBuildSkipped|Reason=MissingScheduleOrDocument");
                return result;
            }

            // Read from the original schedule before any change, because it decides whether a
            // second, unordered read is needed.
            bool originalHasSortingGrouping = HasSortOrGroupingRules(originalSchedule.Definition);
            result.DebugLines.Add($"TempUnorderedStage.Required={originalHasSortingGrouping}");

            Document document = originalSchedule.Document;
            // Every change below happens on the duplicate and is undone by the rollback; the
            // duplicate itself is removed along with it.
            using (Transaction transaction = new Transaction(document, "Deliver itemized identity temp schedule"))
            {
                transaction.Start();
                try
                {
                    // A duplicate that is not a ViewSchedule is treated as a failure and handled
                    // by the catch below, which rolls back.
                    ElementId duplicateId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    if (!(document.GetElement(duplicateId) is ViewSchedule tempSchedule))
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    ScheduleDefinition tempDefinition = tempSchedule.Definition;
                    // Unhiding every field makes hidden fields real body columns, so their values
                    // can be read.
                    ForceAllFieldsVisible(tempDefinition);
                    StripNonDataRows(tempDefinition, result.DebugLines, "ordered");
                    // Setting IsItemized can throw on some schedules; the failure is ignored and
                    // the read goes on with whatever setting is in effect.
                    try { tempDefinition.IsItemized = true; } catch { }
                    // Called a second time after the definition changes above; any field that is
                    // hidden again becomes visible once more before the columns are mapped.
                    ForceAllFieldsVisible(tempDefinition);

                    // Fields are mapped from the visible field order of the temp copy, so
                    // TempFullColumnIndex matches the body column that ReadTempRows will index.
                    result.Fields = BuildComparableFieldsFromTempDefinition(tempDefinition);
                    result.OrderedRows = ReadTempRows(tempSchedule, result.Fields);
                    result.DebugLines.Add($"TempOrderedRows.Count={result.OrderedRows.Count}");

                    // Clearing sort and group rules changes the row order, so a second read is
                    // needed only when the original schedule had such rules.
                    if (originalHasSortingGrouping)
                    {
                        try
                        {
                            // If clearing fails, the message goes to the debug lines and the
                            // "unordered" read still happens, but it may keep the sorted order.
                            tempDefinition.ClearSortGroupFields();
                        }
                        catch (Exception ex)
                        {
                            result.DebugLines.Add($"TempUnorderedStage|ClearSortGroupFieldsFailed={ex.Message}");
                        }

                        // Run again after the sort and group rules are cleared, so the show-flags
                        // are turned off once more before the second read.
                        StripNonDataRows(tempDefinition, result.DebugLines, "unordered");
                        try { tempDefinition.IsItemized = true; } catch { }
                        ForceAllFieldsVisible(tempDefinition);
                        result.UnorderedRows = ReadTempRows(tempSchedule, result.Fields);
                        result.DebugLines.Add($"TempUnorderedRows.Count={result.UnorderedRows.Count}");
                    }
                    else
                    {
                        // Without sort or group rules the ordered read is already in raw order, so
                        // a copy is used in place of a second read.
                        result.UnorderedRows = CloneTempRows(result.OrderedRows);
                        result.DebugLines.Add("TempUnorderedStage.Skipped=Original schedule has no sort/group rules; ordered stripped rows are already raw order.");
                        result.DebugLines.Add($"TempUnorderedRows.Count={result.UnorderedRows.Count}");
                    }

                    // Rollback on success too: the temp schedule exists only to be read, and the
                    // rows already read stay in the result.
                    transaction.RollBack();
                }
                catch (Exception ex)
                {
                    // Rolled back only if the transaction is still open, because RollBack on a
                    // finished transaction would itself throw inside the catch.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }

                    result.DebugLines.Add($"TempScheduleBuildFailed|Reason={ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Reports whether the definition has any sort or group fields; a null definition counts as
        /// none.
        /// </summary>
        private static bool HasSortOrGroupingRules(ScheduleDefinition definition)
        {
            try
            {
                return (definition?.GetSortGroupFieldCount() ?? 0) > 0;
            }
            catch
            {
                // If the count cannot be read, the method answers true, so the caller runs the
                // unordered stage instead of wrongly assuming raw order.
                return true;
            }
        }

        /// <summary>
        /// Builds new row objects with a new Values dictionary each, but the ComparableValue
        /// entries inside are the same instances as in the source rows. Null rows become rows with
        /// index -1 and empty strings.
        /// </summary>
        private static List<TempRowComparableSignature> CloneTempRows(IReadOnlyList<TempRowComparableSignature> rows)
        {
            return (rows ?? Array.Empty<TempRowComparableSignature>())
                .Select(row => new TempRowComparableSignature
                {
                    TempRowIndex = row?.TempRowIndex ?? -1,
                    VisibleDataRowIndex = row?.VisibleDataRowIndex ?? -1,
                    TempUnorderedIndex = row?.TempUnorderedIndex ?? -1,
                    Values = row?.Values != null
                        ? new Dictionary<ScheduleFieldId, ComparableValue>(row.Values)
                        : new Dictionary<ScheduleFieldId, ComparableValue>(),
                    ElementId = row?.ElementId ?? ElementId.InvalidElementId,
                    UniqueId = row?.UniqueId ?? string.Empty,
                    InjectedFamilyAndTypeFieldKey = row?.InjectedFamilyAndTypeFieldKey ?? string.Empty,
                    FamilyAndType = row?.FamilyAndType ?? string.Empty,
                    StrongHash = row?.StrongHash ?? string.Empty,
                    WeakHash = row?.WeakHash ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Lists the fields of the temp definition in field order and gives each one a running
        /// column number. Fields that cannot be read or are still hidden are skipped and do not use
        /// up a column number.
        /// </summary>
        private static List<ScheduleComparableField> BuildComparableFieldsFromTempDefinition(ScheduleDefinition definition)
        {
            var result = new List<ScheduleComparableField>();
            IList<ScheduleFieldId> orderIds = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();
            // Counts only included fields. Example: fields A, B (hidden), C give A column 0 and C
            // column 1, matching a body where B has no column.
            int tempFullColumn = 0;
            for (int i = 0; i < orderIds.Count; i++)
            {
                ScheduleField field = null;
                try { field = definition.GetField(orderIds[i]); } catch { }
                if (field == null)
                {
                    continue;
                }

                // A field that is still hidden after ForceAllFieldsVisible has no body column, so
                // including it would shift every later column by one.
                bool hidden = false;
                try { hidden = field.IsHidden; } catch { }
                if (hidden)
                {
                    continue;
                }

                string fieldName = string.Empty;
                string columnHeading = string.Empty;
                try { fieldName = field.GetName() ?? string.Empty; } catch { }
                try { columnHeading = field.ColumnHeading ?? string.Empty; } catch { }

                // Every field here counts as visible and comparable; the calculated and combined
                // flags are not worked out in this path.
                result.Add(new ScheduleComparableField
                {
                    ComparableFieldIndex = tempFullColumn,
                    ScheduleFieldId = orderIds[i],
                    ParameterId = field.ParameterId,
                    FieldName = fieldName,
                    ColumnHeading = columnHeading,
                    WasVisibleInOriginalSchedule = true,
                    WasHiddenInOriginalSchedule = false,
                    WasInjectedFamilyAndType = false,
                    IsVirtual = false,
                    IsCalculated = false,
                    IsCombined = false,
                    IsComparable = true,
                    FieldTypeName = field.FieldType.ToString(),
                    TempFullColumnIndex = tempFullColumn,
                    OriginalVisibleColumnIndex = tempFullColumn,
                    StorageType = StorageType.None,
                    NumericTolerance = 1e-4,
                    ResolverSource = "TempScheduleCellText"
                });
                tempFullColumn++;
            }

            return result;
        }

        /// <summary>
        /// Reads every body row of the schedule and turns each into a signature, taking each
        /// field's value from column TempFullColumnIndex. Row indexes are the body row numbers.
        /// </summary>
        private static List<TempRowComparableSignature> ReadTempRows(
            ViewSchedule schedule,
            IReadOnlyList<ScheduleComparableField> fields)
        {
            List<IReadOnlyList<string>> tableRows = ReadBodyCellRows(schedule);
            var result = new List<TempRowComparableSignature>();
            for (int rowIndex = 0; rowIndex < tableRows.Count; rowIndex++)
            {
                var row = new TempRowComparableSignature
                {
                    TempRowIndex = rowIndex,
                    VisibleDataRowIndex = rowIndex
                };

                IReadOnlyList<string> cells = tableRows[rowIndex] ?? Array.Empty<string>();
                foreach (ScheduleComparableField field in fields ?? Array.Empty<ScheduleComparableField>())
                {
                    // A column index outside the row's cells gives an empty value, so a short or
                    // ragged row does not throw.
                    int fullColumn = field.TempFullColumnIndex;
                    string value = fullColumn >= 0 && fullColumn < cells.Count
                        ? (cells[fullColumn] ?? string.Empty)
                        : string.Empty;
                    var comparableValue = new ComparableValue
                    {
                        FieldId = field.ScheduleFieldId,
                        RawDisplayValue = value,
                        NormalizedDisplayValue = NormalizeDisplay(value),
                        StringValue = value,
                        StorageType = StorageType.None,
                        HasValue = !string.IsNullOrWhiteSpace(value),
                        IsComparable = true
                    };
                    if (field.ScheduleFieldId != null)
                    {
                        row.Values[field.ScheduleFieldId] = comparableValue;
                    }
                }

                // StrongHash uses BuildScheduleCellKeyParts, which tags each value with its field
                // id. For example, field 12 holding " a  b" adds "C:12=A B".
                row.StrongHash = string.Join("|", BuildScheduleCellKeyParts(row, fields));
                // WeakHash is the raw cell texts in column order with no field tags. Its layout
                // differs from the id-ordered hashes built by BuildTempComparableRows.
                row.WeakHash = string.Join("|", (fields ?? Array.Empty<ScheduleComparableField>())
                    .OrderBy(f => f.TempFullColumnIndex)
                    .Select(f => GetTempFieldDisplayValue(row, f)));
                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Builds one "C:{fieldId}={normalized value}" entry per field that has an id, sorted by
        /// column and then by field id.
        /// </summary>
        private static List<string> BuildScheduleCellKeyParts(
            TempRowComparableSignature row,
            IReadOnlyList<ScheduleComparableField> fields)
        {
            return (fields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field?.ScheduleFieldId != null)
                .OrderBy(field => field.TempFullColumnIndex)
                .ThenBy(field => field.ScheduleFieldId.IntegerValue)
                .Select(field =>
                {
                    string value = GetTempFieldDisplayValue(row, field);
                    return $"C:{field.ScheduleFieldId.IntegerValue}={NormalizeDisplay(value)}";
                })
                .ToList();
        }

        /// <summary>
        /// Returns the body section as a grid of cell texts. A failed cell read gives an empty
        /// string, and a failed or missing section gives no rows. No row is skipped, so the
        /// caller's StripNonDataRows step is what keeps header, total and blank rows out of the
        /// result.
        /// </summary>
        private static List<IReadOnlyList<string>> ReadBodyCellRows(ViewSchedule schedule)
        {
            var result = new List<IReadOnlyList<string>>();
            TableSectionData section;
            try
            {
                section = schedule?.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch
            {
                return result;
            }

            if (section == null)
            {
                return result;
            }

            // Math.Max guards against negative row or column counts.
            int rows = Math.Max(0, section.NumberOfRows);
            int cols = Math.Max(0, section.NumberOfColumns);
            for (int row = 0; row < rows; row++)
            {
                var line = new List<string>(cols);
                for (int col = 0; col < cols; col++)
                {
                    try
                    {
                        line.Add(schedule.GetCellText(SectionType.Body, row, col) ?? string.Empty);
                    }
                    catch
                    {
                        line.Add(string.Empty);
                    }
                }

                result.Add(line);
            }

            return result;
        }

        /// <summary>
        /// Returns the raw display text stored for the field in the row. A missing row, field id or
        /// entry, or a null value, gives an empty string.
        /// </summary>
        private static string GetTempFieldDisplayValue(
            TempRowComparableSignature row,
            ScheduleComparableField field)
        {
            if (row?.Values == null || field?.ScheduleFieldId == null)
            {
                return string.Empty;
            }

            return row.Values.TryGetValue(field.ScheduleFieldId, out ComparableValue value)
                ? (value?.RawDisplayValue ?? string.Empty)
                : string.Empty;
        }

        /// <summary>
        /// Clears IsHidden on every field in field order. Each step is tried on its own, so one
        /// failing field does not stop the others.
        /// </summary>
        private static void ForceAllFieldsVisible(ScheduleDefinition definition)
        {
            IList<ScheduleFieldId> ids = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();
            foreach (ScheduleFieldId id in ids)
            {
                ScheduleField field = null;
                try { field = definition.GetField(id); } catch { }
                if (field == null)
                {
                    continue;
                }

                // A failed unhide leaves that field hidden, and
                // BuildComparableFieldsFromTempDefinition then skips it.
                try { field.IsHidden = false; } catch { }
            }
        }

        /// <summary>
        /// Turns off title, header, total, footer, blank-line and line-display flags on the
        /// definition and on every sort/group field, so that only itemized data rows are left in
        /// the body. Each flag's resulting value goes to the debug list.
        /// </summary>
        private static void StripNonDataRows(ScheduleDefinition definition, IList<string> debug, string stage)
        {
            if (definition == null)
            {
                return;
            }

            // Properties are set by name through reflection. Names that the running API's
            // ScheduleDefinition does not expose as writable bool properties are skipped, and
            // their debug value shows as "n/a".
            string[] definitionSettings =
            {
                "ShowTitle",
                "ShowHeaders",
                "ShowGrandTotal",
                "ShowGrandTotalCount",
                "ShowGrandTotalTitle",
                "ShowBlankLine",
                "ShowDividers",
                "ShowDividerLine",
                "ShowGridLines",
                "ShowFooter",
                "ShowFooterCount",
                "ShowFooterTitle"
            };
            foreach (string propertyName in definitionSettings)
            {
                SetBooleanProperty(definition, propertyName, false);
                debug?.Add($"TempScheduleSettings|Stage={stage}|Target=ScheduleDefinition|{propertyName}={GetBooleanProperty(definition, propertyName)}");
            }

            // If the count cannot be read it stays 0, so no sort/group field is changed.
            int sortGroupCount = 0;
            try { sortGroupCount = definition.GetSortGroupFieldCount(); } catch { }
            debug?.Add($"TempScheduleSettings|Stage={stage}|SortGroupFieldCount={sortGroupCount}|IsItemized={SafeBool(() => definition.IsItemized)}");

            // After ClearSortGroupFields this count is normally 0, so on the unordered stage only
            // the definition-level flags are changed.
            for (int index = 0; index < sortGroupCount; index++)
            {
                ScheduleSortGroupField sortGroup = null;
                try { sortGroup = definition.GetSortGroupField(index); } catch { }
                if (sortGroup == null)
                {
                    continue;
                }

                string[] sortGroupSettings =
                {
                    "ShowHeader",
                    "ShowFooter",
                    "ShowFooterCount",
                    "ShowFooterTitle",
                    "ShowBlankLine"
                };
                foreach (string propertyName in sortGroupSettings)
                {
                    SetBooleanProperty(sortGroup, propertyName, false);
                }

                // The changed sort/group field is written back at the same index, so the
                // definition holds the new flags.
                try { definition.SetSortGroupField(index, sortGroup); } catch { }
                debug?.Add($"TempScheduleSettings|Stage={stage}|Target=SortGroupField[{index}]|ShowHeader={GetBooleanProperty(sortGroup, "ShowHeader")}|ShowFooter={GetBooleanProperty(sortGroup, "ShowFooter")}|ShowFooterCount={GetBooleanProperty(sortGroup, "ShowFooterCount")}|ShowFooterTitle={GetBooleanProperty(sortGroup, "ShowFooterTitle")}|ShowBlankLine={GetBooleanProperty(sortGroup, "ShowBlankLine")}");
            }
        }

        /// <summary>
        /// Sets a public instance bool property by name. Missing, read-only or non-bool properties
        /// are skipped, and exceptions from the setter are swallowed.
        /// </summary>
        private static void SetBooleanProperty(object target, string propertyName, bool value)
        {
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            // The type check stops a name that matches a property of another type from being set
            // to a bool.
            if (property == null || !property.CanWrite || property.PropertyType != typeof(bool))
            {
                return;
            }

            try { property.SetValue(target, value, null); } catch { }
        }

        /// <summary>
        /// Reads a public instance bool property as "True" or "False" for debug output, or "n/a"
        /// when it cannot be read.
        /// </summary>
        private static string GetBooleanProperty(object target, string propertyName)
        {
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanRead || property.PropertyType != typeof(bool))
            {
                return "n/a";
            }

            try { return ((bool)property.GetValue(target, null)).ToString(); }
            catch { return "n/a"; }
        }

        /// <summary>
        /// Runs the read delegate and turns its result into text; any exception gives "n/a", so
        /// logging never stops the build.
        /// </summary>
        private static string SafeBool(Func<bool> read)
        {
            try { return read().ToString(); }
            catch { return "n/a"; }
        }

        /// <summary>
        /// Parses a key of the form "FID:n" (case-insensitive, n may be negative) into n. Anything
        /// else returns null.
        /// </summary>
        private static int? TryParseFieldIdFromKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // The pattern is anchored, so "FID:12" gives 12, while "FID:12a" and " FID:12" do not
            // match.
            Match match = Regex.Match(key, @"^FID:(-?\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return null;
            }

            // TryParse catches digit strings too large for int, such as "FID:99999999999", which
            // return null and do not throw.
            return int.TryParse(
                match.Groups[1].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int parsed)
                ? parsed
                : (int?)null;
        }

        /// <summary>
        /// Keeps only fields whose ParameterId is present, not InvalidElementId, and not
        /// long.MinValue.
        /// </summary>
        private static bool IsParameterBackedField(ScheduleComparableField field)
        {
            if (field?.ParameterId == null)
            {
                return false;
            }

            // InvalidElementId marks a field that has no parameter behind it, so such a field
            // cannot serve as identity.
            if (field.ParameterId == ElementId.InvalidElementId)
            {
                return false;
            }

            // long.MinValue matches the fallback used elsewhere in this class for a missing
            // ParameterId, so it is also treated as missing.
            return field.ParameterId.Value != long.MinValue;
        }

        /// <summary>
        /// Returns true for a null field and for fields whose values are computed or merged, not
        /// read from a single parameter. Such fields are taken out of the identity set.
        /// </summary>
        private static bool IsExcludedIdentityField(ScheduleComparableField field)
        {
            if (field == null)
            {
                return true;
            }

            string fieldType = field.FieldTypeName ?? string.Empty;
            if (string.Equals(fieldType, ScheduleFieldType.Formula.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fieldType, ScheduleFieldType.Percentage.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fieldType, ScheduleFieldType.Count.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fieldType, ScheduleFieldType.CombinedParameter.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The flags are checked as well as the type name, in case the type name was stored in
            // a different form.
            return field.IsCalculated || field.IsCombined;
        }

        /// <summary>
        /// Returns the "FID:n" key of the first comparable field marked as family-and-type. If none
        /// is marked, it returns "FID:63" when the row has that key, and otherwise an empty string.
        /// </summary>
        private static string ResolveInjectedFamilyAndTypeFieldKey(
            IReadOnlyList<ScheduleComparableField> comparableFields,
            IEnumerable<string> availableFieldKeys)
        {
            // The flagged field wins even if the row has no such key; the caller then finds no
            // cell for it, and the value stays empty.
            string byField = (comparableFields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field != null && field.WasInjectedFamilyAndType && field.ScheduleFieldId != null)
                .Select(field => $"FID:{field.ScheduleFieldId.IntegerValue}")
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(byField))
            {
                return byField;
            }

            // Compared case-insensitively so that it agrees with the row dictionary's key
            // comparer.
            if ((availableFieldKeys ?? Array.Empty<string>()).Any(key =>
                    string.Equals(key, $"FID:{InjectedFamilyAndTypeFieldId}", StringComparison.OrdinalIgnoreCase)))
            {
                return $"FID:{InjectedFamilyAndTypeFieldId}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Infers the family-and-type column from values: it builds "Family : Type" from this row's
        /// family-name and type-name columns, then looks for a non-comparable column whose text is
        /// the same after normalization. An empty string means nothing was found.
        /// </summary>
        private static string DetectInjectedFamilyAndTypeFieldKeyFromRow(
            IReadOnlyList<ScheduleComparableField> comparableFields,
            IReadOnlyDictionary<string, string> tempValuesByFieldKey)
        {
            if (tempValuesByFieldKey == null || tempValuesByFieldKey.Count == 0)
            {
                return string.Empty;
            }

            // Only the first field with the family parameter id is used, and likewise only the
            // first with the type-name parameter id below.
            string familyKey = (comparableFields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field?.ScheduleFieldId != null)
                .Where(field => (field.ParameterId?.Value ?? long.MinValue) == FamilyParameterId)
                .Select(field => $"FID:{field.ScheduleFieldId.IntegerValue}")
                .FirstOrDefault();
            string typeKey = (comparableFields ?? Array.Empty<ScheduleComparableField>())
                .Where(field => field?.ScheduleFieldId != null)
                .Where(field => (field.ParameterId?.Value ?? long.MinValue) == TypeNameParameterId)
                .Select(field => $"FID:{field.ScheduleFieldId.IntegerValue}")
                .FirstOrDefault();

            string familyValue = !string.IsNullOrWhiteSpace(familyKey) && tempValuesByFieldKey.TryGetValue(familyKey, out string fv)
                ? (fv ?? string.Empty)
                : string.Empty;
            string typeValue = !string.IsNullOrWhiteSpace(typeKey) && tempValuesByFieldKey.TryGetValue(typeKey, out string tv)
                ? (tv ?? string.Empty)
                : string.Empty;

            // Example: family "Door" and type "900x2100" give expected "DOOR : 900X2100", which a
            // column holding "door : 900x2100" matches. If both parts are empty, there is nothing
            // to compare.
            string expected = NormalizeDisplay(BuildFamilyAndTypeDisplayValue(familyValue, typeValue));
            if (string.IsNullOrWhiteSpace(expected))
            {
                return string.Empty;
            }

            // Columns already used as comparable fields are excluded, so the family or type column
            // itself, or any other comparable field, can never be returned.
            HashSet<string> excludedKeys = new HashSet<string>(
                (comparableFields ?? Array.Empty<ScheduleComparableField>())
                    .Where(field => field?.ScheduleFieldId != null)
                    .Select(field => $"FID:{field.ScheduleFieldId.IntegerValue}"),
                StringComparer.OrdinalIgnoreCase);

            // The first matching column met while enumerating the dictionary is returned; no
            // ranking is done among several matches.
            foreach (KeyValuePair<string, string> pair in tempValuesByFieldKey)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || excludedKeys.Contains(pair.Key))
                {
                    continue;
                }

                if (string.Equals(
                        NormalizeDisplay(pair.Value),
                        expected,
                        StringComparison.Ordinal))
                {
                    return pair.Key;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds one signature per element returned by the provider, reading each comparable
        /// field's value from the provider's results keyed by integer field id. The hashes are
        /// built in the same way as in BuildTempComparableRows.
        /// </summary>
        public static List<ElementComparableSignature> BuildResolvedElementSignatures(
            Document document,
            ViewSchedule schedule,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            IDLVRScheduleElementValueProvider provider)
        {
            // A null provider, or a provider returning null, gives an empty list.
            IReadOnlyList<DLVRResolvedScheduleElement> resolvedElements =
                provider?.ResolveElementsAndValues(document, schedule, comparableFields)
                ?? Array.Empty<DLVRResolvedScheduleElement>();

            var result = new List<ElementComparableSignature>();
            foreach (DLVRResolvedScheduleElement resolved in resolvedElements)
            {
                var signature = new ElementComparableSignature
                {
                    ElementId = resolved.ElementId,
                    UniqueId = resolved.UniqueId ?? string.Empty,
                    ElementTypeId = resolved.TypeId,
                    TypeElementClass = resolved.TypeElementClass ?? string.Empty,
                    TypeElementName = resolved.TypeElementName ?? string.Empty,
                    ElementTypeFamilyName = resolved.ElementTypeFamilyName ?? string.Empty,
                    ResolvedFamilyName = resolved.FamilyName ?? string.Empty,
                    ResolvedTypeName = resolved.TypeName ?? string.Empty,
                    FamilyAndTypeResolverSource = resolved.FamilyAndTypeResolverSource ?? string.Empty,
                    FamilyAndType = resolved.FamilyAndType ?? string.Empty
                };

                foreach (ScheduleComparableField field in comparableFields ?? Array.Empty<ScheduleComparableField>())
                {
                    // A field without an id looks up int.MinValue, which normally finds nothing,
                    // so the field's value is empty.
                    int fieldId = field.ScheduleFieldId?.IntegerValue ?? int.MinValue;
                    string value = resolved.ValuesByScheduleFieldId.TryGetValue(fieldId, out DLVRResolvedFieldValue fieldValue)
                        ? (fieldValue.DisplayValue ?? string.Empty)
                        : string.Empty;

                    // An empty family-and-type value is filled from the element's own data, so the
                    // identity column is not blank just because the provider left it blank.
                    if (field.WasInjectedFamilyAndType && string.IsNullOrWhiteSpace(value))
                    {
                        // The ?? fallback applies only when FamilyAndType is null. An empty string
                        // is kept, and the value then stays empty.
                        value = resolved.FamilyAndType
                                ?? BuildFamilyAndTypeDisplayValue(resolved.FamilyName, resolved.TypeName);
                    }

                    var comparableValue = new ComparableValue
                    {
                        FieldId = field.ScheduleFieldId,
                        RawDisplayValue = value,
                        NormalizedDisplayValue = NormalizeDisplay(value),
                        StringValue = value,
                        StorageType = fieldValue?.StorageType ?? StorageType.None,
                        NumericValueDisplay = fieldValue?.DisplayDoubleValue,
                        NumericValueInternal = fieldValue?.InternalDoubleValue,
                        IntegerValue = fieldValue?.IntegerValue,
                        ElementIdValue = fieldValue?.ElementIdValue,
                        HasValue = !string.IsNullOrWhiteSpace(value),
                        IsComparable = field.IsComparable
                    };

                    if (field.ScheduleFieldId != null)
                    {
                        signature.Values[field.ScheduleFieldId] = comparableValue;
                    }
                    // As on the temp side, a non-blank value from a family-and-type field replaces
                    // the element's FamilyAndType.
                    if (field.WasInjectedFamilyAndType && !string.IsNullOrWhiteSpace(value))
                    {
                        signature.FamilyAndType = value;
                    }
                }

                // The same id-ordered joins as in BuildTempComparableRows, so equal values give
                // equal hash strings on both sides.
                signature.StrongHash = string.Join(
                    "|",
                    signature.Values.OrderBy(pair => pair.Key.IntegerValue)
                        .Select(pair => pair.Value.NormalizedDisplayValue));
                signature.WeakHash = string.Join(
                    "|",
                    signature.Values.OrderBy(pair => pair.Key.IntegerValue)
                        .Select(pair => pair.Value.RawDisplayValue));

                result.Add(signature);
            }

            return result;
        }

        /// <summary>
        /// Returns only element ids and unique ids for the rows that the flow extraction resolves;
        /// no field values or hashes are filled in.
        /// </summary>
        public static List<ElementComparableSignature> BuildResolvedElementIdentitySignatures(ViewSchedule schedule)
        {
            if (schedule == null)
            {
                return new List<ElementComparableSignature>();
            }

            ScheduleElementFieldExtractionResult flow =
                ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule);
            var result = new List<ElementComparableSignature>();
            foreach (ScheduleResolvedElementRow row in flow?.Rows ?? new List<ScheduleResolvedElementRow>())
            {
                // A non-positive element id is turned into InvalidElementId.
                result.Add(new ElementComparableSignature
                {
                    ElementId = row.ElementId > 0 ? new ElementId(row.ElementId) : ElementId.InvalidElementId,
                    UniqueId = row.ElementUniqueId ?? string.Empty
                });
            }

            return result;
        }

        private static string NormalizeDisplay(string value)
        {
            string compact = (value ?? string.Empty)
                .Trim()
                .Replace("\u00A0", " ")
                .Replace("\u202F", " ");
            // Runs after the replacements, so a no-break space next to a normal space collapses
            // into one space.
            compact = Regex.Replace(compact, @"\s+", " ");
            return compact.ToUpperInvariant();
        }

        /// <summary>
        /// Joins trimmed family and type as "F : T". If one part is empty the other is returned
        /// alone, and if both are empty the result is empty.
        /// </summary>
        private static string BuildFamilyAndTypeDisplayValue(string family, string type)
        {
            string f = (family ?? string.Empty).Trim();
            string t = (type ?? string.Empty).Trim();
            if (f.Length == 0)
            {
                return t;
            }

            if (t.Length == 0)
            {
                return f;
            }

            return f + " : " + t;
        }
    }
}
