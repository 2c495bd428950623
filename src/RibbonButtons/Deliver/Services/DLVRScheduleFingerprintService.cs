/*
 * Reduces a schedule's definition to SHA-256 fingerprints, so changes to fields, sorting and
 * grouping, filters, itemization or output settings show up as different strings. Build serializes
 * each part to text with one line per item and hashes each part with DLVRScheduleBodyReader.Hash.
 * It then hashes the part hashes together with the itemization mode, print format and orientation
 * into ScheduleFingerprint. Revit reads are wrapped, so an unreadable field, sort entry or filter
 * is skipped or written as an empty value. DLVRScheduleFingerprint holds the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Every property stays null when Build finds no schedule definition; otherwise each
    /// fingerprint is a 64-character lower-case hex hash.
    /// </summary>
    public sealed class DLVRScheduleFingerprint
    {
        public string ScheduleFingerprint { get; set; }
        public string FieldFingerprint { get; set; }
        public string SortGroupFingerprint { get; set; }
        public string FilterFingerprint { get; set; }
        public string ItemizationMode { get; set; }
    }

    /// <summary>
    /// Builds stable schedule definition fingerprints using ViewSchedule.Definition.
    /// Deliberately ignores ColumnHeaderData and computed rendered widths/text.
    /// </summary>
    public sealed class DLVRScheduleFingerprintService
    {
        public DLVRScheduleFingerprint Build(ViewSchedule schedule, string printFormat, DLVROrientation orientation)
        {
            if (schedule?.Definition == null)
                return new DLVRScheduleFingerprint();

            ScheduleDefinition definition = schedule.Definition;
            string fieldFingerprint = Hash(SerializeFields(definition));
            string sortGroupFingerprint = Hash(SerializeSortGroups(definition));
            string filterFingerprint = Hash(SerializeFilters(definition));
            string itemizationMode = definition.IsItemized ? "Itemized" : "Grouped";
            // Print format and orientation enter only the combined fingerprint. The same
            // definition in another orientation changes ScheduleFingerprint while the three part
            // fingerprints stay equal. A null print format counts as empty.
            string scheduleFingerprint = Hash(string.Join("|",
                fieldFingerprint,
                sortGroupFingerprint,
                filterFingerprint,
                itemizationMode,
                printFormat ?? string.Empty,
                orientation.ToString()));

            return new DLVRScheduleFingerprint
            {
                ScheduleFingerprint = scheduleFingerprint,
                FieldFingerprint = fieldFingerprint,
                SortGroupFingerprint = sortGroupFingerprint,
                FilterFingerprint = filterFingerprint,
                ItemizationMode = itemizationMode,
            };
        }

        /// <summary>
        /// Writes one line per readable field in display order. Each line records the field's id,
        /// parameter id (-1 when missing), hidden flag, type, heading, display type and alignment.
        /// Reordering, hiding or renaming a column therefore changes the field fingerprint.
        /// </summary>
        private static string SerializeFields(ScheduleDefinition definition)
        {
            var sb = new StringBuilder();
            foreach (ScheduleFieldId fieldId in SafeFieldOrder(definition))
            {
                ScheduleField field = SafeGetField(definition, fieldId);
                if (field == null)
                    continue;

                sb.Append("field:")
                  .Append(fieldId.IntegerValue).Append(',')
                  .Append(field.FieldId.IntegerValue).Append(',')
                  .Append(field.ParameterId?.Value ?? -1).Append(',')
                  .Append(field.IsHidden).Append(',')
                  .Append(field.FieldType).Append(',')
                  .Append(SafeGetProperty(field, "ColumnHeading")).Append(',')
                  .Append(SafeGetProperty(field, "DisplayType")).Append(',')
                  .Append(SafeGetProperty(field, "HorizontalAlignment"))
                  .AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one line per sort/group entry, including its index, so reordering sort levels
        /// changes the hash even when the set of fields is the same. An entry that cannot be read
        /// is skipped, and later entries keep their own index.
        /// </summary>
        private static string SerializeSortGroups(ScheduleDefinition definition)
        {
            var sb = new StringBuilder();
            int count = SafeSortGroupCount(definition);
            for (int i = 0; i < count; i++)
            {
                ScheduleSortGroupField sortGroup;
                try
                {
                    sortGroup = definition.GetSortGroupField(i);
                }
                catch
                {
                    continue;
                }

                ScheduleField field = SafeGetField(definition, sortGroup.FieldId);
                sb.Append("sort:")
                  .Append(i).Append(',')
                  .Append(sortGroup.FieldId.IntegerValue).Append(',')
                  .Append(field?.ParameterId?.Value ?? -1).Append(',')
                  .Append(field?.IsHidden ?? false).Append(',')
                  .Append(sortGroup.SortOrder).Append(',')
                  .Append(SafeGetProperty(sortGroup, "ShowHeader")).Append(',')
                  .Append(SafeGetProperty(sortGroup, "ShowFooter")).Append(',')
                  .Append(SafeGetProperty(sortGroup, "ShowBlankLine"))
                  .AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// If the filter list cannot be read, the filter part hashes as an empty string, the same
        /// as a schedule with no filters.
        /// </summary>
        private static string SerializeFilters(ScheduleDefinition definition)
        {
            var sb = new StringBuilder();
            IList<ScheduleFilter> filters;
            try
            {
                filters = definition.GetFilters();
            }
            catch
            {
                return string.Empty;
            }

            for (int i = 0; i < (filters?.Count ?? 0); i++)
            {
                ScheduleFilter filter = filters[i];
                ScheduleField field = SafeGetField(definition, filter.FieldId);
                sb.Append("filter:")
                  .Append(i).Append(',')
                  .Append(filter.FieldId.IntegerValue).Append(',')
                  .Append(field?.ParameterId?.Value ?? -1).Append(',')
                  .Append(field?.IsHidden ?? false).Append(',')
                  .Append(filter.FilterType).Append(',')
                  .Append(SafeFilterValue(filter))
                  .AppendLine();
            }
            return sb.ToString();
        }

        private static IEnumerable<ScheduleFieldId> SafeFieldOrder(ScheduleDefinition definition)
        {
            try
            {
                return definition.GetFieldOrder() ?? new List<ScheduleFieldId>();
            }
            catch
            {
                return new List<ScheduleFieldId>();
            }
        }

        private static ScheduleField SafeGetField(ScheduleDefinition definition, ScheduleFieldId fieldId)
        {
            try
            {
                return definition.GetField(fieldId);
            }
            catch
            {
                return null;
            }
        }

        private static int SafeSortGroupCount(ScheduleDefinition definition)
        {
            try
            {
                return definition.GetSortGroupFieldCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a public instance property by reflection and returns its ToString text. A null
        /// target, a missing property, a null value or a throwing getter all give an empty string.
        /// </summary>
        private static string SafeGetProperty(object target, string propertyName)
        {
            try
            {
                PropertyInfo prop = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                return prop?.GetValue(target)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries the string, integer, double and element-id getters in that order and returns the
        /// text of the first non-null result. It returns an empty string if none gives one.
        /// </summary>
        private static string SafeFilterValue(ScheduleFilter filter)
        {
            if (filter == null)
                return string.Empty;

            string[] candidateMethods = { "GetStringValue", "GetIntegerValue", "GetDoubleValue", "GetElementIdValue" };
            foreach (string methodName in candidateMethods)
            {
                try
                {
                    MethodInfo method = filter.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    object value = method?.Invoke(filter, null);
                    if (value != null)
                        return value.ToString();
                }
                catch
                {
                    // Filter value accessor availability varies; fingerprint still uses operator/field.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reuses the body reader's hash, so fingerprints and row hashes share one digest format.
        /// </summary>
        private static string Hash(string value) => DLVRScheduleBodyReader.Hash(value);
    }
}
