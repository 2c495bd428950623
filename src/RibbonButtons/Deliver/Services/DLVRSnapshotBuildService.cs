/*
 * Turns a Revit schedule view into an export snapshot: a list of body rows with their role,
 * identity, semantic key, group path, section kind and stable key, plus the schedule's
 * fingerprints and comparison mode. BuildSnapshot reads the rows once, has the collaborators
 * classify and key them, and then fills the remaining comparison fields in place on that same row
 * list. Classify wraps BuildSnapshot in the shared classification interface and adds row counts, a
 * classification hash and optional debug lines. ApplySemanticKeys must run before
 * ApplyComparisonMetadata, because group paths and stable keys fall back to the semantic key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Shared.Schedules;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Keeps one instance of each collaborator for its lifetime and shares them across every
    /// BuildSnapshot and Classify call.
    /// </summary>
    public sealed class DLVRSnapshotBuildService : IScheduleClassificationService
    {
        private readonly DLVRScheduleBodyReader _bodyReader;
        private readonly DLVRScheduleFingerprintService _fingerprintService;
        private readonly DLVRScheduleComparisonEligibilityService _eligibilityService;
        private readonly DLVRSemanticRowKeyBuilder _semanticRowKeyBuilder;
        private readonly SnapshotRowIdentityBuilder _rowIdentityBuilder;
        private readonly DLVRScheduleRowRoleClassifier _rowRoleClassifier;

        /// <summary>
        /// Every collaborator is optional; a null argument is replaced by a default instance, so
        /// callers can inject only the parts they want to replace.
        /// </summary>
        public DLVRSnapshotBuildService(
            DLVRScheduleBodyReader bodyReader = null,
            DLVRScheduleFingerprintService fingerprintService = null,
            DLVRScheduleComparisonEligibilityService eligibilityService = null,
            DLVRSemanticRowKeyBuilder semanticRowKeyBuilder = null,
            SnapshotRowIdentityBuilder rowIdentityBuilder = null,
            DLVRScheduleRowRoleClassifier rowRoleClassifier = null)
        {
            _bodyReader = bodyReader ?? new DLVRScheduleBodyReader();
            _fingerprintService = fingerprintService ?? new DLVRScheduleFingerprintService();
            _eligibilityService = eligibilityService ?? new DLVRScheduleComparisonEligibilityService();
            _semanticRowKeyBuilder = semanticRowKeyBuilder ?? new DLVRSemanticRowKeyBuilder();
            // The default identity builder is created with both of its constructor arguments null.
            _rowIdentityBuilder = rowIdentityBuilder ?? new SnapshotRowIdentityBuilder(null, null);
            _rowRoleClassifier = rowRoleClassifier ?? new DLVRScheduleRowRoleClassifier();
        }

        /// <summary>
        /// Runs the full pipeline for one schedule and returns a new snapshot with a fresh id on
        /// each call. Document and schedule must be non-null. The rows list from the body reader is
        /// mutated in place and becomes the snapshot's Rows.
        /// </summary>
        public DLVRExportSnapshot BuildSnapshot(
            Document document,
            ViewSchedule schedule,
            string printFormat,
            DLVROrientation orientation)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (schedule == null)
            {
                throw new ArgumentNullException(nameof(schedule));
            }

            var collectionService = new SchedulePopulationService();
            collectionService.Collect(schedule);
            // A null or blank format becomes "A4"; any other value is trimmed, so "  A3 " is
            // stored and fingerprinted as "A3".
            var normalizedFormat = string.IsNullOrWhiteSpace(printFormat) ? "A4" : printFormat.Trim();
            var exportProfileId = DLVRExportProfileId.Build(schedule.UniqueId, normalizedFormat, orientation);
            var fingerprint = _fingerprintService.Build(schedule, normalizedFormat, orientation);
            var rows = _bodyReader.ReadBodyRows(schedule);
            // The body reader is passed in so the classifier can read the same schedule body; its
            // DataGroups end up on the snapshot.
            var groupedRows = _rowRoleClassifier.Classify(schedule, rows, _bodyReader);
            // Identity resolution runs before semantic keys are applied, so it sees the rows as
            // the reader produced them.
            var identityStats = _rowIdentityBuilder.BuildSnapshotRows(schedule, rows);
            IReadOnlyList<DLVRSemanticRowData> semanticRows;
            // Any failure in the semantic key builder, as well as a null result, degrades to an
            // empty list, leaving every data row with an empty semantic key instead of aborting
            // the export.
            try
            {
                semanticRows = _semanticRowKeyBuilder.BuildRowSemanticData(schedule, rows) ?? Array.Empty<DLVRSemanticRowData>();
            }
            catch
            {
                semanticRows = Array.Empty<DLVRSemanticRowData>();
            }
            // Defaults to itemized; only InvalidOperationException and NullReferenceException fall
            // back with a trace warning, and other exceptions propagate to the caller.
            var isItemized = true;
            try
            {
                isItemized = schedule.Definition.IsItemized;
            }
            catch (InvalidOperationException ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "DLVRSnapshotBuildService: failed to read IsItemized, using itemized fallback. " + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "DLVRSnapshotBuildService: schedule definition missing, using itemized fallback. " + ex.Message);
            }
            // Eligibility is judged from the semantic keys alone, in the order the builder
            // returned them.
            var comparison = _eligibilityService.Evaluate(schedule, semanticRows.Select(r => r.Key));
            // Order matters: ApplyComparisonMetadata reads SemanticRowKey for group paths and
            // stable keys, so it must follow this call.
            ApplySemanticKeys(rows, semanticRows);
            ApplyComparisonMetadata(rows, schedule);
            var snapshot = new DLVRExportSnapshot
            {
                SnapshotId = Guid.NewGuid().ToString("N"),
                SchemaVersion = 3,
                RevitDocumentGuid = ResolveDocumentGuid(document),
                ScheduleElementId = schedule.Id?.Value ?? -1L,
                ScheduleUniqueId = schedule.UniqueId,
                ScheduleName = schedule.Name,
                ExportProfileId = exportProfileId,
                CreatedAtUtc = DateTime.UtcNow,
                CreatedBy = Environment.UserName ?? string.Empty,
                RevitVersion = document.Application?.VersionNumber ?? string.Empty,
                AlnoRexVersion = ResolveAlnoRexVersion(),
                PrintFormat = normalizedFormat,
                Orientation = orientation,
                ScheduleFingerprint = fingerprint.ScheduleFingerprint,
                FieldFingerprint = fingerprint.FieldFingerprint,
                SortGroupFingerprint = fingerprint.SortGroupFingerprint,
                FilterFingerprint = fingerprint.FilterFingerprint,
                ItemizationMode = fingerprint.ItemizationMode,
                SnapshotMode = isItemized ? DLVRSnapshotMode.Itemized : DLVRSnapshotMode.NotItemized,
                ComparisonMode = comparison.ComparisonMode,
                IdentityResolutionStats = identityStats,
                Rows = rows,
                DataGroups = groupedRows?.DataGroups ?? new List<ScheduleDataGroup>()
            };
            return snapshot;
        }

        /// <summary>
        /// Adapts BuildSnapshot to the shared classification contract. Null options mean default
        /// options. Row counts are taken from the finished snapshot rows, and the classification
        /// hash is built from the same list.
        /// </summary>
        public ScheduleClassificationResult Classify(
            Document document,
            ViewSchedule schedule,
            ScheduleClassificationOptions options)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (schedule == null)
            {
                throw new ArgumentNullException(nameof(schedule));
            }

            var normalized = options ?? new ScheduleClassificationOptions();
            // Only the blank check happens here; trimming of the format is left to BuildSnapshot.
            var printFormat = string.IsNullOrWhiteSpace(normalized.PrintFormat) ? "A4" : normalized.PrintFormat;
            var snapshot = BuildSnapshot(document, schedule, printFormat, normalized.Orientation);
            var rows = snapshot?.Rows ?? new List<DLVRExportSnapshotRow>();
            var lines = new List<string>();
            // Debug lines are only produced on request; otherwise DebugLines is an empty list.
            if (normalized.IncludeDebugDiagnostics)
            {
                lines.Add("classificationPipeline=DLVRSnapshotBuildService");
                lines.Add($"callerContext={normalized.CallerContext}");
                lines.Add($"rowCount={rows.Count}");
                lines.Add($"dataRowCount={rows.Count(r => r.RowKind == DLVRExportSnapshotRowKind.Data)}");
                lines.Add($"unknownRowCount={rows.Count(r => r.RowKind == DLVRExportSnapshotRowKind.Unknown)}");
            }

            return new ScheduleClassificationResult
            {
                CallerContext = normalized.CallerContext,
                Schedule = schedule,
                Snapshot = snapshot,
                Rows = rows,
                Groups = snapshot?.DataGroups ?? new List<ScheduleDataGroup>(),
                IdentityResolutionStats = snapshot?.IdentityResolutionStats ?? new DLVRIdentityResolutionStats(),
                DebugLines = lines,
                RowCount = rows.Count,
                DataRowCount = rows.Count(r => r.RowKind == DLVRExportSnapshotRowKind.Data),
                UnknownRowCount = rows.Count(r => r.RowKind == DLVRExportSnapshotRowKind.Unknown),
                ClassificationHash = ScheduleClassificationHashBuilder.Build(rows)
            };
        }

        /// <summary>
        /// Walks rows in order and fills DisplaySignature, GroupPath, SectionKind and StableKey by
        /// row kind. Rows of kinds not handled below keep only their display signature. A null or
        /// empty list is left alone.
        /// </summary>
        private static void ApplyComparisonMetadata(IList<DLVRExportSnapshotRow> rows, ViewSchedule schedule)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            var definition = schedule?.Definition;
            var isItemized = definition?.IsItemized ?? true;
            var sortGroupCount = SafeSortGroupCount(definition);
            // Casting to int? makes FirstOrDefault and LastOrDefault return null instead of 0 when
            // there is no data row, so the section logic can tell "none" from "row 0".
            var firstDataIndex = rows
                .Select((row, idx) => new { row, idx })
                .Where(x => x.row != null && x.row.RowKind == DLVRExportSnapshotRowKind.Data)
                .Select(x => (int?)x.idx)
                .FirstOrDefault();
            var lastDataIndex = rows
                .Select((row, idx) => new { row, idx })
                .Where(x => x.row != null && x.row.RowKind == DLVRExportSnapshotRowKind.Data)
                .Select(x => (int?)x.idx)
                .LastOrDefault();
            // Carries the most recent non-blank data group path forward so that blank and unknown
            // rows after a data row inherit that row's group.
            var activeGroupPath = string.Empty;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null)
                {
                    continue;
                }

                // A signature already set is kept; otherwise it is the normalized visible cells
                // joined by "|".
                row.DisplaySignature = string.IsNullOrWhiteSpace(row.DisplaySignature)
                    ? BuildDisplaySignature(row.VisibleCellTexts)
                    : row.DisplaySignature;
                if (row.RowKind == DLVRExportSnapshotRowKind.Data)
                {
                    var computedGroupPath = BuildGroupPath(row);
                    if (!string.IsNullOrWhiteSpace(computedGroupPath))
                    {
                        activeGroupPath = computedGroupPath;
                    }
                    // The row's path is set even when blank, but a blank path does not reset
                    // activeGroupPath.
                    row.GroupPath = computedGroupPath;
                    row.SectionKind = DLVRSectionRowKind.None;
                    // An existing stable key is never overwritten for data rows; only a blank one
                    // is derived, by itemized or grouped rules.
                    if (string.IsNullOrWhiteSpace(row.StableKey))
                    {
                        row.StableKey = isItemized
                            ? BuildItemizedStableKey(row)
                            : BuildGroupedDataStableKey(row, computedGroupPath);
                    }

                    continue;
                }

                if (row.RowKind == DLVRExportSnapshotRowKind.GroupHeader
                    || row.RowKind == DLVRExportSnapshotRowKind.GroupFooter)
                {
                    row.SectionKind = row.RowKind == DLVRExportSnapshotRowKind.GroupHeader
                        ? DLVRSectionRowKind.Header
                        : DLVRSectionRowKind.Footer;
                    // Group header and footer keys are always rebuilt from group id, kind and
                    // level, e.g. "GROUP_NONDATA|g1|GroupHeader|LEVEL:2", with "-" when the level
                    // is null.
                    row.StableKey = $"GROUP_NONDATA|{row.GroupId}|{row.RowKind}|LEVEL:{row.GroupLevel?.ToString() ?? "-"}";
                    continue;
                }

                if (row.RowKind == DLVRExportSnapshotRowKind.TableTitle
                    || row.RowKind == DLVRExportSnapshotRowKind.TableHeader
                    || row.RowKind == DLVRExportSnapshotRowKind.TableFooter)
                {
                    row.GroupPath = string.Empty;
                    row.SectionKind = row.RowKind == DLVRExportSnapshotRowKind.TableFooter
                        ? DLVRSectionRowKind.Footer
                        : DLVRSectionRowKind.Header;
                    // Table sections carry no group path; their key uses SectionPosition or, if
                    // that is null, RowIndex.
                    row.StableKey = $"SECTION|{row.RowKind}|POS:{row.SectionPosition?.ToString() ?? row.RowIndex.ToString()}";
                    continue;
                }

                if (row.RowKind == DLVRExportSnapshotRowKind.BlankRow)
                {
                    row.SectionKind = DLVRSectionRowKind.Blank;
                    row.GroupPath = activeGroupPath;
                    // Blank rows inside a group share a key prefix with that group, so two
                    // identical blank rows in one group get the same key.
                    row.StableKey = string.IsNullOrWhiteSpace(row.StableKey)
                        ? "GROUP_BLANK|" + row.GroupPath + "|SIG:" + row.DisplaySignature
                        : row.StableKey;
                    continue;
                }

                if (row.RowKind == DLVRExportSnapshotRowKind.TableHeader
                    || row.RowKind == DLVRExportSnapshotRowKind.GroupFooter
                    || row.RowKind == DLVRExportSnapshotRowKind.TableFooter
                    || row.RowKind == DLVRExportSnapshotRowKind.Unknown)
                {
                    // Unknown rows take the active group path and a section kind from their
                    // position relative to the first and last data rows; the prefix then follows
                    // that kind.
                    row.GroupPath = activeGroupPath;
                    row.SectionKind = ResolveSectionKind(i, firstDataIndex, lastDataIndex, sortGroupCount > 0);
                    var sectionPrefix = row.SectionKind == DLVRSectionRowKind.Footer ? "GROUP_FOOTER" : row.SectionKind == DLVRSectionRowKind.Header ? "GROUP_HEADER" : "NONDATA";
                    row.StableKey = $"{sectionPrefix}|{row.GroupPath}|SIG:{row.DisplaySignature}";
                }
            }
        }

        /// <summary>
        /// Copies semantic data onto data rows, pairing semanticRows[i] with rows[i] by list
        /// position. Rows beyond the semantic list, or with a blank key, get empty key and display
        /// values. Null inputs are tolerated.
        /// </summary>
        internal static void ApplySemanticKeys(
            IList<DLVRExportSnapshotRow> rows,
            IReadOnlyList<DLVRSemanticRowData> semanticRows)
        {
            var semanticCount = semanticRows?.Count ?? 0;
            for (var i = 0; i < (rows?.Count ?? 0); i++)
            {
                var row = rows[i];
                if (row == null || row.RowKind != DLVRExportSnapshotRowKind.Data)
                {
                    continue;
                }

                var semantic = i < semanticCount ? semanticRows[i] : null;
                var key = semantic?.Key ?? string.Empty;
                var displayKey = semantic?.Display ?? string.Empty;
                var hasStructuredSemanticKey = !string.IsNullOrWhiteSpace(key);
                row.SemanticRowKey = hasStructuredSemanticKey ? key : string.Empty;
                row.SemanticRowKeyDisplay = hasStructuredSemanticKey ? displayKey : string.Empty;
                // The hash is computed even for an empty key, so every data row ends up with a
                // SemanticRowHash.
                row.SemanticRowHash = DLVRScheduleBodyReader.Hash(row.SemanticRowKey ?? string.Empty);
                // Rows identified by a temporary sort-group or ordinal identity keep whatever
                // DuplicateBucketKey they already have; others get semantic hash plus visible row
                // hash.
                if (!IsTempSortGroupIdentity(row))
                {
                    row.DuplicateBucketKey = row.SemanticRowHash + "|" + row.VisibleRowHash;
                }

                if (string.Equals(row.IdentityResolutionMethod, "FlowOrderFallback", StringComparison.OrdinalIgnoreCase))
                {
                    if (row.WarningMessages == null)
                    {
                        row.WarningMessages = new List<string>();
                    }

                    // The warning is added once per row; a repeat call finds the existing text
                    // case-insensitively and skips it.
                    if (!row.WarningMessages.Any(w => string.Equals(
                            w,
                            "FlowOrderFallback used: diagnostic-only identity, comparison is not stable.",
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        row.WarningMessages.Add("FlowOrderFallback used: diagnostic-only identity, comparison is not stable.");
                    }
                }
            }
        }

        /// <summary>
        /// True when the row's identity method is one of the two temporary methods, compared
        /// case-insensitively; a null row gives false.
        /// </summary>
        private static bool IsTempSortGroupIdentity(DLVRExportSnapshotRow row)
        {
            return string.Equals(row?.IdentityResolutionMethod, "TempSortGroupRowId", StringComparison.OrdinalIgnoreCase)
                || string.Equals(row?.IdentityResolutionMethod, "TempDataOnlyVisibleRowOrdinal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the project information element's UniqueId as the document id; any exception while
        /// reading it yields an empty string.
        /// </summary>
        private static string ResolveDocumentGuid(Document document)
        {
            try
            {
                return document?.ProjectInformation?.UniqueId ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the add-in version constant and, if that throws, uses the executing assembly
        /// version, or empty when it has none.
        /// </summary>
        private static string ResolveAlnoRexVersion()
        {
            try
            {
                return AlnoRex.App.RibbonName.VERSION;
            }
            catch
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Picks the strongest identity available: element id, then element UniqueId, then
        /// normalized semantic key, then the visible row hash. For example a row with
        /// ElementIdInteger 123 gets "DATA|ELEMENT:123" even if it also has a semantic key.
        /// </summary>
        private static string BuildItemizedStableKey(DLVRExportSnapshotRow row)
        {
            if (row.ElementIdInteger.HasValue)
            {
                return $"DATA|ELEMENT:{row.ElementIdInteger.Value}";
            }

            if (!string.IsNullOrWhiteSpace(row.UniqueId))
            {
                return "DATA|ELEMENT_UID:" + row.UniqueId;
            }

            if (!string.IsNullOrWhiteSpace(row.SemanticRowKey))
            {
                return "DATA|SEMANTIC:" + Normalize(row.SemanticRowKey);
            }

            return "DATA|HASH:" + row.VisibleRowHash;
        }

        /// <summary>
        /// Order for non-itemized rows: resolved identity, then normalized group key values, then
        /// the group path, then the visible row hash, e.g. values ["Level 1", " Doors "] give
        /// "GROUP_DATA|Level 1|Doors".
        /// </summary>
        private static string BuildGroupedDataStableKey(DLVRExportSnapshotRow row, string groupPath)
        {
            if (!string.IsNullOrWhiteSpace(row?.Identity))
            {
                return "NON_ITEMIZED_DATA|" + row.Identity;
            }

            if (row?.GroupKeyValues != null && row.GroupKeyValues.Count > 0)
            {
                return "GROUP_DATA|" + string.Join("|", row.GroupKeyValues.Select(v => Normalize(v)));
            }

            if (!string.IsNullOrWhiteSpace(groupPath))
            {
                return "GROUP_DATA|" + groupPath;
            }

            return "GROUP_DATA|HASH:" + row.VisibleRowHash;
        }

        /// <summary>
        /// An existing group path wins; otherwise the normalized semantic key stands in as the
        /// path, and a row with neither gets an empty path.
        /// </summary>
        private static string BuildGroupPath(DLVRExportSnapshotRow row)
        {
            if (!string.IsNullOrWhiteSpace(row.GroupPath))
            {
                return row.GroupPath;
            }

            if (!string.IsNullOrWhiteSpace(row.SemanticRowKey))
            {
                return Normalize(row.SemanticRowKey);
            }

            return string.Empty;
        }

        /// <summary>
        /// Classifies a non-data row by position. Without grouping, or with no data rows, it is
        /// NonData. With first data at 2 and last at 7, rows 0 and 1 are Header, 9 is Footer and 5
        /// is NonData.
        /// </summary>
        private static DLVRSectionRowKind ResolveSectionKind(
            int index,
            int? firstDataIndex,
            int? lastDataIndex,
            bool hasGrouping)
        {
            if (!hasGrouping)
            {
                return DLVRSectionRowKind.NonData;
            }

            if (!firstDataIndex.HasValue)
            {
                return DLVRSectionRowKind.NonData;
            }

            if (index <= firstDataIndex.Value)
            {
                return DLVRSectionRowKind.Header;
            }

            if (lastDataIndex.HasValue && index >= lastDataIndex.Value)
            {
                return DLVRSectionRowKind.Footer;
            }

            return DLVRSectionRowKind.NonData;
        }

        /// <summary>
        /// A null definition or any exception counts as zero sort/group fields, which turns off
        /// header/footer positioning.
        /// </summary>
        private static int SafeSortGroupCount(ScheduleDefinition definition)
        {
            try
            {
                return definition?.GetSortGroupFieldCount() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Null or empty cells yield an empty signature; for cells ["  Door ", "A\r\nB"] the result
        /// is "Door|A B".
        /// </summary>
        private static string BuildDisplaySignature(IList<string> cells)
        {
            if (cells == null || cells.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("|", cells.Select(Normalize));
        }

        /// <summary>
        /// Unifies line endings, splits on spaces, tabs and newlines, drops empty pieces and joins
        /// with single spaces, so " a\t\tb\r\nc " becomes "a b c"; null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }

    /// <summary>
    /// Input to Classify; PrintFormat defaults to "A4", and a blank value is also treated as "A4".
    /// </summary>
    public sealed class ScheduleClassificationOptions
    {
        public bool IncludeDebugDiagnostics { get; set; }
        public DLVROrientation Orientation { get; set; }
        public ScheduleClassificationCallerContext CallerContext { get; set; }
        public bool BuildTempSchedule { get; set; } = true;
        public bool ForceHiddenFieldsVisibleInTemp { get; set; } = true;
        public bool InjectFamilyAndTypeHelper { get; set; } = true;
        public bool StrictMode { get; set; } = true;
        public string PrintFormat { get; set; } = "A4";
    }

    /// <summary>
    /// Output of Classify. The row counts and hash describe Rows, and the debug lines are empty
    /// unless requested in the options.
    /// </summary>
    public sealed class ScheduleClassificationResult
    {
        public ScheduleClassificationCallerContext CallerContext { get; set; }
        public ViewSchedule Schedule { get; set; }
        public string ClassificationPipeline { get; set; } = "CanonicalScheduleClassificationService";
        public string ClassificationPipelineVersion { get; set; } = typeof(ScheduleClassificationResult).Assembly.GetName().Version?.ToString() ?? string.Empty;
        public DLVRExportSnapshot Snapshot { get; set; }
        public IReadOnlyList<DLVRExportSnapshotRow> Rows { get; set; } = Array.Empty<DLVRExportSnapshotRow>();
        /// <summary>Same value as <see cref="DataGroups"/>.</summary>
        public IReadOnlyList<ScheduleDataGroup> Groups { get; set; } = Array.Empty<ScheduleDataGroup>();

        public IReadOnlyList<ScheduleDataGroup> DataGroups
        {
            get => Groups;
            // Assigning null stores an empty list, so readers of DataGroups or Groups never see
            // null from this setter.
            set => Groups = value ?? Array.Empty<ScheduleDataGroup>();
        }
        public DLVRIdentityResolutionStats IdentityResolutionStats { get; set; } = new DLVRIdentityResolutionStats();
        public IReadOnlyList<string> DebugLines { get; set; } = Array.Empty<string>();
        public int RowCount { get; set; }
        public int DataRowCount { get; set; }
        public int UnknownRowCount { get; set; }
        public string ClassificationHash { get; set; } = string.Empty;
    }
}
