/*
 * Describes how rendered comparison rows map onto Excel rows. Each entry holds a row's final
 * render position and its Excel row number before and after synthetic rows are inserted. It also
 * records the old and new list and snapshot indexes it came from, and the styling applied. Several
 * properties are aliases with no storage of their own that read and write another property, so
 * either name changes the same value. The map gathers all entries with the total row count,
 * warnings and planner debug lines.
 */
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    /// <summary>
    /// Final renderer-facing Excel row map entry.
    /// </summary>
    public sealed class DLVRCompareExportRowEntry
    {
        public int FinalRenderIndex { get; set; }
        public int ExcelRowNumberBeforeSyntheticInsertion { get; set; }
        public int ExcelRowNumberFinal { get; set; }

        public int? ComparableOldListIndex { get; set; }
        public int? ComparableNewListIndex { get; set; }

        public int? SnapshotRowIndex { get; set; }
        public int? CurrentSnapshotRowIndex { get; set; }
        public DLVRExportSnapshotRowKind? SnapshotRowKind { get; set; }
        public DLVRExportSnapshotRowKind? CurrentSnapshotRowKind { get; set; }
        public DLVRCompareRenderSourceKind SourceKind { get; set; }
        public bool IsSynthetic { get; set; }
        /// <summary>
        /// Alias of ExcelRowNumberFinal.
        /// </summary>
        public int ExcelRowNumber
        {
            get { return ExcelRowNumberFinal; }
            set { ExcelRowNumberFinal = value; }
        }

        /// <summary>
        /// In these aliases, "current" maps to the current snapshot index or the new list index,
        /// and "previous"/"snapshot" map to the old ones.
        /// </summary>
        public int? SourceCurrentRowIndex
        {
            get { return CurrentSnapshotRowIndex; }
            set { CurrentSnapshotRowIndex = value; }
        }

        public int? SourcePreviousRowIndex
        {
            get { return SnapshotRowIndex; }
            set { SnapshotRowIndex = value; }
        }

        public int? OriginalCurrentIndex
        {
            get { return ComparableNewListIndex; }
            set { ComparableNewListIndex = value; }
        }

        public int? OriginalSnapshotIndex
        {
            get { return ComparableOldListIndex; }
            set { ComparableOldListIndex = value; }
        }
        /// <summary>
        /// Alias of IsSynthetic.
        /// </summary>
        public bool IsInsertedDeletedRow
        {
            get { return IsSynthetic; }
            set { IsSynthetic = value; }
        }
        /// <summary>
        /// Defaults to -1 rather than 0, so an entry without an assigned order is not mistaken for
        /// the first position.
        /// </summary>
        public int OutputOrderIndex { get; set; } = -1;
        public string SectionKey { get; set; } = string.Empty;
        public string GroupPath { get; set; } = string.Empty;
        public string StableKey { get; set; } = string.Empty;
        public string VisibleSignature { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;
        public string SyntheticSourceKind { get; set; } = string.Empty;
        public DLVRRowCompareStatus ComparisonStatus { get; set; }
        public List<int> ChangedCellIndexes { get; set; } = new List<int>();
        public List<string> CellTexts { get; set; } = new List<string>();
        public string AppliedStyle { get; set; } = string.Empty;
        public List<int> AppliedChangedCellIndexes { get; set; } = new List<int>();
    }

    public sealed class DLVRCompareExportRowMap
    {
        public int TotalExcelRows { get; set; }
        public List<DLVRCompareExportRowEntry> Entries { get; set; } = new List<DLVRCompareExportRowEntry>();
        public List<string> BuildWarnings { get; set; } = new List<string>();
        public List<string> PlannerDebug { get; set; } = new List<string>();
    }
}
