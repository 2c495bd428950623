/*
 * Works out the value shown for one field on a schedule row that may stand for several elements.
 * ResolveGroupedField chooses a strategy by field type. Count fields count the row's elements.
 * Combined fields matching FamilyAndTypeParameterId are rebuilt from each element's type. Other
 * combined fields and calculated-like fields take the schedule's own cell text through
 * ScheduleFallbackCellResolver. Ordinary fields are read per element through
 * DirectParameterValueRetriever and reduced to one value, or to the localized varies text when the
 * elements disagree. Resolved values are also written back into the row's DirectValues or
 * FallbackValues. Each per-element loop checks the cancellation callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    public sealed class VirtualFieldResolver
    {
        /// <summary>
        /// Only a combined field whose ParameterId.Value equals this constant is rebuilt from
        /// element types in TryResolveCombined.
        /// </summary>
        private const long FamilyAndTypeParameterId = -1002052L;

        private readonly Document _document;
        private readonly DirectParameterValueRetriever _valueRetriever;
        private readonly ScheduleFallbackCellResolver _fallbackResolver;

        public VirtualFieldResolver(
            Document document,
            DirectParameterValueRetriever valueRetriever,
            ScheduleFallbackCellResolver fallbackResolver)
        {
            // All three dependencies are required; a null one makes the constructor throw
            // ArgumentNullException.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _valueRetriever = valueRetriever ?? throw new ArgumentNullException(nameof(valueRetriever));
            _fallbackResolver = fallbackResolver ?? throw new ArgumentNullException(nameof(fallbackResolver));
        }

        public TableElementParameter ResolveGroupedField(
            Table table,
            VisibleScheduleRow groupedRow,
            TableField field,
            int fieldIndex,
            string localizedVariesValue,
            Func<bool> isCancellationRequested)
        {
            // A null callback is replaced by one that never cancels, so the loops can call it
            // without checks.
            isCancellationRequested ??= () => false;

            if (field == null)
                return new TableElementParameter(null, string.Empty) { Value = string.Empty };

            if (field.FieldType == ScheduleFieldType.Count)
            {
                // A null row or element list counts as zero. Invariant culture keeps the digits
                // unlocalized; three elements give "3". The result is read-only because it is
                // derived.
                string count = (groupedRow?.Elements?.Count ?? 0).ToString(CultureInfo.InvariantCulture);
                ArcLogger.Action($"Count field resolved: count={count}.");
                return new TableElementParameter(field.ParameterId, field.Name)
                {
                    Value = count,
                    IsReadOnly = true,
                    StorageType = StorageType.Integer,
                    ValueKind = FlowParameterValueKind.Integer,
                    IsType = false
                };
            }

            // Rebuilding is tried first. It returns false when the id differs, the row has no
            // elements or the run is cancelled, and the schedule cell is then used instead.
            if (field.FieldType == ScheduleFieldType.CombinedParameter && TryResolveCombined(table, groupedRow, field, localizedVariesValue, isCancellationRequested, out TableElementParameter combinedParameter))
                return combinedParameter;

            if (field.FieldType == ScheduleFieldType.CombinedParameter)
            {
                if (TryResolveFallbackCell(table?.RevitSchedule, groupedRow, field, fieldIndex, out TableElementParameter cachedCombinedParameter))
                    return cachedCombinedParameter;

                // If no schedule cell can be read either, the field shows as a read-only empty
                // value.
                return BuildVirtualEmpty(field, readOnly: true);
            }

            // These types have no per-element value to read, so only the schedule's own cell text
            // can supply them.
            if (IsCalculatedLike(field.FieldType))
            {
                if (TryResolveFallbackCell(table?.RevitSchedule, groupedRow, field, fieldIndex, out TableElementParameter fallbackParameter))
                    return fallbackParameter;

                return BuildVirtualEmpty(field, readOnly: true);
            }

            // All remaining field types are read from the elements and compared.
            return ResolveDirectAggregated(
                groupedRow,
                field,
                localizedVariesValue,
                isCancellationRequested);
        }

        /// <summary>
        /// Reads the field on each element in order. The first element's value becomes the
        /// aggregate, and its resolved parameter becomes the returned object. The first ordinal
        /// mismatch ends the loop: for values "A", "A", "B", the third element returns the varies
        /// text. Null elements are skipped. Cancelling returns an editable empty value and records
        /// nothing.
        /// </summary>
        private TableElementParameter ResolveDirectAggregated(
            VisibleScheduleRow groupedRow,
            TableField field,
            string localizedVariesValue,
            Func<bool> isCancellationRequested)
        {
            string aggregate = null;
            bool hasAggregate = false;
            bool hasMeaningfulValue = false;
            TableElementParameter representativeParameter = null;

            foreach (Element element in groupedRow?.Elements ?? new List<Element>())
            {
                if (isCancellationRequested())
                    return BuildVirtualEmpty(field, false);

                if (element == null)
                    continue;

                TableElementParameter resolvedParameter = _valueRetriever.ResolveParameterValue(field, element);
                string value = resolvedParameter?.Value ?? string.Empty;

                // This tracks whether any element gave non-empty text, so a row where all values
                // are empty is told apart from one with real values.
                if (!string.IsNullOrEmpty(value))
                    hasMeaningfulValue = true;

                if (!hasAggregate)
                {
                    hasAggregate = true;
                    aggregate = value;
                    representativeParameter = resolvedParameter;
                    continue;
                }

                if (!string.Equals(aggregate, value, StringComparison.Ordinal))
                {
                    // The first element's parameter object is reused: its Value is overwritten
                    // with the varies text and it becomes read-only, because one edit cannot set
                    // differing values.
                    TableElementParameter variesParameter = representativeParameter ?? BuildVirtualEmpty(field, true);
                    variesParameter.Value = localizedVariesValue ?? "<varies>";
                    variesParameter.IsReadOnly = true;
                    // DirectValues is keyed by field.Index, not by the fieldIndex argument.
                    groupedRow?.DirectValues?.Add(field.Index, variesParameter.Value);
                    return variesParameter;
                }
            }

            // This is reached when the row has no elements or only null ones; the result is an
            // editable empty value and nothing is recorded.
            if (!hasAggregate)
                return BuildVirtualEmpty(field, false);

            // All elements agree on empty text, so an empty string is recorded and returned.
            if (!hasMeaningfulValue)
            {
                TableElementParameter emptyParameter = representativeParameter ?? BuildVirtualEmpty(field, false);
                emptyParameter.Value = string.Empty;
                groupedRow?.DirectValues?.Add(field.Index, emptyParameter.Value);
                return emptyParameter;
            }

            // All elements share the same non-empty value, which stays editable on the first
            // element's parameter.
            TableElementParameter parameter = representativeParameter ?? BuildVirtualEmpty(field, false);
            parameter.Value = aggregate ?? string.Empty;
            groupedRow?.DirectValues?.Add(field.Index, parameter.Value);
            return parameter;
        }

        /// <summary>
        /// Builds "Family: Type" for each element. It uses the element itself if it is an
        /// ElementType, otherwise the type from InstanceToTypeConverter. An empty family name
        /// leaves the type name alone, so family "Door" with type "900" gives "Door: 900".
        /// Different results give a read-only varies value; identical ones give an editable value.
        /// Returns false when it does not apply or when cancelled.
        /// </summary>
        private bool TryResolveCombined(
            Table table,
            VisibleScheduleRow groupedRow,
            TableField field,
            string localizedVariesValue,
            Func<bool> isCancellationRequested,
            out TableElementParameter parameter)
        {
            parameter = null;

            if (field?.ParameterId == null || groupedRow?.Elements == null || groupedRow.Elements.Count == 0)
                return false;

            if (field.ParameterId.Value != FamilyAndTypeParameterId)
                return false;

            string aggregate = null;
            bool hasAggregate = false;

            foreach (Element element in groupedRow.Elements)
            {
                if (isCancellationRequested())
                    return false;

                // A null element gives a null type, which becomes an empty string and so differs
                // from any named type.
                ElementType type = element as ElementType ?? (element == null ? null : InstanceToTypeConverter.ToType(element));
                string familyPart = type?.FamilyName ?? string.Empty;
                string typePart = type?.Name ?? string.Empty;
                string reconstructed = string.IsNullOrWhiteSpace(familyPart)
                    ? typePart
                    : $"{familyPart}: {typePart}";

                if (!hasAggregate)
                {
                    hasAggregate = true;
                    aggregate = reconstructed;
                    continue;
                }

                if (!string.Equals(aggregate, reconstructed, StringComparison.Ordinal))
                {
                    parameter = new TableElementParameter(field.ParameterId, field.Name)
                    {
                        Value = localizedVariesValue ?? "<varies>",
                        IsReadOnly = true,
                        StorageType = StorageType.String,
                        IsType = true,
                        ValueKind = FlowParameterValueKind.Text
                    };

                    ArcLogger.Action($"Combined field reconstructed: field='{field.DisplayName ?? field.Name}', strategy='manual'.");
                    return true;
                }
            }

            parameter = new TableElementParameter(field.ParameterId, field.Name)
            {
                Value = aggregate ?? string.Empty,
                IsReadOnly = false,
                StorageType = StorageType.String,
                IsType = true,
                ValueKind = FlowParameterValueKind.Text
            };

            ArcLogger.Action($"Combined field reconstructed: field='{field.DisplayName ?? field.Name}', strategy='manual'.");
            return true;
        }

        /// <summary>
        /// Asks the fallback resolver for the cell at the row's VisibleRowIndex and the given
        /// fieldIndex. On success it caches the text in FallbackValues under fieldIndex,
        /// overwriting any earlier entry, and returns it as read-only text. A null value becomes an
        /// empty string.
        /// </summary>
        private bool TryResolveFallbackCell(
            ViewSchedule schedule,
            VisibleScheduleRow groupedRow,
            TableField field,
            int fieldIndex,
            out TableElementParameter parameter)
        {
            parameter = null;

            if (schedule == null || groupedRow == null)
                return false;

            if (!_fallbackResolver.TryResolve(schedule, groupedRow.VisibleRowIndex, fieldIndex, out string value))
                return false;

            groupedRow.FallbackValues[fieldIndex] = value ?? string.Empty;
            ArcLogger.Action($"Virtual field fallback: field='{field.DisplayName ?? field.Name}' row={groupedRow.VisibleRowIndex} col={fieldIndex - 2}.");
            parameter = new TableElementParameter(field.ParameterId, field.Name)
            {
                Value = value ?? string.Empty,
                IsReadOnly = true,
                StorageType = StorageType.String,
                IsType = false,
                ValueKind = FlowParameterValueKind.Text
            };
            return true;
        }

        /// <summary>
        /// Lists the field types that are resolved only from schedule cells: Percentage, Room,
        /// Formula and the other listed enum values.
        /// </summary>
        private static bool IsCalculatedLike(ScheduleFieldType fieldType)
        {
            return fieldType == ScheduleFieldType.Percentage
                || fieldType == ScheduleFieldType.Room
                || fieldType == (ScheduleFieldType)24
                || fieldType == ScheduleFieldType.Formula
                || fieldType == (ScheduleFieldType)26
                || fieldType == (ScheduleFieldType)27
                || fieldType == (ScheduleFieldType)25
                || fieldType == (ScheduleFieldType)23;
        }

        /// <summary>
        /// Builds a blank string parameter that keeps the field's id, name and ValueKind, with Text
        /// used when the field or its kind is missing. Null-conditional access lets a null field
        /// through.
        /// </summary>
        private static TableElementParameter BuildVirtualEmpty(TableField field, bool readOnly)
        {
            return new TableElementParameter(field?.ParameterId, field?.Name ?? string.Empty)
            {
                Value = string.Empty,
                IsReadOnly = readOnly,
                StorageType = StorageType.String,
                ValueKind = field?.ValueKind ?? FlowParameterValueKind.Text,
                IsType = false
            };
        }
    }
}
