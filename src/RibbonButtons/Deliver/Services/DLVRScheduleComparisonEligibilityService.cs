/*
 * Decides whether a schedule can be compared semantically or only exported. Evaluate returns an
 * export-only result when the definition is missing or has no sort/group fields. It returns a
 * broken, structure-changed result when an itemized schedule has duplicate non-blank row keys.
 * Otherwise it returns semantic sort/group mode with NoSnapshot status.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed class DLVRScheduleComparisonEligibilityService
    {
        public DLVRComparisonEligibility Evaluate(ViewSchedule schedule, IEnumerable<string> semanticRowKeys = null)
        {
            // A missing definition reuses the no-sort/group warning key, so the same key is
            // reported in both cases.
            if (schedule?.Definition == null)
                return ExportOnly("DLVR_Warning_NoSortGroupFields", "Schedule definition is not available.");

            ScheduleDefinition definition = schedule.Definition;
            int sortGroupCount = GetSortGroupCount(definition);
            if (sortGroupCount <= 0)
                return ExportOnly("DLVR_Warning_NoSortGroupFields", "No sort/group fields are defined.");

            // Blank keys are dropped before the duplicate check, so several empty keys do not
            // count as duplicates. When no keys are passed, the check is skipped.
            var keyList = semanticRowKeys?.Where(key => !string.IsNullOrWhiteSpace(key)).ToList();
            // Duplicates only break itemized schedules; a grouped schedule with repeated keys
            // still gets semantic mode.
            if (definition.IsItemized && keyList != null && HasDuplicateKeys(keyList))
                return Broken("DLVR_Warning_DuplicateSemanticKeys", "Duplicate semantic row keys were found.");

            return new DLVRComparisonEligibility
            {
                Status = DLVRCompareStatus.NoSnapshot,
                ComparisonMode = DLVRComparisonMode.SemanticSortGroup,
            };
        }

        private static DLVRComparisonEligibility ExportOnly(string warningKey, string warningMessage)
            => new DLVRComparisonEligibility
            {
                Status = DLVRCompareStatus.ExportOnly,
                ComparisonMode = DLVRComparisonMode.ExportOnly,
                WarningKey = warningKey,
                WarningMessage = warningMessage,
            };

        private static DLVRComparisonEligibility Broken(string warningKey, string warningMessage)
            => new DLVRComparisonEligibility
            {
                Status = DLVRCompareStatus.Broken,
                ComparisonMode = DLVRComparisonMode.StructureChanged,
                WarningKey = warningKey,
                WarningMessage = warningMessage,
            };

        /// <summary>
        /// Falls back to counting GetSortGroupFields if the count call throws, and to 0 if that
        /// also fails, which makes Evaluate return export-only.
        /// </summary>
        private static int GetSortGroupCount(ScheduleDefinition definition)
        {
            try
            {
                return definition.GetSortGroupFieldCount();
            }
            catch
            {
                try
                {
                    return definition.GetSortGroupFields()?.Count ?? 0;
                }
                catch
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// Uses ordinal comparison, so "A1" and "a1" are distinct keys, and returns at the first
        /// repeat.
        /// </summary>
        private static bool HasDuplicateKeys(IEnumerable<string> keys)
        {
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (string key in keys)
            {
                if (!seen.Add(key))
                    return true;
            }

            return false;
        }

    }
}
