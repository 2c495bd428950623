/*
 * Reads identity data from schedule fields and Revit element ids and keeps Revit API exceptions
 * from escaping. ReadElementIdValue gets an id's numeric value by reflection and returns
 * long.MinValue when no number can be read. The key builders and SameParameter build on it, as
 * does the family-and-type service. ReadFieldName, ReadColumnHeading and SafeGetField wrap single
 * API reads and turn failures into empty strings or null.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal static class DLVRScheduleFieldIdentityService
    {
        /// <summary>
        /// A parameter key wins whenever ParameterId is non-null and not the invalid id, and is otherwise the heading or
        /// name prefixed with "name:". An unreadable id yields the text of long.MinValue, which is
        /// not blank, so the name fallback is not used in that case.
        /// </summary>
        public static string BuildFieldKey(ScheduleField field)
        {
            if (field == null)
                return string.Empty;

            string parameterKey = BuildParameterKey(field);
            if (!string.IsNullOrWhiteSpace(parameterKey))
                return parameterKey;

            string nameKey = BuildNameKey(field);
            return string.IsNullOrWhiteSpace(nameKey)
                ? string.Empty
                : "name:" + nameKey;
        }

        public static string BuildParameterKey(ScheduleField field)
        {
            // A field with no parameter id gives an empty key, so BuildFieldKey falls back to the
            // name key.
            if (field?.ParameterId == null)
                return string.Empty;

            long value = ReadElementIdValue(field.ParameterId);
            // The invalid id is read through the same reflective path, so the comparison holds
            // whichever property the id type exposes.
            if (value == ReadElementIdValue(ElementId.InvalidElementId))
                return string.Empty;
            return value.ToString();
        }

        public static string BuildNameKey(ScheduleField field)
        {
            string heading = ReadColumnHeading(field);
            string fieldName = ReadFieldName(field);
            // The column heading is preferred, and the field name is used only when the heading is
            // blank; e.g. heading "" and name "Mark" give "Mark".
            string raw = string.IsNullOrWhiteSpace(heading) ? fieldName : heading;
            return (raw ?? string.Empty).Trim();
        }

        /// <summary>
        /// Compares the id's numeric value with the built-in enum's value. A null id returns false,
        /// and an unreadable id becomes long.MinValue before the comparison.
        /// </summary>
        public static bool SameParameter(ElementId parameterId, BuiltInParameter builtIn)
        {
            if (parameterId == null)
                return false;

            return ReadElementIdValue(parameterId) == (long)builtIn;
        }

        public static long ReadElementIdValue(ElementId id)
        {
            if (id == null)
                return long.MinValue;

            try
            {
                // Reflection lets the same code read ids whether the ElementId type exposes a
                // Value or only an IntegerValue property; either property may return an int or a
                // long.
                PropertyInfo valueProperty = id.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                if (valueProperty != null)
                {
                    object value = valueProperty.GetValue(id);
                    if (value is long longValue)
                        return longValue;
                    if (value is int intValue)
                        return intValue;
                }

                PropertyInfo intProperty = id.GetType().GetProperty("IntegerValue", BindingFlags.Instance | BindingFlags.Public);
                if (intProperty != null)
                {
                    object value = intProperty.GetValue(id);
                    if (value is int intValue)
                        return intValue;
                    if (value is long longValue)
                        return longValue;
                }
            }
            catch
            {
            }

            // long.MinValue marks an unreadable id: BuildParameterKey compares against the invalid
            // id read the same way, and list lookups of it find no match.
            return long.MinValue;
        }

        public static ScheduleField SafeGetField(ScheduleDefinition definition, ScheduleFieldId fieldId)
        {
            try
            {
                return definition?.GetField(fieldId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the target has a public, readable bool instance property of that
        /// exact name whose value is true. A missing property, a non-bool type or a throwing getter
        /// all read as false.
        /// </summary>
        public static bool ReadBool(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return false;

            PropertyInfo prop = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || prop.PropertyType != typeof(bool) || !prop.CanRead)
                return false;

            try
            {
                object value = prop.GetValue(target);
                return value is bool boolValue && boolValue;
            }
            catch
            {
                return false;
            }
        }

        public static string ReadFieldName(ScheduleField field)
        {
            return SafeRead(() => field?.GetName()) ?? string.Empty;
        }

        public static string ReadColumnHeading(ScheduleField field)
        {
            return SafeRead(() => field?.ColumnHeading) ?? string.Empty;
        }

        /// <summary>
        /// Any exception from the read becomes default(T), which for the two string readers is null
        /// and then turns into an empty string.
        /// </summary>
        private static T SafeRead<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return default;
            }
        }
    }
}
