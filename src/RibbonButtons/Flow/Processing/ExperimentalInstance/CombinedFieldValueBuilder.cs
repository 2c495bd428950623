/*
 * Assembles the text of a combined schedule field for one row by reading the parts that make up
 * the field and joining their values. Build finds the matching ScheduleField in the table's Revit
 * schedule definition by id. It gets the field's part list through reflection over several
 * candidate member names, then reads each part's prefix, suffix, separator and parameter id, also
 * by reflection. ResolvePiece looks each parameter up on the material, then the element, then its
 * type. A missing table, schedule field or part list yields an empty value rather than an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    /// <summary>
    /// Builds combined/multi-parameter values natively without depending on Revit UI methods.
    /// </summary>
    internal sealed class CombinedFieldValueBuilder
    {
        /// <summary>
        /// Used by every ResolvePiece call for parameter lookup and value formatting; set once in
        /// the constructor and never null.
        /// </summary>
        private readonly Document _document;

        public CombinedFieldValueBuilder(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Returns a table parameter whose value is the joined text. Parts whose value is empty or
        /// whitespace are dropped entirely, with no prefix, suffix or separator of their own.
        /// </summary>
        public TableElementParameter Build(Table table,
                                           TableField field,
                                           Element element,
                                           Material material)
        {
            if (table == null || field == null)
            {
                // Without a table or field there is no schedule to search, so an empty value is
                // returned instead of throwing.
                return ParameterConverter.ToTableParameter(string.Empty, field);
            }

            // The match compares the table field's Id with each schedule field's FieldId. A table
            // without a Revit schedule gives a null definition and so no match.
            ScheduleField scheduleField = ResolveScheduleField(table.RevitSchedule?.Definition, field.Id);
            if (scheduleField == null)
            {
                return ParameterConverter.ToTableParameter(string.Empty, field);
            }

            // A null list means no candidate member exposed the parts on this ScheduleField's
            // runtime type.
            IEnumerable<object> combinedParts = GetCombinedParts(scheduleField);
            if (combinedParts == null)
            {
                return ParameterConverter.ToTableParameter(string.Empty, field);
            }

            StringBuilder resultBuilder = new StringBuilder();
            // Holds the separator of the last appended part. It starts null, so nothing is written
            // before the first piece.
            string pendingSeparator = null;

            foreach (object part in combinedParts)
            {
                if (part == null)
                {
                    continue;
                }

                // Prefix is read first, and LeadingText only when Prefix is missing or null. A
                // property of another type is turned into text with ToString.
                string leadingText = ReadStringProperty(part, "Prefix") ??
                                     ReadStringProperty(part, "LeadingText") ??
                                     string.Empty;
                string trailingText = ReadStringProperty(part, "Suffix") ??
                                      ReadStringProperty(part, "TrailingText") ??
                                      string.Empty;
                string separator = ReadStringProperty(part, "Separator") ?? string.Empty;

                // A part without a readable id gives null, which ResolvePiece turns into an empty
                // piece, so the part is skipped.
                ElementId parameterId = ReadElementId(part);
                string resolvedPiece = ResolvePiece(parameterId, element, material);

                // Skipped parts leave pendingSeparator untouched. Example: parts A (separator ',
                // '), B (separator '; ') and C that resolve to 'x', '' and 'z' give 'x, z'; B adds
                // nothing and its separator is never used.
                if (string.IsNullOrWhiteSpace(resolvedPiece))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(pendingSeparator))
                {
                    resultBuilder.Append(pendingSeparator);
                }

                if (!string.IsNullOrEmpty(leadingText))
                {
                    resultBuilder.Append(leadingText);
                }

                resultBuilder.Append(resolvedPiece);

                if (!string.IsNullOrEmpty(trailingText))
                {
                    resultBuilder.Append(trailingText);
                }

                // The separator of an appended part is written only when a further part follows, so
                // the result never ends with a separator.
                pendingSeparator = separator;
            }

            return ParameterConverter.ToTableParameter(resultBuilder.ToString(), field);
        }

        /// <summary>
        /// Searches the material first, then the element, then its type. It formats the first
        /// parameter found through ParameterConverter, and the result is never null.
        /// </summary>
        private string ResolvePiece(ElementId parameterId, Element element, Material material)
        {
            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            // First try material parameter when context is material-oriented.
            Parameter parameter = null;

            if (material != null)
            {
                parameter = ParameterRetriever.IdToParameter(parameterId, material, _document);
            }

            // Then try current element.
            if (parameter == null)
            {
                parameter = ParameterRetriever.IdToParameter(parameterId, element, _document);
            }

            // Finally try type element.
            if (parameter == null)
            {
                // An ElementType is used as its own type. For an instance the type comes from
                // InstanceToTypeConverter, and a null element leaves no type to search.
                Element typeElement = element is ElementType
                                          ? element
                                          : element == null
                                              ? null
                                              : InstanceToTypeConverter.ToType(element);
                if (typeElement != null)
                {
                    parameter = ParameterRetriever.IdToParameter(parameterId, typeElement, _document);
                }
            }

            // A parameter whose converted value is null still yields an empty string.
            return (parameter == null ? null : ParameterConverter.ToTableParameter(parameter, _document)?.Value) ??
                   string.Empty;
        }

        /// <summary>
        /// Scans the definition's fields in order and returns the first whose FieldId integer
        /// equals fieldId. Returns null when the definition is null or no field matches.
        /// </summary>
        private static ScheduleField ResolveScheduleField(ScheduleDefinition definition, int fieldId)
        {
            if (definition == null)
            {
                return null;
            }

            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                ScheduleField scheduleField = definition.GetField(i);
                if (scheduleField?.FieldId != null && scheduleField.FieldId.IntegerValue == fieldId)
                {
                    return scheduleField;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries each name in order, first as a public parameterless instance method and then as a
        /// public instance property. The first enumerable result is returned as a list; a member
        /// that returns something non-enumerable falls through to the next check.
        /// </summary>
        private static IEnumerable<object> GetCombinedParts(ScheduleField scheduleField)
        {
            if (scheduleField == null)
            {
                return null;
            }

            // Known and guarded API variants:
            // - ScheduleField.GetCombinedParameters() / GetCombinedFields(): IEnumerable<ScheduleCombinedField>-like parts
            // Some API versions may expose different member names.
            string[] candidateMethodNames =
            {
                "GetCombinedParameters",
                "GetCombinedFields",
                "GetCombinedParts",
                "CombinedParameters",
                "CombinedFields",
                "CombinedParts"
            };

            Type type = scheduleField.GetType();

            foreach (string methodName in candidateMethodNames)
            {
                MethodInfo method = type.GetMethod(methodName,
                                                   BindingFlags.Instance | BindingFlags.Public);
                if (method != null && method.GetParameters().Length == 0)
                {
                    object value = method.Invoke(scheduleField, null);
                    if (value is IEnumerable enumerable)
                    {
                        // ToList enumerates once here, so Build walks a fixed list and the member
                        // is not invoked again.
                        return enumerable.Cast<object>().ToList();
                    }
                }

                PropertyInfo property = type.GetProperty(methodName,
                                                         BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    object value = property.GetValue(scheduleField);
                    if (value is IEnumerable enumerable)
                    {
                        return enumerable.Cast<object>().ToList();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts an id stored as an ElementId, int or long under ParameterId, ParamId or FieldId,
        /// tried in that order. Any other value type or a missing property gives null.
        /// </summary>
        private static ElementId ReadElementId(object part)
        {
            if (part == null)
            {
                return null;
            }

            object value = ReadProperty(part, "ParameterId") ??
                           ReadProperty(part, "ParamId") ??
                           ReadProperty(part, "FieldId");

            if (value is ElementId elementId)
            {
                return elementId;
            }

            if (value is int i)
            {
                // An int id is widened to long, so an int value of 5 and a long value of 5 give
                // equal ElementIds.
                return new ElementId((long)i);
            }

            if (value is long l)
            {
                return new ElementId(l);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the property is missing or its value is null, which lets callers chain
        /// fallbacks with ??.
        /// </summary>
        private static string ReadStringProperty(object source, string propertyName)
        {
            object value = ReadProperty(source, propertyName);
            return value?.ToString();
        }

        /// <summary>
        /// Only public instance properties are looked up. A blank name or a null source gives null
        /// without any reflection.
        /// </summary>
        private static object ReadProperty(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            PropertyInfo property = source.GetType().GetProperty(propertyName,
                                                                 BindingFlags.Instance | BindingFlags.Public);
            return property?.GetValue(source);
        }
    }
}
