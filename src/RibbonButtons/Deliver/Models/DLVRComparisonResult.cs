/*
 * Result types for comparing an export against an earlier snapshot: an eligibility verdict, the
 * overall outcome with per-status counts and row lists, and per-row and per-cell diffs that pair
 * old and new rows.
 */
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public sealed class DLVRComparisonEligibility
    {
        public DLVRCompareStatus Status { get; set; }
        public DLVRComparisonMode ComparisonMode { get; set; }
        public string WarningKey { get; set; } = string.Empty;
        public string WarningMessage { get; set; } = string.Empty;

        /// <summary>
        /// True for Comparable and also for NoSnapshot, so a missing earlier snapshot does not
        /// block the operation; every other status yields false.
        /// </summary>
        public bool CanCompare
        {
            get { return Status == DLVRCompareStatus.Comparable || Status == DLVRCompareStatus.NoSnapshot; }
        }
    }

    public sealed class DLVRComparisonResult
    {
        public DLVRComparisonIntent ComparisonIntent { get; set; }
        public bool ComparisonBasisChanged { get; set; }
        public string PairingMode { get; set; } = string.Empty;
        public int UnchangedCount { get; set; }
        public int ChangedCount { get; set; }
        public int AddedCount { get; set; }
        public int DeletedCount { get; set; }
        public int RepairedCount { get; set; }
        public int UncertainCount { get; set; }
        public List<DLVRExportSnapshotRow> AddedRows { get; set; } = new List<DLVRExportSnapshotRow>();
        public List<DLVRExportSnapshotRow> RemovedRows { get; set; } = new List<DLVRExportSnapshotRow>();
        public List<DLVRExportSnapshotRow> ChangedRows { get; set; } = new List<DLVRExportSnapshotRow>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<DLVRRowDiff> RowDiffs { get; set; } = new List<DLVRRowDiff>();
    }

    public sealed class DLVRCellDiff
    {
        public int ColumnIndex { get; set; }
        /// <summary>
        /// Nullable, unlike ColumnIndex, so the old or new side can be left without a column.
        /// </summary>
        public int? OldColumnIndex { get; set; }
        public int? NewColumnIndex { get; set; }
        public bool IsChanged { get; set; }
        public string FieldKey { get; set; } = string.Empty;
        public string OldText { get; set; } = string.Empty;
        public string NewText { get; set; } = string.Empty;
        public string OldHash { get; set; } = string.Empty;
        public string NewHash { get; set; } = string.Empty;
    }

    public sealed class DLVRRowDiff
    {
        /// <summary>
        /// OldRow and NewRow have no initializer and start null, and the list indexes are nullable,
        /// so a diff can describe a row present on only one side.
        /// </summary>
        public DLVRExportSnapshotRow OldRow { get; set; }
        public DLVRExportSnapshotRow NewRow { get; set; }
        public int? OldListIndex { get; set; }
        public int? NewListIndex { get; set; }
        public DLVRRowCompareStatus Status { get; set; }
        public DLVRRowPairingConfidence PairingConfidence { get; set; }
        public double? SimilarityScore { get; set; }
        /// <summary>
        /// Starts at -1, so a diff with no assigned output position is distinguishable from
        /// position 0.
        /// </summary>
        public int OutputOrderIndex { get; set; } = -1;
        public string OutputSource { get; set; } = string.Empty;
        public List<DLVRCellDiff> CellDiffs { get; set; } = new List<DLVRCellDiff>();
        public string Message { get; set; } = string.Empty;
        public string PairingMethod { get; set; } = string.Empty;
        public string PairingReason { get; set; } = string.Empty;
    }
}
