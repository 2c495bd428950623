using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRDebugSnapshotDumpService
    {
        /// <summary>
        /// One entry per section kind: how many rows each snapshot has in it and how the compared
        /// rows of that section ended. A diff counts under its new row's section, or under the old
        /// row's when it has no new row (deleted rows).
        /// </summary>
        private static object BuildSectionDebug(
            DLVRExportSnapshot previous,
            DLVRExportSnapshot current,
            DLVRComparisonResult result)
        {
            return Enum.GetValues(typeof(DLVRSectionRowKind))
                .Cast<DLVRSectionRowKind>()
                .Select(kind =>
                {
                    List<DLVRRowDiff> diffs = (result?.RowDiffs ?? new List<DLVRRowDiff>())
                        .Where(diff => diff != null && (diff.NewRow ?? diff.OldRow)?.SectionKind == kind)
                        .ToList();
                    return new
                    {
                        section = kind.ToString(),
                        previousRowCount = previous?.Rows?.Count(row => row != null && row.SectionKind == kind) ?? 0,
                        currentRowCount = current?.Rows?.Count(row => row != null && row.SectionKind == kind) ?? 0,
                        statuses = Enum.GetValues(typeof(DLVRRowCompareStatus))
                            .Cast<DLVRRowCompareStatus>()
                            .ToDictionary(status => status.ToString(), status => diffs.Count(diff => diff.Status == status))
                    };
                })
                .ToList();
        }
    }
}
