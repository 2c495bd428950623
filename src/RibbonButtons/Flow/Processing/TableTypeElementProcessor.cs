/*
 * Builds a type-level table: it gathers the schedule's instances, reduces them to their distinct
 * element types, orders those types like the schedule body and fills one table element per type.
 * Process sets the _table field first, and GetTypeElements then replaces the table's instance list
 * with the type list. For that reason the per-type cache of visible instances is built beforehand
 * and passed to TableElementProcessor.GetParameters through an aggregation context. The
 * experimental flag reorders instances before types are collected, adds a localized placeholder
 * text to the context and applies the virtual field overlay at the end. Cancellation is polled
 * between stages and for each element.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    /// <summary>
    /// Process type elements (ElementTypes) in Revit
    /// </summary>
    public class TableTypeElementProcessor
    {
        private readonly Document _document;
        private readonly TableElementProcessor _elementProcessor;
        private readonly ScheduleElementOrderingService _scheduleElementOrderingService;
        private readonly VirtualFieldOverlayService _virtualFieldOverlayService;
        /// <summary>
        /// Set at the start of each Process call and read and overwritten by GetTypeElements, so
        /// one instance works on one table at a time.
        /// </summary>
        private Table _table;

        /// <summary>
        /// Create new instance of table element processor
        /// </summary>
        /// <param name="document"> Document </param>
        /// <exception cref="ArgumentNullException"> Throw argument exception if document is null </exception>
        public TableTypeElementProcessor(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document), "Document cannot be null");
            _elementProcessor = new TableElementProcessor(_document);
            _scheduleElementOrderingService = new ScheduleElementOrderingService();
            _virtualFieldOverlayService = new VirtualFieldOverlayService(_document);
        }

        /// <summary>
        /// Proces type elements from Revit
        /// </summary>
        /// <param name="table"> Table </param>
        /// <exception cref="InvalidOperationException"> Throws InvalidOperationException if no types are found!</exception>
        public void Process(
            Table table,
            FlowElementSortMode sortMode,
            bool useExperimentalTypeExportPipeline,
            Action<int, int, string> onElementProcessed = null,
            Func<bool> isCancellationRequested = null)
        {
            if (isCancellationRequested == null)
                isCancellationRequested = () => false;

            _table = table;
            _table.ScheduleMode = FlowScheduleModeDetector.Detect(_table?.RevitSchedule);

            if (isCancellationRequested())
                return;

            // Get revit elements based on schedule category -> instances
            _elementProcessor.GetRevitElements(_table, isCancellationRequested);

            if (isCancellationRequested())
                return;

            // At this point RevitElements still holds instances; GetTypeElements later overwrites
            // it with types, so the cache below has to be built from this list first.
            var instances = _table.RevitElements;

            // Klíč = TypeId, hodnota = viditelné instance konkrétního typu.
            var visibleInstancesByTypeId = BuildVisibleTypeInstanceCache(instances);

            // The count dictionary mirrors the cache, with a null list counted as 0; for example,
            // a type with three visible instances maps to 3.
            TableElementProcessor.TypeExportAggregationContext typeExportAggregationContext =
                new TableElementProcessor.TypeExportAggregationContext
                {
                    // Používá se pro agregační vyhodnocení Level, Offset a další "<varies>" logiky.
                    VisibleInstancesByTypeId = visibleInstancesByTypeId,
                    VisibleInstanceCountByTypeId = visibleInstancesByTypeId.ToDictionary(x => x.Key, x => x.Value?.Count ?? 0)
                };

            if (useExperimentalTypeExportPipeline)
            {
                ArcLogger.Action("[ACTION] Experimental Type Export enabled.");

                // Reordering changes which instance of each type is seen first, and so the order
                // in which GetTypeElements collects types; the cache is rebuilt so each type's
                // instance list follows the new order too.
                instances = _scheduleElementOrderingService.Order(instances, _table.RevitSchedule, sortMode, _document);

                visibleInstancesByTypeId = BuildVisibleTypeInstanceCache(instances);

                int totalVisibleInstances = visibleInstancesByTypeId.Values.Sum(list => list?.Count ?? 0);
                ArcLogger.Action($"[ACTION] Type export visible instance cache built: types={visibleInstancesByTypeId.Count}, instances={totalVisibleInstances}.");

                // A missing stored language falls back to English before the placeholder text is
                // looked up.
                var settings = FlowSettingsStore.GetLanguage() ?? FlowLocale.English;
                var localization = FlowLocalization.Load(settings);
                var variesText = localization.T("export.type.varies", "<varies>");

                // The context is updated in place, so LocalizedVariesValue is set only when the
                // experimental pipeline runs.
                typeExportAggregationContext.VisibleInstancesByTypeId = visibleInstancesByTypeId;
                typeExportAggregationContext.VisibleInstanceCountByTypeId = visibleInstancesByTypeId.ToDictionary(
                    x => x.Key,
                    x => x.Value?.Count ?? 0);
                typeExportAggregationContext.LocalizedVariesValue = variesText;
            }

            // Get types elements by instances
            GetTypeElements(instances, isCancellationRequested);

            if (isCancellationRequested())
                return;

            // Sorting comes before RevitToTableElements so that table elements are created in the
            // final order.
            _table.RevitElements = SortTypeElementsByScheduleBodyOrder(_table.RevitElements, _table);

            if (isCancellationRequested())
                return;

            // Convert Revit type elements to table elements
            _elementProcessor.RevitToTableElements(_table, isCancellationRequested);

            int typeElementsCount = _table.RevitElements.Count;

            // Table elements and type elements are paired by position i, so TableElements must
            // hold one entry per type in the same order.
            for (int i = 0; i < typeElementsCount; i++)
            {
                if (isCancellationRequested())
                    return;

                var revitElement = _table.RevitElements[i];

                // Get type element parameters and set them to table element
                _elementProcessor.GetParameters(_table.TableElements[i], revitElement, _table, i, isCancellationRequested, typeExportAggregationContext);

                // Reports 1-based progress, for example (3, 10, detail) after the third of ten
                // types; elements not reached before a cancellation get no report.
                onElementProcessed?.Invoke(i + 1, typeElementsCount, BuildTypeProgressDetail(revitElement));
            }

            // The overlay runs only after every type's parameters are read; a cancellation inside
            // the loop returns before it.
            if (useExperimentalTypeExportPipeline)
                _virtualFieldOverlayService.ApplyForTypeExport(_table, isCancellationRequested);
        }

        /// <summary>
        /// Groups instances by their type id in input order. Null instances, instances without a
        /// type and types with an id of 0 or less are left out; a missing type maps to -1, so the
        /// same check drops it.
        /// </summary>
        private static Dictionary<long, IList<Element>> BuildVisibleTypeInstanceCache(IList<Element> instances)
        {
            var result = new Dictionary<long, IList<Element>>();

            if (instances == null)
                return result;

            foreach (var instance in instances)
            {
                if (instance == null)
                    continue;

                var type = InstanceToTypeConverter.ToType(instance);
                long typeId = type?.Id?.Value ?? -1;

                if (typeId <= 0)
                    continue;

                if (!result.TryGetValue(typeId, out var list))
                {
                    list = new List<Element>();
                    result[typeId] = list;
                }

                list.Add(instance);
            }

            return result;
        }

        /// <summary>
        /// Formats the progress text as "Family: Name | Id: n" for element types, with placeholder
        /// text for a blank family or name, and as "Name | Id: n" for other elements; a missing id
        /// prints -1.
        /// </summary>
        private static string BuildTypeProgressDetail(Element elementType)
        {
            if (elementType is ElementType revitType)
            {
                string family = string.IsNullOrWhiteSpace(revitType.FamilyName) ? "<bez rodiny>" : revitType.FamilyName;
                string name = string.IsNullOrWhiteSpace(revitType.Name) ? "<bez názvu>" : revitType.Name;
                return $"{family}: {name} | Id: {revitType.Id?.Value ?? -1}";
            }

            if (elementType == null)
                return "Typ: <null>";

            string fallbackName = string.IsNullOrWhiteSpace(elementType.Name) ? "<bez názvu>" : elementType.Name;
            return $"{fallbackName} | Id: {elementType.Id?.Value ?? -1}";
        }

        /// <summary>
        /// Get element types based on revit instances
        /// </summary>
        /// <param name="instances"> Instances </param>
        /// <exception cref="InvalidOperationException"> Throws InvalidOperationException if no types are found!</exception>
        private void GetTypeElements(IList<Element> instances, Func<bool> isCancellationRequested)
        {
            // The ElementId set keeps only the first occurrence of each type, so types come out in
            // the order their first instance appears.
            var seenTypeIds = new HashSet<ElementId>();
            var typeElements = new List<Element>();

            foreach (var instance in instances)
            {
                // Returning here leaves RevitElements holding instances; Process checks
                // cancellation right after this call and stops.
                if (isCancellationRequested())
                    return;

                var elementType = InstanceToTypeConverter.ToType(instance);

                if (elementType is null)
                    continue;

                // Eliminate duplicates
                if (seenTypeIds.Add(elementType.Id))
                    typeElements.Add(elementType);
            }

            // An empty result shows a message box and then throws, so the caller gets both a
            // dialog and an exception.
            if (typeElements.Count == 0)
            {
                MessageBox.Show("No Types found!");
                throw new InvalidOperationException("No Types found!");
            }

            _table.RevitElements = typeElements;
        }

        /// <summary>
        /// Returns types in the order their family and type pair first appears in the schedule
        /// body, followed by any unmatched types in their previous order. For example, body rows
        /// A|1, B|2, A|1 and types B|2, C|3, A|1 give A|1, B|2, C|3. Keys compare
        /// case-insensitively under the current culture.
        /// </summary>
        private static IList<Element> SortTypeElementsByScheduleBodyOrder(IList<Element> elementTypes, Table table)
        {
            if (elementTypes == null || table?.TableBodyData == null || table.TableBodyData.Count == 0)
                return elementTypes ?? new List<Element>();

            // Columns are found by parameter id value; the returned positions are in table.Fields,
            // and ReadRowValue shifts them into body columns.
            int familyIndex = FindColumn(table, -1002002L);
            int typeIndex = FindColumn(table, -1002050L);

            // A missing column (-1) disables sorting.
            if (familyIndex < 0 || typeIndex < 0)
                return elementTypes;

            var scheduleRows = new List<string>();

            foreach (var row in table.TableBodyData)
            {
                if (row == null)
                    continue;

                string family = ReadRowValue(row, familyIndex);
                string type = ReadRowValue(row, typeIndex);
                // Values are joined with "|" to match the FamilyName|Name keys built for types
                // below.
                string key = family + "|" + type;

                if (!string.IsNullOrWhiteSpace(key))
                    scheduleRows.Add(key.Trim());
            }

            if (scheduleRows.Count == 0)
                return elementTypes;

            // Distinct keeps the first occurrence, so a type's position comes from its first body
            // row.
            var orderedKeys = scheduleRows
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var typeDictionary = new Dictionary<string, Element>(StringComparer.CurrentCultureIgnoreCase);

            foreach (var element in elementTypes)
            {
                if (element is not ElementType type)
                    continue;

                string key = (type.FamilyName ?? string.Empty) + "|" + (type.Name ?? string.Empty);

                // When two types share a key, the first one in the input wins and the other is
                // appended later as unmatched.
                if (!typeDictionary.ContainsKey(key))
                    typeDictionary[key] = element;
            }

            var sorted = new List<Element>();

            foreach (var key in orderedKeys)
            {
                if (typeDictionary.TryGetValue(key, out var element))
                    sorted.Add(element);
            }

            // Types with no body row are kept and appended after the matched ones in their input
            // order.
            foreach (var element in elementTypes)
            {
                if (!sorted.Contains(element))
                    sorted.Add(element);
            }

            return sorted;
        }

        /// <summary>
        /// Returns the position of the first field with that parameter id value, or -1 when there
        /// are no fields or none match.
        /// </summary>
        private static int FindColumn(Table table, long parameterIdValue)
        {
            if (table?.Fields == null)
                return -1;

            for (int i = 0; i < table.Fields.Count; i++)
            {
                var field = table.Fields[i];
                if (field?.ParameterId?.Value == parameterIdValue)
                    return i;
            }

            return -1;
        }

        private static string ReadRowValue(IList<string> row, int fieldIndex)
        {
            // Body rows are read two columns past the field position, so field position 0 reads
            // row[2]; an index outside the row yields an empty string.
            int bodyIndex = fieldIndex + 2;

            if (row == null || bodyIndex < 0 || bodyIndex >= row.Count)
                return string.Empty;

            return row[bodyIndex] ?? string.Empty;
        }

    }
}
