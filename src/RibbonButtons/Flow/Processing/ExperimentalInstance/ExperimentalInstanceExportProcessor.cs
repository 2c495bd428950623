/*
 * Fills a Table with one row per exported element, or one row per element and material in a
 * material takeoff. It then fills each row's parameters by reading Revit values directly.
 * ProcessTable runs the steps in a fixed order: sort the elements, build the rows, fill parameters
 * field by field, then apply virtual field overlays; rows must exist first because retrieval walks
 * table.TableElements. Virtual, count and combined fields get fixed values or
 * CombinedFieldValueBuilder, and every other field goes to DirectParameterValueRetriever. A
 * cancelled run returns with the table only partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.Services;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    /// <summary>
    /// Deterministically retrieves instance/type exports without relying on ScheduleDataTableGenerator row ordering.
    /// </summary>
    public sealed class ExperimentalInstanceExportProcessor
    {
        private readonly Document _document;
        private readonly DirectParameterValueRetriever _valueRetriever;
        private readonly ScheduleElementOrderingService _orderingService;
        private readonly VirtualFieldOverlayService _virtualFieldOverlayService;
        /// <summary>
        /// Combined fields are routed to this builder instead of to the value retriever.
        /// </summary>
        private readonly CombinedFieldValueBuilder _combinedFieldValueBuilder;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentalInstanceExportProcessor"/> class.
        /// </summary>
        /// <param name="document">Revit document.</param>
        public ExperimentalInstanceExportProcessor(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _valueRetriever = new DirectParameterValueRetriever(document);
            _orderingService = new ScheduleElementOrderingService();
            _virtualFieldOverlayService = new VirtualFieldOverlayService(document);
            _combinedFieldValueBuilder = new CombinedFieldValueBuilder(document);
        }

        /// <summary>
        /// Prepares the export table using deterministic native retrieval.
        /// </summary>
        /// <param name="table">Table model to populate.</param>
        /// <param name="elementSortMode">Selected semantic ordering mode.</param>
        /// <param name="exportedElements">Elements exported from the Revit schedule.</param>
        /// <param name="isCancellationRequested">Cancellation callback.</param>
        /// <param name="localizedVariesValue">Localized 'varies' token value.</param>
        public void ProcessTable(Table table,
                                 FlowElementSortMode elementSortMode,
                                 System.Collections.Generic.IList<Element> exportedElements,
                                 Func<bool> isCancellationRequested,
                                 string localizedVariesValue = "<varies>")
        {
            // Nothing to do without a table or an element list; the table is left untouched.
            if (table == null || exportedElements == null)
            {
                return;
            }

            // A null callback is replaced by one that never cancels, so later calls need no null
            // check.
            isCancellationRequested ??= () => false;

            try
            {
                ArcLogger.Action($"[ACTION] Experimental direct instance export enabled: " +
                                 $"schedule='{table.Name}', " +
                                 $"elementCount={exportedElements.Count}");

                // Ordering happens before rows are built, so row order follows the chosen sort
                // mode and not the order of exportedElements.
                IList<Element> orderedElements = _orderingService.Order(exportedElements,
                                                                        table.RevitSchedule,
                                                                        elementSortMode,
                                                                        _document);

                ConvertElementsToTableElements(table, orderedElements, isCancellationRequested);
                if (isCancellationRequested())
                {
                    return;
                }

                RetrieveDeterministicParametersDirectly(table, isCancellationRequested);
                if (isCancellationRequested())
                {
                    return;
                }

                // Apply virtual field overlays
                _virtualFieldOverlayService.Apply(table, isCancellationRequested);
                if (isCancellationRequested())
                {
                    return;
                }

                ArcLogger.Action($"[ACTION] Experimental direct instance export completed: " +
                                 $"tableElements={table.TableElements.Count}, " +
                                 $"parametersPerElement={table.Fields.Count}");
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown, so the caller still sees the failure.
                ArcLogger.Error("ExperimentalInstanceExportProcessor.ProcessTable failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Clears existing rows and starts a new RevitElements list before filling, so a rerun does
        /// not append to an earlier result. Material takeoffs take their own path.
        /// </summary>
        private void ConvertElementsToTableElements(Table table,
                                                    IList<Element> elements,
                                                    Func<bool> isCancellationRequested)
        {
            table.TableElements.Clear();
            table.RevitElements = new List<Element>();

            if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
            {
                ConvertMaterialTakeoffRows(table, elements, isCancellationRequested);
                return;
            }

            for (int i = 0; i < elements.Count; i++)
            {
                // Polls for cancellation every 64 elements, starting at index 0: i = 0, 64, 128
                // and so on.
                if ((i & 63) == 0 && isCancellationRequested())
                {
                    return;
                }

                Element element = elements[i];
                if (element == null)
                {
                    continue;
                }

                // Each row records the ParameterIds in the table's current field order.
                // RevitElements gets the same element, so both lists stay index-aligned with
                // TableElements.
                var tableElement = new TableElement(element.UniqueId, element.Id, createFixed: true)
                {
                    RevitElement = element,
                    ParameterIds = table.Fields.Select(f => f.ParameterId).ToList()
                };

                tableElement.RefreshIdentityParameters();
                table.TableElements.Add(tableElement);
                table.RevitElements.Add(element);
            }

            ArcLogger.Action($"Experimental direct retrieval: converted {table.TableElements.Count} " +
                             "elements to table elements");
        }

        /// <summary>
        /// Appends one parameter per field to each row, in field order, so a row's parameter list
        /// lines up with table.Fields from index 2 onward.
        /// </summary>
        private void RetrieveDeterministicParametersDirectly(Table table,
                                                             Func<bool> isCancellationRequested)
        {
            int fieldCount = table.Fields.Count;

            for (int i = 0; i < table.TableElements.Count; i++)
            {
                // Polls for cancellation every 32 rows.
                if ((i & 31) == 0 && isCancellationRequested())
                {
                    return;
                }

                TableElement tableElement = table.TableElements[i];
                Element revitElement = tableElement.RevitElement;
                Material revitMaterial = tableElement.RevitMaterial;

                // Fields 0 and 1 are not read here; this loop adds nothing for them.
                for (int fieldIndex = 2; fieldIndex < fieldCount; fieldIndex++)
                {
                    TableField field = table.Fields[fieldIndex];

                    // Binary Virtual Fields (Mark/Count): empty by default.
                    if (field?.IsVirtualField == true)
                    {
                        TableElementParameter placeholder = ParameterConverter.ToTableParameter(string.Empty, field);
                        // The placeholder is read-only whatever the converter set.
                        placeholder.IsReadOnly = true;
                        tableElement.TableParameters.Add(placeholder);
                        continue;
                    }

                    // Only real schedule count fields are forced to 1.
                    if (field != null && field.FieldType == ScheduleFieldType.Count)
                    {
                        // Each row stands for one element, so a count field holds the text '1'.
                        tableElement.TableParameters.Add(ParameterConverter.ToTableParameter("1", field));
                        continue;
                    }

                    // Combined text must NEVER stay in ScheduleMode.Instance.
                    if (field?.IsCombinedField == true)
                    {
                        TableElementParameter combinedParameter =
                            _combinedFieldValueBuilder.Build(table, field, revitElement, revitMaterial)
                            ?? ParameterConverter.ToTableParameter(string.Empty, field);
                        // Forced read-only, including when the builder's result was replaced by
                        // the empty fallback.
                        combinedParameter.IsReadOnly = true;

                        tableElement.TableParameters.Add(combinedParameter);
                        continue;
                    }

                    // The row's material, which is null outside material takeoffs, is passed on so
                    // material-sourced fields can read it.
                    TableElementParameter resolvedParameter =
                        _valueRetriever.ResolveParameterValue(field, revitElement, revitMaterial)
                        ?? ParameterConverter.ToTableParameter(string.Empty, field);

                    // This updates the shared TableField from the current row's parameter before
                    // the next row is read.
                    RefreshFieldClassification(field, resolvedParameter);
                    tableElement.TableParameters.Add(resolvedParameter);
                }
            }

            ArcLogger.Action($"Experimental direct retrieval: retrieved parameters for {table.TableElements.Count} " +
                             "elements");
        }

        /// <summary>
        /// Only ever upgrades the field. ValueKind is set from the first parameter with a known
        /// kind while it is still Unknown, and IsYesNo is switched on but never off. Example: rows
        /// reporting Unknown, then Double, then Integer leave the field as Double.
        /// </summary>
        private static void RefreshFieldClassification(TableField field,
                                                       TableElementParameter parameter)
        {
            if (field == null || parameter == null)
            {
                return;
            }

            if (field.ValueKind == FlowParameterValueKind.Unknown &&
                parameter.ValueKind != FlowParameterValueKind.Unknown)
            {
                field.ValueKind = parameter.ValueKind;
            }

            if (!field.IsYesNo && parameter.IsYesNo)
            {
                field.IsYesNo = true;
            }
        }

        private void ConvertMaterialTakeoffRows(Table table,
                                                IList<Element> elements,
                                                Func<bool> isCancellationRequested)
        {
            // Materials in the input do not become rows of their own; only non-material elements
            // own rows.
            List<Element> rowOwners = elements.Where(element => element != null && !(element is Material)).ToList();
            int rowIndex = 0;

            foreach (Element rowOwner in rowOwners)
            {
                // rowIndex counts rows added, not owners or materials visited. While it sits on a
                // multiple of 32, the callback is polled on every iteration.
                if ((rowIndex & 31) == 0 && isCancellationRequested())
                {
                    return;
                }

                foreach (ElementId materialId in GetSortedMaterialIds(rowOwner))
                {
                    if ((rowIndex & 31) == 0 && isCancellationRequested())
                    {
                        return;
                    }

                    // Ids that do not resolve to a Material in the document produce no row.
                    if (!(_document.GetElement(materialId) is Material material))
                    {
                        continue;
                    }

                    // Each material of an owner becomes its own row under the owner's id and
                    // UniqueId. RowIdentity carries both the element and material identities to
                    // tell those rows apart. An owner with no materials gives no row.
                    TableElement tableElement = new TableElement(rowOwner.UniqueId,
                                                                 rowOwner.Id,
                                                                 createFixed: true)
                    {
                        RevitElement = rowOwner,
                        RevitMaterial = material,
                        ParameterIds = table.Fields.Select(f => f.ParameterId).ToList(),
                        RowIdentity = new FlowRowIdentity
                        {
                            ElementUniqueId = rowOwner.UniqueId,
                            ElementId = rowOwner.Id,
                            MaterialUniqueId = material.UniqueId,
                            MaterialElementId = material.Id
                        },
                        UniqueId = rowOwner.UniqueId
                    };

                    tableElement.RefreshIdentityParameters();
                    table.TableElements.Add(tableElement);
                    table.RevitElements.Add(rowOwner);
                    rowIndex++;
                }
            }
        }

        /// <summary>
        /// Passing false to GetMaterialIds leaves out paint materials. Invalid ids are dropped and
        /// the rest are sorted by numeric value, so row order within an owner is stable. A null
        /// element gives an empty list.
        /// </summary>
        private static IList<ElementId> GetSortedMaterialIds(Element element)
        {
            ICollection<ElementId> materialIds = element?.GetMaterialIds(false);
            return materialIds?
                   .Where(id => id != null && id != ElementId.InvalidElementId)
                   .OrderBy(id => id.Value)
                   .ToList() ?? new List<ElementId>();
        }
    }
}
