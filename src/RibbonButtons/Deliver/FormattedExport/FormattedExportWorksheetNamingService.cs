/*
 * Turns schedule names into Excel worksheet names and builds lookup keys for schedules.
 * BuildSafeWorksheetName replaces the characters Excel forbids in sheet names, strips quotes and
 * enforces the 31-character limit. EnsureUniqueWorksheetName then uses a caller-owned set to
 * append a numbered suffix when the name is taken. It also records whichever name it returns in
 * that set.
 */
using System;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public static class FormattedExportWorksheetNamingService
    {
        private static readonly char[] InvalidWorksheetChars = new[] { ':', '\\', '/', '?', '*', '[', ']' };

        public static string BuildSafeWorksheetName(string scheduleName)
        {
            // Null or blank input falls back to the default name before any replacement is done.
            string safe = string.IsNullOrWhiteSpace(scheduleName) ? "Schedule" : scheduleName.Trim();
            foreach (char c in InvalidWorksheetChars)
                safe = safe.Replace(c, '_');

            safe = safe.Trim();
            // Leading and trailing apostrophes are removed because Excel rejects sheet names that
            // begin or end with one.
            safe = safe.Trim('\'');

            if (string.IsNullOrWhiteSpace(safe))
                safe = "Schedule";

            // Cutting at 31 characters can leave an apostrophe at the end, so the cut result is
            // trimmed again.
            if (safe.Length > 31)
                safe = safe.Substring(0, 31).TrimEnd('\'');

            return safe;
        }

        public static string EnsureUniqueWorksheetName(string name, ISet<string> usedNames)
        {
            if (usedNames == null)
                throw new ArgumentNullException(nameof(usedNames));

            // Add returns false for a name already in the set. The set's comparer therefore
            // decides whether names differing only in case count as duplicates.
            if (usedNames.Add(name))
                return name;

            for (int i = 2; i < 999; i++)
            {
                string suffix = " (" + i + ")";
                // The suffix length grows with i, so the base shrinks to match. For i=2, " (2)" is
                // 4 characters and the base keeps at most 27. For i=10, the base keeps at most 26.
                int maxBaseLength = Math.Max(1, 31 - suffix.Length);
                string baseName = name.Length > maxBaseLength ? name.Substring(0, maxBaseLength) : name;
                string candidate = baseName + suffix;

                if (usedNames.Add(candidate))
                    return candidate;
            }

            // Reached only after candidates 2 through 998 are all taken. The name is then returned
            // unchanged.
            return name;
        }

        /// <summary>
        /// A non-blank unique id is preferred; the numeric id is used only when none is given. The
        /// two prefixes keep the two key kinds from colliding.
        /// </summary>
        public static string BuildScheduleKey(string scheduleUniqueId, long scheduleId)
        {
            if (!string.IsNullOrWhiteSpace(scheduleUniqueId))
                return "uid:" + scheduleUniqueId.Trim();

            return $"id:{scheduleId}";
        }

        public static bool IsDebugWorksheetName(string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(worksheetName))
                return false;

            return worksheetName.StartsWith("_DLVR_DEBUG_", StringComparison.OrdinalIgnoreCase)
                || worksheetName.StartsWith("_DLVR_DBG_", StringComparison.OrdinalIgnoreCase)
                || worksheetName.StartsWith("_DEBUG_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
