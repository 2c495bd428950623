/*
 * Fills the virtual-field columns of an exported schedule Table with the text Revit itself renders
 * for them. Each public entry point duplicates the table's Revit schedule inside a transaction,
 * reshapes the copy so only the needed columns are visible, reads the body cells row by row, and
 * then rolls the transaction back so the document is left unchanged. Apply matches rendered rows
 * to table elements by element and material ID. ApplyForTypeExport matches them by family and type
 * name. Matched values replace the element's parameters at the same field index and are marked
 * read-only. Both entry points accept a cancellation callback, which they poll every 32 rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    internal sealed class VirtualFieldOverlayService
    {
        /// <summary>
        /// One row of the itemized rendering. The IDs are parsed from cells and are -1 when the
        /// column is absent or the text does not parse. ValuesByFieldIndex is keyed by index into
        /// table.Fields, not by schedule column.
        /// </summary>
        private sealed class VirtualOverlayRow
        {
            public long ElementId { get; set; }
            public long MaterialId { get; set; }
            public string IdentityKey { get; set; }
            public IDictionary<int, string> ValuesByFieldIndex { get; set; }
        }

        /// <summary>
        /// One row of the non-itemized rendering. TypeKey is the trimmed family name and type name
        /// joined by BuildTypeKey, and the values are keyed like VirtualOverlayRow's.
        /// </summary>
        private sealed class TypeVirtualOverlayRow
        {
            public string TypeKey { get; set; }
            public IDictionary<int, string> ValuesByFieldIndex { get; set; }
        }

        /// <summary>
        /// Built-in parameter IDs given as raw casts. They are used only to find, or add, the
        /// matching fields on the duplicated schedule.
        /// </summary>
        private const BuiltInParameter ElementIdParameter = (BuiltInParameter)(-1002100);
        private const BuiltInParameter MaterialIdParameter = (BuiltInParameter)(-1002107);
        private const BuiltInParameter FamilyNameParameter = (BuiltInParameter)(-1002002);
        private const BuiltInParameter TypeNameParameter = (BuiltInParameter)(-1002001);

        /// <summary>
        /// Document whose schedules are duplicated and edited, always inside a transaction that is
        /// rolled back. The constructor rejects null.
        /// </summary>
        private readonly Document _document;

        public VirtualFieldOverlayService(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Overwrites virtual-field parameters of table.TableElements in place with text rendered
        /// by an itemized copy of the schedule. It returns early, leaving values as they were, when
        /// there is nothing to do or when cancellation is requested.
        /// </summary>
        public void Apply(Table table, Func<bool> isCancellationRequested)
        {
            if (table?.RevitSchedule == null || table.TableElements == null || table.TableElements.Count == 0)
            {
                return;
            }

            if (isCancellationRequested == null)
            {
                isCancellationRequested = () => false;
            }

            // Only fields from index 2 onward can be overlaid. Fields 0 and 1 are skipped even if
            // they are flagged as virtual.
            var virtualFieldIndexes = table.Fields
                .Select((field, index) => new { field, index })
                .Where(x => x.index >= 2 && x.field?.IsVirtualField == true)
                .Select(x => x.index)
                .ToList();

            if (virtualFieldIndexes.Count == 0)
            {
                return;
            }

            // Because the Revit transaction is rolled back, the rendered rows are the only result
            // that survives the read.
            var renderedRows = ReadRenderedVirtualRows(table, virtualFieldIndexes, isCancellationRequested);
            // Cancellation is checked again here because a cancelled read returns the rows
            // gathered so far, and those must not be applied.
            if (isCancellationRequested() || renderedRows.Count == 0)
            {
                return;
            }

            // Rendered rows are queued per identity key in render order. If element 12345 renders
            // in two rows, the first two table elements with key "12345" take them first-in
            // first-out.
            var renderedQueueByIdentity = renderedRows
                .Where(row => !string.IsNullOrWhiteSpace(row.IdentityKey))
                .GroupBy(row => row.IdentityKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => new Queue<VirtualOverlayRow>(group), StringComparer.Ordinal);
            // Keys of every exported element. They decide which rendered rows no element can claim
            // by key.
            var exportedIdentityKeys = new HashSet<string>(table.TableElements.Select(BuildIdentityKey), StringComparer.Ordinal);
            // Rendered rows with no key, or with a key no exported element has, are handed out in
            // render order to elements that find no keyed match. For example, rendered rows "" and
            // "99" go to the first two elements whose own key has no queue or an emptied queue.
            var fallbackRenderedRows = renderedRows
                .Where(row => string.IsNullOrWhiteSpace(row.IdentityKey) || !exportedIdentityKeys.Contains(row.IdentityKey))
                .ToList();

            int fallbackRenderedIndex = 0;
            for (int i = 0; i < table.TableElements.Count; i++)
            {
                // Cancellation is polled at i = 0, 32, 64 and so on, which bounds the cost of the
                // callback.
                if ((i & 31) == 0 && isCancellationRequested())
                {
                    return;
                }

                var tableElement = table.TableElements[i];
                string identityKey = BuildIdentityKey(tableElement);
                VirtualOverlayRow renderedRow = null;

                // A keyed match is preferred. An element with an empty key, an unknown key, or an
                // exhausted queue falls through to the next fallback row.
                if (!string.IsNullOrWhiteSpace(identityKey)
                    && renderedQueueByIdentity.TryGetValue(identityKey, out var queue)
                    && queue.Count > 0)
                {
                    renderedRow = queue.Dequeue();
                }
                else if (fallbackRenderedIndex < fallbackRenderedRows.Count)
                {
                    renderedRow = fallbackRenderedRows[fallbackRenderedIndex++];
                }

                // When both sources are used up, the element keeps its existing parameter values.
                if (renderedRow == null)
                {
                    continue;
                }

                foreach (var kvp in renderedRow.ValuesByFieldIndex)
                {
                    int fieldIndex = kvp.Key;
                    // Rendered values whose field index falls outside either the field list or
                    // this element's parameter list are dropped, so the assignment below cannot go
                    // out of range.
                    if (fieldIndex < 0 || fieldIndex >= table.Fields.Count || fieldIndex >= tableElement.TableParameters.Count)
                    {
                        continue;
                    }

                    // The rendered text is converted using the field's definition and replaces the
                    // whole parameter at that index. It is marked read-only because it comes from
                    // the schedule, not from an editable element value.
                    var tableParameter = ParameterConverter.ToTableParameter(kvp.Value, table.Fields[fieldIndex]);
                    tableParameter.IsReadOnly = true;
                    tableElement.TableParameters[fieldIndex] = tableParameter;
                }
            }

            // The log line is written only when the loop finishes. Any cancellation inside the
            // loop returns before reaching it.
            ArcLogger.Action($"Hybrid export virtual overlay: schedule='{table.Name}', rows={table.TableElements.Count}, virtualFields={virtualFieldIndexes.Count}.");
        }

        /// <summary>
        /// Type-export counterpart of Apply. It reads a non-itemized copy of the schedule and
        /// matches each row to the ElementType elements by family and type name instead of by ID.
        /// </summary>
        public void ApplyForTypeExport(Table table, Func<bool> isCancellationRequested)
        {
            if (table?.RevitSchedule == null || table.TableElements == null || table.TableElements.Count == 0)
            {
                return;
            }

            if (isCancellationRequested == null)
            {
                isCancellationRequested = () => false;
            }

            var virtualFieldIndexes = table.Fields
                .Select((field, index) => new { field, index })
                .Where(x => x.index >= 2 && x.field?.IsVirtualField == true)
                .Select(x => x.index)
                .ToList();

            if (virtualFieldIndexes.Count == 0)
            {
                return;
            }

            var renderedTypeRows = ReadRenderedVirtualTypeRows(table, virtualFieldIndexes, isCancellationRequested);
            if (isCancellationRequested() || renderedTypeRows.Count == 0)
            {
                return;
            }

            // Type keys are grouped case-insensitively, so "Wall A|Type 1" and "wall a|type 1"
            // share one queue. Rows with a blank key are dropped, though BuildTypeKey always
            // returns at least "|".
            var queueByTypeKey = renderedTypeRows
                .Where(row => !string.IsNullOrWhiteSpace(row.TypeKey))
                .GroupBy(row => row.TypeKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => new Queue<TypeVirtualOverlayRow>(group), StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < table.TableElements.Count; i++)
            {
                if ((i & 31) == 0 && isCancellationRequested())
                {
                    return;
                }

                // Elements that are not element types are skipped and keep their values.
                if (!(table.TableElements[i]?.RevitElement is ElementType elementType))
                {
                    continue;
                }

                // The key is built the same way as the rendered keys, so whitespace around the
                // names does not prevent a match.
                string typeKey = BuildTypeKey(elementType.FamilyName, elementType.Name);
                // There is no fallback here, unlike Apply. An element with no remaining rendered
                // row for its key is left unchanged.
                if (!queueByTypeKey.TryGetValue(typeKey, out var queue) || queue.Count == 0)
                {
                    continue;
                }

                var renderedRow = queue.Dequeue();
                foreach (var kvp in renderedRow.ValuesByFieldIndex)
                {
                    int fieldIndex = kvp.Key;
                    if (fieldIndex < 0 || fieldIndex >= table.Fields.Count || fieldIndex >= table.TableElements[i].TableParameters.Count)
                    {
                        continue;
                    }

                    var tableParameter = ParameterConverter.ToTableParameter(kvp.Value, table.Fields[fieldIndex]);
                    tableParameter.IsReadOnly = true;
                    table.TableElements[i].TableParameters[fieldIndex] = tableParameter;
                }
            }

            ArcLogger.Action($"Hybrid type export virtual overlay: schedule='{table.Name}', rows={table.TableElements.Count}, virtualFields={virtualFieldIndexes.Count}.");
        }

        /// <summary>
        /// Renders an itemized duplicate of the schedule and reads one VirtualOverlayRow per body
        /// row. It returns an empty list if the duplicate cannot be obtained, and a partial list if
        /// cancelled. In every case the duplicate is discarded by rolling back.
        /// </summary>
        private List<VirtualOverlayRow> ReadRenderedVirtualRows(Table table, IList<int> virtualFieldIndexes, Func<bool> isCancellationRequested)
        {
            var rows = new List<VirtualOverlayRow>();

            using (var renderTransaction = new Transaction(_document, "Flow hybrid virtual field overlay"))
            {
                renderTransaction.Start();

                // The duplicate is created inside the transaction, so the rollback removes it
                // together with every definition change made below.
                ElementId duplicateId = table.RevitSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                var duplicatedSchedule = _document.GetElement(duplicateId) as ViewSchedule;
                if (duplicatedSchedule == null)
                {
                    renderTransaction.RollBack();
                    return rows;
                }

                try
                {
                    // Itemizing gives one row per element instance. Headers, title and grand total
                    // are switched off so that body rows are read as data starting at row 0.
                    var definition = duplicatedSchedule.Definition;
                    definition.IsItemized = true;
                    definition.ShowGrandTotal = false;
                    definition.ShowHeaders = false;
                    definition.ShowTitle = false;

                    // Fields kept visible are the virtual fields, the ID fields and the sort/group
                    // fields. Virtual fields are matched by comparing table.Fields[].Id with each
                    // schedule field's integer ID.
                    var requiredFieldIds = new HashSet<int>(virtualFieldIndexes.Select(index => table.Fields[index].Id));

                    // The element ID field is shown, or added if the schedule lacks it, so each
                    // rendered row can be tied back to an element.
                    var idField = EnsureFieldVisibleByParameterId(definition, new ElementId(ElementIdParameter));
                    if (idField != null)
                    {
                        requiredFieldIds.Add(idField.IntegerValue);
                    }

                    // Material takeoffs list an element once per material, so the material ID is
                    // also needed to tell those rows apart.
                    if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
                    {
                        var materialIdField = EnsureFieldVisibleByParameterId(definition, new ElementId(MaterialIdParameter));
                        if (materialIdField != null)
                        {
                            requiredFieldIds.Add(materialIdField.IntegerValue);
                        }
                    }

                    // Sort/group fields stay visible and take up columns. This is why columns are
                    // mapped only after the hiding pass below.
                    var sortFields = definition.GetSortGroupFields();
                    if (sortFields != null)
                    {
                        foreach (var sortField in sortFields)
                        {
                            requiredFieldIds.Add(sortField.FieldId.IntegerValue);
                        }
                    }

                    // Every field outside the required set is hidden, which shrinks the grid to
                    // just the columns read below.
                    int fieldCount = definition.GetFieldCount();
                    for (int i = 0; i < fieldCount; i++)
                    {
                        var scheduleField = definition.GetField(i);
                        if (scheduleField != null)
                        {
                            scheduleField.IsHidden = !requiredFieldIds.Contains(scheduleField.FieldId.IntegerValue);
                        }
                    }

                    // Maps a field ID to its visible column. An ID field that could not be added
                    // or shown leaves its column at -1, and every row's ID then parses as -1.
                    var visibleColumnByFieldId = BuildVisibleColumnsByFieldId(definition);
                    int idColumn = idField != null && visibleColumnByFieldId.TryGetValue(idField.IntegerValue, out var foundIdColumn)
                        ? foundIdColumn
                        : -1;
                    int materialIdColumn = -1;
                    if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
                    {
                        var materialField = FindFieldByParameterId(definition, new ElementId(MaterialIdParameter));
                        if (materialField != null && visibleColumnByFieldId.TryGetValue(materialField.FieldId.IntegerValue, out int foundMaterialColumn))
                        {
                            materialIdColumn = foundMaterialColumn;
                        }
                    }

                    var tableData = duplicatedSchedule.GetTableData();
                    var body = tableData.GetSectionData(SectionType.Body);
                    int rowCount = body.NumberOfRows;
                    for (int row = 0; row < rowCount; row++)
                    {
                        // A return here still runs the finally block, so the duplicate is rolled
                        // back before the partial rows reach the caller.
                        if ((row & 31) == 0 && isCancellationRequested())
                        {
                            return rows;
                        }

                        // A missing or non-numeric cell gives -1, and BuildIdentityKey turns that
                        // into an empty key, so the row can only be used as a fallback.
                        long elementId = idColumn >= 0 ? ParseLong(duplicatedSchedule.GetCellText(SectionType.Body, row, idColumn)) : -1;
                        long materialId = materialIdColumn >= 0 ? ParseLong(duplicatedSchedule.GetCellText(SectionType.Body, row, materialIdColumn)) : -1;

                        var valuesByFieldIndex = new Dictionary<int, string>();
                        // A virtual field with no visible column, for example one absent from the
                        // duplicate, gets no entry. The element then keeps its own value for that
                        // field.
                        foreach (int fieldIndex in virtualFieldIndexes)
                        {
                            int fieldId = table.Fields[fieldIndex].Id;
                            if (visibleColumnByFieldId.TryGetValue(fieldId, out int column))
                            {
                                valuesByFieldIndex[fieldIndex] = duplicatedSchedule.GetCellText(SectionType.Body, row, column) ?? string.Empty;
                            }
                        }

                        rows.Add(new VirtualOverlayRow
                        {
                            ElementId = elementId,
                            MaterialId = materialId,
                            IdentityKey = BuildIdentityKey(elementId, materialId),
                            ValuesByFieldIndex = valuesByFieldIndex
                        });
                    }
                }
                finally
                {
                    // Rolling back, not committing, is what keeps the duplicate schedule out of
                    // the document.
                    renderTransaction.RollBack();
                }
            }

            return rows;
        }

        /// <summary>
        /// Assigns consecutive column numbers to non-hidden fields in display order. For the order
        /// [A hidden, B, C], the result is B→0 and C→1.
        /// </summary>
        private static Dictionary<int, int> BuildVisibleColumnsByFieldId(ScheduleDefinition definition)
        {
            var result = new Dictionary<int, int>();
            int visibleColumn = 0;
            var order = definition.GetFieldOrder();
            foreach (var fieldId in order)
            {
                var field = definition.GetField(fieldId);
                if (field == null || field.IsHidden)
                {
                    continue;
                }

                result[field.FieldId.IntegerValue] = visibleColumn;
                visibleColumn++;
            }

            return result;
        }

        /// <summary>
        /// Returns the first field whose parameter ID equals parameterId, or null. It only searches
        /// fields already on the schedule.
        /// </summary>
        private static ScheduleField FindFieldByParameterId(ScheduleDefinition definition, ElementId parameterId)
        {
            if (definition == null || parameterId == null)
            {
                return null;
            }

            int fieldCount = definition.GetFieldCount();
            for (int i = 0; i < fieldCount; i++)
            {
                var field = definition.GetField(i);
                if (field?.ParameterId != null && field.ParameterId == parameterId)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes a field for the parameter visible. It unhides an existing field, or otherwise adds
        /// one from the schedulable fields. It returns null when neither is possible, and callers
        /// treat that as a missing column.
        /// </summary>
        private static ScheduleFieldId EnsureFieldVisibleByParameterId(ScheduleDefinition definition, ElementId parameterId)
        {
            if (definition == null || parameterId == null)
            {
                return null;
            }

            var existing = FindFieldByParameterId(definition, parameterId);
            if (existing != null)
            {
                existing.IsHidden = false;
                return existing.FieldId;
            }

            // Adding a field changes only the duplicated schedule, which is later rolled back.
            var sourceField = definition.GetSchedulableFields()?.FirstOrDefault(field => field.ParameterId == parameterId);
            if (sourceField == null)
            {
                return null;
            }

            var scheduleField = definition.AddField(sourceField);
            scheduleField.IsHidden = false;
            return scheduleField.FieldId;
        }

        /// <summary>
        /// Key for an exported element. RowIdentity, when present, supplies both element and
        /// material IDs. Otherwise only ElementId is used. Missing IDs become -1.
        /// </summary>
        private static string BuildIdentityKey(TableElement tableElement)
        {
            if (tableElement?.RowIdentity != null)
            {
                return BuildIdentityKey(
                    tableElement.RowIdentity.ElementId?.Value ?? -1L,
                    tableElement.RowIdentity.MaterialElementId?.Value ?? -1L);
            }

            return BuildIdentityKey(tableElement?.ElementId?.Value ?? -1L, -1L);
        }

        /// <summary>
        /// Builds a key from the IDs. Element 12345 with material 0 or -1 gives "12345", with
        /// material 67 gives "12345:67", and any element ID of 0 or less gives the empty string.
        /// </summary>
        private static string BuildIdentityKey(long elementId, long materialId)
        {
            if (elementId <= 0)
            {
                return string.Empty;
            }

            if (materialId <= 0)
            {
                return elementId.ToString(CultureInfo.InvariantCulture);
            }

            return elementId.ToString(CultureInfo.InvariantCulture) + ":" + materialId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant-culture integer parse. Blank, null, or non-numeric text gives -1.
        /// </summary>
        private static long ParseLong(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                ? parsed
                : -1;
        }

        /// <summary>
        /// Renders a non-itemized duplicate of the schedule and reads one TypeVirtualOverlayRow per
        /// body row, keyed by family and type name. Rollback and cancellation behave as in
        /// ReadRenderedVirtualRows.
        /// </summary>
        private List<TypeVirtualOverlayRow> ReadRenderedVirtualTypeRows(Table table, IList<int> virtualFieldIndexes, Func<bool> isCancellationRequested)
        {
            var rows = new List<TypeVirtualOverlayRow>();

            using (var renderTransaction = new Transaction(_document, "Flow hybrid type virtual field overlay"))
            {
                renderTransaction.Start();

                ElementId duplicateId = table.RevitSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                var duplicatedSchedule = _document.GetElement(duplicateId) as ViewSchedule;
                if (duplicatedSchedule == null)
                {
                    renderTransaction.RollBack();
                    return rows;
                }

                try
                {
                    var definition = duplicatedSchedule.Definition;
                    // Itemizing is turned off, so instances of the same type can collapse into one
                    // rendered row instead of one per instance.
                    definition.IsItemized = false;
                    definition.ShowGrandTotal = false;
                    definition.ShowHeaders = false;
                    definition.ShowTitle = false;

                    var requiredFieldIds = new HashSet<int>(virtualFieldIndexes.Select(index => table.Fields[index].Id));

                    var familyNameField = EnsureFieldVisibleByParameterId(definition, new ElementId(FamilyNameParameter));
                    var typeNameField = EnsureFieldVisibleByParameterId(definition, new ElementId(TypeNameParameter));

                    if (familyNameField != null)
                    {
                        requiredFieldIds.Add(familyNameField.IntegerValue);
                    }

                    if (typeNameField != null)
                    {
                        requiredFieldIds.Add(typeNameField.IntegerValue);
                    }

                    var sortFields = definition.GetSortGroupFields();
                    if (sortFields != null)
                    {
                        foreach (var sortField in sortFields)
                        {
                            requiredFieldIds.Add(sortField.FieldId.IntegerValue);
                        }
                    }

                    int fieldCount = definition.GetFieldCount();
                    for (int i = 0; i < fieldCount; i++)
                    {
                        var scheduleField = definition.GetField(i);
                        if (scheduleField != null)
                        {
                            scheduleField.IsHidden = !requiredFieldIds.Contains(scheduleField.FieldId.IntegerValue);
                        }
                    }

                    var visibleColumnByFieldId = BuildVisibleColumnsByFieldId(definition);
                    int familyColumn = familyNameField != null && visibleColumnByFieldId.TryGetValue(familyNameField.IntegerValue, out int foundFamilyColumn)
                        ? foundFamilyColumn
                        : -1;
                    int typeColumn = typeNameField != null && visibleColumnByFieldId.TryGetValue(typeNameField.IntegerValue, out int foundTypeColumn)
                        ? foundTypeColumn
                        : -1;

                    // Without both name columns no row could be keyed, so nothing is read. The
                    // finally block still rolls back.
                    if (familyColumn < 0 || typeColumn < 0)
                    {
                        return rows;
                    }

                    var tableData = duplicatedSchedule.GetTableData();
                    var body = tableData.GetSectionData(SectionType.Body);
                    int rowCount = body.NumberOfRows;

                    for (int row = 0; row < rowCount; row++)
                    {
                        if ((row & 31) == 0 && isCancellationRequested())
                        {
                            return rows;
                        }

                        // Missing cell text is treated as empty, so a row with a blank family and
                        // type name still gets the key "|".
                        string family = duplicatedSchedule.GetCellText(SectionType.Body, row, familyColumn) ?? string.Empty;
                        string typeName = duplicatedSchedule.GetCellText(SectionType.Body, row, typeColumn) ?? string.Empty;

                        var valuesByFieldIndex = new Dictionary<int, string>();
                        foreach (int fieldIndex in virtualFieldIndexes)
                        {
                            int fieldId = table.Fields[fieldIndex].Id;
                            if (visibleColumnByFieldId.TryGetValue(fieldId, out int column))
                            {
                                valuesByFieldIndex[fieldIndex] = duplicatedSchedule.GetCellText(SectionType.Body, row, column) ?? string.Empty;
                            }
                        }

                        rows.Add(new TypeVirtualOverlayRow
                        {
                            TypeKey = BuildTypeKey(family, typeName),
                            ValuesByFieldIndex = valuesByFieldIndex
                        });
                    }
                }
                finally
                {
                    renderTransaction.RollBack();
                }
            }

            return rows;
        }

        /// <summary>
        /// Joins the trimmed names with "|". For example, " Wall A " and "Type 1" give "Wall A|Type
        /// 1", and null values count as empty.
        /// </summary>
        private static string BuildTypeKey(string family, string typeName)
        {
            string f = (family ?? string.Empty).Trim();
            string t = (typeName ?? string.Empty).Trim();
            return f + "|" + t;
        }
    }
}
