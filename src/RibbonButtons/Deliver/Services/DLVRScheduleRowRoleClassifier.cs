/*
 * Assigns a structural role to each row of a schedule's visible body: data, table title, column
 * header, group header, group footer, blank row or grand-total footer. Data rows are found by
 * duplicating the schedule inside a transaction that is later rolled back. The copy has all its
 * fields unhidden and its non-data rows stripped, and each of its body rows is projected onto the
 * original visible columns. The visible rows are then matched against those projections in order.
 * Sort/group settings give each data row a group key, and the gaps between data runs are filled
 * with the header, footer and blank rows that the grouping flags predict. Rows are updated in
 * place, and the groups plus a debug trace, which is also logged, are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Classification.RowRoles;
using AlnoRex.RibbonButtons.Shared.Schedules;
using AlnoRex.Utils;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Holds no instance state: Classify is the one public method and every helper is static. Each
    /// row in the caller's list is rewritten in place, including RowKind, reasons, group fields,
    /// structural debug fields and stable key.
    /// </summary>
    public sealed class DLVRScheduleRowRoleClassifier
    {
        /// <summary>
        /// The ASCII unit-separator control character. It joins the level parts of a group id and
        /// the cells of a match signature, and it is escaped out of group values so a value cannot
        /// fake a level boundary.
        /// </summary>
        private const string GroupKeySeparator = "\u001F";
        /// <summary>
        /// The ASCII record-separator control character. In this class it only appears as a
        /// character escaped out of group values; nothing is joined with it.
        /// </summary>
        private const string GroupValueSeparator = "\u001E";

        /// <summary>
        /// Runs the steps in a fixed order because each one reads what the earlier ones wrote.
        /// Data/Unknown marking fills the data-only cells that group keys read. Group keys set the
        /// GroupId that data groups and group header/footer rows copy. Non-data roles must be in
        /// place before leftovers are finalized and stable keys are built. Throws
        /// ArgumentNullException for a null argument and lets the exceptions from the temp copy and
        /// from group-key extraction propagate.
        /// </summary>
        public DLVRScheduleRowRoleClassificationResult Classify(
            ViewSchedule schedule,
            IList<DLVRExportSnapshotRow> visibleRows,
            DLVRScheduleBodyReader bodyReader)
        {
            if (schedule == null)
                throw new ArgumentNullException("schedule");
            if (visibleRows == null)
                throw new ArgumentNullException("visibleRows");
            if (bodyReader == null)
                throw new ArgumentNullException("bodyReader");

            var definition = schedule.Definition;
            // The catalog comes from the definition before the temporary copy. Projected temp rows
            // are built in its VisibleFields order and compared cell by cell with each row's
            // VisibleCellTexts, so this catalog fixes the column order used for matching and for
            // header detection.
            var originalFields = BuildOriginalFieldCatalog(definition);
            var visibleFields = originalFields.VisibleFields;

            // If the temporary copy fails, the failure is logged and rethrown, so classification
            // stops before any role is assigned.
            TempDataOnlyRows tempData = BuildTempDataRows(
                schedule,
                bodyReader,
                originalFields);

            // Fetched again from the schedule after the temporary transaction has been rolled
            // back, so the sort/group and display settings below are read from a definition
            // obtained once the document is back in its prior state.
            definition = schedule.Definition;

            // Levels come back in sort/group order. Position i of every GroupKeyValues list built
            // later refers to entry i of this list.
            List<GroupingLevelSetting> grouping =
                ReadGroupingSettings(definition, tempData.FieldMap);

            // One signature per temp data-only row, kept in the copy's row order.
            // MarkInitialDataRows walks this list with a single forward cursor.
            var tempSignatures = tempData.ProjectedVisibleRows
                .Select(BuildMatchSignature)
                .ToList();

            var debug = new List<string>();

            // After this call every non-null row is either Data or Unknown. No other role exists
            // until ApplyNonDataRoles runs.
            MarkInitialDataRows(
                visibleRows,
                tempData,
                tempSignatures);

            // Sorted RowIndex values of the rows just marked Data. The first and last values bound
            // the ranges searched for the title, the headers and the trailing footers.
            var dataIndexes = visibleRows
                .Where(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data)
                .Select(r => r.RowIndex)
                .OrderBy(i => i)
                .ToList();

            // SafeRead turns any exception from a definition property into false, or into null for
            // the title string. The ?? operator covers only a null definition or a null title.
            bool showTitle = SafeRead(() => definition?.ShowTitle ?? false);
            bool showHeaders = SafeRead(() => definition?.ShowHeaders ?? false);
            // The table-footer flag is the definition's ShowGrandTotal setting.
            bool showTableFooter = SafeRead(() => definition?.ShowGrandTotal ?? false);
            bool showGrandTotalTitle = SafeRead(() => definition?.ShowGrandTotalTitle ?? false);
            bool showGrandTotalCount = SafeRead(() => definition?.ShowGrandTotalCount ?? false);
            string grandTotalTitle = SafeRead(() => definition?.GrandTotalTitle ?? string.Empty);

            int? firstDataIndex = dataIndexes.Count > 0 ? dataIndexes[0] : (int?)null;
            int? lastDataIndex = dataIndexes.Count > 0 ? dataIndexes[dataIndexes.Count - 1] : (int?)null;

            debug.Add("settings: ShowTitle=" + showTitle +
                      ", ShowHeaders=" + showHeaders +
                      ", ShowGrandTotal=" + showTableFooter +
                      ", ShowGrandTotalTitle=" + showGrandTotalTitle +
                      ", ShowGrandTotalCount=" + showGrandTotalCount +
                      ", GrandTotalTitle='" + grandTotalTitle + "'");

            debug.Add("visible-fields: " + string.Join("; ", visibleFields.Select(f => f.ToDebugString())));
            debug.Add("temp-fields: " + string.Join("; ", tempData.FieldMap.Fields.Select(f => f.ToDebugString())));
            debug.Add("ignored-temp-fields: " + string.Join("; ", tempData.FieldMap.Fields.Where(f => !f.ParticipatesInVisibleRowMatching).Select(f => f.IgnoreReasonDebug())));
            debug.Add("grouping: " + string.Join("; ", grouping.Select(g => g.ToDebugString())));
            debug.Add("data-range: first=" + (firstDataIndex.HasValue ? firstDataIndex.Value.ToString() : "-") +
                      ", last=" + (lastDataIndex.HasValue ? lastDataIndex.Value.ToString() : "-") +
                      ", tempRows=" + tempData.FullRows.Count);

            // Dumps every temp row, both full and projected, so a failed match can be compared
            // against the visible rows in the log.
            AppendTempRowDebug(tempData, debug);

            // Reads DataOnlyCellTexts, so it must follow MarkInitialDataRows. It throws when any
            // data row lacks a value for a grouping level, or when every data row's key values are
            // blank.
            ApplyGroupingKeys(
                visibleRows,
                grouping,
                debug);

            // Groups are keyed by the GroupId values set just above, or by the rows' incoming
            // GroupId when the schedule has no sort/group levels.
            var groups = BuildDataGroups(
                visibleRows,
                dataIndexes,
                grouping);

            // Claims title, column-header, group-header, group-footer, blank and grand-total rows
            // from the data positions and grouping flags. Rows not claimed here stay Unknown.
            ApplyNonDataRoles(
                visibleRows,
                dataIndexes,
                groups,
                grouping,
                visibleFields,
                showTitle,
                showHeaders,
                showTableFooter,
                debug);

            // Runs only after every calculated slot has been placed. An empty row that a slot
            // claimed as a header or footer is therefore not turned into a blank row first.
            FinalizeUnassignedRows(
                visibleRows,
                dataIndexes);

            // Runs after the role steps, so it only fills rows whose ExpectedRole is still blank.
            // Those rows take their final RowKind.
            NormalizeExpectedRoles(visibleRows);
            // Keys are built last because they depend on each row's final role, GroupId,
            // GroupLevel and SectionPosition.
            ApplyStableKeys(visibleRows);
            AppendRowDebug(visibleRows, debug);

            // Every collected debug line is logged with a fixed prefix and also returned to the
            // caller.
            foreach (string line in debug)
                ArcLogger.Info("[Deliver][ScheduleRowRoleClassifier] " + line);

            return new DLVRScheduleRowRoleClassificationResult
            {
                DataGroups = groups,
                DebugLines = debug
            };
        }

        /// <summary>
        /// Produces the data-only reference rows. All document changes happen inside one
        /// transaction that is rolled back on success and on failure, so the duplicate schedule
        /// does not stay in the document.
        /// </summary>
        private static TempDataOnlyRows BuildTempDataRows(
            ViewSchedule schedule,
            DLVRScheduleBodyReader bodyReader,
            OriginalFieldCatalog originalFields)
        {
            var result = new TempDataOnlyRows();

            try
            {
                Document doc = schedule.Document;
                if (doc == null)
                    throw new InvalidOperationException("Schedule document is not available.");

                // The transaction exists only to allow the duplicate and its edits; it is never
                // committed.
                using (Transaction transaction = new Transaction(doc, DLVRTransactionNames.RowRoleClassifierTempSchedule()))
                {
                    transaction.Start();

                    try
                    {
                        // A full duplicate keeps the original's fields, filters and sort/group
                        // settings, so the copy lists the same elements as the original.
                        ElementId tempScheduleId = schedule.Duplicate(ViewDuplicateOption.Duplicate);
                        ViewSchedule tempSchedule = doc.GetElement(tempScheduleId) as ViewSchedule;

                        if (tempSchedule == null)
                            throw new InvalidOperationException("Temporary schedule copy could not be created.");

                        // Unhides every field so that data hidden in the original, such as a
                        // grouping field, becomes readable as a column of the copy.
                        ForceAllFieldsVisible(tempSchedule.Definition);
                        DLVRScheduleFamilyAndTypeFieldService.InjectFamilyAndTypeHelperIfMissing(tempSchedule.Definition);
                        ScheduleDataOnlyExtractionService.StripNonDataRows(tempSchedule);
                        // Runs a second time after the helper injection and row stripping, so
                        // fields present after those two calls are unhidden too before columns are
                        // numbered.
                        ForceAllFieldsVisible(tempSchedule.Definition);

                        // The map is built from the copy's final field order. Its TempColumnIndex
                        // values therefore match the cell positions of the body rows read next.
                        result.FieldMap = BuildTempScheduleFieldMap(tempSchedule.Definition, originalFields);
                        // The body must be read before the rollback, while the copy still exists
                        // in the document. A null result becomes an empty list, which leaves every
                        // visible row unmatched.
                        result.FullRows = bodyReader.ReadBodyCellRows(tempSchedule) ?? new List<IReadOnlyList<string>>();
                        // Each projected row has one cell per original visible field, in catalog
                        // order, so it can be compared directly with a visible row.
                        result.ProjectedVisibleRows = result.FullRows
                            .Select(row => ProjectTempRowToOriginalVisibleFields(row, result.FieldMap, originalFields.VisibleFields))
                            .ToList();

                        // Rolling back on the success path discards the duplicate. Only the
                        // in-memory rows collected above survive.
                        transaction.RollBack();
                    }
                    catch
                    {
                        // The rollback happens only while the transaction is still open. The
                        // exception is then rethrown to the outer catch, which logs it and
                        // rethrows it.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Deliver row role classifier: temp data-only schedule failed. " + ex.Message);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Walks the visible rows once, comparing each against the next unmatched temp row.
        /// Example: visible rows [title, header, group header, d1, d2, footer] against temp rows
        /// [d1, d2]. The first three fail against temp row 0, d1 matches it, and d2 matches temp
        /// row 1. The footer then has no temp row left and becomes Unknown.
        /// </summary>
        private static void MarkInitialDataRows(
            IList<DLVRExportSnapshotRow> rows,
            TempDataOnlyRows tempData,
            IReadOnlyList<string> tempSignatures)
        {
            // Index of the next temp row to match. It advances only on a match, so temp rows are
            // consumed in order and each one can be claimed by at most one visible row.
            int tempCursor = 0;
            // The compare anchors recreated elements on the row's family and type.
            int familyAndTypeColumn = tempData.FieldMap.Fields.FirstOrDefault(f => f.IsFamilyAndTypeHelper && f.TempColumnIndex >= 0)?.TempColumnIndex ?? -1;

            for (int i = 0; i < rows.Count; i++)
            {
                DLVRExportSnapshotRow row = rows[i];
                if (row == null)
                    continue;

                // Set for every row, data or not. Later steps use it to decide blank rows and to
                // skip empty slots.
                row.IsEmptyVisibleRow = IsEmpty(row.VisibleCellTexts);
                // Built in the same form as the temp signatures: normalized cells with trailing
                // blank cells dropped. A visible row with extra empty trailing columns can still
                // match.
                string signature = BuildMatchSignature(row.VisibleCellTexts);

                // A row that fails leaves the cursor in place. The next candidate is then compared
                // with the same temp row.
                if (tempCursor < tempSignatures.Count &&
                    string.Equals(signature, tempSignatures[tempCursor], StringComparison.Ordinal))
                {
                    // Passing protectedFromBlank false still leaves a Data row protected, because
                    // SetRole protects every role except BlankRow.
                    SetRole(row, DLVRExportSnapshotRowKind.Data, "matched next projected temp data-only row using original visible columns only", protectedFromBlank: false);
                    row.MatchedTempDataRowIndex = tempCursor;
                    // Holds the keys of every field in the temp map, in definition order. This
                    // records which field each DataOnlyCellTexts position came from.
                    row.DataOnlyFieldKeys = tempData.FieldMap.Fields.Select(f => f.FieldKey).ToList();
                    // CopyRow replaces null cells with empty strings and turns a missing temp row
                    // into an empty list.
                    row.DataOnlyCellTexts = CopyRow(tempCursor < tempData.FullRows.Count ? tempData.FullRows[tempCursor] : null);
                    row.DataOnlyProjectedVisibleCellTexts = CopyRow(tempCursor < tempData.ProjectedVisibleRows.Count ? tempData.ProjectedVisibleRows[tempCursor] : null);
                    // Left empty when the temp map has no visible family-and-type field, or when
                    // the copied row is too short to contain that column.
                    row.FamilyAndType = familyAndTypeColumn >= 0 && familyAndTypeColumn < row.DataOnlyCellTexts.Count ? row.DataOnlyCellTexts[familyAndTypeColumn] : string.Empty;
                    tempCursor++;
                }
                else
                {
                    // Only RowKind and the reason are set here. The other role fields keep their
                    // incoming values until a later step claims the row.
                    row.RowKind = DLVRExportSnapshotRowKind.Unknown;
                    row.RowClassificationReason = "non-data candidate; did not match next temp data-only row";
                }
            }
        }

        /// <summary>
        /// Builds one key value per grouping level for each data row, then a GroupId from those
        /// values. Example: levels Level and Type, with a row whose temp cells give "Level 1" and
        /// "Door", produce GroupKeyValues ["Level 1", "Door"] and a GroupId joining the two
        /// level=value parts.
        /// </summary>
        private static void ApplyGroupingKeys(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<GroupingLevelSetting> grouping,
            IList<string> debug)
        {
            // Without levels this returns before BuildGroupId runs. Data rows then keep the
            // GroupId and GroupKeyValues they came in with.
            if (grouping == null || grouping.Count == 0)
                return;

            var errors = new List<string>();

            foreach (var row in rows.Where(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data))
            {
                var keys = new List<string>();
                var keyDebug = new List<string>();

                foreach (var setting in grouping)
                {
                    string value;
                    string source;
                    string error;
                    // Prefers the temp full-row cell, which exists even when the grouping field is
                    // hidden in the original, and falls back to the visible cell.
                    if (TryResolveGroupingValue(row, setting, out value, out source, out error))
                    {
                        keys.Add(value);
                        keyDebug.Add("level=" + setting.OrderIndex + ",fieldId=" + (setting.FieldId == null ? "-" : setting.FieldId.IntegerValue.ToString()) +
                                     ",name='" + setting.FieldName + "',tempCol=" + setting.TempColumnIndex +
                                     ",source=" + source + ",value='" + value + "'");
                    }
                    else
                    {
                        // An empty placeholder keeps every later level at its own index. The row
                        // still fails the whole classification through the error list below.
                        keys.Add(string.Empty);
                        string msg = "Missing group value for sort/group field " + setting.FieldName +
                                     ", FieldId=" + (setting.FieldId == null ? "-" : setting.FieldId.IntegerValue.ToString()) +
                                     ", ParameterId=" + (setting.ParameterIdValue == long.MinValue ? "-" : setting.ParameterIdValue.ToString()) +
                                     ", dataRow=" + row.RowIndex + ". " + error;
                        errors.Add(msg);
                        row.WarningMessages.Add(msg);
                        keyDebug.Add("ERROR: " + msg);
                    }
                }

                // Group header and footer rows later copy these values and this GroupId from their
                // neighbouring data row.
                row.GroupKeyValues = keys;
                // GroupPath is given the same value as GroupId. This class builds no separate
                // path.
                row.GroupId = BuildGroupId(grouping, keys);
                row.GroupPath = row.GroupId;

                if (debug != null)
                    debug.Add("data-row group-key: row=" + row.RowIndex + ", group_id='" + row.GroupId + "', group_key_values='" + string.Join("|", keys) + "', " + string.Join("; ", keyDebug));
            }

            // Errors are collected across all rows before throwing, and the message lists at most
            // the first eight.
            if (errors.Count > 0)
            {
                throw new InvalidOperationException(
                    "Cannot classify group headers/footers because group key extraction failed. " +
                    string.Join(" | ", errors.Take(8)));
            }

            // Catches the case where every level resolved but only to blank text. Such keys would
            // put every data row into one group without any per-row error.
            if (rows.Any(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data) &&
                rows.Where(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data).All(r => (r.GroupKeyValues ?? new List<string>()).All(string.IsNullOrWhiteSpace)))
            {
                throw new InvalidOperationException(
                    "Group key extraction failed. ScheduleSortGroupField.FieldId was not mapped to temp columns.");
            }
        }

        /// <summary>
        /// Catalogs the original schedule's fields in definition order. Example: fields A
        /// (visible), B (hidden) and C (visible) get VisibleColumnIndex 0, -1 and 1. All three go
        /// into AllFields, while only A and C go into VisibleFields.
        /// </summary>
        private static OriginalFieldCatalog BuildOriginalFieldCatalog(ScheduleDefinition definition)
        {
            var result = new OriginalFieldCatalog();
            var fieldOrder = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();
            int visibleColumnIndex = 0;

            for (int definitionFieldIndex = 0; definitionFieldIndex < fieldOrder.Count; definitionFieldIndex++)
            {
                ScheduleField field = DLVRScheduleFieldIdentityService.SafeGetField(definition, fieldOrder[definitionFieldIndex]);
                if (field == null)
                    continue;

                // A hidden field does not advance the counter, so visible indexes stay consecutive
                // and line up with the schedule's displayed columns.
                bool isHidden = DLVRScheduleFieldIdentityService.ReadBool(field, "IsHidden");

                var reference = new VisibleFieldReference
                {
                    VisibleColumnIndex = isHidden ? -1 : visibleColumnIndex++,
                    DefinitionFieldIndex = definitionFieldIndex,
                    FieldId = fieldOrder[definitionFieldIndex],
                    FieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(field),
                    ParameterKey = DLVRScheduleFieldIdentityService.BuildParameterKey(field),
                    NameKey = DLVRScheduleFieldIdentityService.BuildNameKey(field),
                    FieldName = DLVRScheduleFieldIdentityService.ReadFieldName(field),
                    ColumnHeading = DLVRScheduleFieldIdentityService.ReadColumnHeading(field),
                    ParameterIdValue = DLVRScheduleFieldIdentityService.ReadElementIdValue(field.ParameterId),
                    WasVisibleInOriginalSchedule = !isHidden,
                    WasHiddenInOriginalSchedule = isHidden,
                    IsFamilyAndTypeHelper = DLVRScheduleFamilyAndTypeFieldService.IsFamilyAndTypeField(field)
                };

                // AllFields keeps hidden fields too, so FindOriginalField can recognise temp-copy
                // fields that were hidden in the original.
                result.AllFields.Add(reference);
                if (isHidden)
                    continue;

                result.VisibleFields.Add(reference);
            }

            return result;
        }

        /// <summary>
        /// Describes each field of the temp copy, in its definition order, and links it to the
        /// original field it came from. TempColumnIndex counts only fields still hidden after
        /// ForceAllFieldsVisible as absent (-1).
        /// </summary>
        private static TempScheduleFieldMap BuildTempScheduleFieldMap(
            ScheduleDefinition definition,
            OriginalFieldCatalog originalFields)
        {
            var result = new TempScheduleFieldMap();
            var fieldOrder = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();
            int tempColumnIndex = 0;

            for (int definitionFieldIndex = 0; definitionFieldIndex < fieldOrder.Count; definitionFieldIndex++)
            {
                ScheduleField field = DLVRScheduleFieldIdentityService.SafeGetField(definition, fieldOrder[definitionFieldIndex]);
                if (field == null)
                    continue;

                // A null result marks a field with no counterpart in the original schedule, such
                // as an injected family-and-type helper.
                VisibleFieldReference original = originalFields?.FindOriginalField(field);
                bool isFamilyAndType = DLVRScheduleFamilyAndTypeFieldService.IsFamilyAndTypeField(field);
                // Re-read because ForceAllFieldsVisible ignores setter failures. A field that
                // stayed hidden produces no column and gets TempColumnIndex -1.
                bool isHidden = DLVRScheduleFieldIdentityService.ReadBool(field, "IsHidden");

                result.Fields.Add(new TempScheduleFieldReference
                {
                    FieldOrderIndex = definitionFieldIndex,
                    TempColumnIndex = isHidden ? -1 : tempColumnIndex++,
                    FieldId = fieldOrder[definitionFieldIndex],
                    FieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(field),
                    ParameterKey = DLVRScheduleFieldIdentityService.BuildParameterKey(field),
                    NameKey = DLVRScheduleFieldIdentityService.BuildNameKey(field),
                    FieldName = DLVRScheduleFieldIdentityService.ReadFieldName(field),
                    ColumnHeading = DLVRScheduleFieldIdentityService.ReadColumnHeading(field),
                    ParameterIdValue = DLVRScheduleFieldIdentityService.ReadElementIdValue(field.ParameterId),
                    WasVisibleInOriginalSchedule = original?.WasVisibleInOriginalSchedule ?? false,
                    WasHiddenInOriginalSchedule = original?.WasHiddenInOriginalSchedule ?? false,
                    WasInjectedHelperField = original == null && isFamilyAndType,
                    IsFamilyAndTypeHelper = isFamilyAndType,
                    IsHiddenInTempSchedule = isHidden
                });
            }

            return result;
        }

        /// <summary>
        /// Picks, for each original visible field, the cell of its matching temp column. Example:
        /// visible fields [Mark, Level] and temp columns [Family and Type, Mark, Comments, Level]
        /// give [temp[1], temp[3]]. The result always has one entry per visible field, with empty
        /// text where no column matched.
        /// </summary>
        private static IReadOnlyList<string> ProjectTempRowToOriginalVisibleFields(
            IReadOnlyList<string> tempRow,
            TempScheduleFieldMap tempFieldMap,
            IReadOnlyList<VisibleFieldReference> visibleFields)
        {
            var result = new List<string>();
            var visibleFieldList = visibleFields ?? Array.Empty<VisibleFieldReference>();

            foreach (VisibleFieldReference original in visibleFieldList)
            {
                // The lookup is done for every row, so a field that matches nothing gives an empty
                // cell in every projected row and still takes part in each comparison.
                TempScheduleFieldReference temp = tempFieldMap?.FindMatchingField(original);
                int tempColumnIndex = temp?.TempColumnIndex ?? -1;
                result.Add(tempColumnIndex >= 0 && tempColumnIndex < (tempRow?.Count ?? 0)
                    ? tempRow[tempColumnIndex] ?? string.Empty
                    : string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Clears IsHidden on each listed field. A field whose setter throws is skipped silently
        /// and stays hidden.
        /// </summary>
        private static void ForceAllFieldsVisible(ScheduleDefinition definition)
        {
            var fieldIds = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();
            foreach (ScheduleFieldId fieldId in fieldIds)
            {
                ScheduleField field = DLVRScheduleFieldIdentityService.SafeGetField(definition, fieldId);
                if (field == null)
                    continue;

                try
                {
                    field.IsHidden = false;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects data rows into groups in order of each GroupId's first appearance. Each group
        /// records its rows' RowIndex values in ascending order.
        /// </summary>
        private static List<ScheduleDataGroup> BuildDataGroups(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<int> dataIndexes,
            IReadOnlyList<GroupingLevelSetting> grouping)
        {
            var groups = new List<ScheduleDataGroup>();

            foreach (int rowIndex in dataIndexes)
            {
                DLVRExportSnapshotRow row = rows.FirstOrDefault(r => r != null && r.RowIndex == rowIndex);
                if (row == null)
                    continue;

                // Matching is by GroupId alone. Two runs of the same group separated by other data
                // therefore end up in one group.
                ScheduleDataGroup group = groups.FirstOrDefault(g => string.Equals(g.GroupId, row.GroupId, StringComparison.Ordinal));
                if (group == null)
                {
                    group = new ScheduleDataGroup
                    {
                        GroupId = row.GroupId,
                        GroupKeyValues = new List<string>(row.GroupKeyValues ?? new List<string>())
                    };
                    groups.Add(group);
                }

                group.DataRowIndexes.Add(row.RowIndex);
            }

            return groups;
        }

        /// <summary>
        /// Places the non-data roles around the data. The grand-total footer comes first, then the
        /// title, the column headers and the initial group headers before the first data row. Next
        /// come the predicted footers, blank rows and headers in each gap where the group key
        /// changes, and last the trailing footers after the last data row.
        /// </summary>
        private static void ApplyNonDataRoles(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<int> dataIndexes,
            IList<ScheduleDataGroup> groups,
            IReadOnlyList<GroupingLevelSetting> grouping,
            IReadOnlyList<VisibleFieldReference> visibleFields,
            bool showTitle,
            bool showHeaders,
            bool showTableFooter,
            IList<string> debug)
        {
            // With no data rows there are no group transitions, so only title, header and footer
            // positions remain to fill.
            if (dataIndexes.Count == 0)
            {
                ApplyHeaderOnlyRows(rows, visibleFields, showTitle, showHeaders, showTableFooter);
                return;
            }

            int firstData = dataIndexes[0];
            int lastData = dataIndexes[dataIndexes.Count - 1];
            // Found before any other non-data role is set. At this point rows are only Data or
            // Unknown, so the search returns the last non-null row located after the last data
            // row.
            int footerIndex = ResolveTableFooterIndex(rows, lastData, showTableFooter);

            if (footerIndex >= 0)
            {
                DLVRExportSnapshotRow footer = RowByIndex(rows, footerIndex);
                SetRole(footer, DLVRExportSnapshotRowKind.TableFooter, "grand total/table footer row because ScheduleDefinition.ShowGrandTotal is true");
                ApplyStructuralDebug(footer, "grand_total", DLVRExportSnapshotRowKind.TableFooter, null, null, -1, null, 0);
            }

            // Level indexes that print a header. Each one occupies one row directly above the
            // first data row, outermost level first.
            var enabledInitialHeaders = grouping
                .Where(g => g.ShowHeader)
                .Select(g => g.OrderIndex)
                .ToList();
            int initialGroupHeaderCount = enabledInitialHeaders.Count;

            // Example: the first data row is at 5 and two levels show headers, so rows 3 and 4 are
            // reserved as group headers and the header search stops before 3. The result goes
            // negative when fewer rows precede the data than there are enabled headers.
            int headerRangeEnd = firstData - initialGroupHeaderCount;
            // Tells a title row apart from a first row that already repeats the field names.
            bool firstRowIsHeader = rows.Count > 0 && IsColumnHeaderRow(rows[0], visibleFields);
            // Row 0 is reserved for the title only when the title is on and row 0 is not the
            // column-header row. The header scan then starts at row 1.
            int dataReadableStart = showTitle && !firstRowIsHeader ? 1 : 0;

            // Schedule-level title is the thin first table body row before the header.
            // It is only protected when ScheduleDefinition.ShowTitle is true.
            if (showTitle && rows.Count > 0 && firstData > 1 && !firstRowIsHeader)
            {
                // The title is tied to row 0 and only claimed when at least two rows precede the
                // first data row.
                SetRole(rows[0], DLVRExportSnapshotRowKind.TableTitle, "first body row reserved as table title because ShowTitle is true and it is not the column header row");
                ApplyStructuralDebug(rows[0], "before_first_data", DLVRExportSnapshotRowKind.TableTitle, null, RowByIndex(rows, firstData), -1, null, 0);
            }

            // Clamped so a negative header-range end cannot make the loop start before row 0.
            int headerFirst = Math.Max(0, headerRangeEnd);
            debug.Add("non-data-block: location=before_first_data,start=0,end=" + (firstData - 1) +
                      ",previousData=-,nextData=" + firstData +
                      ",previousKey='',nextKey='" + (RowByIndex(rows, firstData)?.GroupId ?? string.Empty) + "'" +
                      ",changedLevel=0,expectedInitialHeaders=[" + string.Join("; ", enabledInitialHeaders.Select(level => "GroupHeader:" + (grouping.ElementAtOrDefault(level)?.FieldName ?? "level " + level) + " new=" + GetAt(RowByIndex(rows, firstData)?.GroupKeyValues, level))) + "]");

            // One counter numbers the header rows and the blank rows found before the data. Only
            // header rows store it in SectionPosition.
            int structuralSlot = 0;
            for (int i = dataReadableStart; i < headerFirst; i++)
            {
                DLVRExportSnapshotRow row = RowByIndex(rows, i);
                if (row == null || row.RowKind != DLVRExportSnapshotRowKind.Unknown)
                    continue;

                // With ShowHeaders on, any non-empty row in this range counts as a table header
                // even when its text differs from the field names. With ShowHeaders off, only rows
                // that repeat the field names qualify.
                if (IsColumnHeaderRow(row, visibleFields) ||
                    (showHeaders && !row.IsEmptyVisibleRow && i < headerFirst))
                {
                    SetRole(row, DLVRExportSnapshotRowKind.TableHeader, IsColumnHeaderRow(row, visibleFields) ? "matches original visible field headings" : "within calculated table header range");
                    row.SectionPosition = structuralSlot++;
                    ApplyStructuralDebug(row, "before_first_data", DLVRExportSnapshotRowKind.TableHeader, null, RowByIndex(rows, firstData), -1, null, structuralSlot - 1);
                }
                else if (row.IsEmptyVisibleRow)
                {
                    // Non-empty rows that fail both tests above stay Unknown and are left for
                    // FinalizeUnassignedRows.
                    SetRole(row, DLVRExportSnapshotRowKind.BlankRow, "empty row outside expected initial group-header range");
                    ApplyStructuralDebug(row, "before_first_data", DLVRExportSnapshotRowKind.BlankRow, null, RowByIndex(rows, firstData), -1, null, structuralSlot++);
                }
            }

            // Passed the unclamped end, so a negative start looks rows up by RowIndex and normally
            // finds nothing for the first slots.
            AssignRowsBeforeData(rows, headerRangeEnd, firstData, enabledInitialHeaders, grouping, groups);

            // Splits the sorted data indexes into runs of consecutive rows. Only the gaps between
            // runs can hold group rows.
            List<DataBlock> dataBlocks = BuildDataBlocks(dataIndexes);
            for (int i = 0; i < dataBlocks.Count - 1; i++)
            {
                int previousLast = dataBlocks[i].LastDataRowIndex;
                int nextFirst = dataBlocks[i + 1].FirstDataRowIndex;
                DLVRExportSnapshotRow previous = RowByIndex(rows, previousLast);
                DLVRExportSnapshotRow next = RowByIndex(rows, nextFirst);
                // A gap between two runs with identical keys returns -1 and is skipped. Its rows
                // stay Unknown until finalization.
                int changedLevel = FirstChangedLevel(previous?.GroupKeyValues, next?.GroupKeyValues);
                if (changedLevel < 0)
                    continue;

                // The predicted order for this transition is footers, then an optional blank row,
                // then headers.
                List<ExpectedNonData> expected = BuildBetweenGroupExpectedSequence(grouping, changedLevel, previous, next);
                debug.Add("non-data-block: location=between_data_groups,start=" + (previousLast + 1) +
                          ",end=" + (nextFirst - 1) +
                          ",previousData=" + previousLast +
                          ",nextData=" + nextFirst +
                          ",previousKey='" + (previous?.GroupId ?? string.Empty) + "'" +
                          ",nextKey='" + (next?.GroupId ?? string.Empty) + "'" +
                          ",changedLevel=" + changedLevel +
                          ",expected=[" + DescribeExpectedSequence(expected, previous, next, grouping) + "]");
                // The gap is the rows strictly between the two data runs. Rows already holding a
                // role are passed over.
                AssignExpectedRows(rows, previousLast + 1, nextFirst - 1, expected, groups, "between_data_groups", previous, next, changedLevel, grouping);
            }

            // Every level with ShowFooter closes after the last data row, deepest level first.
            List<ExpectedNonData> trailing = BuildTrailingExpectedSequence(grouping, RowByIndex(rows, lastData));
            // The trailing range ends just before the grand-total row when one was found,
            // otherwise at the last row.
            int footerFirst = footerIndex >= 0 ? footerIndex - 1 : rows.Count - 1;
            debug.Add("non-data-block: location=after_last_data,start=" + (lastData + 1) +
                      ",end=" + footerFirst +
                      ",previousData=" + lastData +
                      ",nextData=-" +
                      ",previousKey='" + (RowByIndex(rows, lastData)?.GroupId ?? string.Empty) + "'" +
                      ",nextKey=''" +
                      ",changedLevel=-" +
                      ",expected=[" + DescribeExpectedSequence(trailing, RowByIndex(rows, lastData), null, grouping) + "]");
            // Trailing footers take their group from the last data row. There is no next row, so
            // no changed level is recorded.
            AssignExpectedRows(rows, lastData + 1, footerFirst, trailing, groups, "after_last_data", RowByIndex(rows, lastData), null, -1, grouping);
        }

        /// <summary>
        /// Handles a schedule with no data rows. The title row (when shown) and the last row (when
        /// the grand total is shown) are excluded from the range, though neither gets a role here.
        /// Example: five rows with title and footer on leave rows 1 to 3 as candidates.
        /// </summary>
        private static void ApplyHeaderOnlyRows(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<VisibleFieldReference> visibleFields,
            bool showTitle,
            bool showHeaders,
            bool showTableFooter)
        {
            int start = showTitle ? 1 : 0;
            int end = rows.Count - (showTableFooter ? 2 : 1);
            int structuralSlot = 0;

            for (int i = start; i <= end; i++)
            {
                DLVRExportSnapshotRow row = rows[i];
                if (row.RowKind != DLVRExportSnapshotRowKind.Unknown)
                    continue;

                // With ShowHeaders on, every non-empty row in range becomes a header. Otherwise
                // only rows repeating the field names do, and empty rows are skipped in both
                // cases.
                if (showHeaders || IsColumnHeaderRow(row, visibleFields))
                {
                    if (row.IsEmptyVisibleRow)
                        continue;

                    SetRole(row, DLVRExportSnapshotRowKind.TableHeader, "header-only schedule row with ShowHeaders true");
                    row.SectionPosition = structuralSlot;
                    ApplyStructuralDebug(row, "before_first_data", DLVRExportSnapshotRowKind.TableHeader, null, null, -1, null, structuralSlot++);
                }
            }
        }

        /// <summary>
        /// Claims one row per enabled initial header, starting at the reserved start row. Example:
        /// start 3 with enabled levels [0, 1] gives row 3 a level-0 header and row 4 a level-1
        /// header. Both copy the first data row's group key.
        /// </summary>
        private static void AssignRowsBeforeData(
            IList<DLVRExportSnapshotRow> rows,
            int firstGroupHeader,
            int firstData,
            IReadOnlyList<int> enabledInitialHeaders,
            IReadOnlyList<GroupingLevelSetting> grouping,
            IList<ScheduleDataGroup> groups)
        {
            int cursor = firstGroupHeader;
            DLVRExportSnapshotRow firstDataRow = RowByIndex(rows, firstData);
            foreach (int level in enabledInitialHeaders)
            {
                // The cursor advances even when the row is missing or already claimed. Each level
                // therefore keeps its fixed row instead of sliding onto the next one.
                DLVRExportSnapshotRow row = RowByIndex(rows, cursor++);
                if (row != null && row.RowKind == DLVRExportSnapshotRowKind.Unknown)
                {
                    ApplyGroupRole(row, DLVRExportSnapshotRowKind.GroupHeader, level, firstDataRow, "initial group header range before first data row", groups);
                    ApplyStructuralDebug(row, "before_first_data", DLVRExportSnapshotRowKind.GroupHeader, null, firstDataRow, 0, grouping.ElementAtOrDefault(level), cursor - firstGroupHeader - 1);
                }
            }
        }

        /// <summary>
        /// Fills the predicted items in order, each taking the next Unknown row between start and
        /// end. Rows that already have a role are passed over. Items left when the range runs out
        /// are not placed, and Unknown rows left after the last item stay Unknown.
        /// </summary>
        private static void AssignExpectedRows(
            IList<DLVRExportSnapshotRow> rows,
            int start,
            int end,
            IReadOnlyList<ExpectedNonData> expected,
            IList<ScheduleDataGroup> groups,
            string structuralSection,
            DLVRExportSnapshotRow previousDataRow,
            DLVRExportSnapshotRow nextDataRow,
            int changedLevel,
            IReadOnlyList<GroupingLevelSetting> grouping)
        {
            // The cursor is shared across items, so each row is considered for at most one item.
            int cursor = start;
            for (int expectedIndex = 0; expectedIndex < (expected?.Count ?? 0); expectedIndex++)
            {
                ExpectedNonData item = expected[expectedIndex];
                // Scans forward to the first row still Unknown. The cursor already points past
                // that row when the break below is reached.
                while (cursor <= end)
                {
                    DLVRExportSnapshotRow row = RowByIndex(rows, cursor++);
                    if (row != null && row.RowKind == DLVRExportSnapshotRowKind.Unknown)
                    {
                        if (item.Role == DLVRExportSnapshotRowKind.BlankRow)
                        {
                            // A blank slot accepts only an empty row. Group header and footer
                            // slots accept any Unknown row, empty or not.
                            if (row.IsEmptyVisibleRow)
                            {
                                SetRole(row, DLVRExportSnapshotRowKind.BlankRow, "expected blank row from grouping blank-line setting");
                                ApplyStructuralDebug(row, structuralSection, DLVRExportSnapshotRowKind.BlankRow, previousDataRow, nextDataRow, changedLevel, grouping.ElementAtOrDefault(item.Level), expectedIndex);
                            }
                            else
                            {
                                // The row stays Unknown but is still used up for this slot. The
                                // next item starts after it and cannot claim it.
                                row.RowClassificationReason = "expected blank row slot was not empty; left for later classification";
                            }
                        }
                        else
                        {
                            // Uses the item's context row: the previous data row for footers and
                            // the next data row for headers.
                            ApplyGroupRole(row, item.Role, item.Level, item.ContextDataRow, item.Reason, groups);
                            ApplyStructuralDebug(row, structuralSection, item.Role, previousDataRow, nextDataRow, changedLevel, grouping.ElementAtOrDefault(item.Level), expectedIndex);
                        }
                        // Stops after the first Unknown row found, whether or not it was given a
                        // role.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Example: three levels that all show headers and footers, with the blank line on level 1
        /// and a key change at level 1. The result is footer 2, footer 1, blank (level 1), header
        /// 1, header 2. Levels above the changed one appear nowhere.
        /// </summary>
        private static List<ExpectedNonData> BuildBetweenGroupExpectedSequence(
            IReadOnlyList<GroupingLevelSetting> grouping,
            int changedLevel,
            DLVRExportSnapshotRow previous,
            DLVRExportSnapshotRow next)
        {
            var expected = new List<ExpectedNonData>();

            // After a deeper group, close inner groups from deepest to changed.
            for (int i = grouping.Count - 1; i >= changedLevel; i--)
            {
                if (grouping[i].ShowFooter)
                    expected.Add(new ExpectedNonData(DLVRExportSnapshotRowKind.GroupFooter, i, previous, "group footer from calculated grouping transition"));
            }

            // A changed level may request a blank row before the new level header.
            GroupingLevelSetting changed = changedLevel >= 0 && changedLevel < grouping.Count ? grouping[changedLevel] : null;
            // A changed level outside the levels list gives no blank row. The header loop below
            // then adds nothing either.
            if (changed != null && changed.ShowBlankLine)
                expected.Add(new ExpectedNonData(DLVRExportSnapshotRowKind.BlankRow, changedLevel, previous, "blank row from changed grouping level setting"));

            // Open the changed level and descendants from shallowest to deepest.
            for (int i = changedLevel; i < grouping.Count; i++)
            {
                // Headers take the next data row as context, so their GroupId is the group being
                // opened.
                if (grouping[i].ShowHeader)
                    expected.Add(new ExpectedNonData(DLVRExportSnapshotRowKind.GroupHeader, i, next, "group header from calculated grouping transition"));
            }

            return expected;
        }

        /// <summary>
        /// Closes every level that shows a footer after the last data row, deepest first. Nothing
        /// opens afterwards, so no headers or blank rows are predicted.
        /// </summary>
        private static List<ExpectedNonData> BuildTrailingExpectedSequence(
            IReadOnlyList<GroupingLevelSetting> grouping,
            DLVRExportSnapshotRow previous)
        {
            var expected = new List<ExpectedNonData>();
            for (int i = grouping.Count - 1; i >= 0; i--)
            {
                if (grouping[i].ShowFooter)
                    expected.Add(new ExpectedNonData(DLVRExportSnapshotRowKind.GroupFooter, i, previous, "trailing group footer after last data row"));
            }
            return expected;
        }

        /// <summary>
        /// Sets a group header or footer role and copies the group identity from the context row.
        /// It then records the row's RowIndex in the matching data group's header or footer list,
        /// or as its leading blank row.
        /// </summary>
        private static void ApplyGroupRole(
            DLVRExportSnapshotRow row,
            DLVRExportSnapshotRowKind role,
            int level,
            DLVRExportSnapshotRow contextDataRow,
            string reason,
            IList<ScheduleDataGroup> groups)
        {
            SetRole(row, role, reason);
            row.GroupLevel = level;
            // A copy rather than the same list, so later edits to one row's key values do not
            // touch the other's.
            row.GroupKeyValues = contextDataRow?.GroupKeyValues != null
                ? new List<string>(contextDataRow.GroupKeyValues)
                : new List<string>();
            row.GroupId = contextDataRow?.GroupId ?? string.Empty;
            row.GroupPath = row.GroupId;

            // Without a data group sharing that GroupId, for example when the context row is null,
            // only the row itself changes.
            ScheduleDataGroup group = groups?.FirstOrDefault(g => string.Equals(g.GroupId, row.GroupId, StringComparison.Ordinal));
            if (group == null)
                return;

            // The Contains checks keep a row from being listed twice when the same row is claimed
            // again.
            if (role == DLVRExportSnapshotRowKind.GroupHeader && !group.HeaderRowIndexes.Contains(row.RowIndex))
                group.HeaderRowIndexes.Add(row.RowIndex);
            if (role == DLVRExportSnapshotRowKind.GroupFooter && !group.FooterRowIndexes.Contains(row.RowIndex))
                group.FooterRowIndexes.Add(row.RowIndex);
            if (role == DLVRExportSnapshotRowKind.BlankRow)
                group.LeadingBlankRowIndex = row.RowIndex;
        }

        /// <summary>
        /// Settles every row still Unknown. An empty row that SetRole has not left protected
        /// becomes a blank row, and anything else stays Unknown with an explanatory reason.
        /// </summary>
        private static void FinalizeUnassignedRows(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<int> dataIndexes)
        {
            foreach (var row in rows.Where(r => r != null))
            {
                if (row.RowKind != DLVRExportSnapshotRowKind.Unknown)
                    continue;

                // Every role except BlankRow sets the protection flag through SetRole, so claimed
                // rows are not affected here.
                if (row.IsEmptyVisibleRow && !row.ProtectedFromBlankRowDetection)
                {
                    SetRole(row, DLVRExportSnapshotRowKind.BlankRow, "empty row after all protected ranges were calculated", protectedFromBlank: false);
                    if (string.IsNullOrWhiteSpace(row.StructuralSection))
                        row.StructuralSection = "unclassified_non_data_candidate";
                }
                else
                {
                    // Such rows stay Unknown, and clearing the flag marks that no range protects
                    // them.
                    row.RowClassificationReason = "UnclassifiedNonDataCandidate; no calculated structural slot claimed this row";
                    row.ExpectedRole = DLVRExportSnapshotRowKind.Unknown.ToString();
                    row.ProtectedFromBlankRowDetection = false;
                }
            }
        }

        /// <summary>
        /// Fills only blank ExpectedRole values, leaving those written by SetRole or
        /// ApplyStructuralDebug as they are.
        /// </summary>
        private static void NormalizeExpectedRoles(IList<DLVRExportSnapshotRow> rows)
        {
            foreach (var row in rows.Where(r => r != null))
            {
                if (string.IsNullOrWhiteSpace(row.ExpectedRole))
                    row.ExpectedRole = row.RowKind.ToString();
            }
        }

        /// <summary>
        /// Builds row identifiers that depend on role and position rather than on cell text.
        /// Example: two blank rows without a SectionPosition in group G get "BLANK|G|POS:0" and
        /// "BLANK|G|POS:1". A level-1 group header in G gets "GROUP_NONDATA|G|GroupHeader|LEVEL:1".
        /// Unknown rows get no key.
        /// </summary>
        private static void ApplyStableKeys(IList<DLVRExportSnapshotRow> rows)
        {
            // One counter per role across the whole table, not per group, so blank-row positions
            // keep counting from group to group.
            var roleCounters = new Dictionary<DLVRExportSnapshotRowKind, int>();
            foreach (var row in rows.Where(r => r != null).OrderBy(r => r.RowIndex))
            {
                var role = row.RowKind;
                if (role == DLVRExportSnapshotRowKind.Unknown)
                    continue;

                if (!roleCounters.ContainsKey(role)) roleCounters[role] = 0;
                // An existing SectionPosition, such as a column header's slot, is kept and does
                // not advance the counter.
                int position = row.SectionPosition ?? roleCounters[role]++;
                row.SectionPosition = position;

                // Group rows are told apart by GroupId, role and level. A header and a footer of
                // the same group at the same level, or two rows that share all three, get the same
                // key.
                if (role == DLVRExportSnapshotRowKind.GroupHeader || role == DLVRExportSnapshotRowKind.GroupFooter)
                    row.StableKey = "GROUP_NONDATA|" + row.GroupId + "|" + role + "|LEVEL:" + (row.GroupLevel == null ? "-" : row.GroupLevel.ToString());
                else if (role == DLVRExportSnapshotRowKind.BlankRow)
                    row.StableKey = "BLANK|" + row.GroupId + "|POS:" + position;
                else
                    row.StableKey = "SECTION|" + role + "|POS:" + position;
            }
        }

        /// <summary>
        /// Central role setter. It sets RowKind, ExpectedRole, the reason, the blank-protection
        /// flag and SectionKind, and for data rows it also resets the structural fields. Nothing
        /// happens for a null row.
        /// </summary>
        private static void SetRole(DLVRExportSnapshotRow row, DLVRExportSnapshotRowKind role, string reason, bool protectedFromBlank = false)
        {
            if (row == null)
                return;
            row.RowKind = role;
            row.ExpectedRole = role.ToString();
            row.RowClassificationReason = reason ?? string.Empty;
            // Every role except BlankRow is protected, whatever the argument. The BlankRow case
            // below clears the flag again even when protection was requested.
            row.ProtectedFromBlankRowDetection = protectedFromBlank || role != DLVRExportSnapshotRowKind.BlankRow;
            switch (role)
            {
                case DLVRExportSnapshotRowKind.Data:
                    row.RowKind = DLVRExportSnapshotRowKind.Data;
                    row.SectionKind = DLVRSectionRowKind.None;
                    row.StructuralSection = "data";
                    row.StructuralSlotIndex = null;
                    row.GroupLevel = null;
                    break;
                case DLVRExportSnapshotRowKind.GroupHeader:
                    row.RowKind = DLVRExportSnapshotRowKind.GroupHeader;
                    row.SectionKind = DLVRSectionRowKind.Header;
                    break;
                case DLVRExportSnapshotRowKind.GroupFooter:
                case DLVRExportSnapshotRowKind.TableFooter:
                    row.SectionKind = DLVRSectionRowKind.Footer;
                    break;
                case DLVRExportSnapshotRowKind.BlankRow:
                    row.SectionKind = DLVRSectionRowKind.Blank;
                    row.ProtectedFromBlankRowDetection = false;
                    break;
                // TableTitle, TableHeader and any other role fall here and are treated as
                // header-section rows.
                default:
                    row.SectionKind = DLVRSectionRowKind.Header;
                    break;
            }
        }

        /// <summary>
        /// Reads one setting per sort/group level, in order. A failure to read the level count or a
        /// level, or a null level, aborts with InvalidOperationException. The individual flags fall
        /// back to false through SafeRead. ParameterIdValue uses long.MinValue when the original
        /// field could not be read.
        /// </summary>
        private static List<GroupingLevelSetting> ReadGroupingSettings(
            ScheduleDefinition definition,
            TempScheduleFieldMap tempFieldMap)
        {
            var result = new List<GroupingLevelSetting>();
            if (definition == null)
                return result;

            int count = 0;
            try { count = definition.GetSortGroupFieldCount(); }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Cannot read schedule sort/group settings from ScheduleDefinition.GetSortGroupFieldCount().", ex);
            }

            for (int index = 0; index < count; index++)
            {
                ScheduleSortGroupField sortField = null;
                try { sortField = definition.GetSortGroupField(index); }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Cannot read schedule sort/group field at index {index}.", ex);
                }
                if (sortField == null)
                    throw new InvalidOperationException($"Schedule sort/group field at index {index} is null.");

                // A field id that cannot be read becomes null, which later gives a visible column
                // of -1 and no field-id lookup.
                ScheduleFieldId fieldId = SafeRead(() => sortField.FieldId);
                ScheduleField originalField = null;
                try { if (fieldId != null) originalField = definition.GetField(fieldId); } catch { }
                // The temp column is looked up first by field id and, when that gives null, by the
                // original field's identity.
                TempScheduleFieldReference temp = tempFieldMap?.FindForFieldId(fieldId) ?? tempFieldMap?.FindForOriginalField(originalField);

                result.Add(new GroupingLevelSetting
                {
                    OrderIndex = index,
                    FieldId = fieldId,
                    FieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(originalField),
                    FieldName = DLVRScheduleFieldIdentityService.ReadFieldName(originalField),
                    ColumnHeading = DLVRScheduleFieldIdentityService.ReadColumnHeading(originalField),
                    ParameterIdValue = originalField == null ? long.MinValue : DLVRScheduleFieldIdentityService.ReadElementIdValue(originalField.ParameterId),
                    VisibleColumnIndex = ResolveVisibleColumnIndex(definition, fieldId),
                    TempColumnIndex = temp?.TempColumnIndex ?? -1,
                    ShowHeader = SafeRead(() => sortField.ShowHeader),
                    ShowFooter = SafeRead(() => sortField.ShowFooter),
                    ShowBlankLine = SafeRead(() => sortField.ShowBlankLine),
                    SortOrder = SafeRead(() => sortField.SortOrder.ToString())
                });
            }

            return result;
        }

        /// <summary>
        /// Position of the target among the non-hidden fields, in field order. Example: fields A
        /// (visible), B (hidden) and C (visible) give C the index 1. It returns -1 for a hidden or
        /// unknown target.
        /// </summary>
        private static int ResolveVisibleColumnIndex(ScheduleDefinition definition, ScheduleFieldId target)
        {
            if (definition == null || target == null)
                return -1;

            int visibleIndex = 0;
            var ids = definition.GetFieldOrder() ?? new List<ScheduleFieldId>();
            foreach (ScheduleFieldId id in ids)
            {
                ScheduleField field = null;
                try { field = definition.GetField(id); } catch { }
                if (field == null)
                    continue;
                // A field whose IsHidden read throws is counted as visible.
                try { if (field.IsHidden) continue; } catch { }

                if (id.IntegerValue == target.IntegerValue)
                    return visibleIndex;
                visibleIndex++;
            }

            return -1;
        }

        /// <summary>
        /// Finds the comparable text of one grouping level for one data row. The temp full row is
        /// tried before the original visible row. Returns false with a message giving both column
        /// indexes and cell counts when neither has that column.
        /// </summary>
        private static bool TryResolveGroupingValue(
            DLVRExportSnapshotRow row,
            GroupingLevelSetting setting,
            out string value,
            out string source,
            out string error)
        {
            value = string.Empty;
            source = string.Empty;
            error = string.Empty;

            if (row == null || setting == null)
            {
                error = "Row or grouping setting is not available.";
                return false;
            }

            // The temp column exists even when the grouping field was hidden in the original
            // schedule, which makes it the preferred source.
            if (setting.TempColumnIndex >= 0 && setting.TempColumnIndex < (row.DataOnlyCellTexts?.Count ?? 0))
            {
                value = NormalizeComparable(row.DataOnlyCellTexts[setting.TempColumnIndex]);
                source = "temp_full_row";
                return true;
            }

            // Fallback for a level with no temp column. It only works when the field was visible
            // in the original.
            if (setting.VisibleColumnIndex >= 0 && setting.VisibleColumnIndex < (row.VisibleCellTexts?.Count ?? 0))
            {
                value = NormalizeComparable(row.VisibleCellTexts[setting.VisibleColumnIndex]);
                source = "original_visible_row";
                return true;
            }

            error = $"No temp full column or original visible column found. tempCol={setting.TempColumnIndex}, visibleCol={setting.VisibleColumnIndex}, tempCellCount={row.DataOnlyCellTexts?.Count ?? 0}, visibleCellCount={row.VisibleCellTexts?.Count ?? 0}.";
            return false;
        }

        /// <summary>
        /// Returns the row index of the grand-total footer, or -1 when ShowGrandTotal is off, the
        /// list is empty, or no row after the last data row is still Unknown.
        /// </summary>
        private static int ResolveTableFooterIndex(IList<DLVRExportSnapshotRow> rows, int lastDataIndex, bool showGrandTotal)
        {
            if (!showGrandTotal || rows == null || rows.Count == 0)
                return -1;

            // Scans backwards from the end and stops just after the last data row, so a footer is
            // never placed inside or before the data.
            for (int i = rows.Count - 1; i > lastDataIndex; i--)
            {
                DLVRExportSnapshotRow row = RowByIndex(rows, i);
                bool isProtected = row != null && row.RowKind == DLVRExportSnapshotRowKind.Unknown;
                if (isProtected)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// True only when every visible field with a non-blank name matches the cell in the same
        /// column, compared after whitespace normalization and without case. Example: fields [Mark,
        /// Level] with cells ["mark", "LEVEL"] match. A row of blanks does not, and fields with
        /// blank names are ignored.
        /// </summary>
        private static bool IsColumnHeaderRow(DLVRExportSnapshotRow row, IReadOnlyList<VisibleFieldReference> visibleFields)
        {
            if (row == null)
                return false;

            if (row.VisibleCellTexts == null)
                return false;

            if (visibleFields == null || visibleFields.Count == 0)
                return false;

            // Only the shared prefix is compared, so extra cells beyond the field list are not
            // checked.
            int count = Math.Min(row.VisibleCellTexts.Count, visibleFields.Count);
            if (count == 0)
                return false;

            int matched = 0;
            int comparable = 0;
            for (int i = 0; i < count; i++)
            {
                string expected = NormalizeComparable(visibleFields[i].FieldName);
                if (string.IsNullOrWhiteSpace(expected))
                    continue;
                comparable++;
                if (string.Equals(NormalizeComparable(row.VisibleCellTexts[i]), expected, StringComparison.OrdinalIgnoreCase))
                    matched++;
            }

            // Needs at least one comparable field, so a schedule whose fields all have blank names
            // never has a detected header row.
            return comparable > 0 && matched == comparable;
        }

        /// <summary>
        /// Splits sorted indexes into runs of consecutive values. Example: [5, 6, 7, 10, 11]
        /// becomes blocks 5-7 and 10-11, leaving rows 8 and 9 as the gap between them.
        /// </summary>
        private static List<DataBlock> BuildDataBlocks(IReadOnlyList<int> dataIndexes)
        {
            var result = new List<DataBlock>();
            if (dataIndexes == null || dataIndexes.Count == 0)
                return result;

            int start = dataIndexes[0];
            int previous = dataIndexes[0];
            for (int i = 1; i < dataIndexes.Count; i++)
            {
                int current = dataIndexes[i];
                if (current == previous + 1)
                {
                    previous = current;
                    continue;
                }

                result.Add(new DataBlock { FirstDataRowIndex = start, LastDataRowIndex = previous });
                start = current;
                previous = current;
            }

            // The last open run is closed after the loop, so a single index gives one block.
            result.Add(new DataBlock { FirstDataRowIndex = start, LastDataRowIndex = previous });
            return result;
        }

        /// <summary>
        /// Records where and why a row was placed: its section, expected role, neighbouring group
        /// ids, the changed level, the slot and, for group rows, the level's old and new values.
        /// Negative changed-level and slot values are stored as null.
        /// </summary>
        private static void ApplyStructuralDebug(
            DLVRExportSnapshotRow row,
            string structuralSection,
            DLVRExportSnapshotRowKind expectedRole,
            DLVRExportSnapshotRow previousDataRow,
            DLVRExportSnapshotRow nextDataRow,
            int changedLevel,
            GroupingLevelSetting grouping,
            int structuralSlotIndex)
        {
            if (row == null)
                return;

            row.StructuralSection = structuralSection ?? string.Empty;
            row.ExpectedRole = expectedRole.ToString();
            row.PreviousGroupKey = previousDataRow?.GroupId ?? string.Empty;
            row.NextGroupKey = nextDataRow?.GroupId ?? string.Empty;
            row.ChangedGroupLevel = changedLevel < 0 ? (int?)null : changedLevel;
            row.StructuralSlotIndex = structuralSlotIndex < 0 ? (int?)null : structuralSlotIndex;
            row.GroupFieldName = grouping?.FieldName ?? string.Empty;
            // Old and new values are read at the level's OrderIndex. A missing neighbour gives an
            // empty string.
            if (grouping != null)
            {
                row.GroupOldValue = GetAt(previousDataRow?.GroupKeyValues, grouping.OrderIndex);
                row.GroupNewValue = GetAt(nextDataRow?.GroupKeyValues, grouping.OrderIndex);
            }
        }

        /// <summary>
        /// Index of the first level whose values differ, or -1 when all are equal. Example: ["L1",
        /// "Door"] against ["L1", "Window"] gives 1. Missing trailing entries count as empty, so
        /// ["L1"] against ["L1", ""] gives -1.
        /// </summary>
        private static int FirstChangedLevel(IReadOnlyList<string> previous, IReadOnlyList<string> next)
        {
            int count = Math.Max(previous?.Count ?? 0, next?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                if (!string.Equals(GetAt(previous, i), GetAt(next, i), StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Joins one "level=value" part per grouping level with the unit separator. Example: a
        /// level with parameter id 42 and value "A" gives "PID:42=A". Missing values become empty
        /// parts, so rows with the same values share an id.
        /// </summary>
        private static string BuildGroupId(IReadOnlyList<GroupingLevelSetting> grouping, IReadOnlyList<string> values)
        {
            if (grouping == null || grouping.Count == 0)
                return "UNGROUPED";

            var parts = new List<string>();
            for (int i = 0; i < grouping.Count; i++)
            {
                string levelId = ResolveGroupLevelIdentity(grouping[i]);
                string escapedValue = EscapeGroupIdPart(GetAt(values, i));
                parts.Add(levelId + "=" + escapedValue);
            }

            return string.Join(GroupKeySeparator, parts);
        }

        /// <summary>
        /// Chooses the most specific identity available. The parameter id comes first unless it is
        /// the long.MinValue marker, then the field id, then the field key, and last the normalized
        /// upper-case field name.
        /// </summary>
        private static string ResolveGroupLevelIdentity(GroupingLevelSetting level)
        {
            if (level == null)
                return "UNKNOWN";

            if (level.ParameterIdValue != long.MinValue)
                return "PID:" + level.ParameterIdValue;

            if (level.FieldId != null)
                return "FID:" + level.FieldId.IntegerValue;

            if (!string.IsNullOrWhiteSpace(level.FieldKey))
                return level.FieldKey;

            return NormalizeComparable(level.FieldName).ToUpperInvariant();
        }

        /// <summary>
        /// Backslashes are escaped first so the escapes added afterwards stay unambiguous. Example:
        /// "a=b" becomes "a\=b" and "x\y" becomes "x\\y".
        /// </summary>
        private static string EscapeGroupIdPart(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("=", "\\=")
                .Replace(GroupKeySeparator, "\\u001F")
                .Replace(GroupValueSeparator, "\\u001E");
        }

        /// <summary>
        /// Formats predicted items for the debug log. Example output: "GroupFooter:Level old=L1;
        /// GroupHeader:Level new=L2". Blank items show only the role and the field name.
        /// </summary>
        private static string DescribeExpectedSequence(IReadOnlyList<ExpectedNonData> expected, DLVRExportSnapshotRow previous, DLVRExportSnapshotRow next, IReadOnlyList<GroupingLevelSetting> grouping)
        {
            if (expected == null || expected.Count == 0)
                return string.Empty;
            return string.Join("; ", expected.Select(item =>
            {
                string fieldName = grouping?.ElementAtOrDefault(item.Level)?.FieldName ?? "level " + item.Level;
                string oldValue = GetAt(previous?.GroupKeyValues, item.Level);
                string newValue = GetAt(next?.GroupKeyValues, item.Level);
                if (item.Role == DLVRExportSnapshotRowKind.GroupFooter)
                    return item.Role + ":" + fieldName + " old=" + oldValue;
                if (item.Role == DLVRExportSnapshotRowKind.GroupHeader)
                    return item.Role + ":" + fieldName + " new=" + newValue;
                return item.Role + ":" + fieldName;
            }));
        }

        /// <summary>
        /// Normalizes each cell, drops trailing blank cells, and joins the rest with the unit
        /// separator. Example: ["A ", " B\n C", "", " "] gives "A", the separator, then "B C". A
        /// null, empty or all-blank row gives an empty string.
        /// </summary>
        private static string BuildMatchSignature(IReadOnlyList<string> cells)
        {
            if (cells == null || cells.Count == 0)
                return string.Empty;

            int last = cells.Count - 1;
            while (last >= 0 && string.IsNullOrWhiteSpace(cells[last]))
                last--;
            if (last < 0)
                return string.Empty;

            var parts = new List<string>(last + 1);
            for (int i = 0; i <= last; i++)
                parts.Add(NormalizeComparable(cells[i]));

            return string.Join(GroupKeySeparator, parts);
        }

        /// <summary>
        /// Unifies line endings, then collapses every run of spaces, tabs and newlines into one
        /// space. Example: "  A\r\n  B\t" becomes "A B", and null becomes an empty string.
        /// </summary>
        private static string NormalizeComparable(string value)
        {
            string s = value ?? string.Empty;
            s = s.Replace("\r\n", "\n").Replace('\r', '\n');
            s = string.Join(" ", s.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return s.Trim();
        }

        /// <summary>
        /// A null list also counts as empty.
        /// </summary>
        private static bool IsEmpty(IList<string> cells)
        {
            return cells == null || cells.All(string.IsNullOrWhiteSpace);
        }

        /// <summary>
        /// Inside the list bounds this returns the row at that position. Outside them it searches
        /// for a row whose RowIndex equals the value, and otherwise returns null.
        /// </summary>
        private static DLVRExportSnapshotRow RowByIndex(IList<DLVRExportSnapshotRow> rows, int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= rows.Count)
                return rows.FirstOrDefault(r => r != null && r.RowIndex == rowIndex);
            return rows[rowIndex];
        }

        /// <summary>
        /// Out-of-range indexes, a null list and null entries all read as an empty string.
        /// </summary>
        private static string GetAt(IReadOnlyList<string> values, int index)
        {
            return values == null || index < 0 || index >= values.Count ? string.Empty : values[index] ?? string.Empty;
        }

        /// <summary>
        /// Always returns a new list. A null row gives an empty list.
        /// </summary>
        private static List<string> CopyRow(IReadOnlyList<string> row)
        {
            var source = row ?? Array.Empty<string>();
            return source.Select(value => value ?? string.Empty).ToList();
        }

        /// <summary>
        /// Any exception from the getter, and a null getter, yield default(T).
        /// </summary>
        private static T SafeRead<T>(Func<T> getter)
        {
            try { return getter == null ? default(T) : getter(); } catch { return default(T); }
        }

        /// <summary>
        /// One line per non-null row in RowIndex order, showing the final role, match, protection,
        /// group and the three cell sets used to classify it.
        /// </summary>
        private static void AppendRowDebug(IList<DLVRExportSnapshotRow> rows, IList<string> debug)
        {
            foreach (DLVRExportSnapshotRow row in rows.Where(r => r != null).OrderBy(r => r.RowIndex))
            {
                debug.Add("row=" + row.RowIndex +
                    ", role=" + row.RowKind +
                    ", temp=" + (row.MatchedTempDataRowIndex.HasValue ? row.MatchedTempDataRowIndex.Value.ToString() : "-") + ", " +
                    "empty=" + row.IsEmptyVisibleRow +
                    ", protected=" + row.ProtectedFromBlankRowDetection +
                    ", level=" + (row.GroupLevel.HasValue ? row.GroupLevel.Value.ToString() : "-") + ", " +
                    "group='" + (row.GroupId ?? string.Empty) + "', reason='" + (row.RowClassificationReason ?? string.Empty) + "', " +
                    "visible='" + string.Join("|", row.VisibleCellTexts ?? new List<string>()) + "', " +
                    "tempFull='" + string.Join("|", row.DataOnlyCellTexts ?? new List<string>()) + "', " +
                    "tempProjected='" + string.Join("|", row.DataOnlyProjectedVisibleCellTexts ?? new List<string>()) + "'");
            }
        }

        /// <summary>
        /// One line per temp data-only row, pairing the full cells with the projection used for
        /// matching.
        /// </summary>
        private static void AppendTempRowDebug(TempDataOnlyRows tempData, IList<string> debug)
        {
            for (int i = 0; i < (tempData?.FullRows?.Count ?? 0); i++)
            {
                IReadOnlyList<string> full = tempData.FullRows[i] ?? Array.Empty<string>();
                IReadOnlyList<string> projected = i < (tempData.ProjectedVisibleRows?.Count ?? 0) ? tempData.ProjectedVisibleRows[i] : Array.Empty<string>();
                debug.Add("temp-row=" + i + ", full='" + string.Join("|", full) + "', projectedVisible='" + string.Join("|", projected) + "'");
            }
        }
    }
}
