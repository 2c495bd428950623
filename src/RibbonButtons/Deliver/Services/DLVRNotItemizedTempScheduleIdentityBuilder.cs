/*
 * Gives each data row of a non-itemized Revit schedule a repeatable identity. There are no element
 * ids to use, so the identity is built from the row's sort/group field values. BuildTempDataRows
 * copies the schedule inside a transaction that is always rolled back. It strips headers, footers,
 * totals and blank lines, unhides every field, and reads the remaining body cells as raw data
 * rows. AttachIdentityFromTempRows then pairs the i-th visible export row with the i-th temp row.
 * It hashes that row's sort/group cell values into a row id and adds a duplicate ordinal.
 * BuildSnapshotRows runs these two steps in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Holds no state of its own. Each call rebuilds the temp data from the schedule passed in.
    /// </summary>
    public sealed class DLVRNotItemizedTempScheduleIdentityBuilder : INotItemizedSnapshotBuilder
    {
        /// <summary>
        /// Written to every resolved row as IdentityResolutionMethod and repeated in its decision
        /// trace. Rows marked invalid get an empty method instead.
        /// </summary>
        private const string SortGroupMethod = "TempSortGroupRowId";
        private const string SortGroupReason = "Resolved non-itemized row identity from stripped temp schedule sort/group fields.";

        /// <summary>
        /// Reads temp rows from the live document first, then attaches identities to the given
        /// rows. The caller's row objects are changed in place.
        /// </summary>
        public DLVRIdentityResolutionStats BuildSnapshotRows(
            ViewSchedule schedule,
            IList<DLVRExportSnapshotRow> rows)
        {
            // Needs a document where a transaction can be started. If the schedule or its document
            // is null, the result keeps its defaults and ends in a row-count or mapping failure
            // below.
            NonItemizedTempDataIdentityResult tempResult = BuildTempDataRows(schedule);
            DLVRIdentityResolutionStats stats = AttachIdentityFromTempRows(
                schedule,
                rows,
                tempResult.TempRows,
                tempResult.SortGroupFields,
                tempResult.DebugLines);
            return stats;
        }

        /// <summary>
        /// Pairs rows purely by position. Identity is resolved only when there are exactly as many
        /// visible data rows as temp rows and at least one sort/group field, all of them mapped.
        /// Otherwise every visible row is marked invalid and counted as unresolved.
        /// </summary>
        public DLVRIdentityResolutionStats AttachIdentityFromTempRows(
            ViewSchedule schedule,
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<NonItemizedTempDataRow> tempRows,
            IReadOnlyList<NonItemizedSortGroupFieldDescriptor> sortGroupFields = null,
            IList<string> debugLines = null)
        {
            // A null row list is treated as empty. The stats then report zero data rows and the
            // method returns without marking anything.
            rows = rows ?? new List<DLVRExportSnapshotRow>();
            // Only Data rows take part, ordered by RowIndex, so headers and totals in the export
            // never shift the positional pairing.
            List<DLVRExportSnapshotRow> visibleDataRows = rows
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .OrderBy(row => row.RowIndex)
                .ToList();
            // Null entries sort last under int.MaxValue and are then dropped. Temp rows are paired
            // in TempDataRowIndex order.
            List<NonItemizedTempDataRow> tempDataRows = (tempRows ?? Array.Empty<NonItemizedTempDataRow>())
                .OrderBy(row => row?.TempDataRowIndex ?? int.MaxValue)
                .Where(row => row != null)
                .ToList();
            // ToList makes a local copy. Lines added here reach only the traces that MarkInvalid
            // writes and never go back into the caller's list.
            List<string> debug = debugLines?.ToList() ?? new List<string>();
            DLVRIdentityResolutionStats stats = new DLVRIdentityResolutionStats
            {
                DataRows = visibleDataRows.Count
            };

            debug.Add(string.Format(
                CultureInfo.InvariantCulture,
                "NonItemizedTempIdentity|ScheduleName={0}|ScheduleId={1}|ItemizationMode=NotItemized|VisibleDataRows.Count={2}|TempDataRows.Count={3}",
                schedule?.Name ?? string.Empty,
                schedule?.Id?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                visibleDataRows.Count,
                tempDataRows.Count));

            // Sorted by SortIndex so key parts come out in the schedule's sort order. The same
            // ordering is applied again inside BuildSortGroupKeyParts.
            IReadOnlyList<NonItemizedSortGroupFieldDescriptor> descriptors = (sortGroupFields ?? Array.Empty<NonItemizedSortGroupFieldDescriptor>())
                .OrderBy(field => field?.SortIndex ?? int.MaxValue)
                .Where(field => field != null)
                .ToList();
            debug.Add($"NonItemizedTempIdentity|SortGroupFieldCount={descriptors.Count}");

            // Checked first, because a differing count makes positional pairing meaningless. For
            // example, 10 visible rows against 9 temp rows leaves all 10 unresolved.
            if (visibleDataRows.Count != tempDataRows.Count)
            {
                foreach (DLVRExportSnapshotRow row in visibleDataRows)
                {
                    MarkInvalid(
                        row,
                        "TempDataOnlyRowCountMismatch",
                        visibleDataRows.Count,
                        tempDataRows.Count,
                        debug);
                }

                stats.Unresolved = visibleDataRows.Count;
                return stats;
            }

            // The unmapped fields are listed as "SortIndex:Name[FieldId]" and passed as detail
            // into each row's trace.
            if (descriptors.Any(field => !field.IsMapped))
            {
                string unmappedFields = string.Join(", ", descriptors
                    .Where(field => !field.IsMapped)
                    .Select(field => $"{field.SortIndex}:{field.FieldName}[{field.FieldId}]"));
                foreach (DLVRExportSnapshotRow row in visibleDataRows)
                {
                    MarkInvalid(
                        row,
                        "MissingSortGroupFieldMapping",
                        visibleDataRows.Count,
                        tempDataRows.Count,
                        debug,
                        unmappedFields);
                }

                stats.Unresolved = visibleDataRows.Count;
                return stats;
            }

            // With no sort/group fields every key would be empty, so all rows would hash to the
            // same id. They are rejected instead.
            if (descriptors.Count == 0)
            {
                foreach (DLVRExportSnapshotRow row in visibleDataRows)
                {
                    MarkInvalid(
                        row,
                        "MissingSortGroupFields",
                        visibleDataRows.Count,
                        tempDataRows.Count,
                        debug,
                        "No sort/group fields exist for deterministic non-itemized RowId.");
                }

                stats.Unresolved = visibleDataRows.Count;
                return stats;
            }

            // Counts how many times each row id has been seen so far. Identical keys are then told
            // apart by order of appearance.
            Dictionary<string, int> duplicateOrdinals = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < visibleDataRows.Count; index++)
            {
                DLVRExportSnapshotRow row = visibleDataRows[index];
                NonItemizedTempDataRow tempRow = tempDataRows[index];
                List<string> keyParts = BuildSortGroupKeyParts(tempRow, descriptors);
                string rowKey = string.Join("|", keyParts);
                string rowId = BuildRowId(rowKey);
                // A missing entry yields 0, so the first row with a given id gets ordinal 0. Two
                // rows with the same key get "NTI:<hash>|DUP:0" and "NTI:<hash>|DUP:1".
                duplicateOrdinals.TryGetValue(rowId, out int ordinal);
                duplicateOrdinals[rowId] = ordinal + 1;
                string identity = rowId + "|DUP:" + ordinal.ToString(CultureInfo.InvariantCulture);
                row.Identity = identity;
                // The key carries no element id or unique id, so those fields are cleared to show
                // that the identity is row-based.
                row.StableKey = "NON_ITEMIZED_DATA|" + identity;
                row.ElementIdInteger = null;
                row.UniqueId = string.Empty;
                row.IdentityResolutionMethod = SortGroupMethod;
                row.IdentityResolutionReason = SortGroupReason;
                // Counts how many temp rows share this row id by rebuilding every temp row's key
                // and hash. For the duplicate pair above, both rows get 2.
                row.CandidateRowCount = tempDataRows.Count(candidate =>
                    string.Equals(BuildRowId(string.Join("|", BuildSortGroupKeyParts(candidate, descriptors))), rowId, StringComparison.Ordinal));
                row.CandidateElementCount = null;
                row.MatchedTempDataRowIndex = tempRow.TempDataRowIndex;
                // The raw key text and its parts are kept next to the hash so a maintainer can see
                // which cell values produced it.
                row.IdentityRowKey = rowKey;
                row.IdentityRowKeyParts = keyParts;
                row.DuplicateBucketKey = rowId;
                // The trace is added to, not replaced, so earlier resolution steps stay in it.
                row.IdentityDecisionTrace ??= new List<string>();
                foreach (NonItemizedSortGroupFieldDescriptor field in descriptors)
                {
                    row.IdentityDecisionTrace.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "SortGroupField|SortIndex={0}|FieldId={1}|FieldName={2}|TempColumnIndex={3}|IsHiddenOriginal={4}",
                        field.SortIndex,
                        field.FieldId,
                        field.FieldName,
                        field.TempColumnIndex,
                        field.IsHiddenOriginal));
                }
                row.IdentityDecisionTrace.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "NonItemizedTempSortGroupRowId|IdentityKind={0}|VisibleDataSequence={1}|TempDataRowIndex={2}|SortGroupFieldCount={3}|RowId={4}|DuplicateOrdinal={5}|Method={6}",
                    SnapshotIdentityKind.NonItemizedRowId,
                    index,
                    tempRow.TempDataRowIndex,
                    descriptors.Count,
                    rowId,
                    ordinal,
                    row.IdentityResolutionMethod));
                stats.ResolvedByTempSchedule++;
            }

            return stats;
        }

        /// <summary>
        /// Returns whatever was collected before any failure. Exceptions inside the transaction are
        /// caught, logged to DebugLines and traced as a warning.
        /// </summary>
        public NonItemizedTempDataIdentityResult BuildTempDataRows(ViewSchedule originalSchedule)
        {
            NonItemizedTempDataIdentityResult result = new NonItemizedTempDataIdentityResult();
            if (originalSchedule?.Document == null)
            {
                result.DebugLines.Add("NonItemizedTempScheduleBuildSkipped|Reason=MissingScheduleOrDocument");
                return result;
            }

            Document document = originalSchedule.Document;
            // Every edit made here, including the duplicate schedule itself, is rolled back. The
            // model is left as it was, and the cell text is read before the rollback.
            using (Transaction attachTransaction = new Transaction(document, "Deliver non-itemized identity temp schedule"))
            {
                // Start sits outside the try. An exception it throws is not caught here and
                // reaches the caller.
                attachTransaction.Start();
                try
                {
                    // The plain Duplicate option copies the schedule view and its definition, so
                    // the original's settings are never touched.
                    ElementId duplicateId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    ViewSchedule tempSchedule = document.GetElement(duplicateId) as ViewSchedule;
                    if (tempSchedule == null)
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    ScheduleDefinition tempDefinition = tempSchedule.Definition;
                    // Falls back to false when the original's IsItemized cannot be read. That
                    // value is then written back onto the copy after stripping.
                    bool originalItemized = false;
                    try
                    {
                        originalItemized = originalSchedule.Definition.IsItemized;
                    }
                    catch
                    {
                    }

                    result.SortGroupFields = BuildSortGroupDescriptors(originalSchedule.Definition, tempDefinition);

                    // Fields hidden in the original still become columns in the copy, so every
                    // sort/group field can be read from the body.
                    ForceAllFieldsVisible(tempDefinition);
                    // Removes title, header, total, footer, blank and divider rows. The body
                    // should then hold only data rows, which keeps it aligned with the export's
                    // Data rows.
                    StripNonDataRows(tempDefinition, result.DebugLines, "nonItemizedDataOnly");
                    try
                    {
                        // Reasserts the original itemization so grouping still collapses rows the
                        // same way the visible schedule does.
                        tempDefinition.IsItemized = originalItemized;
                    }
                    catch
                    {
                    }
                    ForceAllFieldsVisible(tempDefinition);
                    // Descriptors are rebuilt after all fields are unhidden. Column indices
                    // therefore count every field in field order, and this result replaces the one
                    // from before the stripping.
                    result.SortGroupFields = BuildSortGroupDescriptors(originalSchedule.Definition, tempDefinition);
                    result.TempRows = ReadTempRows(tempSchedule);
                    result.DebugLines.Add($"NonItemizedTempDataRows.Count={result.TempRows.Count}");
                    // Reached only after the rows have been read into memory, so the rollback
                    // discards nothing the result needs.
                    attachTransaction.RollBack();
                }
                catch (Exception ex)
                {
                    // The status is checked so that rollback runs only while the transaction is
                    // still open. If the exception came after the rollback above, rolling back
                    // again is skipped.
                    if (attachTransaction.GetStatus() == TransactionStatus.Started)
                    {
                        attachTransaction.RollBack();
                    }

                    result.DebugLines.Add("NonItemizedTempScheduleBuildFailed|Reason=" + ex.Message);
                    Trace.TraceWarning("DLVR non-itemized temp identity build failed: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Clears every identity field and records the reason code. It writes the same
        /// count-mismatch warning for every reason code, but adds it only once per row.
        /// </summary>
        private static void MarkInvalid(
            DLVRExportSnapshotRow row,
            string reasonCode,
            int visibleCount,
            int tempCount,
            IReadOnlyList<string> debug,
            string detail = null)
        {
            row.Identity = string.Empty;
            row.StableKey = string.Empty;
            row.ElementIdInteger = null;
            row.UniqueId = string.Empty;
            row.IdentityResolutionMethod = string.Empty;
            row.IdentityResolutionReason = reasonCode;
            row.CandidateRowCount = tempCount;
            row.CandidateElementCount = null;
            row.WarningMessages ??= new List<string>();
            string message = $"Non-itemized temp data row count mismatch: visibleDataRowsCount={visibleCount}, tempDataRowsCount={tempCount}.";
            if (!row.WarningMessages.Contains(message))
            {
                row.WarningMessages.Add(message);
            }

            row.IdentityDecisionTrace ??= new List<string>();
            row.IdentityDecisionTrace.Add($"NonItemizedTempIdentityInvalid|Reason={reasonCode}|visibleDataRowsCount={visibleCount}|tempDataRowsCount={tempCount}|Detail={detail ?? string.Empty}");
            // Copies at most the first 20 collected debug lines into the row trace, which keeps
            // per-row traces bounded.
            foreach (string line in debug?.Take(20) ?? Array.Empty<string>())
            {
                row.IdentityDecisionTrace.Add(line);
            }
        }

        /// <summary>
        /// Builds one part per field, shaped "G:&lt;SortIndex&gt;:&lt;name&gt;=&lt;cell&gt;". For
        /// example, SortIndex 0, heading "Type" and cell " W1 " give "G:0:Type=W1". An index of -1
        /// or beyond the row gives an empty value, as in "G:0:Type=".
        /// </summary>
        private static List<string> BuildSortGroupKeyParts(
            NonItemizedTempDataRow row,
            IReadOnlyList<NonItemizedSortGroupFieldDescriptor> fields)
        {
            // The field name is part of the key, so renaming a column heading changes every row id
            // even when the values stay the same.
            return (fields ?? Array.Empty<NonItemizedSortGroupFieldDescriptor>())
                .OrderBy(field => field.SortIndex)
                .Select(field => $"G:{field.SortIndex.ToString(CultureInfo.InvariantCulture)}:{Normalize(field.FieldName)}={Normalize(field.TempColumnIndex >= 0 && field.TempColumnIndex < row?.TempCellTexts?.Count ? row.TempCellTexts[field.TempColumnIndex] : string.Empty)}")
                .ToList();
        }

        /// <summary>
        /// TempDataRowIndex is the body row position, starting at 0. Null cell texts become empty
        /// strings.
        /// </summary>
        private static List<NonItemizedTempDataRow> ReadTempRows(ViewSchedule schedule)
        {
            List<IReadOnlyList<string>> body = ReadBodyCellRows(schedule);
            List<NonItemizedTempDataRow> rows = new List<NonItemizedTempDataRow>();
            for (int rowIndex = 0; rowIndex < body.Count; rowIndex++)
            {
                IReadOnlyList<string> cells = body[rowIndex] ?? Array.Empty<string>();
                rows.Add(new NonItemizedTempDataRow
                {
                    TempDataRowIndex = rowIndex,
                    TempCellTexts = cells.Select(cell => cell ?? string.Empty).ToList()
                });
            }

            return rows;
        }

        /// <summary>
        /// Reads sort/group fields from the original definition but takes column positions from the
        /// temp definition. Any API call that fails leaves its value at the default instead of
        /// aborting.
        /// </summary>
        private static List<NonItemizedSortGroupFieldDescriptor> BuildSortGroupDescriptors(
            ScheduleDefinition originalDefinition,
            ScheduleDefinition tempDefinition)
        {
            List<NonItemizedSortGroupFieldDescriptor> result = new List<NonItemizedSortGroupFieldDescriptor>();
            int sortCount = 0;
            try
            {
                // A null definition or a failed call means zero sort/group fields, which leads to
                // the MissingSortGroupFields outcome.
                sortCount = originalDefinition?.GetSortGroupFieldCount() ?? 0;
            }
            catch
            {
            }

            Dictionary<string, int> tempColumnsByFieldId = BuildTempColumnsByFieldId(tempDefinition);
            for (int sortIndex = 0; sortIndex < sortCount; sortIndex++)
            {
                ScheduleSortGroupField sortGroupField = null;
                try
                {
                    sortGroupField = originalDefinition.GetSortGroupField(sortIndex);
                }
                catch
                {
                }

                ScheduleFieldId fieldId = null;
                try
                {
                    fieldId = sortGroupField?.FieldId;
                }
                catch
                {
                }

                // The field id's integer text is the join key with BuildTempColumnsByFieldId. A
                // missing id gives an empty string, which never matches.
                string fieldIdText = fieldId?.IntegerValue.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                ScheduleField field = null;
                try
                {
                    field = fieldId != null
                        ? originalDefinition.GetField(fieldId)
                        : null;
                }
                catch
                {
                }

                string fieldName = ResolveFieldName(field);
                bool isHiddenOriginal = false;
                try
                {
                    isHiddenOriginal = field?.IsHidden ?? false;
                }
                catch
                {
                }

                // TryGetValue leaves 0 when the key is missing. The conditional below turns that
                // case into -1, so an unmatched field never reads column 0.
                tempColumnsByFieldId.TryGetValue(fieldIdText, out int tempColumnIndex);
                result.Add(new NonItemizedSortGroupFieldDescriptor
                {
                    SortIndex = sortIndex,
                    FieldId = fieldIdText,
                    FieldName = fieldName,
                    TempColumnIndex = string.IsNullOrWhiteSpace(fieldIdText) || !tempColumnsByFieldId.ContainsKey(fieldIdText)
                        ? -1
                        : tempColumnIndex,
                    IsHiddenOriginal = isHiddenOriginal
                });
            }

            return result;
        }

        /// <summary>
        /// Numbers only fields that are not hidden, because hidden fields produce no body column.
        /// With fields A, B (hidden) and C in order, A maps to 0 and C maps to 1.
        /// </summary>
        private static Dictionary<string, int> BuildTempColumnsByFieldId(ScheduleDefinition definition)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            int columnIndex = 0;
            foreach (ScheduleFieldId fieldId in definition?.GetFieldOrder() ?? new List<ScheduleFieldId>())
            {
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(fieldId);
                }
                catch
                {
                }

                // Fields that cannot be fetched are skipped without using up a column number.
                if (field == null)
                {
                    continue;
                }

                bool isHidden = false;
                try
                {
                    isHidden = field.IsHidden;
                }
                catch
                {
                }

                if (isHidden)
                {
                    continue;
                }

                result[fieldId.IntegerValue.ToString(CultureInfo.InvariantCulture)] = columnIndex;
                columnIndex++;
            }

            return result;
        }

        /// <summary>
        /// Gives "NTI:" followed by 64 lowercase hex characters. A null key hashes the same as an
        /// empty key.
        /// </summary>
        public static string BuildRowId(string rowKey)
        {
            return "NTI:" + Hash(rowKey ?? string.Empty);
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as two lowercase hex digits per byte. The same
        /// text always gives the same id.
        /// </summary>
        private static string Hash(string text)
        {
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Prefers the column heading as shown in the schedule and falls back to the field's
        /// parameter name. It returns empty if both are blank or fail.
        /// </summary>
        private static string ResolveFieldName(ScheduleField field)
        {
            string heading = string.Empty;
            try
            {
                heading = field?.ColumnHeading ?? string.Empty;
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(heading))
            {
                return heading;
            }

            try
            {
                return field?.GetName() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads only the Body section. Any failure to get table data returns no rows, which shows
        /// up later as a row-count mismatch.
        /// </summary>
        private static List<IReadOnlyList<string>> ReadBodyCellRows(ViewSchedule schedule)
        {
            List<IReadOnlyList<string>> rows = new List<IReadOnlyList<string>>();
            TableSectionData section;
            try
            {
                section = schedule?.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch
            {
                return rows;
            }

            if (section == null)
            {
                return rows;
            }

            // Negative section counts are clamped to zero, so the loops simply do not run.
            int rowCount = Math.Max(0, section.NumberOfRows);
            int columnCount = Math.Max(0, section.NumberOfColumns);
            for (int row = 0; row < rowCount; row++)
            {
                List<string> cells = new List<string>(columnCount);
                for (int column = 0; column < columnCount; column++)
                {
                    // A cell that fails to read becomes an empty string, so later columns keep
                    // their positions.
                    try
                    {
                        cells.Add(schedule.GetCellText(SectionType.Body, row, column) ?? string.Empty);
                    }
                    catch
                    {
                        cells.Add(string.Empty);
                    }
                }

                rows.Add(cells);
            }

            return rows;
        }

        /// <summary>
        /// Unhides each field one at a time. A field that cannot be fetched or changed is skipped
        /// while the rest still go ahead.
        /// </summary>
        private static void ForceAllFieldsVisible(ScheduleDefinition definition)
        {
            foreach (ScheduleFieldId fieldId in definition?.GetFieldOrder() ?? new List<ScheduleFieldId>())
            {
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(fieldId);
                }
                catch
                {
                }

                if (field != null)
                {
                    try
                    {
                        field.IsHidden = false;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The stage label is only written into debug lines.
        /// </summary>
        private static void StripNonDataRows(ScheduleDefinition definition, IList<string> debug, string stage)
        {
            if (definition == null)
            {
                return;
            }

            // Properties are set through reflection by name. Any name that is missing, read-only
            // or not bool on this definition type is skipped silently.
            foreach (string propertyName in new[]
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
            })
            {
                SetBooleanProperty(definition, propertyName, false);
                debug?.Add($"TempScheduleSettings|Stage={stage}|Target=ScheduleDefinition|{propertyName}={GetBooleanProperty(definition, propertyName)}");
            }

            // Stays 0 if the count cannot be read, so no per-group stripping happens.
            int sortCount = 0;
            try
            {
                sortCount = definition.GetSortGroupFieldCount();
            }
            catch
            {
            }

            debug?.Add($"TempScheduleSettings|Stage={stage}|SortGroupFieldCount={sortCount}|IsItemized={SafeBool(() => definition.IsItemized)}");
            for (int sortIndex = 0; sortIndex < sortCount; sortIndex++)
            {
                ScheduleSortGroupField field = null;
                try
                {
                    field = definition.GetSortGroupField(sortIndex);
                }
                catch
                {
                }

                if (field == null)
                {
                    continue;
                }

                foreach (string propertyName in new[]
                {
                    "ShowHeader",
                    "ShowFooter",
                    "ShowFooterCount",
                    "ShowFooterTitle",
                    "ShowBlankLine"
                })
                {
                    // Turns off group headers, footers, counts, titles and blank lines, so groups
                    // add no extra body rows.
                    SetBooleanProperty(field, propertyName, false);
                }

                // The changed field object is passed back at the same index so the definition
                // carries the turned-off flags.
                try
                {
                    definition.SetSortGroupField(sortIndex, field);
                }
                catch
                {
                }

                debug?.Add($"TempScheduleSettings|Stage={stage}|Target=SortGroupField[{sortIndex}]|ShowHeader={GetBooleanProperty(field, "ShowHeader")}|ShowFooter={GetBooleanProperty(field, "ShowFooter")}|ShowFooterCount={GetBooleanProperty(field, "ShowFooterCount")}|ShowFooterTitle={GetBooleanProperty(field, "ShowFooterTitle")}|ShowBlankLine={GetBooleanProperty(field, "ShowBlankLine")}");
            }
        }

        /// <summary>
        /// Writes only public instance bool properties that can be written. A failing setter is
        /// ignored.
        /// </summary>
        private static void SetBooleanProperty(object target, string propertyName, bool value)
        {
            var property = target?.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.PropertyType != typeof(bool))
            {
                return;
            }

            try
            {
                property.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the value as "True" or "False" for debug output, or "n/a" when the property
        /// cannot be read as a bool.
        /// </summary>
        private static string GetBooleanProperty(object target, string propertyName)
        {
            var property = target?.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null || !property.CanRead || property.PropertyType != typeof(bool))
            {
                return "n/a";
            }

            try
            {
                return ((bool)property.GetValue(target)).ToString();
            }
            catch
            {
                return "n/a";
            }
        }

        /// <summary>
        /// Turns a failing read into "n/a" so one bad value does not abort a debug line.
        /// </summary>
        private static string SafeBool(Func<bool> read)
        {
            try
            {
                return read().ToString();
            }
            catch
            {
                return "n/a";
            }
        }

        /// <summary>
        /// Collapses runs of spaces, tabs and line breaks of any style into single spaces, so "
        /// A\r\n  B\tC " becomes "A B C". Layout differences therefore do not change the hash.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.Join(" ", (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }
}
