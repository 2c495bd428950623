/*
 * Resolves the value of a table field for one Revit element, or for a group of elements. It first
 * classifies where the field's value comes from, then hands the field to the resolver registered
 * for that source. FieldSourceDetector supplies the classification, and the resolver map holds one
 * resolver per supported source; sources without a resolver yield an empty parameter. Every public
 * path returns a TableElementParameter rather than null. When nothing resolves,
 * BuildEmptyParameter builds it, with read-only, type and list flags derived from the source and
 * the field's value kind.
 */
using System;
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    /// <summary>
    /// Coordinates deterministic field retrieval by routing each field through a dedicated native resolver.
    /// </summary>
    public sealed class DirectParameterValueRetriever
    {
        private readonly Document _document;
        private readonly FieldSourceDetector _fieldSourceDetector;
        /// <summary>
        /// Covers Instance, Type, ProjectInfo, Material and Room. Space, Combined, Formula,
        /// ViewBased, Calculated and Unsupported have no entry, so fields from those sources come
        /// back empty.
        /// </summary>
        private readonly IDictionary<FieldSource, IParameterValueResolver> _resolverMap;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectParameterValueRetriever"/> class.
        /// </summary>
        /// <param name="document">Revit document.</param>
        public DirectParameterValueRetriever(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _fieldSourceDetector = new FieldSourceDetector();
            _resolverMap = new Dictionary<FieldSource, IParameterValueResolver>
            {
                [FieldSource.Instance] = new InstanceParameterResolver(),
                [FieldSource.Type] = new TypeParameterResolver(),
                [FieldSource.ProjectInfo] = new ProjectInfoParameterResolver(),
                [FieldSource.Material] = new MaterialParameterResolver(),
                [FieldSource.Room] = new RoomParameterResolver()
            };
        }

        /// <summary>
        /// Resolves one field for one element/context.
        /// </summary>
        /// <param name="field">Table field.</param>
        /// <param name="element">Revit element context.</param>
        /// <param name="material">Optional material context.</param>
        /// <returns>Resolved table parameter.</returns>
        public TableElementParameter ResolveParameterValue(TableField field, Element element, Material material = null)
        {
            // A missing field or element is treated as Unsupported, so the result is empty and
            // read-only.
            if (field == null || element == null)
            {
                return BuildEmptyParameter(field, FieldSource.Unsupported);
            }

            try
            {
                // Detection runs for each element because the detector's type-parameter check can
                // give different sources for different elements.
                FieldSource source = _fieldSourceDetector.Detect(field, element, _document);

                ArcLogger.Action($"Experimental direct retrieval: field='{field.Name}', source='{source}'.");

                if (_resolverMap.TryGetValue(source, out IParameterValueResolver resolver))
                {
                    // The optional material is passed on to the resolver. A null result is logged
                    // and falls through to an empty parameter that carries the detected source.
                    TableElementParameter resolved = resolver.Resolve(field, element, _document, material);
                    if (resolved != null)
                    {
                        ArcLogger.Action($"Experimental direct retrieval: field='{field.Name}', " +
                                         $"resolver='{resolver.ResolverName}'.");
                        return resolved;
                    }

                    ArcLogger.Warn($"Experimental direct retrieval: resolver '{resolver.ResolverName}' " +
                                   $"did not resolve field '{field.Name}'.");
                }

                return BuildEmptyParameter(field, source);
            }
            catch (Exception ex)
            {
                // Any exception from detection or a resolver is logged and turned into an empty
                // Unsupported parameter, so one failing field does not end the caller's loop.
                ArcLogger.Warn($"DirectParameterValueRetriever failed for field '{field?.Name}': {ex.Message}");
                return BuildEmptyParameter(field, FieldSource.Unsupported);
            }
        }

        /// <summary>
        /// Resolves one grouped field across multiple elements with 'varies' handling.
        /// </summary>
        /// <param name="field">Field to resolve.</param>
        /// <param name="groupedElements">Grouped elements.</param>
        /// <param name="localizedVariesValue">Localized varies value.</param>
        /// <returns>Aggregated parameter.</returns>
        public TableElementParameter ResolveAggregatedParameterValue(TableField field,
                                                                     IList<Element> groupedElements,
                                                                     string localizedVariesValue)
        {
            // A missing field or an empty or null group yields an empty Unsupported parameter.
            if (field == null || groupedElements == null || groupedElements.Count == 0)
            {
                return BuildEmptyParameter(field, FieldSource.Unsupported);
            }

            string firstValue = null;
            bool hasFirstValue = false;
            FieldSource source = FieldSource.Unsupported;

            // Each element is resolved without material context, and its value is compared with
            // the first non-null element's value. A null result counts as empty text.
            foreach (Element element in groupedElements)
            {
                if (element == null)
                {
                    continue;
                }

                TableElementParameter parameter = ResolveParameterValue(field, element);
                string currentValue = parameter?.Value ?? string.Empty;
                // The source is detected again for each element, so the final parameter carries
                // the source of the last element examined.
                source = _fieldSourceDetector.Detect(field, element, _document);

                if (!hasFirstValue)
                {
                    hasFirstValue = true;
                    firstValue = currentValue;
                    continue;
                }

                // The comparison uses the current culture. Example: values 'A', 'A', 'B' return
                // the varies marker at the third element, and no later elements are resolved.
                if (!string.Equals(firstValue, currentValue, StringComparison.CurrentCulture))
                {
                    ArcLogger.Action($"Experimental direct retrieval: field='{field.Name}', " +
                                     "varies detected across grouped elements");
                    TableElementParameter variesParameter = BuildEmptyParameter(field, source);
                    // Falls back to '<varies>' when no localized text is given. The value is
                    // read-only because it stands for several different values.
                    variesParameter.Value = localizedVariesValue ?? "<varies>";
                    variesParameter.IsReadOnly = true;
                    return variesParameter;
                }
            }

            // Reached only when every value matched. If every element was null, firstValue stays
            // null and the result is empty with an Unsupported source.
            TableElementParameter result = BuildEmptyParameter(field, source);
            result.Value = firstValue ?? string.Empty;
            return result;
        }

        /// <summary>
        /// Builds a parameter with an empty value. Integer and YesNo kinds store as Integer, Double
        /// stores as Double, and every other kind stores as String.
        /// </summary>
        private static TableElementParameter BuildEmptyParameter(TableField field, FieldSource source)
        {
            FlowParameterValueKind valueKind = field?.ValueKind ?? FlowParameterValueKind.Unknown;
            StorageType storageType = valueKind switch
            {
                FlowParameterValueKind.Integer => StorageType.Integer,
                FlowParameterValueKind.YesNo => StorageType.Integer,
                FlowParameterValueKind.Double => StorageType.Double,
                _ => StorageType.String
            };

            // Read-only covers the Calculated, Combined, Formula, ViewBased, Unsupported, Room and
            // Space sources. IsType marks only Type-sourced fields, and reference and enum kinds
            // are flagged as selectable lists.
            return new TableElementParameter(field?.ParameterId, field?.Name ?? string.Empty)
            {
                Value = string.Empty,
                IsReadOnly = source == FieldSource.Calculated ||
                             source == FieldSource.Combined ||
                             source == FieldSource.Formula ||
                             source == FieldSource.ViewBased ||
                             source == FieldSource.Unsupported ||
                             source == FieldSource.Room ||
                             source == FieldSource.Space,
                IsType = source == FieldSource.Type,
                StorageType = storageType,
                ValueKind = valueKind,
                IsSelectableList = valueKind == FlowParameterValueKind.MaterialReference ||
                                   valueKind == FlowParameterValueKind.LevelReference ||
                                   valueKind == FlowParameterValueKind.PhaseReference ||
                                   valueKind == FlowParameterValueKind.WorksetReference ||
                                   valueKind == FlowParameterValueKind.FunctionEnum
            };
        }
    }
}
