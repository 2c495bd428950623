/*
 * Finds, recognises and, if needed, adds the schedule field that shows each element's family and
 * type. A field qualifies when its parameter id, read through DLVRScheduleFieldIdentityService, is
 * in FamilyAndTypeParameterIds. Otherwise it qualifies when its whitespace-collapsed, upper-cased
 * name matches one of three spellings. FindFamilyAndTypeField scans the definition's field order
 * with that test, and InjectFamilyAndTypeHelperIfMissing uses it to add nothing when such a field
 * already exists.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal static class DLVRScheduleFamilyAndTypeFieldService
    {
        /// <summary>Family and Type (-1002052) first, then the other family-and-type ids.</summary>
        private static readonly long[] FamilyAndTypeParameterIds =
        {
            (long)BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, -1002003L, -1012017L, -1139998L, -1012106L
        };

        public static bool IsFamilyAndTypeField(ScheduleField field)
        {
            if (field == null)
                return false;

            // An unreadable id comes back as long.MinValue, which is not in the list, so the name
            // check decides.
            long parameterId = DLVRScheduleFieldIdentityService.ReadElementIdValue(field.ParameterId);
            if (FamilyAndTypeParameterIds.Contains(parameterId))
                return true;

            // Collapsing whitespace lets "Family  and\nType" match "FAMILY AND TYPE".
            string fieldName = NormalizeComparable(DLVRScheduleFieldIdentityService.ReadFieldName(field)).ToUpperInvariant();
            return fieldName == "FAMILY AND TYPE"
                || fieldName == "FAMILY TYPE"
                || fieldName == "FAMILY & TYPE";
        }

        public static ScheduleField FindFamilyAndTypeField(ScheduleDefinition definition)
        {
            // A null definition gives an empty loop and a null result; fields that cannot be
            // fetched come back null and are rejected.
            foreach (ScheduleFieldId fieldId in definition?.GetFieldOrder() ?? new System.Collections.Generic.List<ScheduleFieldId>())
            {
                ScheduleField field = DLVRScheduleFieldIdentityService.SafeGetField(definition, fieldId);
                if (IsFamilyAndTypeField(field))
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Adds a visible family-and-type field when the definition has none, so the temp copy
        /// carries the family and type of each row. Family and Type (-1002052) is tried first,
        /// then the other ids IsFamilyAndTypeField accepts; at most one field is added.
        /// </summary>
        public static void InjectFamilyAndTypeHelperIfMissing(ScheduleDefinition definition)
        {
            if (definition == null || FindFamilyAndTypeField(definition) != null)
                return;

            var schedulableFields = definition.GetSchedulableFields();
            foreach (long parameterId in FamilyAndTypeParameterIds)
            {
                // Uses the first schedulable field whose parameter id equals the candidate; ids
                // with no matching schedulable field are skipped.
                SchedulableField schedulableField = schedulableFields?.FirstOrDefault(f => f?.ParameterId?.Value == parameterId);
                if (schedulableField == null)
                    continue;

                try
                {
                    // A throw here, from AddField or from setting IsHidden, falls through to the
                    // next candidate id.
                    definition.AddField(schedulableField).IsHidden = false;
                    return;
                }
                catch
                {
                    // try the next id
                }
            }
        }

        /// <summary>
        /// Splits on spaces, tabs and line breaks and rejoins with single spaces, so whitespace
        /// runs and edges disappear.
        /// </summary>
        private static string NormalizeComparable(string value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split(new[] { ' ', '\t', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                .Trim();
        }
    }
}
