/*
 * Reads the body text of a Revit schedule into a Table from inside an external-event handler,
 * working on a duplicate of the schedule within a transaction. SetSchedule stores the source
 * schedule, target table, export mode, sort mode and callback, and Execute consumes them when the
 * event is raised. Execute snapshots the original's sort fields into the table, then takes one of
 * two paths. A type export groups the copy by family and type fields and reads one row per group.
 * Otherwise itemized rows are read twice, in the schedule's own sort and unsorted, with element
 * IDs taken from an ID column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.RibbonButtons.Flow.FlowTable; 

public class ScheduleDataRetriever : IExternalEventHandler
{
    /// <summary>
    /// Source schedule: Execute duplicates it, reads its sort fields, and passes it back unchanged
    /// to the callback.
    /// </summary>
    private ViewSchedule _originalSchedule;
    private string _name;
    /// <summary>
    /// Receives the name, original schedule, filled table and export flag once Execute finishes,
    /// whatever the outcome.
    /// </summary>
    private Action<string, ViewSchedule, Table, bool> _callback;

    /// <summary>
    /// Output target that Execute fills in place: body rows, sorted rows, element ID lists and the
    /// sort snapshot all land on this instance.
    /// </summary>
    private Table _table;
    private bool _typeExport;
    private FlowElementSortMode _elementSortMode;
    /// <summary>
    /// Polled between steps of Execute and ReadItemizedBodyData; a true result stops work at the
    /// next check.
    /// </summary>
    private Func<bool> _isCancellationRequested;


    /// <summary>
    /// Return a name for this External Event handler.
    /// </summary>
    public string GetName()
    {
        // Constant label that Revit uses to identify this handler.
        return "Retrieve Data Handler";
    }

    /// <summary>
    /// Set a parameter for IExternalEventHandler
    /// </summary>
    public void SetSchedule(ViewSchedule schedule, string name, Table table, bool typeExport, FlowElementSortMode elementSortMode, Action<string, ViewSchedule, Table, bool> callback, Func<bool>? isCancellationRequested = null)
    {
        // Must run before the external event is raised, because Execute reads every field set here
        // and has no defaults of its own.
        _table = table;
        _name = name;
        _originalSchedule = schedule;
        _typeExport = typeExport;
        _elementSortMode = elementSortMode;
        _callback = callback;
        // A missing cancellation delegate becomes one that never cancels, so Execute can call it
        // without null checks.
        _isCancellationRequested = isCancellationRequested ?? (() => false);
    }


    public void Execute(UIApplication app)
    {
        try
        {
            // Checked before touching the document so a request made while the event was queued
            // does no work; the finally block still invokes the callback.
            if (_isCancellationRequested())
                return;

            Document doc = app.ActiveUIDocument.Document;

            using (Transaction txn = new Transaction(doc, "Retrieve Schedule Data"))
            {
                // Each early return below rolls back first, so the duplicate and all edits to it
                // are discarded and only data copied into _table survives.
                txn.Start();
                if (_isCancellationRequested())
                {
                    txn.RollBack();
                    return;
                }

                // Duplicate schedule to preserve original
                if (_isCancellationRequested())
                {
                    txn.RollBack();
                    return;
                }

                // All changes to fields, sorting and itemization go to this copy; the original
                // schedule's definition is only read.
                ElementId tempScheduleId = _originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                ViewSchedule tempSchedule = doc.GetElement(tempScheduleId) as ViewSchedule;
                if (tempSchedule == null)
                {
                    txn.RollBack();
                    return;
                }

                if (_isCancellationRequested())
                {
                    txn.RollBack();
                    return;
                }

                // Renaming happens inside the transaction and is undone by the rollback together
                // with the duplicate itself.
                tempSchedule.Name = "__TempScheduleForDataRetrieval";

                // Force Itemized mode.
                // At the same time snapshot the user's original sort order as a
                // structured Position/FieldName/ColumnHeading/FieldType/Descending
                // dataset that is later stored in _table.RetrievedSortSettings.
                tempSchedule.Definition.IsItemized = true;
                // Snapshot is taken from the original rather than the copy, so it reflects the
                // user's settings before any of the changes below.
                var preferredSortSettings = SnapshotSortSettings(_originalSchedule?.Definition);

                // Enforce UI-origin constraints on the retrieval schedule:
                // hide header, hide grand total and hide schedule title rows.
                tempSchedule.Definition.ShowGrandTotal = false; // hide grand total rows
                // With headers, title and grand total hidden, every body row read later is a data
                // row or group row from the schedule content.
                tempSchedule.Definition.ShowHeaders = false;    // hide header row
                tempSchedule.Definition.ShowTitle = false;      // hide schedule title row

                // For type exports only: remove most sorting and add Type sorter.
                if (_typeExport)
                {
                    // Reorders and re-sorts the copy by family and type fields; failures inside
                    // are logged as warnings and Execute carries on.
                    AddAndSortByFamilyAndType(tempSchedule, preferredSortSettings);
                    // Itemization is switched off only after the Family and Type sorters exist,
                    // so rows collapse into one row per distinct sort key rather than per
                    // instance.
                    tempSchedule.Definition.IsItemized = false;
                }

                // Store the sort settings snapshot of the user's original schedule.
                if (_typeExport)
                {
                    // Only the log label differs between branches; both store the same snapshot in
                    // _table.RetrievedSortSettings.
                    CaptureAndLogSortSettings(preferredSortSettings, _table, tempSchedule.Name);
                }
                else
                {
                    // The non-type pipeline logs the snapshot under the original schedule's name.
                    CaptureAndLogSortSettings(preferredSortSettings, _table, _originalSchedule?.Name ?? tempSchedule.Name);
                }

                if (_typeExport)
                {
                    // An ID column index of -1 disables ID parsing, so each row gets -1 as its ID
                    // and the ID list is not used for type exports.
                    ReadScheduleBody(tempSchedule, -1, false,
                                      out var typeRows, out var typeElementIds);
                    foreach (var row in typeRows)
                        _table.TableBodyData.Add(row);
                }
                else
                {
                    // Fills RevitSortedBodyData, RevitSortedElementIds, TableBodyData and
                    // TableBodyDataByElementId on _table.
                    ReadItemizedBodyData(tempSchedule, _table, _elementSortMode, _isCancellationRequested);
                }

                // Cancellation after reading still leaves whatever rows were already added to
                // _table, and the callback receives them.
                if (_isCancellationRequested())
                {
                    txn.RollBack();
                    return;
                }

                // Rollback transaction to prevent schedule modifications
                txn.RollBack();
            }


            // Returning from try still runs the finally block, which notifies the caller.
            return;
        }
        catch (System.Exception ex)
        {
            // Exceptions are logged and swallowed, so the caller learns of failure only through
            // the callback and the possibly partial table.
            AlnoRex.Utils.ArcLogger.Error("ScheduleDataRetriever.Execute failed", ex);
            return;
        }
        finally
        {
            // Runs on success, cancellation and exception alike, so the caller is always notified
            // exactly once per Execute.
            _callback?.Invoke(_name, _originalSchedule, _table, _typeExport);
        }
    }

    /// <summary>
    /// Cast to BuiltInParameter in ReadItemizedBodyData to locate the column whose cells are parsed
    /// as element IDs.
    /// </summary>
    private const long IdParamIntValue = -1002100L;

    /// <summary>
    /// Reads the itemized copy twice: first in the sort the duplicate inherited, then after
    /// clearing sort/group fields, keeping the two results separate on the table.
    /// </summary>
    private static void ReadItemizedBodyData(
        ViewSchedule tempSchedule, Table table, FlowElementSortMode elementSortMode, Func<bool>? isCancellationRequested)
    {
        var def = tempSchedule.Definition;
        // Any sort mode other than ByElementId needs the ID column; with ByElementId the index
        // stays -1, so no IDs are parsed and neither ID list is set.
        bool sortRevitEnabled = elementSortMode != FlowElementSortMode.ByElementId;

        bool omitIdColumn = false;
        int idColIndex = -1;
        if (sortRevitEnabled)
        {
            var idParamId = new ElementId((BuiltInParameter)IdParamIntValue);
            // Preserve the column's original visibility in the extracted rows.
            bool idAlreadyVisible = FindIdParamVisibleColumnIndex(def, idParamId) >= 0;
            var idFieldId = EnsureFieldVisibleByParameterId(def, idParamId);
            if (idFieldId != null)
            {
                // Example: fields [A, B hidden, C, Id] give visible indexes A=0, C=1, Id=2,
                // matching body column 2.
                idColIndex = FindVisibleColumnIndex(def, idFieldId);
                // A column that was not visible originally is still read for IDs but dropped from
                // output rows, so row width matches what the user sees.
                omitIdColumn = !idAlreadyVisible;
            }
        }

        if (isCancellationRequested?.Invoke() == true)
            return;

        ReadScheduleBody(tempSchedule, idColIndex, omitIdColumn,
                          out var sortedRows, out var sortedIds);
        table.RevitSortedBodyData = sortedRows;
        // IDs of 0 or -1 mark rows whose ID cell was blank, unparseable or not captured, and are
        // excluded from the sorted ID list.
        var positiveSortedIds = sortedIds.Where(id => id > 0).ToList();
        if (positiveSortedIds.Count > 0)
        {
            table.RevitSortedElementIds = positiveSortedIds;
            AlnoRex.Utils.ArcLogger.Action(
                $"Flow export: captured {positiveSortedIds.Count} Revit-sorted element IDs for schedule '{tempSchedule.Name}'.");
        }
        AlnoRex.Utils.ArcLogger.Action(
            $"Flow export: Phase A sorted body rows = {sortedRows.Count} for schedule '{tempSchedule.Name}'.");

        if (isCancellationRequested?.Invoke() == true)
            return;

        // Second pass: without sort/group fields, the same copy yields rows in Revit's unsorted
        // order.
        def.ClearSortGroupFields();

        ReadScheduleBody(tempSchedule, idColIndex, omitIdColumn,
                          out var freeRows, out var freeIds);
        foreach (var row in freeRows)
            table.TableBodyData.Add(row);
        // Rows and IDs are parallel lists from one ReadScheduleBody call, so index i pairs a row
        // with its ID; if an ID repeats, the later row replaces the earlier one in the map.
        for (int i = 0; i < freeRows.Count; i++)
        {
            long id = i < freeIds.Count ? freeIds[i] : -1L;
            if (id > 0)
                table.TableBodyDataByElementId[id] = freeRows[i];
        }
    }

    /// <summary>
    /// Reads visible cell values from a schedule via GetCellText.
    /// When <paramref name="idColIndex"/> is valid, the ElementId cell is parsed
    /// into the parallel <paramref name="elementIds"/> list; when
    /// <paramref name="omitIdColumn"/> is also true it is dropped from the row.
    /// For itemized exports it is called twice: first with the user's sort,
    /// then with the sort cleared (natural Revit order).
    /// </summary>
    private static void ReadScheduleBody(
        ViewSchedule tempSchedule, int idColIndex, bool omitIdColumn,
        out List<IList<string>> rows, out List<long> elementIds)
    {
        // Only the body section is read; header and title rows were turned off on the copy in
        // Execute.
        var bodyData = tempSchedule.GetTableData().GetSectionData(SectionType.Body);

        int colCount = bodyData.NumberOfColumns;
        int rowCount = bodyData.NumberOfRows;
        rows = new List<IList<string>>(rowCount);
        elementIds = new List<long>(rowCount);

        bool captureId = idColIndex >= 0;
        for (int r = 0; r < rowCount; r++)
        {
            // Each row starts with the two literal strings below, so schedule cells begin at index
            // 2 of the row.
            var row = new List<string>(2);

            row.Add("UniqueId");
            row.Add("ElementId");

            long rowId = -1L;
            for (int c = 0; c < colCount; c++)
            {
                // GetCellText returns displayed text, so values arrive formatted as the schedule
                // shows them, not as raw parameter values.
                string cell = tempSchedule.GetCellText(SectionType.Body, r, c);
                if (c == idColIndex && captureId)
                {
                    // The out argument overwrites rowId, so a blank or non-numeric ID cell yields
                    // 0 rather than -1; both are filtered out later by the id > 0 checks.
                    long.TryParse(cell, NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                                  CultureInfo.InvariantCulture, out rowId);
                    // Skipping the cell keeps the parsed ID while leaving the row one cell shorter
                    // than the body's column count.
                    if (omitIdColumn)
                        continue;
                }
                row.Add(cell);
            }

            rows.Add(row);
            // Exactly one ID is added per row, including -1 or 0, so elementIds stays aligned with
            // rows.
            elementIds.Add(rowId);
        }
    }

    /// <summary>
    /// Converts a field ID into a body column index by counting only non-hidden fields in display
    /// order; returns -1 when the field is missing or hidden.
    /// </summary>
    private static int FindVisibleColumnIndex(ScheduleDefinition def, ScheduleFieldId targetFieldId)
    {
        var fieldOrder = def.GetFieldOrder();
        int visIdx = 0;
        foreach (var fid in fieldOrder)
        {
            var f = def.GetField(fid);
            if (f == null || f.IsHidden)
                continue;
            // Compared by IntegerValue so IDs obtained from separate calls still match.
            if (fid.IntegerValue == targetFieldId.IntegerValue) return visIdx;
            visIdx++;
        }
        return -1;
    }

    /// <summary>
    /// Like FindVisibleColumnIndex but keys on the parameter ID rather
    /// than the FieldId. This overload lets callers check the ElementId
    /// column's display state BEFORE EnsureFieldVisibleByParameterId has a
    /// chance to mutate it — so the caller can restore the original visibility.
    /// </summary>
    private static int FindIdParamVisibleColumnIndex(ScheduleDefinition def, ElementId parameterId)
    {
        // Same counting as FindVisibleColumnIndex, but matching the field's parameter ID, which is
        // known before any field ID exists for it.
        var fieldOrder = def.GetFieldOrder();
        int visIdx = 0;
        foreach (var fid in fieldOrder)
        {
            var f = def.GetField(fid);
            if (f == null || f.IsHidden)
                continue;
            if (f.ParameterId != null && f.ParameterId == parameterId) return visIdx;
            visIdx++;
        }
        return -1;
    }


    /// <summary>
    /// Convenience overload that pulls <c>Definition.GetSortGroupFields()</c>
    /// from the supplied schedule.
    /// </summary>
    private static void CaptureAndLogSortSettings(ViewSchedule schedule, Table table)
    {
        if (schedule?.Definition == null || table == null)
            return;
        CaptureAndLogSortSettings(SnapshotSortSettings(schedule.Definition), table, schedule.Name);
    }

    /// <summary>
    /// Store the sort/group field list into <paramref name="table"/>.RetrievedSortSettings
    /// as a structured dataset, and also emit a per-field trace via ArcLogger.Action.
    /// Logging uses scalar properties only.
    ///
    /// The list is reset on entry so the call is idempotent — the caller can
    /// always invoke this once per Execute without worrying about duplicates.
    /// </summary>
    private static void CaptureAndLogSortSettings(
        IList<ScheduleSortSetting>? settings,
        Table table,
        string scheduleName)
    {
        // With no table there is nowhere to store the snapshot, so nothing is logged either.
        if (table == null)
            return;

        // Copied into a new list, so later edits to the passed-in list do not change what the
        // table holds.
        table.RetrievedSortSettings = settings != null
            ? new List<ScheduleSortSetting>(settings)
            : new List<ScheduleSortSetting>();

        if (table.RetrievedSortSettings.Count == 0)
        {
            AlnoRex.Utils.ArcLogger.Action($"Flow export sort retrieval: schedule '{scheduleName}' has no sort/group fields.");
            return;
        }

        AlnoRex.Utils.ArcLogger.Action(
            $"Flow export sort retrieval: schedule '{scheduleName}' sort/group fields count = {table.RetrievedSortSettings.Count}.");

        // Logged in Position order; Position comes from the original sort list, so gaps can appear
        // where a sort field was skipped.
        foreach (var setting in table.RetrievedSortSettings.OrderBy(s => s.Position))
        {
            // Fields of type ElementType are reported as Type parameters and every other field
            // type as Instance.
            string kind = setting.FieldType == ScheduleFieldType.ElementType
                ? "Type"
                : "Instance";

            AlnoRex.Utils.ArcLogger.Action(
                $"Flow export sort field #{setting.Position}: " +
                $"name='{setting.FieldName}', heading='{setting.ColumnHeading}', " +
                $"parameterId={setting.ParameterId?.Value ?? -1}, " +
                $"fieldType={setting.FieldType}, parameterKind={kind}, " +
                $"order={(setting.Descending ? "DESC" : "ASC")}.");
        }
    }

    // ------------------------------------------------------------------
    // Type-export-only schedule transformation
    // ------------------------------------------------------------------

    private void AddAndSortByFamilyAndType(ViewSchedule schedule, IList<ScheduleSortSetting>? preferredSortSettings)
    {
        try
        {
            var definition = schedule.Definition;
            if (definition == null)
                return;

            // Detects existing family and type columns by parameter ID or by heading text; fields
            // are added only when detection finds nothing.
            TypeExportIdentityLayout layout = ResolveTypeExportLayout(schedule);

            var familyFieldId = layout.FamilyField?.FieldId
                ?? EnsureFieldByAnyParameterId(definition, GetFamilyCandidateParameterIds(), makeVisible: true);
            var typeFieldId = layout.TypeField?.FieldId
                ?? EnsureFieldByAnyParameterId(definition, GetTypeCandidateParameterIds(), makeVisible: true);

            if (familyFieldId == null || typeFieldId == null)
            {
                AlnoRex.Utils.ArcLogger.Warn("Type export temp schedule: unable to resolve mandatory Family/Type identity layout.");
                return;
            }

            // One combined Family and Type field can serve both roles; it is then placed once.
            bool separateTypeField = typeFieldId != familyFieldId;
            // Both fields are moved to the front: family first, then type. A field that plays both
            // roles is inserted once at position 0.
            var order = definition.GetFieldOrder();
            order.Remove(familyFieldId);
            order.Remove(typeFieldId);
            order.Insert(0, familyFieldId);
            if (separateTypeField)
                order.Insert(1, typeFieldId);
            definition.SetFieldOrder(order);

            // Any user sort is dropped here, so the preferred settings passed in are not applied;
            // only Family and Type, both ascending, drive the grouping.
            definition.ClearSortGroupFields();
            // These become the only sort/group fields, so turning itemization off in Execute
            // collapses rows to one per distinct family/type value.
            definition.AddSortGroupField(new ScheduleSortGroupField(familyFieldId, ScheduleSortOrder.Ascending));
            if (separateTypeField)
                definition.AddSortGroupField(new ScheduleSortGroupField(typeFieldId, ScheduleSortOrder.Ascending));

            AlnoRex.Utils.ArcLogger.Action(
                $"Type export temp identity layout: hasFamily={layout.HasFamilyColumn}, hasType={layout.HasTypeColumn}, " +
                $"injectFamily={layout.InjectFamily}, injectType={layout.InjectType}. " +
                "Group/sort => C:Family, D:Type.");
        }
        catch (Exception ex)
        {
            // Any exception leaves the copy partly changed; it is only logged so that Execute can
            // still read the body.
            AlnoRex.Utils.ArcLogger.Warn(
                $"AddAndSortByFamilyAndType skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns an empty layout, with both flags false, when the schedule or its definition is null.
    /// </summary>
    private static TypeExportIdentityLayout ResolveTypeExportLayout(ViewSchedule schedule)
    {
        var definition = schedule?.Definition;
        if (definition == null)
            return new TypeExportIdentityLayout();

        ScheduleField? detectedFamilyField = null;
        ScheduleField? detectedTypeField = null;

        // The first matching field wins for each role, except that a Type field matched by its
        // parameter ID replaces one matched only by text. A single field can satisfy both checks; for
        // example, a heading containing "family type" matches both.
        for (int i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (field == null)
                continue;

            // The first field passing the family check is kept; later family matches are ignored.
            if (detectedFamilyField == null && IsFamilyIdentityField(field))
                detectedFamilyField = field;

            // A later field matched by parameter ID replaces a type field matched only by name or
            // heading text, but never the other way round.
            if (IsTypeIdentityField(field) &&
                (detectedTypeField == null || (IsTypeParameterField(field) && !IsTypeParameterField(detectedTypeField))))
                detectedTypeField = field;

            // The scan stops early only once the type role is held by a parameter-ID match,
            // because only that match can no longer be replaced.
            if (detectedFamilyField != null && detectedTypeField != null && IsTypeParameterField(detectedTypeField))
                break;
        }

        bool hasFamily = detectedFamilyField != null;
        bool hasType = detectedTypeField != null;

        return new TypeExportIdentityLayout
        {
            HasFamilyColumn = hasFamily,
            HasTypeColumn = hasType,
            FamilyField = detectedFamilyField,
            TypeField = detectedTypeField,
            InjectFamily = !hasFamily,
            InjectType = !hasType
        };
    }

    /// <summary>
    /// Result of ResolveTypeExportLayout: the field detected for each role, or null, plus flags
    /// derived from that.
    /// </summary>
    private sealed class TypeExportIdentityLayout
    {
        public bool HasFamilyColumn { get; set; }
        public bool HasTypeColumn { get; set; }
        public ScheduleField? FamilyField { get; set; }
        public ScheduleField? TypeField { get; set; }
        public bool InjectFamily { get; set; }
        public bool InjectType { get; set; }
    }

    /// <summary>
    /// Tried in this order by EnsureFieldByAnyParameterId when no family field was detected.
    /// </summary>
    private static IEnumerable<ElementId> GetFamilyCandidateParameterIds()
    {
        yield return new ElementId((BuiltInParameter)(-1002051L));
        yield return new ElementId((BuiltInParameter)(-1002002L));
    }

    /// <summary>
    /// Tried in this order by EnsureFieldByAnyParameterId when no type field was detected.
    /// </summary>
    private static IEnumerable<ElementId> GetTypeCandidateParameterIds()
    {
        yield return new ElementId((BuiltInParameter)(-1002001L));
        yield return new ElementId((BuiltInParameter)(-1002050L));
        yield return new ElementId((BuiltInParameter)(-1002001L));
    }

    /// <summary>
    /// Returns the first candidate that resolves to a field; a candidate with neither an existing
    /// field nor a schedulable field is skipped, and null means none resolved.
    /// </summary>
    private static ScheduleFieldId? EnsureFieldByAnyParameterId(
        ScheduleDefinition definition,
        IEnumerable<ElementId>? candidates,
        bool makeVisible)
    {
        if (definition == null || candidates == null)
            return null;

        foreach (var candidate in candidates)
        {
            var fieldId = EnsureFieldByParameterId(definition, candidate, makeVisible);
            if (fieldId != null)
                return fieldId;
        }

        return null;
    }

    private static bool IsFamilyIdentityField(ScheduleField field)
    {
        if (field == null)
            return false;

        // A field with no parameter ID gets long.MaxValue, which matches none of the listed IDs,
        // so only the text test below can accept it.
        long paramValue = field.ParameterId?.Value ?? long.MaxValue;
        if (paramValue == -1002051L || paramValue == -1002002L || paramValue == -1002002L)
        {
            return true;
        }

        // Name and heading are joined so a match in either one counts, compared without regard to
        // case.
        var label = (field.GetName() ?? string.Empty) + " " + (field.ColumnHeading ?? string.Empty);
        return label.IndexOf("family", StringComparison.OrdinalIgnoreCase) >= 0 ||
               label.IndexOf("čeled", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsTypeIdentityField(ScheduleField field)
    {
        if (field == null)
            return false;

        // Same fallback as IsFamilyIdentityField: a null parameter ID can only pass the text test.
        long paramValue = field.ParameterId?.Value ?? long.MaxValue;
        if (paramValue == -1002001L || paramValue == -1002050L || paramValue == -1002001L ||
            paramValue == -1002050L)
        {
            return true;
        }

        var label = (field.GetName() ?? string.Empty) + " " + (field.ColumnHeading ?? string.Empty);
        return label.IndexOf("type", StringComparison.OrdinalIgnoreCase) >= 0 ||
               label.IndexOf("typ", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Stricter than IsTypeIdentityField: only the parameter-ID match counts, and it decides which
    /// type field ResolveTypeExportLayout prefers.
    /// </summary>
    private static bool IsTypeParameterField(ScheduleField field)
    {
        long paramValue = field?.ParameterId?.Value ?? long.MaxValue;
        return paramValue == -1002001L || paramValue == -1002050L;
    }

    /// <summary>
    /// Snapshot the schedule's sort / group field list into a structured
    /// dataset (List of ScheduleSortSetting). Surfaces an empty list when the
    /// schedule has no sort groups, so callers can uniformly serialize without
    /// special-casing the null/empty case.
    /// </summary>
    private static IList<ScheduleSortSetting> SnapshotSortSettings(ScheduleDefinition? definition)
    {
        // An empty list, not null, is returned for a missing definition or an empty sort list.
        var result = new List<ScheduleSortSetting>();
        if (definition == null)
            return result;

        IList<ScheduleSortGroupField>? existingSortGroups = definition.GetSortGroupFields();
        if (existingSortGroups == null || existingSortGroups.Count == 0)
            return result;

        for (int i = 0; i < existingSortGroups.Count; i++)
        {
            var sortField = existingSortGroups[i];
            // Sort entries whose field cannot be resolved are skipped, but Position still uses the
            // original index, so 3 entries with the second unresolved give positions 1 and 3.
            var fieldDef = definition.GetField(sortField.FieldId);
            if (fieldDef == null)
                continue;

            result.Add(new ScheduleSortSetting
            {
                Position = i + 1,
                FieldId = sortField.FieldId.IntegerValue,
                ParameterId = fieldDef.ParameterId,
                FieldName = fieldDef.GetName() ?? string.Empty,
                ColumnHeading = fieldDef.ColumnHeading ?? string.Empty,
                FieldType = fieldDef.FieldType,
                Descending = sortField.SortOrder == ScheduleSortOrder.Descending
            });
        }

        return result;
    }

    private static bool TryApplyPreferredSort(
        ScheduleDefinition definition,
        IList<ScheduleSortSetting>? preferredSortSettings)
    {
        if (definition == null || preferredSortSettings == null || preferredSortSettings.Count == 0)
            return false;

        var ordered = preferredSortSettings
            .OrderBy(setting => setting.Position)
            .ToList();

        List<ScheduleSortGroupField> appliedFields = new List<ScheduleSortGroupField>();
        foreach (var setting in ordered)
        {
            var fieldId = ResolveSortFieldId(definition, setting);
            if (fieldId == null)
                continue;

            var order = setting.Descending ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending;
            appliedFields.Add(new ScheduleSortGroupField(fieldId, order));
        }

        if (appliedFields.Count == 0)
            return false;

        definition.ClearSortGroupFields();
        foreach (var field in appliedFields)
            definition.AddSortGroupField(field);

        AlnoRex.Utils.ArcLogger.Action(
            $"Type export temp schedule: reapplied preferred sort fields = {appliedFields.Count}.");
        return true;
    }

    private static ScheduleFieldId? ResolveSortFieldId(
        ScheduleDefinition definition,
        ScheduleSortSetting setting)
    {
        if (definition == null || setting == null)
            return null;

        for (int i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (field != null && field.FieldId.IntegerValue == setting.FieldId)
                return field.FieldId;
        }

        if (setting.ParameterId != null && setting.ParameterId != ElementId.InvalidElementId)
        {
            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                var field = definition.GetField(i);
                if (field?.ParameterId != null && field.ParameterId == setting.ParameterId)
                    return field.FieldId;
            }

            var ensured = EnsureFieldVisibleByParameterId(definition, setting.ParameterId);
            if (ensured != null)
                return ensured;
        }

        return null;
    }

    /// <summary>
    /// Same as EnsureFieldByParameterId with makeVisible fixed to true, so an existing hidden field
    /// is unhidden.
    /// </summary>
    private static ScheduleFieldId? EnsureFieldVisibleByParameterId(
        ScheduleDefinition definition,
        ElementId parameterId)
    {
        return EnsureFieldByParameterId(definition, parameterId, makeVisible: true);
    }

    private static ScheduleFieldId? EnsureFieldByParameterId(
        ScheduleDefinition definition,
        ElementId parameterId,
        bool makeVisible)
    {
        // Existing fields take priority over adding a new one, so the call never creates a second
        // field for a parameter already present.
        if (definition == null || parameterId == null)
            return null;

        // Prefer an existing schedule field that already maps to the parameter.
        for (int i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (field?.ParameterId != null && field.ParameterId == parameterId)
            {
                if (makeVisible)
                    field.IsHidden = false;
                return field.FieldId;
            }
        }

        // Otherwise add field from schedulable fields list.
        var schedulable = definition.GetSchedulableFields();
        // Null is returned when the parameter is not schedulable for this schedule, and callers
        // treat that as not found.
        var schedulableField = schedulable?.FirstOrDefault(f => f.ParameterId == parameterId);
        if (schedulableField == null)
            return null;

        var added = definition.AddField(schedulableField);
        // A newly added field is hidden when makeVisible is false, so it can serve for sorting
        // without showing as a column.
        added.IsHidden = !makeVisible;
        return added.FieldId;
    }

    /// <summary>
    /// Reports whether any field maps to the parameter, without changing visibility or adding a
    /// field.
    /// </summary>
    private static bool HasParameterField(ScheduleDefinition definition, ElementId parameterId)
    {
        if (definition == null || parameterId == null)
            return false;

        for (int i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (field?.ParameterId != null && field.ParameterId == parameterId)
                return true;
        }

        return false;
    }
}
