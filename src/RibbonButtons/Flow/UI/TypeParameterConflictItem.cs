/*
 * Holds one row describing a type parameter, pairing its current value with one or more changed
 * values, each kept as display text and internal text side by side. Two factory methods fill it:
 * one for a single changed value with IsInconsistent false, one for a list of changed values with
 * IsInconsistent true. Both replace null strings with empty ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public sealed class TypeParameterConflictItem
    {
        /// <summary>
        /// Both factories copy the key as given, without the null-to-empty replacement used for the
        /// other strings.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Neither factory sets this, so it stays null unless assigned afterwards.
        /// </summary>
        public string EntityLabel { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string ParameterName { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentInternalValue { get; set; }
        public List<string> ChangedValues { get; set; } = new List<string>();
        public List<string> ChangedInternalValues { get; set; } = new List<string>();
        public bool IsInconsistent { get; set; }

        /// <summary>
        /// Wraps the single changed value in one-element lists, so a null changed value becomes an
        /// empty string and each list always has exactly one entry.
        /// </summary>
        public static TypeParameterConflictItem CreateNotAllChanged(
            string key,
            string familyName,
            string typeName,
            string parameterName,
            string currentDisplayValue,
            string currentInternalValue,
            string changedDisplayValue,
            string changedInternalValue)
        {
            return new TypeParameterConflictItem
            {
                Key = key,
                FamilyName = familyName ?? string.Empty,
                TypeName = typeName ?? string.Empty,
                ParameterName = parameterName ?? string.Empty,
                CurrentValue = currentDisplayValue ?? string.Empty,
                CurrentInternalValue = currentInternalValue ?? string.Empty,
                ChangedValues = new List<string> { changedDisplayValue ?? string.Empty },
                ChangedInternalValues = new List<string> { changedInternalValue ?? string.Empty },
                IsInconsistent = false
            };
        }

        /// <summary>
        /// A null input list becomes an empty list.
        /// </summary>
        public static TypeParameterConflictItem CreateInconsistent(
            string key,
            string familyName,
            string typeName,
            string parameterName,
            string currentDisplayValue,
            string currentInternalValue,
            IList<string> changedDisplayValues,
            IList<string> changedInternalValues)
        {
            return new TypeParameterConflictItem
            {
                Key = key,
                FamilyName = familyName ?? string.Empty,
                TypeName = typeName ?? string.Empty,
                ParameterName = parameterName ?? string.Empty,
                CurrentValue = currentDisplayValue ?? string.Empty,
                CurrentInternalValue = currentInternalValue ?? string.Empty,
                ChangedValues = (changedDisplayValues ?? new List<string>()).Where(v => v != null).ToList(),
                ChangedInternalValues = (changedInternalValues ?? new List<string>()).Where(v => v != null).ToList(),
                IsInconsistent = true
            };
        }
    }
}
