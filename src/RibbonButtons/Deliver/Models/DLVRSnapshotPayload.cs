using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    /// <summary>
    /// All snapshots of a model in the legacy single-record form. The property names are the
    /// stored JSON keys, so they must not be renamed.
    /// </summary>
    public sealed class DLVRSnapshotPayload
    {
        public int SchemaVersion { get; set; }
        public string UpdatedAtUtc { get; set; } = string.Empty;
        public List<DLVRSnapshotPayloadEntry> Snapshots { get; set; } = new List<DLVRSnapshotPayloadEntry>();
    }

    /// <summary>
    /// One stored snapshot: its metadata and either the compressed body (Payload) or, in the oldest
    /// form, the snapshot itself inline.
    /// </summary>
    public sealed class DLVRSnapshotPayloadEntry
    {
        public string SnapshotId { get; set; } = string.Empty;
        public string SnapshotName { get; set; } = string.Empty;
        public string ScheduleUniqueId { get; set; } = string.Empty;
        public int ScheduleElementId { get; set; }
        public string ScheduleName { get; set; } = string.Empty;
        public string ExportProfileId { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string RevitDocumentGuid { get; set; } = string.Empty;
        public string RevitVersion { get; set; } = string.Empty;
        public string AlnoRexVersion { get; set; } = string.Empty;
        public string PrintFormat { get; set; } = string.Empty;
        public int Orientation { get; set; }
        public string ScheduleFingerprint { get; set; } = string.Empty;
        public string FieldFingerprint { get; set; } = string.Empty;
        public string SortGroupFingerprint { get; set; } = string.Empty;
        public string FilterFingerprint { get; set; } = string.Empty;
        public string ItemizationMode { get; set; } = string.Empty;
        public int ComparisonMode { get; set; }
        public string PayloadEncoding { get; set; } = string.Empty;
        public string PayloadHash { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
        /// <summary>
        /// Null except in the oldest entries, which held the snapshot uncompressed.
        /// </summary>
        public DLVRExportSnapshot Snapshot { get; set; }
    }

    /// <summary>
    /// The compressed JSON body of one entry: the rows in short form plus the string pool that
    /// expands shortened values.
    /// </summary>
    public sealed class DLVRSnapshotCompressedBody
    {
        public List<DLVRSnapshotRowCompact> Rows { get; set; } = new List<DLVRSnapshotRowCompact>();
        public Dictionary<string, string> StringPool { get; set; } = new Dictionary<string, string>();
        public List<string> Columns { get; set; } = new List<string>();
    }

    /// <summary>
    /// One snapshot row with one- and two-letter keys to keep the stored JSON small; null values
    /// stand for the row's defaults.
    /// </summary>
    public sealed class DLVRSnapshotRowCompact
    {
        public int I { get; set; }
        public string Sc { get; set; }
        public int? Sr { get; set; }
        public int K { get; set; }
        public int? Sk { get; set; }
        public int? Gl { get; set; }
        public string Gi { get; set; }
        public List<string> Gk { get; set; }
        public int? Sp { get; set; }
        public int? Mt { get; set; }
        public bool? Er { get; set; }
        public bool? Pb { get; set; }
        public string Ss { get; set; }
        public string Xr { get; set; }
        public string Gf { get; set; }
        public string Pg { get; set; }
        public string Ng { get; set; }
        public int? Cg { get; set; }
        public int? Si { get; set; }
        public string Go { get; set; }
        public string Gn { get; set; }
        public string St { get; set; }
        public string Gp { get; set; }
        public string Ds { get; set; }
        public int? E { get; set; }
        public string U { get; set; }
        public string Iy { get; set; }
        public string Ft { get; set; }
        public string Im { get; set; }
        public string Ir { get; set; }
        public int? Ce { get; set; }
        public int? Cr { get; set; }
        public string R { get; set; }
        public List<string> H { get; set; }
        public List<string> T { get; set; }
        public List<string> Df { get; set; }
        public List<string> Dt { get; set; }
        public List<string> Dp { get; set; }
        public string S { get; set; }
        public string B { get; set; }
        public string D { get; set; }
        public string Kd { get; set; }
        public int? C { get; set; }
        public List<string> W { get; set; }
    }
}
