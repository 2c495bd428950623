/*
 * Builds the rows of a Flow Table from a Revit schedule view. It collects the view's non-type
 * elements, orders them, wraps each in a TableElement and fills one TableElementParameter per
 * field from the element, its type, a material or a computed area or volume. Process drives the
 * normal path and switches to one row per element-material pair when the schedule is a material
 * takeoff, while ProcessMaterialExportAggregated collapses those pairs into one row per material.
 * The Table is the shared state: methods replace or append to its index-aligned RevitElements and
 * TableElements lists and rewrite each TableField's ParameterSource and ValueKind from sample
 * elements, so later rows see the classification left by earlier ones. An optional
 * TypeExportAggregationContext lets type rows take values aggregated over their visible instances.
 * Cancellation is polled through a delegate at fixed intervals, and a cancelled run returns with
 * the table only partly filled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;

// ReSharper disable HeapView.DelegateAllocation
namespace AlnoRex.RibbonButtons.Flow.Processing
{
    /// <summary>
    /// Processes a generic Table from elements.
    /// </summary>
    public class TableElementProcessor
    {
        /// <summary>
        /// Ids of built-in parameters and a category that get special handling. They are compared
        /// against each field's ParameterId.Value or an element's Category.Id.Value, never looked
        /// up by name.
        /// </summary>
        private const long FamilyAndTypeParameterId = -1002052L;
        private const long FamilyParameterId = -1002051L;
        private const long TypeParameterId = -1002050L;
        private const long FamilyNameParameterId = -1002002L;
        private const long TypeCategoryParameterId = -1002053L;
        private const long MaterialNameParameterId = -1140355L;
        private const long MaterialsCategoryId = -2000700L;

        /// <summary>
        /// Document every collector, GetElement call and unit format in this class reads from; the
        /// constructor rejects null, so later code does not check it.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Orders the collected elements in Process and ProcessMaterialExportAggregated according
        /// to the schedule and the chosen sort mode.
        /// </summary>
        private readonly ScheduleElementOrderingService _scheduleElementOrderingService;
        /// <summary>
        /// Optional language override for the varies text; null means the saved Flow language is
        /// used, then English.
        /// </summary>
        private readonly FlowLocale? _locale;

        public TableElementProcessor(Document document)
        {
            // A null document fails here at construction rather than on the first collector call
            // later.
            _document = document ?? throw new ArgumentNullException(nameof(document), "Document cannot be null");
            _scheduleElementOrderingService = new ScheduleElementOrderingService();
        }

        /// <summary>
        /// The locale sets the language of the "&lt;varies&gt;" text instead of the saved Flow language.
        /// </summary>
        public TableElementProcessor(Document document, FlowLocale locale)
            : this(document)
        {
            // Only ProcessMaterialExportAggregated reads this, when it loads the localized varies
            // text.
            _locale = locale;
        }

        /// <summary>
        /// Fills table.RevitElements and table.TableElements for the schedule in
        /// table.RevitSchedule. onElementProcessed receives (done, total, detail) after each row,
        /// for example (3, 120, "Wall | Id: 4521") for the third of 120 elements. When
        /// isCancellationRequested returns true the method returns at the next check and leaves
        /// whatever rows were already built in place.
        /// </summary>
        public void Process(Table table,
            FlowElementSortMode sortMode,
            Action<int, int, string> onElementProcessed = null,
            Func<bool> isCancellationRequested = null)
        {
            // A null delegate becomes one that never cancels, so every later check can call it
            // without a null test.
            isCancellationRequested ??= static () => false;
            // The mode is stored on the table before any collection, because
            // FilterMaterialElementsIfNeeded, UpdateFieldParameterSources and GetParameters all
            // read table.ScheduleMode.
            table.ScheduleMode = FlowScheduleModeDetector.Detect(table.RevitSchedule);
            if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
            {
                // Material takeoffs use their own row builder, which ignores sortMode and orders
                // elements by element id instead.
                BuildMaterialTakeoffRows(table, onElementProcessed, isCancellationRequested);
                return;
            }

            GetRevitElements(table, isCancellationRequested);
            if (isCancellationRequested())
                return;
            // Ordering happens before conversion so TableElements are created in the final row
            // order; RevitElements is replaced by the ordered list.
            table.RevitElements = _scheduleElementOrderingService.Order(table.RevitElements, table.RevitSchedule, sortMode, _document);
            if (isCancellationRequested())
                return;

            // Cancellation is checked between each stage, so a cancel during collection or
            // ordering prevents any TableElement from being built.
            RevitToTableElements(table, isCancellationRequested);
            if (isCancellationRequested())
                return;

            // Pairs each TableElement with the Revit element at the same index, as
            // RevitToTableElements appended them in that order.
            for (var index = 0; index < table.RevitElements.Count; index++)
            {
                // Checks cancellation only when index is a multiple of 32 (0, 32, 64, …), keeping
                // the delegate call out of most iterations.
                if ((index & 31) == 0 && isCancellationRequested())
                    return;
                var element = table.RevitElements[index];
                GetParameters(table.TableElements[index], element, table, index, isCancellationRequested);
                onElementProcessed?.Invoke(index + 1, table.RevitElements.Count, BuildElementProgressDetail(element));
            }
        }

        /// <summary>
        /// Builds one row per element-material pair. Elements are sorted by id, and each element
        /// contributes one row for every material id GetSortedMaterialIds returns, in ascending
        /// material id order; for example, an element with materials 5 and 9 yields two rows.
        /// RevitElements is rebuilt so that it stays index-aligned with TableElements, repeating
        /// the element once per row.
        /// </summary>
        private void BuildMaterialTakeoffRows(Table table,
            Action<int, int, string> onElementProcessed,
            Func<bool> isCancellationRequested)
        {
            // Both lists are reset before collection, so a table processed before starts empty
            // here.
            table.RevitElements = new List<Element>();
            table.TableElements = new List<TableElement>();
            GetRevitElements(table, isCancellationRequested);
            if (isCancellationRequested())
                return;

            // Material elements themselves are excluded from the rows. Elements whose Id is null
            // sort first because they map to long.MinValue.
            var sortedElements = table.RevitElements
                .Where(element => element != null && element is not Material)
                .OrderBy(element => element.Id?.Value ?? long.MinValue)
                .ToList();
            table.RevitElements = new List<Element>();
            // The first element in id order that has a resolvable material supplies the sample
            // material, which lets UpdateFieldParameterSources detect fields that belong to
            // materials.
            Material firstMaterial = null;
            foreach (var element in sortedElements)
            {
                firstMaterial = GetSortedMaterialIds(element)
                    .Select(materialId => _document.GetElement(materialId) as Material)
                    .FirstOrDefault(material => material != null);
                if (firstMaterial != null)
                    break;
            }

            // Field sources are classified once, from the first sorted element and the sample
            // material, before any row is built; CreateMaterialTakeoffRow depends on
            // ParameterSource being set.
            UpdateFieldParameterSources(table, sortedElements.FirstOrDefault(), firstMaterial);

            var processed = 0;
            foreach (var element in sortedElements)
            {
                // Cancellation is checked every 32 rows produced. The counter only advances when a
                // row is added, so it also gates the check inside the inner loop.
                if ((processed & 31) == 0 && isCancellationRequested())
                    return;
                foreach (var materialId in GetSortedMaterialIds(element))
                {
                    if ((processed & 31) == 0 && isCancellationRequested())
                        return;
                    // Ids that do not resolve to a Material in the document produce no row.
                    if (_document.GetElement(materialId) is not Material material)
                        continue;

                    var row = CreateMaterialTakeoffRow(table, element, material);
                    table.TableElements.Add(row);
                    table.RevitElements.Add(element);
                    processed++;
                    // The total is passed as 0 because the number of rows is not known until all
                    // elements have been expanded.
                    onElementProcessed?.Invoke(processed, 0, BuildElementProgressDetail(element) + " | Material: " + material.Name);
                }
            }

            // Records how many source elements expanded into how many rows.
            ArcLogger.Action($"Flow export material-takeoff path: schedule='{table?.Name}', elements={sortedElements.Count}, rows={processed}.");
        }

        /// <summary>
        /// Exports a material takeoff as one row per distinct material instead of one row per
        /// element-material pair. Schedules in other modes are passed to Process with no progress
        /// callback. Each material row aggregates every element that uses the material: Count
        /// fields give the element count, numeric material values are summed, and other fields show
        /// the shared value or the localized varies text when the elements disagree.
        /// </summary>
        public void ProcessMaterialExportAggregated(Table table,
            FlowElementSortMode sortMode,
            Func<bool> isCancellationRequested = null)
        {
            isCancellationRequested ??= static () => false;
            // Detects the mode before branching; for a non-takeoff schedule Process runs the
            // detection again itself.
            table.ScheduleMode = FlowScheduleModeDetector.Detect(table?.RevitSchedule);
            if (table.ScheduleMode != FlowScheduleMode.MaterialTakeoff)
            {
                Process(table, sortMode, null, isCancellationRequested);
                return;
            }

            GetRevitElements(table, isCancellationRequested);
            if (isCancellationRequested())
                return;

            // Element order decides which element becomes the representative of each material
            // group, because it is the first added to that group.
            var orderedElements = _scheduleElementOrderingService.Order(table.RevitElements, table.RevitSchedule, sortMode, _document);
            // The language comes from the constructor locale if one was given, then the saved Flow
            // language, then English; "<varies>" is the fallback when the key has no translation.
            var variesValue = FlowLocalization.Load(_locale ?? FlowSettingsStore.GetLanguage() ?? FlowLocale.English).T("export.type.varies", "<varies>");
            // Groups are keyed by material id value. One element appears in several groups when it
            // uses several materials.
            var groups = new Dictionary<long, (Material Material, List<Element> Elements)>();
            foreach (var element in orderedElements.Where(e => e != null && e is not Material))
            {
                if (isCancellationRequested())
                    return;
                foreach (var materialId in GetSortedMaterialIds(element))
                {
                    if (_document.GetElement(materialId) is not Material material)
                        continue;
                    if (!groups.TryGetValue(material.Id.Value, out var group))
                    {
                        group = (material, new List<Element>());
                        groups[material.Id.Value] = group;
                    }

                    group.Elements.Add(element);
                }
            }

            // After this point RevitElements holds the material of each row, not the elements that
            // were grouped.
            table.RevitElements = new List<Element>();
            table.TableElements = new List<TableElement>();
            foreach (var group in groups.Values)
            {
                var material = group.Material;
                var elements = group.Elements;
                if (isCancellationRequested())
                    return;

                var representative = elements.FirstOrDefault();
                if (representative == null)
                    continue;

                // Field sources are reclassified for every group using that group's representative
                // and material, so field metadata reflects the last group processed.
                UpdateFieldParameterSources(table, representative, material);

                // The row's own identity is switched to the material, so two material rows never
                // share an element identity even when the same element represents both.
                var row = new TableElement(representative.UniqueId, representative.Id, true)
                {
                    RevitElement = representative,
                    RevitMaterial = material,
                    ParameterIds = table.Fields.Select(f => f.ParameterId).ToList(),
                    RowIdentity = new FlowRowIdentity
                    {
                        ElementUniqueId = material.UniqueId,
                        ElementId = material.Id
                    },
                    UniqueId = material.UniqueId
                };
                row.RefreshIdentityParameters();

                // Fields 0 and 1 are skipped here and in every other field loop, so
                // TableParameters holds entries only for fields from index 2 on.
                for (var fieldIndex = 2; fieldIndex < table.Fields.Count; fieldIndex++)
                {
                    var field = table.Fields[fieldIndex];
                    // The Count field shows how many elements use the material: three elements in
                    // the group give "3", stored read-only.
                    if (field != null && field.FieldType == ScheduleFieldType.Count)
                    {
                        var countParameter = ParameterConverter.ToTableParameter(elements.Count.ToString(CultureInfo.InvariantCulture), field);
                        countParameter.IsReadOnly = true;
                        row.TableParameters.Add(countParameter);
                    }
                    else if (field?.ParameterId?.Value == MaterialNameParameterId)
                    {
                        row.TableParameters.Add(ParameterConverter.ToTableParameter(material.Name ?? string.Empty, field));
                    }
                    else if (TryBuildSummedMaterialTakeoffParameter(field, elements, material, out var summed))
                    {
                        row.TableParameters.Add(summed);
                    }
                    else
                    {
                        TableElementParameter firstParameter = null;
                        string firstValue = null;
                        var hasFirst = false;
                        var variesFound = false;
                        // The remaining fields compare the formatted value of every element
                        // against the first by ordinal string comparison; the loop stops at the
                        // first difference, for example "A", "A", "B" stops at "B".
                        foreach (var sourceElement in elements)
                        {
                            var parameter = ResolveMaterialTakeoffParameter(field, sourceElement, material);
                            var value = parameter?.Value ?? string.Empty;
                            if (!hasFirst)
                            {
                                firstParameter = parameter;
                                firstValue = value;
                                hasFirst = true;
                            }
                            else if (!string.Equals(firstValue, value, StringComparison.Ordinal))
                            {
                                variesFound = true;
                                break;
                            }
                        }

                        // When the group disagrees the cell holds the localized varies text.
                        // Otherwise the first element's parameter is used, or an empty value when
                        // none resolved.
                        if (variesFound)
                        {
                            row.TableParameters.Add(ParameterConverter.ToTableParameter(variesValue, field));
                        }
                        else
                        {
                            row.TableParameters.Add(firstParameter ?? ParameterConverter.ToTableParameter(string.Empty, field));
                        }
                    }
                }

                table.TableElements.Add(row);
                table.RevitElements.Add(material);
            }
        }

        /// <summary>
        /// Produces the progress text "name | Id: value". A blank name becomes "&lt;bez názvu&gt;"
        /// and a null Id reports -1.
        /// </summary>
        private static string BuildElementProgressDetail(Element element)
        {
            if (element == null)
                return "Element: <null>";
            var name = string.IsNullOrWhiteSpace(element.Name) ? "<bez názvu>" : element.Name;
            var idValue = element.Id?.Value ?? -1L;
            return $"{name} | Id: {idValue}";
        }

        /// <summary>
        /// Iterates through a table and collects a list of Revit elements that match the filters and puts it into 
        /// the table object.
        /// </summary>
        /// <param name="table"></param>
        public void GetRevitElements(Table table, Func<bool> isCancellationRequested = null)
        {
            // Collects non-type elements visible in the view whose id is table.Id. When the table
            // has filters they are combined with a logical AND, so an element must pass all of
            // them; with no filters every element of the view is taken. In both branches
            // material-category elements are then removed in takeoff mode, and the result replaces
            // table.RevitElements.
            var filters = table.ElementFilters;

            if (filters.Count > 0)
            {
                var andFilter = new LogicalAndFilter(filters);
                var collector = new FilteredElementCollector(_document, table.Id)
                    .WherePasses(andFilter)
                    .WhereElementIsNotElementType();

                var collectedElements = collector.ToElements();
                collectedElements = FilterMaterialElementsIfNeeded(table, collectedElements);
                table.RevitElements = collectedElements;
            }
            else
            {
                var collector = new FilteredElementCollector(_document, table.Id);
                var collectedElements = collector.WhereElementIsNotElementType().ToElements();
                collectedElements = FilterMaterialElementsIfNeeded(table, collectedElements);
                table.RevitElements = collectedElements;
            }
        }

        /// <summary>
        /// Converts a list of revit elements to a list of Table elements.
        /// </summary>
        /// <returns></returns>
        public void RevitToTableElements(Table table, Func<bool> isCancellationRequested = null)
        {
            // Appends one TableElement per Revit element to table.TableElements, in RevitElements
            // order. Each TableElement receives its own copy of the table's field parameter ids,
            // and its identity parameters are filled right away.
            isCancellationRequested ??= static () => false;
            var count = table.RevitElements.Count;
            for (var index = 0; index < count; index++)
            {
                // Cancellation is checked every 64 elements (0, 64, 128, …), so up to 63 more
                // elements may be added after a request.
                if ((index & 63) == 0 && isCancellationRequested())
                    return;
                var element = table.RevitElements[index];
                var uniqueId = element.UniqueId;
                var id = element.Id;
                var parameterIdList = table.Fields.Select(field => field.ParameterId).ToList();

                var tableElement = new TableElement(uniqueId, id, true)
                {
                    ParameterIds = parameterIdList,
                    RevitElement = element
                };
                // Identity parameters are filled at creation, before GetParameters adds the
                // remaining fields.
                tableElement.RefreshIdentityParameters();

                table.TableElements.Add(tableElement);
            }
        }

        /// <summary>
        /// Retrieves parameters from a Revit element.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="revitElement"></param>
        public void GetParameters(
            TableElement element,
            Element revitElement,
            Table table,
            int elementNumber,
            Func<bool> isCancellationRequested = null,
            TypeExportAggregationContext typeExportAggregationContext = null)
        {
            // Fills element.TableParameters for fields 2 onward, resolving each value from the
            // element, its type, a material or a fallback, and adding exactly one parameter per
            // field in field order. The chosen branch depends on the field type, the parameter id,
            // the field's ParameterSource and whether an enabled TypeExportAggregationContext
            // applies to a type row.
            isCancellationRequested ??= static () => false;
            var fieldParameters = element.ParameterIds;
            // Reclassifies field sources using this element as the sample; because fields are
            // shared, each row can update ParameterSource and ValueKind for the rows after it.
            UpdateFieldParameterSources(table, revitElement);
            var instanceParameters = ParameterRetriever.GetParameterIdList(revitElement);
            IList<ElementId> typeParameters = new List<ElementId>();
            IList<ElementId> notFoundParameters;
            try
            {
                // Builds three lookups: parameter ids present on the instance, ids on its type
                // that the fields use, and field ids found on neither. If the element has no type,
                // typeParameters is null and the Except call throws, so the catch computes the
                // not-found list from instance parameters alone and typeParameters stays null.
                var typeElement = InstanceToTypeConverter.ToType(revitElement);
                typeParameters = typeElement == null
                    ? null
                    : ParameterRetriever.GetUsedParameters(ParameterRetriever.GetParameterIdList(typeElement), fieldParameters);
                notFoundParameters = fieldParameters.Except(instanceParameters).Except(typeParameters).ToList();
            }
            catch
            {
                notFoundParameters = fieldParameters.Except(instanceParameters).ToList();
            }

            var fieldParameterCount = fieldParameters.Count;
            var elementIdValue = revitElement?.Id?.Value ?? -1L;
            // Cancellation is checked every 16 fields, at i = 16, 32 and so on; i starts at 2, so
            // the first check comes at field 16.
            for (var i = 2; i < fieldParameterCount; i++)
            {
                if ((i & 15) == 0 && isCancellationRequested())
                    return;
                var parameterId = fieldParameters[i];
                var scheduleFieldType = table.Fields[i].FieldType;
                var tableParameter = new TableElementParameter(parameterId, table.Fields[i].Name);
                // Experimental aggregation only applies to type rows and only when the context is
                // enabled, meaning it has an instance map and a non-blank varies text.
                var experimentalEligible = typeExportAggregationContext?.IsEnabled == true
                    && revitElement is ElementType;

                // Count cells are read-only. A type row with an instance-count map gets its
                // visible instance count (0 when the type id is not positive or not in the map);
                // every other row counts as "1".
                if (table.Fields[i].FieldType == ScheduleFieldType.Count)
                {
                    if (revitElement is ElementType typeElement &&
                        typeExportAggregationContext?.VisibleInstanceCountByTypeId != null)
                    {
                        var typeId = typeElement.Id?.Value ?? -1L;
                        var count = 0;
                        if (typeId > 0)
                            typeExportAggregationContext.VisibleInstanceCountByTypeId.TryGetValue(typeId, out count);

                        tableParameter = ParameterConverter.ToTableParameter(count.ToString(CultureInfo.InvariantCulture), table.Fields[i]);
                    }
                    else
                    {
                        tableParameter = ParameterConverter.ToTableParameter("1", table.Fields[i]);
                    }

                    tableParameter.IsReadOnly = true;

                    element.TableParameters.Add(tableParameter);
                }
                else if (parameterId != null
                    && ParameterTypeChecker.IsIfcEntitySelectionParameterId(parameterId.Value))
                {
                    // IFC entity selection parameters are resolved through GetOtherParameters and
                    // shown as read-only, non-selectable cells.
                    tableParameter = ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                    tableParameter.IsReadOnly = true;
                    tableParameter.IsSelectableList = false;
                    element.TableParameters.Add(tableParameter);
                }
                else if (table.Fields[i].ParameterSource == FlowParameterSource.Material
                    || table.Fields[i].ParameterSource == FlowParameterSource.PairComputed)
                {
                    // Fields owned by a material or computed per element-material pair have no
                    // single value on a type row. With aggregation the material field is
                    // aggregated over the type's instances' materials, a computed field is left
                    // empty, and the shared field is marked read-only for all rows.
                    if (experimentalEligible)
                    {
                        if (table.Fields[i].ParameterSource == FlowParameterSource.Material)
                        {
                            tableParameter = ResolveExperimentalTypeExportMaterialParameter(
                                table.Fields[i],
                                parameterId,
                                revitElement as ElementType,
                                typeExportAggregationContext,
                                isCancellationRequested);
                            table.Fields[i].IsReadOnly = true;
                        }
                        else
                        {
                            table.Fields[i].IsReadOnly = true;
                            tableParameter = ParameterConverter.ToTableParameter(string.Empty, table.Fields[i]);
                            tableParameter.IsReadOnly = true;
                        }
                    }
                    else if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff
                        && revitElement is ElementType)
                    {
                        table.Fields[i].IsReadOnly = true;
                        tableParameter = ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                        tableParameter.IsReadOnly = true;
                    }
                    else
                    {
                        tableParameter = ParameterConverter.ToTableParameter(string.Empty, table.Fields[i]);
                    }

                    element.TableParameters.Add(tableParameter);
                }
                else
                {
                    var handled = false;
                    // Type category is resolved through GetOtherParameters only on type rows;
                    // instance rows continue to the later checks.
                    if (revitElement is ElementType && parameterId != null && parameterId.Value == TypeCategoryParameterId)
                    {
                        tableParameter = ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                        handled = true;
                    }

                    // Family and type name fields are built from the element's type, or the
                    // element itself when it is a type. For familyName "Door" and typeName "900",
                    // the family-and-type field shows "Door: 900"; with a blank family name it
                    // shows "900".
                    if (!handled && parameterId != null
                        && (parameterId.Value == FamilyParameterId
                            || parameterId.Value == FamilyAndTypeParameterId
                            || parameterId.Value == FamilyNameParameterId
                            || parameterId.Value == TypeParameterId))
                    {
                        var familyType = revitElement as ElementType ?? InstanceToTypeConverter.ToType(revitElement);
                        var familyName = familyType?.FamilyName ?? string.Empty;
                        var typeName = familyType?.Name ?? string.Empty;
                        var displayValue = parameterId.Value switch {
                            FamilyParameterId or FamilyNameParameterId => familyName,
                            FamilyAndTypeParameterId => string.IsNullOrWhiteSpace(familyName) ? typeName : $"{familyName}: {typeName}",
                            TypeParameterId => typeName,
                            _ => string.Empty
                        };
                        tableParameter = ParameterConverter.ToTableParameter(displayValue, table.Fields[i]);
                        handled = true;
                    }

                    // Ordinary element-owned fields on a type row take a value aggregated over
                    // that type's visible instances.
                    if (!handled
                        && typeExportAggregationContext?.IsEnabled == true
                        && revitElement is ElementType typeParameterDefinitionElement
                        && table.Fields[i].ParameterSource == FlowParameterSource.Element)
                    {
                        tableParameter = ResolveExperimentalTypeExportInstanceParameter(
                            table.Fields[i],
                            parameterId,
                            scheduleFieldType,
                            typeParameterDefinitionElement,
                            typeExportAggregationContext,
                            isCancellationRequested);
                        handled = true;
                    }

                    if (!handled)
                    {
                        // Lookup order is instance first, then type, then the not-found list. When
                        // conversion gives null, aggregated type rows get an empty cell and other
                        // rows get the GetOtherParameters result.
                        if (instanceParameters.Contains(parameterId))
                        {
                            var value = ParameterRetriever.IdToParameter(parameterId, revitElement, scheduleFieldType,
                                _document);
                            tableParameter = ParameterConverter.ToTableParameter(value, _document);
                            if (tableParameter == null)
                                tableParameter = experimentalEligible
                                    ? ParameterConverter.ToTableParameter(string.Empty, table.Fields[i])
                                    : ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                        }
                        else if (typeParameters != null && typeParameters.Contains(parameterId))
                        {
                            var value = ParameterRetriever.IdToParameter(parameterId,
                                InstanceToTypeConverter.ToType(revitElement), scheduleFieldType, _document);
                            tableParameter = ParameterConverter.ToTableParameter(value, _document);
                            if (tableParameter == null)
                                tableParameter = experimentalEligible
                                    ? ParameterConverter.ToTableParameter(string.Empty, table.Fields[i])
                                    : ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                        }
                        else if (notFoundParameters.Contains(parameterId))
                        {
                            tableParameter = experimentalEligible
                                ? ParameterConverter.ToTableParameter(string.Empty, table.Fields[i])
                                : ParameterRetriever.GetOtherParameters(i, table, elementNumber, elementIdValue);
                        }
                    }

                    // If no branch assigned a value, the parameter created at the top of the loop,
                    // carrying only the id and field name, is added.
                    element.TableParameters.Add(tableParameter);
                }
            }
        }

        /// <summary>
        /// Aggregates one element-owned field over the visible instances of a type. Any
        /// disagreement returns the localized varies text at once. When every instance agrees and
        /// each value is numeric with one storage type, the values are summed; two instances each
        /// showing 1.5 give 3.0. Otherwise the first value is returned as a read-only instance
        /// value. An empty cell is returned for missing inputs, types without visible instances,
        /// cancellation, or when no instance yields a value.
        /// </summary>
        private TableElementParameter ResolveExperimentalTypeExportInstanceParameter(
            TableField field,
            ElementId parameterId,
            ScheduleFieldType scheduleFieldType,
            ElementType typeElement,
            TypeExportAggregationContext context,
            Func<bool> isCancellationRequested)
        {
            if (field == null || parameterId == null || typeElement == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            var typeId = typeElement.Id?.Value ?? -1L;
            // Type ids that are not positive, a missing map entry, or an empty instance list all
            // give an empty cell rather than an error.
            if (typeId <= 0L
                || context.VisibleInstancesByTypeId == null
                || !context.VisibleInstancesByTypeId.TryGetValue(typeId, out var visibleElements)
                || visibleElements == null
                || visibleElements.Count == 0)
            {
                return ParameterConverter.ToTableParameter(string.Empty, field);
            }

            double doubleSum = 0;
            var integerSum = 0;
            var canSum = true;
            var seenNumeric = false;
            StorageType? storageType = null;
            Parameter numericTemplate = null;
            string firstValue = null;
            var hasFirst = false;
            TableElementParameter firstParameter = null;

            for (var index = 0; index < visibleElements.Count; index++)
            {
                if ((index & 31) == 0 && isCancellationRequested())
                    return ParameterConverter.ToTableParameter(string.Empty, field);

                var visibleElement = visibleElements[index];
                if (visibleElement == null)
                    continue;

                var parameter = ParameterRetriever.IdToParameter(parameterId, visibleElement, scheduleFieldType, _document);
                var candidate = parameter == null ? null : ParameterConverter.ToTableParameter(parameter, _document);
                if (candidate == null)
                    continue;

                // A value that is not numeric, or whose storage type differs from earlier values,
                // turns summing off for the remainder of the loop.
                if (!TryAccumulateNumeric(parameter, ref canSum, ref seenNumeric, ref storageType, ref doubleSum, ref integerSum))
                    canSum = false;
                // The first parameter seen supplies the unit data type used to format a summed
                // double.
                if (numericTemplate == null && parameter != null)
                    numericTemplate = parameter;

                var value = candidate.Value ?? string.Empty;
                if (!hasFirst)
                {
                    hasFirst = true;
                    firstValue = value;
                    firstParameter = candidate;
                    continue;
                }

                // Values are compared as formatted strings using ordinal comparison, so "1.50" and
                // "1.5" count as different.
                if (!string.Equals(firstValue, value, StringComparison.Ordinal))
                {
                    ArcLogger.Action($"[ACTION] Type export varies detected: type='{BuildTypeDebugName(typeElement)}', parameter='{field.Name}'.");
                    return ParameterConverter.ToTableParameter(context.LocalizedVariesValue, field);
                }
            }

            if (!hasFirst || firstParameter == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            if (canSum && seenNumeric)
                return BuildSummedNumericParameter(field, storageType, doubleSum, integerSum, numericTemplate);

            // The chosen instance value is marked read-only and not a type value before it is
            // returned for the type row.
            firstParameter.IsReadOnly = true;
            firstParameter.IsType = false;
            return firstParameter;
        }

        /// <summary>
        /// Aggregates a material-owned field for a type row across the distinct materials used by
        /// its visible instances. Material ids are first deduplicated by value, then each
        /// material's parameter is compared and, where possible, summed using the same rules as the
        /// instance aggregation: varies text on the first difference, a sum when all values are
        /// numeric and of one storage type, otherwise the first value marked read-only.
        /// </summary>
        private TableElementParameter ResolveExperimentalTypeExportMaterialParameter(
            TableField field,
            ElementId parameterId,
            ElementType typeElement,
            TypeExportAggregationContext context,
            Func<bool> isCancellationRequested)
        {
            if (field == null || parameterId == null || typeElement == null || context == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            var typeId = typeElement.Id?.Value ?? -1L;
            if (typeId <= 0L
                || context.VisibleInstancesByTypeId == null
                || !context.VisibleInstancesByTypeId.TryGetValue(typeId, out var visibleElements)
                || visibleElements == null
                || visibleElements.Count == 0)
            {
                return ParameterConverter.ToTableParameter(string.Empty, field);
            }

            // Keyed by id value so a material shared by several instances is read only once.
            var materialIds = new Dictionary<long, ElementId>();
            for (var index = 0; index < visibleElements.Count; index++)
            {
                if ((index & 31) == 0 && isCancellationRequested())
                    return ParameterConverter.ToTableParameter(string.Empty, field);

                var element = visibleElements[index];
                if (element == null)
                    continue;
                foreach (var materialId in GetSortedMaterialIds(element))
                {
                    if (materialId == null || materialId == ElementId.InvalidElementId)
                        continue;
                    var value = materialId.Value;
                    if (!materialIds.ContainsKey(value))
                        materialIds[value] = materialId;
                }
            }

            if (materialIds.Count == 0)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            double doubleSum = 0;
            var integerSum = 0;
            var canSum = true;
            var seenNumeric = false;
            StorageType? storageType = null;
            Parameter numericTemplate = null;
            string firstValue = null;
            var hasFirst = false;
            TableElementParameter firstParameter = null;

            foreach (var materialEntry in materialIds)
            {
                if (isCancellationRequested())
                    return ParameterConverter.ToTableParameter(string.Empty, field);

                if (_document.GetElement(materialEntry.Value) is not Material material)
                    continue;

                var parameter = ParameterRetriever.IdToParameter(parameterId, material, _document);
                var candidate = parameter == null ? null : ParameterConverter.ToTableParameter(parameter, _document);
                if (candidate == null)
                    continue;

                if (!TryAccumulateNumeric(parameter, ref canSum, ref seenNumeric, ref storageType, ref doubleSum, ref integerSum))
                    canSum = false;
                if (numericTemplate == null && parameter != null)
                    numericTemplate = parameter;

                var value = candidate.Value ?? string.Empty;
                if (!hasFirst)
                {
                    hasFirst = true;
                    firstValue = value;
                    firstParameter = candidate;
                    continue;
                }

                if (!string.Equals(firstValue, value, StringComparison.Ordinal))
                {
                    ArcLogger.Action($"[ACTION] Type export material parameter varies detected: type='{BuildTypeDebugName(typeElement)}', parameter='{field.Name}'.");
                    return ParameterConverter.ToTableParameter(context.LocalizedVariesValue, field);
                }
            }

            if (!hasFirst || firstParameter == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            if (canSum && seenNumeric)
                return BuildSummedNumericParameter(field, storageType, doubleSum, integerSum, numericTemplate);

            firstParameter.IsReadOnly = true;
            firstParameter.IsType = false;
            return firstParameter;
        }

        /// <summary>
        /// Builds an aggregated value for a material row from the elements that use the material.
        /// Computed fields add each element's area or volume for the material, skipping elements
        /// that yield none. Material fields read the value once from the material and multiply it
        /// by the element count, since the value is the same for every element: 0.5 with 4 elements
        /// gives 2.0. Returns false for other sources, non-numeric material values, or when nothing
        /// can be computed, leaving the caller to compare values.
        /// </summary>
        private bool TryBuildSummedMaterialTakeoffParameter(
            TableField field,
            IList<Element> sourceElements,
            Material material,
            out TableElementParameter summed)
        {
            summed = null;
            if (field == null || sourceElements == null || material == null || sourceElements.Count == 0)
                return false;

            if (field.ParameterSource == FlowParameterSource.PairComputed)
            {
                var pairedSum = 0.0;
                var seenValue = false;
                foreach (var sourceElement in sourceElements)
                {
                    var value = ResolvePairComputedValue(field, sourceElement, material);
                    if (!value.HasValue)
                        continue;
                    seenValue = true;
                    pairedSum += value.Value;
                }

                // When no element yields an area or volume, the caller falls back to comparing
                // per-element values.
                if (!seenValue)
                    return false;

                summed = new TableElementParameter(field.ParameterId, field.Name)
                {
                    Value = FormatPairComputedValue(field, pairedSum),
                    IsReadOnly = true,
                    StorageType = StorageType.Double,
                    IsType = false,
                    IsSelectableList = false,
                    ValueKind = FlowParameterValueKind.Double
                };
                return true;
            }

            if (field.ParameterSource != FlowParameterSource.Material)
                return false;

            var sampleParameter = field.ParameterId == null
                ? null
                : ParameterRetriever.IdToParameter(field.ParameterId, material, _document);
            if (sampleParameter == null)
                return false;

            if (sampleParameter.StorageType == StorageType.Double)
            {
                var summedValue = sampleParameter.AsDouble() * sourceElements.Count;
                summed = BuildSummedNumericParameter(field, StorageType.Double, summedValue, 0, sampleParameter);
                return true;
            }

            if (sampleParameter.StorageType == StorageType.Integer)
            {
                var summedValue = sampleParameter.AsInteger() * sourceElements.Count;
                summed = BuildSummedNumericParameter(field, StorageType.Integer, 0, summedValue, sampleParameter);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps a sum as a read-only, non-selectable cell. Integer sums are written with the
        /// invariant culture; every other storage type, including a null one, is treated as a
        /// double and formatted through the document units.
        /// </summary>
        private TableElementParameter BuildSummedNumericParameter(
            TableField field,
            StorageType? storageType,
            double doubleSum,
            int integerSum,
            Parameter template)
        {
            if (storageType == StorageType.Integer)
            {
                return new TableElementParameter(field?.ParameterId, field?.Name ?? string.Empty)
                {
                    Value = integerSum.ToString(CultureInfo.InvariantCulture),
                    IsReadOnly = true,
                    IsType = false,
                    StorageType = StorageType.Integer,
                    IsSelectableList = false,
                    ValueKind = FlowParameterValueKind.Integer
                };
            }

            var formatted = FormatSummedDouble(template, doubleSum);
            return new TableElementParameter(field?.ParameterId, field?.Name ?? string.Empty)
            {
                Value = formatted,
                IsReadOnly = true,
                IsType = false,
                StorageType = StorageType.Double,
                IsSelectableList = false,
                ValueKind = FlowParameterValueKind.Double
            };
        }

        /// <summary>
        /// Formats a double held in Revit internal units for display. It tries the template's data
        /// type first, then the plain number spec, and if both throw it falls back to the "G"
        /// format in the current culture without unit conversion.
        /// </summary>
        private string FormatSummedDouble(Parameter template, double value)
        {
            if (template == null)
                return value.ToString("G", CultureInfo.CurrentCulture);
            try
            {
                var dataType = template.Definition?.GetDataType();
                if (dataType != null)
                    return UnitFormatUtils.Format(_document.GetUnits(), dataType, value, false);
            }
            catch
            {
                // ignored
            }

            try
            {
                return UnitFormatUtils.Format(_document.GetUnits(), SpecTypeId.Number, value, false);
            }
            catch
            {
                return value.ToString("G", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Adds one parameter to the running sum and reports whether it could. Only Double and
        /// Integer storage qualify, and the first numeric value fixes the storage type, so a Double
        /// after Integers returns false. The method also returns false for a null parameter or once
        /// canSum is already false; callers then turn canSum off for good.
        /// </summary>
        private static bool TryAccumulateNumeric(
            Parameter parameter,
            ref bool canSum,
            ref bool seenNumeric,
            ref StorageType? storageType,
            ref double doubleSum,
            ref int integerSum)
        {
            if (parameter == null || !canSum)
                return false;
            if (parameter.StorageType == StorageType.Double)
            {
                if (storageType.HasValue && storageType.Value != StorageType.Double)
                    return false;
                storageType = StorageType.Double;
                seenNumeric = true;
                doubleSum += parameter.AsDouble();
                return true;
            }

            if (parameter.StorageType == StorageType.Integer)
            {
                if (storageType.HasValue && storageType.Value != StorageType.Integer)
                    return false;
                storageType = StorageType.Integer;
                seenNumeric = true;
                integerSum += parameter.AsInteger();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Produces "family: type" for log messages, using "&lt;family&gt;" or "&lt;type&gt;"
        /// placeholders for blank names.
        /// </summary>
        private static string BuildTypeDebugName(ElementType typeElement)
        {
            if (typeElement == null)
                return "<null>";

            var family = string.IsNullOrWhiteSpace(typeElement.FamilyName) ? "<family>" : typeElement.FamilyName;
            var type = string.IsNullOrWhiteSpace(typeElement.Name) ? "<type>" : typeElement.Name;
            return $"{family}: {type}";
        }

        /// <summary>
        /// Builds a takeoff row for one element-material pair. The identity holds both the element
        /// and material ids, so an element with two materials gives two distinct rows. Fields 2
        /// onward are resolved through ResolveMaterialTakeoffParameter, and a null result becomes
        /// an empty cell.
        /// </summary>
        private TableElement CreateMaterialTakeoffRow(Table table, Element element, Material material)
        {
            var row = new TableElement(element.UniqueId, element.Id, true)
            {
                RevitElement = element,
                RevitMaterial = material,
                ParameterIds = table.Fields.Select(f => f.ParameterId).ToList(),
                RowIdentity = new FlowRowIdentity
                {
                    ElementUniqueId = element.UniqueId,
                    ElementId = element.Id,
                    MaterialUniqueId = material.UniqueId,
                    MaterialElementId = material.Id
                },
                UniqueId = element.UniqueId
            };
            row.RefreshIdentityParameters();

            for (var i = 2; i < table.Fields.Count; i++)
            {
                var field = table.Fields[i];
                var parameter = ResolveMaterialTakeoffParameter(field, element, material);
                row.TableParameters.Add(parameter ?? ParameterConverter.ToTableParameter(string.Empty, field));
            }

            return row;
        }

        /// <summary>
        /// Resolves one field for an element-material pair. Family and type name fields are built
        /// from the element's type. Other fields are read according to the ParameterSource set by
        /// UpdateFieldParameterSources: from the type, the material, a computed area or volume, or
        /// the element itself.
        /// </summary>
        private TableElementParameter ResolveMaterialTakeoffParameter(TableField field, Element element, Material material)
        {
            if (field?.ParameterId == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            if (field.ParameterId.Value == FamilyParameterId
                || field.ParameterId.Value == FamilyAndTypeParameterId
                || field.ParameterId.Value == FamilyNameParameterId
                || field.ParameterId.Value == TypeParameterId)
            {
                var source = element as ElementType ?? InstanceToTypeConverter.ToType(element);
                var familyName = source?.FamilyName ?? string.Empty;
                var typeName = source?.Name ?? string.Empty;
                var displayValue = field.ParameterId.Value switch {
                    FamilyParameterId or FamilyNameParameterId => familyName,
                    FamilyAndTypeParameterId => string.IsNullOrWhiteSpace(familyName) ? typeName : $"{familyName}: {typeName}",
                    TypeParameterId => typeName,
                    _ => string.Empty
                };
                return ParameterConverter.ToTableParameter(displayValue, field);
            }

            switch (field.ParameterSource)
            {
                case FlowParameterSource.Type:
                    {
                        var typeElement = element as ElementType ?? InstanceToTypeConverter.ToType(element);
                        return ResolveDirectParameter(field, typeElement);
                    }
                case FlowParameterSource.Material:
                    return ResolveDirectParameter(field, material);
                case FlowParameterSource.PairComputed:
                    return BuildPairComputedParameter(field, element, material);
                default:
                    return ResolveDirectParameter(field, element);
            }
        }

        /// <summary>
        /// Reads a parameter by id from the target, returning an empty cell when the id, the target
        /// or the parameter is missing. A found parameter also updates the field's value kind.
        /// </summary>
        private TableElementParameter ResolveDirectParameter(TableField field, Element target)
        {
            if (field?.ParameterId == null || target == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            var parameter = ParameterRetriever.IdToParameter(field.ParameterId, target, _document);
            if (parameter == null)
                return ParameterConverter.ToTableParameter(string.Empty, field);

            UpdateFieldClassification(field, parameter);
            return ParameterConverter.ToTableParameter(parameter, _document);
        }

        /// <summary>
        /// Wraps a computed area or volume as a read-only double cell; the value is empty when it
        /// cannot be computed.
        /// </summary>
        private TableElementParameter BuildPairComputedParameter(TableField field, Element element, Material material)
        {
            var value = ResolvePairComputedValue(field, element, material);
            var formatted = value.HasValue ? FormatPairComputedValue(field, value.Value) : string.Empty;
            return new TableElementParameter(field?.ParameterId, field?.Name ?? string.Empty)
            {
                Value = formatted,
                IsReadOnly = true,
                StorageType = StorageType.Double,
                IsType = false,
                IsSelectableList = false,
                ValueKind = FlowParameterValueKind.Double
            };
        }

        /// <summary>
        /// Chooses the computation from the field's display name and name joined by a space. "area"
        /// or "plocha" gives the element's material area, checked first, then "volume" or "objem"
        /// gives the material volume. Any other field yields null. The false argument leaves paint
        /// materials out of the area.
        /// </summary>
        private double? ResolvePairComputedValue(TableField field, Element element, Material material)
        {
            if (field == null || element == null || material == null)
                return null;

            var descriptor = (field.DisplayName + " " + field.Name);
            if (ContainsAny(descriptor, "area", "plocha"))
                return element.GetMaterialArea(material.Id, false);
            if (ContainsAny(descriptor, "volume", "objem"))
                return element.GetMaterialVolume(material.Id);

            return null;
        }

        /// <summary>
        /// Formats the value as volume when the descriptor mentions "volume" or "objem", otherwise
        /// as area. If formatting throws, the value is converted to the document's display unit and
        /// written with two decimals in the current culture.
        /// </summary>
        private string FormatPairComputedValue(TableField field, double internalValue)
        {
            var descriptor = (field?.DisplayName + " " + field?.Name);
            var specId = ContainsAny(descriptor, "volume", "objem") ? SpecTypeId.Volume : SpecTypeId.Area;
            try
            {
                return UnitFormatUtils.Format(_document.GetUnits(), specId, internalValue, false);
            }
            catch
            {
                var options = _document.GetUnits().GetFormatOptions(specId);
                var unitId = options.GetUnitTypeId();
                return UnitUtils.ConvertFromInternalUnits(internalValue, unitId).ToString("F2", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Decides, from a sample element and optional sample material, which object owns each
        /// field from index 2 on, and records its value kind. Computed fields keep their source and
        /// are set to double. A material that has the parameter wins, then a type parameter, and
        /// otherwise the element owns the field. This mutates the shared TableField objects in
        /// place.
        /// </summary>
        private void UpdateFieldParameterSources(Table table, Element sampleElement, Material sampleMaterial = null)
        {
            if (table?.Fields == null)
                return;

            var typeElement = sampleElement as ElementType ?? (sampleElement == null ? null : InstanceToTypeConverter.ToType(sampleElement));

            foreach (var field in table.Fields.Skip(2))
            {
                if (field == null || field.ParameterId == null || field.ParameterId == ElementId.InvalidElementId)
                    continue;

                if (field.ParameterSource == FlowParameterSource.PairComputed)
                {
                    field.ValueKind = FlowParameterValueKind.Double;
                    continue;
                }

                // In a takeoff with no sample material, fields already marked as material-owned
                // keep that source instead of being reassigned to the element.
                if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff && sampleMaterial == null && field.ParameterSource == FlowParameterSource.Material)
                    continue;

                if (sampleMaterial != null)
                {
                    var materialParameter = ParameterRetriever.IdToParameter(field.ParameterId, sampleMaterial, _document);
                    if (materialParameter != null)
                    {
                        field.ParameterSource = FlowParameterSource.Material;
                        UpdateFieldClassification(field, materialParameter);
                        continue;
                    }
                }

                // The source is set to Type even when the parameter cannot be read from the type;
                // the value kind is then left unchanged.
                if (sampleElement != null && ParameterTypeChecker.IsType(field.ParameterId, sampleElement))
                {
                    field.ParameterSource = FlowParameterSource.Type;
                    var typeParameter = ParameterRetriever.IdToParameter(field.ParameterId, typeElement, _document);
                    if (typeParameter != null)
                        UpdateFieldClassification(field, typeParameter);
                    continue;
                }

                // Element is the default owner, and the value kind is updated only when the sample
                // actually has the parameter.
                field.ParameterSource = FlowParameterSource.Element;
                Parameter elementParameter = sampleElement == null
                    ? null
                    : ParameterRetriever.IdToParameter(field.ParameterId, sampleElement, _document);
                if (elementParameter != null)
                    UpdateFieldClassification(field, elementParameter);
            }
        }

        /// <summary>
        /// Updates the field's value kind from a real parameter and writes a log line only when the
        /// kind changes, so repeated classification of the same field stays quiet.
        /// </summary>
        private void UpdateFieldClassification(TableField field, Parameter parameter)
        {
            if (field == null || parameter == null)
                return;

            var valueKind = ParameterTypeChecker.GetFlowParameterValueKind(parameter, _document);
            if (field.ValueKind == valueKind)
                return;

            field.ValueKind = valueKind;
            ArcLogger.Action($"Flow field classification: field='{field.DisplayName ?? field.Name}', owner={field.ParameterSource}, valueKind={field.ValueKind}, storageType={parameter.StorageType}, selectable={ParameterTypeChecker.IsSelectableListParameter(parameter, _document)}.");
        }

        /// <summary>
        /// Returns the element's non-paint material ids without invalid ids, sorted ascending by
        /// value; a null element or a null id list gives an empty list. This order fixes both row
        /// order and sample material selection.
        /// </summary>
        private static IList<ElementId> GetSortedMaterialIds(Element element)
        {
            return element?
                .GetMaterialIds(false)?
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .OrderBy(id => id.Value)
                .ToList()
                ?? [];
        }

        /// <summary>
        /// Case-insensitive substring test that is true when any needle occurs; a blank value or
        /// null needle array gives false.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value) || needles == null)
                return false;

            return needles.Any(needle => value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Carries per-type instance data for aggregated type rows: the visible instances of each
        /// type id, their counts, and the text shown when values differ.
        /// </summary>
        public sealed class TypeExportAggregationContext
        {
            public IDictionary<long, IList<Element>> VisibleInstancesByTypeId { get; set; }
            /// <summary>
            /// Used only by Count fields, independently of IsEnabled, so counts can be filled even
            /// when aggregation of other fields is off.
            /// </summary>
            public IDictionary<long, int> VisibleInstanceCountByTypeId { get; set; }
            public string LocalizedVariesValue { get; set; }
            /// <summary>
            /// Aggregation needs both the instance map and a non-blank varies text; the count map
            /// is not part of this check.
            /// </summary>
            public bool IsEnabled => VisibleInstancesByTypeId != null
                && !string.IsNullOrWhiteSpace(LocalizedVariesValue);
        }

        /// <summary>
        /// In material takeoff mode, removes null entries and elements in the materials category,
        /// keeping elements with no category. Other modes, null lists and empty lists are returned
        /// unchanged, and if filtering throws the unfiltered list is returned.
        /// </summary>
        private IList<Element> FilterMaterialElementsIfNeeded(Table table, IList<Element> elements)
        {
            if (table?.ScheduleMode != FlowScheduleMode.MaterialTakeoff || elements == null || elements.Count == 0)
                return elements;

            try
            {
                return elements
                    .Where(e => e != null && (e.Category == null || e.Category.Id.Value != MaterialsCategoryId))
                    .ToList();
            }
            catch
            {
                return elements;
            }
        }

    }

}
