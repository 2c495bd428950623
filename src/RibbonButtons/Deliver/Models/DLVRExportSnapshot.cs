/*
 * Models a stored export snapshot of a Revit schedule. It holds document and schedule identity,
 * export settings, fingerprints of the schedule's structure, statistics on how rows were matched
 * to elements, and the exported rows and data groups. Each row carries its position and kind,
 * group membership, identity resolution details and trace, the first mismatched field in raw,
 * normalized and numeric form, and the hashes and texts of its visible cells. Groups point back to
 * rows through index lists. Identity field values hold a display text alongside a comparable form
 * with unit and tolerance data.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public sealed class DLVRExportSnapshot
    {
        public string SnapshotId { get; set; } = string.Empty;
        public int SchemaVersion { get; set; } = 1;
        public string RevitDocumentGuid { get; set; } = string.Empty;
        /// <summary>
        /// Held as a long, wide enough for any element id value.
        /// </summary>
        public long ScheduleElementId { get; set; }
        public string ScheduleUniqueId { get; set; } = string.Empty;
        public string ScheduleName { get; set; } = string.Empty;
        public string ExportProfileId { get; set; } = string.Empty;
        /// <summary>
        /// Only the name marks this as UTC; the DateTime kind is not checked on assignment.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public string RevitVersion { get; set; } = string.Empty;
        public string AlnoRexVersion { get; set; } = string.Empty;
        public DLVROrientation Orientation { get; set; }
        public string PrintFormat { get; set; } = string.Empty;
        public DLVRSnapshotMode SnapshotMode { get; set; }
        /// <summary>
        /// Four separate fingerprint strings cover the whole schedule, its fields, its
        /// sort/grouping and its filters, so each can be compared on its own.
        /// </summary>
        public string ScheduleFingerprint { get; set; } = string.Empty;
        public string FieldFingerprint { get; set; } = string.Empty;
        public string SortGroupFingerprint { get; set; } = string.Empty;
        public string FilterFingerprint { get; set; } = string.Empty;
        public string ItemizationMode { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty stats object, so counters can be incremented without a null check.
        /// </summary>
        public DLVRIdentityResolutionStats IdentityResolutionStats { get; set; } = new DLVRIdentityResolutionStats();
        public DLVRComparisonMode ComparisonMode { get; set; }
        public List<DLVRExportSnapshotRow> Rows { get; set; } = new List<DLVRExportSnapshotRow>();
        public List<ScheduleDataGroup> DataGroups { get; set; } = new List<ScheduleDataGroup>();
    }

    /// <summary>
    /// The ResolvedBy counters count rows by the method that matched them, and the rest count
    /// failures and fallbacks; nothing here makes them sum to DataRows.
    /// </summary>
    public sealed class DLVRIdentityResolutionStats
    {
        public int DataRows { get; set; }
        public int ResolvedByDirect { get; set; }
        public int ResolvedByFieldComparison { get; set; }
        public int ResolvedByFamilyAndTypeAndFieldComparison { get; set; }
        public int ResolvedByElementIdTieBreakWithinMatchedBucket { get; set; }
        public int ResolvedByTempSchedule { get; set; }
        public int ResolvedByFlowOrderFallback { get; set; }
        public int Ambiguous { get; set; }
        public int MissingClassificationDataRows { get; set; }
        public int MissingTempComparableRows { get; set; }
        public int MissingResolvedElements { get; set; }
        public int EmptyIdentityFieldMap { get; set; }
        public int FamilyAndTypeFilteredAllCandidates { get; set; }
        public int AllCandidatesRejected { get; set; }
        /// <summary>
        /// A separate counter from ResolvedByFlowOrderFallback; the model does not tie the two
        /// together.
        /// </summary>
        public int FlowOrderFallback { get; set; }
        public int Unresolved { get; set; }
        public List<DLVRIdentityUnresolvedBucket> UnresolvedByFamilyType { get; set; } = new List<DLVRIdentityUnresolvedBucket>();
    }

    public sealed class DLVRIdentityUnresolvedBucket
    {
        public string Family { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    public sealed class DLVRExportSnapshotRow
    {
        public int RowIndex { get; set; }
        public DLVRSectionRowKind SectionKind { get; set; }
        /// <summary>
        /// Starts as Unknown until a classification sets it.
        /// </summary>
        public DLVRExportSnapshotRowKind RowKind { get; set; } = DLVRExportSnapshotRowKind.Unknown;
        /// <summary>
        /// Nullable, so a row can leave its group level and section position unset.
        /// </summary>
        public int? GroupLevel { get; set; }
        public int? SectionPosition { get; set; }
        public string GroupId { get; set; } = string.Empty;
        public List<string> GroupKeyValues { get; set; } = new List<string>();
        public int? ChangedGroupLevel { get; set; }
        public string RowClassificationReason { get; set; } = string.Empty;
        public string StructuralSection { get; set; } = string.Empty;
        public string ExpectedRole { get; set; } = string.Empty;
        public string GroupFieldName { get; set; } = string.Empty;
        public string PreviousGroupKey { get; set; } = string.Empty;
        public string NextGroupKey { get; set; } = string.Empty;
        public string GroupOldValue { get; set; } = string.Empty;
        public string GroupNewValue { get; set; } = string.Empty;
        public int? StructuralSlotIndex { get; set; }
        public int? MatchedTempDataRowIndex { get; set; }
        /// <summary>
        /// The two flags are independent: a row can be visually empty and still be protected from
        /// blank-row detection.
        /// </summary>
        public bool IsEmptyVisibleRow { get; set; }
        public bool ProtectedFromBlankRowDetection { get; set; }
        public string StableKey { get; set; } = string.Empty;
        public string GroupPath { get; set; } = string.Empty;
        public string DisplaySignature { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public string Identity { get; set; } = string.Empty;
        /// <summary>
        /// A nullable int, narrower than the snapshot's long schedule id, and null until an element
        /// id is set.
        /// </summary>
        public int? ElementIdInteger { get; set; }
        public string FamilyAndType { get; set; } = string.Empty;
        public string IdentityResolutionMethod { get; set; } = string.Empty;
        public string IdentityResolutionReason { get; set; } = string.Empty;
        /// <summary>
        /// Ordered text steps recorded while identity was being resolved.
        /// </summary>
        public List<string> IdentityDecisionTrace { get; set; } = new List<string>();
        public string IdentityRowKey { get; set; } = string.Empty;
        public List<string> IdentityRowKeyParts { get; set; } = new List<string>();
        public List<string> CandidateIdentityKeyPartsSample { get; set; } = new List<string>();
        public int? CandidateElementCount { get; set; }
        public int? CandidateRowCount { get; set; }
        /// <summary>
        /// These fields describe the first field that differed between this row and a candidate.
        /// They cover raw and normalized texts, comparable doubles, tolerance and difference,
        /// whether only formatting differed, and the spec and unit ids. The numeric ones are
        /// nullable, so a text-only mismatch can leave them unset.
        /// </summary>
        public string FirstMismatchFieldName { get; set; } = string.Empty;
        public string RowValue { get; set; } = string.Empty;
        public string CandidateValue { get; set; } = string.Empty;
        public string NormalizedRowValue { get; set; } = string.Empty;
        public string NormalizedCandidateValue { get; set; } = string.Empty;
        public double? MismatchRowComparableDouble { get; set; }
        public double? MismatchCandidateComparableDouble { get; set; }
        public double? MismatchTolerance { get; set; }
        public double? MismatchDifference { get; set; }
        public bool? MismatchFormattingOnly { get; set; }
        public string MismatchSpecTypeId { get; set; } = string.Empty;
        public string MismatchUnitTypeId { get; set; } = string.Empty;
        public string SemanticRowKey { get; set; } = string.Empty;
        public string SemanticRowKeyDisplay { get; set; } = string.Empty;
        public string SemanticRowHash { get; set; } = string.Empty;
        public string DuplicateBucketKey { get; set; } = string.Empty;
        public string VisibleRowHash { get; set; } = string.Empty;
        /// <summary>
        /// VisibleCellHashes and VisibleCellTexts are separate lists; nothing here keeps them the
        /// same length or order.
        /// </summary>
        public List<string> VisibleCellHashes { get; set; } = new List<string>();
        public List<string> VisibleCellTexts { get; set; } = new List<string>();
        /// <summary>
        /// Field keys, texts and projected visible texts for data-only fields are three independent
        /// lists with no enforced alignment.
        /// </summary>
        public List<string> DataOnlyFieldKeys { get; set; } = new List<string>();
        public List<string> DataOnlyCellTexts { get; set; } = new List<string>();
        public List<string> DataOnlyProjectedVisibleCellTexts { get; set; } = new List<string>();
        public DLVRRowPairingConfidence PairingConfidence { get; set; }
        /// <summary>
        /// Starts as NotComparable until something changes it, while PairingConfidence keeps its
        /// enum default.
        /// </summary>
        public DLVRCompareConfidence CompareConfidence { get; set; } = DLVRCompareConfidence.NotComparable;
        public List<string> WarningMessages { get; set; } = new List<string>();
        public string SourceSection { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to -1 rather than 0, so an unset index is not mistaken for the first row.
        /// </summary>
        public int SourceSectionRowIndex { get; set; } = -1;
    }

    /// <summary>
    /// Group members are stored as plain row index lists, so they stay meaningful only while the
    /// row numbering they refer to is unchanged; LeadingBlankRowIndex stays null until assigned.
    /// </summary>
    public sealed class ScheduleDataGroup
    {
        public string GroupId { get; set; } = string.Empty;
        public List<string> GroupKeyValues { get; set; } = new List<string>();
        public List<int> DataRowIndexes { get; set; } = new List<int>();
        public List<int> HeaderRowIndexes { get; set; } = new List<int>();
        public List<int> FooterRowIndexes { get; set; } = new List<int>();
        public int? LeadingBlankRowIndex { get; set; }
    }

    /// <summary>
    /// Holds one identity field's value in several forms: displayed text, comparable text and an
    /// optional double, Revit storage type and unit ids, whether it resolved and from where, and an
    /// optional tolerance.
    /// </summary>
    public sealed class IdentityFieldValue
    {
        public string FieldKey { get; set; } = string.Empty;
        public string DisplayValue { get; set; } = string.Empty;
        public string ComparableText { get; set; } = string.Empty;
        public double? ComparableDouble { get; set; }
        /// <summary>
        /// With no initializer this starts at Revit's StorageType.None.
        /// </summary>
        public StorageType StorageType { get; set; }
        public string UnitSpecId { get; set; } = string.Empty;
        public string UnitTypeId { get; set; } = string.Empty;
        public bool IsNumericUnitValue { get; set; }
        public bool IsResolved { get; set; }
        public string ResolutionSource { get; set; } = string.Empty;
        public double? ComparisonTolerance { get; set; }
        public string Warning { get; set; } = string.Empty;
    }
}
