namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using System;
    using System.Collections.Generic;
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.RibbonButtons.Flow.Services;
    using AlnoRex.RibbonButtons.Flow.Settings;
    using AlnoRex.Utils;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Reconstructs the visible row structure of a Revit schedule from the
    /// definition alone: it uses the schedule's grouping and sorting
    /// consistency groups (ScheduleSortGroupField entries) so that two
    /// matching elements collapse into one visible row, exactly as the Revit
    /// schedule grid does. Model-element ordering is deliberately weak
    /// metadata — it NEVER defines row structure.
    /// </summary>
    public sealed class ScheduleGroupingReconstructionEngine
    {
        private readonly Document _document;
        private readonly ScheduleElementOrderingService _orderingService;
        private readonly GroupingKeyBuilder _groupingKeyBuilder;

        public ScheduleGroupingReconstructionEngine(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _orderingService = new ScheduleElementOrderingService();
            _groupingKeyBuilder = new GroupingKeyBuilder();
        }

        /// <summary>
        /// Groups the supplied representative elements by their invariant
        /// grouping-field key. Returned rows follow the order produced by the
        /// element ordering service for the requested sort mode.
        /// </summary>
        public IList<VisibleScheduleRow> Reconstruct(
            Table table,
            IList<Element> elements,
            FlowElementSortMode sortMode,
            Func<bool> isCancellationRequested)
        {
            // A null callback means the work is never cancelled.
            isCancellationRequested = isCancellationRequested ?? (() => false);

            if (table?.RevitSchedule?.Definition == null || elements == null || elements.Count == 0)
            {
                return new List<VisibleScheduleRow>();
            }

            // Order matters, because the visible row index is the position at which a key is first
            // seen in the ordered list.
            IList<Element> orderedElements = _orderingService.Order(elements, table.RevitSchedule, sortMode, _document);
            IList<ScheduleField> groupingFields = ResolveGroupingFields(table.RevitSchedule.Definition);
            bool itemizeEveryInstance = table.RevitSchedule.Definition.IsItemized;
            // Keys are compared ordinally to match the invariant values, so "A" and "a" form
            // different rows.
            var rowsByKey = new Dictionary<string, VisibleScheduleRow>(StringComparer.Ordinal);
            var orderedRows = new List<VisibleScheduleRow>();

            foreach (Element element in orderedElements)
            {
                if (isCancellationRequested())
                {
                    // When cancelled, the method returns the rows built so far. IsGrouped has not
                    // been set on them yet.
                    return orderedRows;
                }

                string groupKey = _groupingKeyBuilder.Build(element, groupingFields, _document);
                if (itemizeEveryInstance || !rowsByKey.TryGetValue(groupKey, out VisibleScheduleRow row))
                {
                    row = new VisibleScheduleRow
                    {
                        VisibleRowIndex = orderedRows.Count,
                        GroupingKey = groupKey
                    };
                    rowsByKey[groupKey] = row;
                    orderedRows.Add(row);
                }

                // A null element still creates or joins its row, because an empty key is built for
                // it, but it is not added to the row's element lists.
                if (element != null)
                {
                    row.Elements.Add(element);
                }

                if (element?.Id != null)
                {
                    row.ElementIds.Add(element.Id);
                }
            }

            foreach (VisibleScheduleRow row in orderedRows)
            {
                // A row counts as grouped only when it holds more than one element id.
                row.IsGrouped = row.ElementIds.Count > 1;
                ArcLogger.Action($"Grouping reconstruction: groupKey='{row.GroupingKey}' elements={row.ElementIds.Count}.");
            }

            return orderedRows;
        }

        private static IList<ScheduleField> ResolveGroupingFields(ScheduleDefinition definition)
        {
            var fields = new List<ScheduleField>();
            if (definition == null)
            {
                return fields;
            }

            // Field ids are deduplicated, so a sort/group field that is also visible adds only one
            // fragment.
            var seenFieldIds = new HashSet<int>();

            // 1. Sorting/grouping consistency groups define which fields the
            //    schedule itself uses to group rows — the strongest signal.
            IList<ScheduleSortGroupField> sortGroupFields = definition.GetSortGroupFields();
            if (sortGroupFields != null && sortGroupFields.Count > 0)
            {
                foreach (ScheduleSortGroupField sgField in sortGroupFields)
                {
                    ScheduleField field = definition.GetField(sgField.FieldId);
                    // A sort field that is hidden is still included. Only the second pass skips
                    // hidden fields.
                    if (field == null || !seenFieldIds.Add(sgField.FieldId.IntegerValue))
                    {
                        continue;
                    }

                    fields.Add(field);
                    ArcLogger.Action($"Grouping field: id={sgField.FieldId.IntegerValue}, hidden={field.IsHidden}, sort={(sgField.SortOrder == ScheduleSortOrder.Descending ? "DESC" : "ASC")}, showBlankLine={sgField.ShowBlankLine}, showFooter={sgField.ShowFooter}.");
                }
            }

            // 2. Every remaining visible column also takes part in the key,
            //    since the Revit schedule grid only collapses elements whose
            //    visible values all match.
            int fieldCount = definition.GetFieldCount();
            for (int i = 0; i < fieldCount; i++)
            {
                ScheduleField field = definition.GetField(i);
                // Excluded field types add no fragment, so elements that differ only in those
                // columns are merged into one row.
                if (field == null || field.IsHidden || IsVirtualGroupingExcluded(field.FieldType))
                {
                    continue;
                }

                int fieldId = definition.GetFieldId(i).IntegerValue;
                if (seenFieldIds.Add(fieldId))
                {
                    fields.Add(field);
                }
            }

            return fields;
        }

        /// <summary>
        /// This exclusion applies only to the column pass. Sort/group fields of these types are
        /// still keyed, and can give an empty fragment.
        /// </summary>
        private static bool IsVirtualGroupingExcluded(ScheduleFieldType fieldType)
        {
            // Virtual/derived/Title-on-Sheet fields are not guaranteed to be
            // physically resolvable as element parameters, so the
            // field-based grouping skips them. The real Revit grouping
            // consistency group path never skips anything.
            return fieldType == ScheduleFieldType.CombinedParameter ||
                   fieldType == ScheduleFieldType.Percentage ||
                   fieldType == ScheduleFieldType.Formula ||
                   fieldType == ScheduleFieldType.Count ||
                   fieldType == ScheduleFieldType.Material ||
                   fieldType == ScheduleFieldType.MaterialQuantity ||
                   fieldType == ScheduleFieldType.MaterialLayerFunction ||
                   fieldType == ScheduleFieldType.ViewBased ||
                   fieldType == ScheduleFieldType.Title;
        }
    }
}
