/*
 * Enums for comparing an export with a stored snapshot: overall and per-row status, intent, mode,
 * how rows were paired, confidence, and the source of a rendered row.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public enum DLVRCompareStatus
    {
        Comparable = 0,
        ExportOnly = 1,
        NoSnapshot = 2,
        Broken = 3
    }

    public enum DLVRComparisonIntent
    {
        DataDelivery = 0,
        ElementAudit = 1
    }

    public enum DLVRComparisonMode
    {
        /// <summary>
        /// Shares its name with DLVRCompareStatus.ExportOnly, which is 1, so the two enums do not
        /// map onto each other by value.
        /// </summary>
        ExportOnly = 0,
        SemanticSortGroup = 1,
        StructureChanged = 2
    }

    public enum DLVRRowCompareStatus
    {
        Unchanged = 0,
        Changed = 1,
        Added = 2,
        Deleted = 3,
        Repaired = 4,
        Uncertain = 5
    }

    public enum DLVRRowPairingConfidence
    {
        None = 0,
        /// <summary>
        /// Values follow declaration order with gaps; 35 and 36 sit between 30 and 40.
        /// </summary>
        ExactElementIdentity = 10,
        ExactVisibleRowHash = 20,
        StrongSemanticMatch = 30,
        StableElementIdTieBreak = 35,
        PartialElementIdTieBreak = 36,
        DuplicateBucketElementIdOrder = 40,
        PositionFallback = 50,
        UnpairedAdded = 60,
        UnpairedDeleted = 70,
        Uncertain = 80
    }

    public enum DLVRCompareConfidence
    {
        Reliable = 0,
        Partial = 1,
        NotComparable = 2
    }

    public enum DLVRCompareRenderSourceKind
    {
        Current = 0,
        SnapshotDeleted = 1,
        SyntheticSectionHeader = 2,
        SyntheticSectionFooter = 3
    }
}
