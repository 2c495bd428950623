/*
 * Defines the tree node and flat item shapes for the schedule browser, and orders Revit elements
 * the way a schedule sorts them. ScheduleElementOrderingService.Order either sorts by element id
 * or builds one key per element from the schedule's sort/group fields. For each field, the
 * parameter is looked up on the element, then on its type, and turned into an int, a double or a
 * string. The comparer walks these values field by field, reversing descending fields, and breaks
 * ties by element id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils.Converters;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    public sealed class BrowserNode
    {
        public string Name { get; set; }
        public string? GroupingLabel { get; set; }
        public List<BrowserNode> Children { get; } = new();
        public List<ViewSchedule> Schedules { get; } = new();
    }

    public sealed class ScheduleBrowserItem
    {
        public ViewSchedule Schedule { get; set; } = null!;
        public List<string> GroupingLabels { get; } = new();
        public List<string> GroupPath { get; } = new();
        public List<string> GroupSortPath { get; } = new();
        public string? ScheduleSortValue { get; set; }
        public bool IsDescendingScheduleSort { get; set; }
        public bool PassedFilters { get; set; }
    }

    internal sealed class ScheduleElementOrderingService
    {
        /// <summary>
        /// Null elements are dropped first. Element ids decide the order when that mode is chosen,
        /// when the schedule has no definition, and when it has no sort/group fields; a null Id
        /// sorts first as long.MinValue.
        /// </summary>
        public IList<Element> Order(IEnumerable<Element> elements, ViewSchedule schedule, FlowElementSortMode sortMode, Document document)
        {
            var source = elements?
                .Where(element => element is not null)
                .ToList() ?? new List<Element>();

            // Zero or one element needs no ordering, and returning here avoids building parameter
            // keys.
            if (source.Count <= 1) return source;

            if (sortMode == FlowElementSortMode.ByElementId)
            {
                return source
                    .OrderBy(element => element.Id?.Value ?? long.MinValue)
                    .ToList();
            }

            if (schedule?.Definition is null)
            {
                return source
                    .OrderBy(element => element.Id?.Value ?? long.MinValue)
                    .ToList();
            }

            var sortGroupFields = schedule.Definition.GetSortGroupFields();
            if (sortGroupFields is null || sortGroupFields.Count == 0)
            {
                return source
                    .OrderBy(element => element.Id?.Value ?? long.MinValue)
                    .ToList();
            }

            // OrderBy computes each element's key once and keeps equal keys in input order, and
            // the comparer itself ends with an id comparison.
            return source
                .OrderBy(element => new ScheduleElementSortKey(element, schedule.Definition, sortGroupFields, document), ScheduleElementSortKeyComparer.Instance)
                .ToList();
        }

        private sealed class ScheduleElementSortKey
        {
            public ScheduleElementSortKey(Element element, ScheduleDefinition definition, IEnumerable<ScheduleSortGroupField> sortGroupFields, Document document)
            {
                Element = element;
                ElementIdValue = element?.Id?.Value ?? long.MinValue;
                Values = BuildValues(element, definition, sortGroupFields, document);
            }

            public Element Element { get; }
            public long ElementIdValue { get; }
            public IList<(IComparable Value, bool Descending)> Values { get; }

            /// <summary>
            /// One (value, descending) pair per sort/group field, in the schedule's order, so
            /// earlier fields take precedence.
            /// </summary>
            private static IList<(IComparable Value, bool Descending)> BuildValues(
                Element element,
                ScheduleDefinition definition,
                IEnumerable<ScheduleSortGroupField> sortGroupFields,
                Document document)
            {
                var result = new List<(IComparable Value, bool Descending)>();

                foreach (var sortGroupField in sortGroupFields)
                {
                    var field = definition.GetField(sortGroupField.FieldId);
                    var descending = sortGroupField.SortOrder == ScheduleSortOrder.Descending;
                    var value = ResolveComparableValue(element, field, document);
                    result.Add((value, descending));
                }

                return result;
            }

            /// <summary>
            /// A missing element, field or parameter yields an empty string. Integer and double
            /// storage return numbers. ElementId storage returns the referenced element's name, or
            /// the id digits when no element is found; other storage types use the display text.
            /// </summary>
            private static IComparable ResolveComparableValue(Element element, ScheduleField? field, Document document)
            {
                if (element is null || field is null) return string.Empty;

                var parameter = TryGetParameter(element, field, document);
                if (parameter is null) return string.Empty;

                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        return parameter.AsInteger();
                    case StorageType.Double:
                        return parameter.AsDouble();
                    case StorageType.String:
                        return parameter.AsString() ?? string.Empty;
                    case StorageType.ElementId:
                        var elementId = parameter.AsElementId();
                        if (elementId is null || elementId == ElementId.InvalidElementId) return string.Empty;

                        var referencedElement = document?.GetElement(elementId);
                        return referencedElement?.Name ?? elementId.Value.ToString(CultureInfo.InvariantCulture);
                    default:
                        return parameter.AsValueString() ?? string.Empty;
                }
            }

            /// <summary>
            /// Tries the parameter on the element first, then the same id on the type given by
            /// InstanceToTypeConverter.ToType, or on the element itself when it is already an
            /// ElementType.
            /// </summary>
            private static Parameter? TryGetParameter(Element element, ScheduleField field, Document document)
            {
                var parameterId = field.ParameterId;
                if (parameterId is null || parameterId == ElementId.InvalidElementId) return null;

                var parameter = ResolveParameter(element, parameterId, field, document);
                if (parameter is not null) return parameter;

                var type = element is ElementType
                    ? element
                    : InstanceToTypeConverter.ToType(element);
                return type is null ? null : ResolveParameter(type, parameterId, field, document);
            }

            private static Parameter? ResolveParameter(
                Element element,
                ElementId parameterId,
                ScheduleField field,
                Document document)
            {
                if (element is null || parameterId is null) return null;

                // Ids below -1 are read as BuiltInParameter values, and a lookup that throws
                // counts as no parameter.
                if (parameterId.Value < -1L)
                {
                    try
                    {
                        return element.get_Parameter((BuiltInParameter)parameterId.Value);
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Positive ids are looked up as a ParameterElement in the document and read
                // through its definition.
                if (parameterId.Value > 0L)
                {
                    var parameterElement = document?.GetElement(parameterId) as ParameterElement;
                    if (parameterElement is not null)
                    {
                        var definition = parameterElement.GetDefinition();
                        return definition is null ? null : element.get_Parameter(definition);
                    }
                }

                // Otherwise a built-in lookup is tried only for Instance and ElementType fields;
                // other field types give null.
                try
                {
                    var builtInParameter = field.FieldType == ScheduleFieldType.Instance ||
                                            field.FieldType == ScheduleFieldType.ElementType
                        ? (BuiltInParameter)parameterId.Value
                        : (BuiltInParameter?)null;
                    return builtInParameter is null ? null : element.get_Parameter(builtInParameter.Value);
                }
                catch
                {
                    return null;
                }
            }
        }

        private sealed class ScheduleElementSortKeyComparer : IComparer<ScheduleElementSortKey>
        {
            public static ScheduleElementSortKeyComparer Instance { get; } = new();

            /// <summary>
            /// Compares only as many fields as both keys hold. If all of them tie, the lower
            /// element id sorts first, so equal keys still get a fixed order.
            /// </summary>
            public int Compare(ScheduleElementSortKey? x, ScheduleElementSortKey? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x is null) return -1;
                if (y is null) return 1;

                var count = Math.Min(x.Values.Count, y.Values.Count);
                for (int i = 0; i < count; i++)
                {
                    var (leftValue, leftDescending) = x.Values[i];
                    var (rightValue, rightDescending) = y.Values[i];
                    var comparison = CompareValues(leftValue, rightValue);

                    // Either side being descending reverses the result; for example, 3 vs 5 gives
                    // -1 ascending and 1 descending.
                    if (leftDescending || rightDescending)
                        comparison *= -1;

                    if (comparison != 0)
                        return comparison;
                }

                return x.ElementIdValue.CompareTo(y.ElementIdValue);
            }

            private static int CompareValues(IComparable? left, IComparable? right)
            {
                if (ReferenceEquals(left, right)) return 0;
                if (left is null) return -1;
                if (right is null) return 1;

                // Any string operand makes the comparison textual, case-insensitive and
                // culture-aware, so the empty string from a missing parameter compares as text
                // against numbers.
                if (left is string || right is string)
                    return StringComparer.CurrentCultureIgnoreCase.Compare(left.ToString(), right.ToString());

                // Mixed numeric types such as int and double make CompareTo throw. The catch falls
                // back to text, where 10 sorts before 9.5 because '1' precedes '9'.
                try
                {
                    return left.CompareTo(right);
                }
                catch
                {
                    return StringComparer.CurrentCultureIgnoreCase.Compare(left.ToString(), right.ToString());
                }
            }
        }
    }
}
