/*
 * Defines the records used to pair rows of a temporary schedule with elements. TempIdentityRow
 * carries one row's identity values and candidate keys, how it was resolved, and the details of
 * its first field mismatch. TempScheduleLayout and IdentityColumnLayout record column positions,
 * each starting at -1. VisibleFieldInfo, ResolvedScheduleFieldValue and
 * FlowResolvedSignatureContext describe fields, single field values, and elements grouped by
 * signature.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing
{
    /// <summary>
    /// Many of the non-nullable strings here start as null!. They stay null until they are
    /// assigned, so reading one earlier returns null even though its type says otherwise.
    /// </summary>
    internal sealed class TempIdentityRow
    {
        public int RowIndex { get; set; }
        public string OriginalVisibleSignature { get; set; } = null!;
        public string OriginalSemanticKey { get; set; } = null!;
        public string OriginalDuplicateBucketKey { get; set; } = null!;
        public string Family { get; set; } = null!;
        public string Type { get; set; } = null!;
        public string Mark { get; set; } = null!;
        public string TypeMark { get; set; } = null!;
        /// <summary>
        /// Null until an element id has been recorded for the row.
        /// </summary>
        public int? ElementIdInteger { get; set; }
        public string? UniqueId { get; set; }
        public string FullComparableSignature { get; set; } = null!;
        public string CompositeKey { get; set; } = null!;
        public string SecondaryKey { get; set; } = null!;
        public string TertiaryKey { get; set; } = null!;
        public string WeakKey { get; set; } = null!;
        public string FamilyAndType { get; set; } = string.Empty;
        public List<string> IdentityDisplayValues { get; set; } = new List<string>();
        public List<IdentityFieldValue> IdentityFieldValues { get; set; } = new List<IdentityFieldValue>();
        public List<string> FullComparableKeyParts { get; set; } = new List<string>();
        public List<string> CandidateKeySamples { get; set; } = new List<string>();
        /// <summary>
        /// A list of trace text for this row's candidate resolution; it starts empty.
        /// </summary>
        public List<string> CandidateResolutionTrace { get; set; } = new List<string>();
        /// <summary>
        /// IsResolved and IsMappedToOriginal are separate flags, and both start false.
        /// </summary>
        public bool IsResolved { get; set; }
        public bool IsMappedToOriginal { get; set; }
        public string? ResolutionMethod { get; set; }
        public string? ResolutionReason { get; set; }
        public int? CandidateElementCount { get; set; }
        public int? CandidateRowCount { get; set; }
        /// <summary>
        /// The details of the first field mismatch: raw and normalized values, spec and unit ids,
        /// comparable numbers, tolerance and difference. Each one stays null until it is set.
        /// </summary>
        public string? FirstMismatchFieldName { get; set; }
        public string? RowValue { get; set; }
        public string? CandidateValue { get; set; }
        public string? NormalizedRowValue { get; set; }
        public string? NormalizedCandidateValue { get; set; }
        public string? MismatchSpecTypeId { get; set; }
        public string? MismatchUnitTypeId { get; set; }
        public double? MismatchRowComparableDouble { get; set; }
        public double? MismatchCandidateComparableDouble { get; set; }
        public double? MismatchTolerance { get; set; }
        public double? MismatchDifference { get; set; }
        public bool? MismatchFormattingOnly { get; set; }
    }

    /// <summary>
    /// Pairs a row index with its identity row and that row's resolved field values. TempRow is
    /// null until it is assigned.
    /// </summary>
    internal sealed class TempRowComparable
    {
        public int RowIndex { get; set; }
        public TempIdentityRow TempRow { get; set; } = null!;
        public List<ResolvedScheduleFieldValue> Fields { get; set; } = new List<ResolvedScheduleFieldValue>();
    }

    /// <summary>
    /// Projection index lists and the positions of the identity columns. Each single index starts
    /// at -1 until it is assigned.
    /// </summary>
    internal sealed class TempScheduleLayout
    {
        public List<int> OriginalVisibleProjectionIndices { get; set; } =
            new List<int>();
        public List<int> IdentityProjectionIndices { get; set; } = new List<int>();
        public List<DeliverSnapshotIdentityFieldDescriptor> IdentityFieldsInOrder { get; set; } =
            new List<DeliverSnapshotIdentityFieldDescriptor>();
        public int FamilyIndex { get; set; } = -1;
        public int TypeIndex { get; set; } = -1;
        public int FamilyAndTypeIndex { get; set; } = -1;
        public int MarkIndex { get; set; } = -1;
        public int TypeMarkIndex { get; set; } = -1;
        public int ElementIdIndex { get; set; } = -1;
        public List<VisibleFieldInfo> ComparableFields { get; set; } = new List<VisibleFieldInfo>();
    }

    /// <summary>
    /// FieldId is a plain int here, unlike the ScheduleFieldId properties of the classification
    /// records.
    /// </summary>
    internal sealed class VisibleFieldInfo
    {
        public ScheduleField Field { get; set; } = null!;
        public int FieldId { get; set; }
        public int VisibleIndex { get; set; }
        public ElementId? ParameterId { get; set; }
        public string Label { get; set; } = null!;
        public string NormalizedLabel { get; set; } = null!;
    }

    /// <summary>
    /// The ordinal comparer matches signatures exactly and case-sensitively. Each signature maps to
    /// a list, so several elements can share one signature.
    /// </summary>
    internal sealed class FlowResolvedSignatureContext
    {
        public Dictionary<string, List<Element>> ElementsBySignature { get; set; } =
            new Dictionary<string, List<Element>>(StringComparer.Ordinal);
        public List<int> IncludedVisibleColumnIndices { get; set; } =
            new List<int>();
    }

    internal sealed class ResolvedScheduleFieldValue
    {
        public string FieldKey { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string Heading { get; set; } = string.Empty;
        public string FieldType { get; set; } = string.Empty;
        public int OrderIndex { get; set; }
        public int ScheduleFieldId { get; set; }
        /// <summary>
        /// Defaults to 0, not to the long.MinValue sentinel used by the field reference records.
        /// </summary>
        public long ParameterId { get; set; }
        public bool IsHidden { get; set; }
        public string DisplayValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every index starts at -1 until a column is assigned.
    /// </summary>
    internal sealed class IdentityColumnLayout
    {
        public int FamilyIndex { get; set; } = -1;
        public int TypeIndex { get; set; } = -1;
        public int MarkIndex { get; set; } = -1;
        public int TypeMarkIndex { get; set; } = -1;
    }
}
