using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRSnapshotComparisonService
    {
        /// <summary>
        /// Share of the compared values that are equal in both rows. Every key found in either row
        /// is compared; a key missing on one side counts as changed. For example, 4 keys with one
        /// different value give 0.75. No keys at all give 0.
        /// </summary>
        private static SimilarityScore ScoreRows(DLVRExportSnapshotRow oldRow, DLVRExportSnapshotRow newRow)
        {
            Dictionary<string, string> oldValues = BuildComparableValueMap(oldRow);
            Dictionary<string, string> newValues = BuildComparableValueMap(newRow);
            List<string> keys = oldValues.Keys.Union(newValues.Keys, StringComparer.Ordinal).ToList();
            int changed = keys.Count(key =>
                !oldValues.TryGetValue(key, out string oldValue)
                || !newValues.TryGetValue(key, out string newValue)
                || !string.Equals(oldValue, newValue, StringComparison.Ordinal));

            return new SimilarityScore
            {
                ComparedValues = keys.Count,
                ChangedValues = changed,
                Score = keys.Count == 0 ? 0d : (double)(keys.Count - changed) / keys.Count
            };
        }
    }
}
