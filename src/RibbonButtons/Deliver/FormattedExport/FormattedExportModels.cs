/*
 * Holds plain data carriers for the formatted export: options going in, per-schedule data handed
 * to rendering, a row and table model with classification and debug fields, worksheet bindings,
 * and a result with status factory methods. The only logic is constructors that turn null input
 * into empty values, and IsSuccess/IsCancelled, which are derived from Status.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// By default empty rows are exported, columns and rows are auto-fitted, and the column width
    /// cap is 100. A null RequestedOrientation or an empty RequestedPaperFormatId means nothing was
    /// requested.
    /// </summary>
    public sealed class FormattedExportOptions
    {
        public bool ExportEmptyRows { get; set; } = true;
        public bool AutoFitColumns { get; set; } = true;
        public bool AutoFitRows { get; set; } = true;
        public int MaxColumnWidth { get; set; } = 100;

        public Models.DLVROrientation? RequestedOrientation { get; set; }

        public string RequestedPaperFormatId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ties a worksheet name to the schedule it came from by id, unique id and key, keeping the
    /// worksheet name separate from the schedule name. Two flags separate export sheets from debug
    /// sheets.
    /// </summary>
    public sealed class FormattedExportWorksheetBinding
    {
        public string ActualWorksheetName { get; set; } = string.Empty;
        public string OriginalScheduleName { get; set; } = string.Empty;
        public long ScheduleId { get; set; }
        public string ScheduleUniqueId { get; set; } = string.Empty;
        public string ScheduleKey { get; set; } = string.Empty;
        public bool IsExportSheet { get; set; }
        public bool IsDebugSheet { get; set; }
    }

    public sealed class FormattedExportResult
    {
        public FormattedExportMode Mode { get; set; }
        /// <summary>
        /// Status defaults to FatalFailure, so a result created with new and never given a status
        /// reads as failed, not as succeeded.
        /// </summary>
        public FormattedExportStatus Status { get; set; } = FormattedExportStatus.FatalFailure;
        public bool IsSuccess => Status == FormattedExportStatus.Success;
        public bool IsCancelled => Status == FormattedExportStatus.Cancelled;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// The collections start empty so callers can enumerate them without null checks, unless a
        /// setter assigns null.
        /// </summary>
        public IReadOnlyList<string> ExportedFiles { get; set; } = new List<string>();
        public IReadOnlyList<string> DebugExportFiles { get; set; } = new List<string>();

        public string WorkbookPath { get; set; } = string.Empty;
        public IReadOnlyDictionary<string, FormattedExportWorksheetBinding> ScheduleWorksheetBindingsByKey { get; set; }
            = new Dictionary<string, FormattedExportWorksheetBinding>();

        public IReadOnlyList<string> DebugWorksheetNames { get; set; } = new List<string>();

        /// <summary>
        /// Success replaces a null file list with an empty one, and the other factories replace a
        /// null message with an empty string. No factory sets Mode, so it keeps the enum's default
        /// value.
        /// </summary>
        public static FormattedExportResult Success(IReadOnlyList<string> files) => new()
        {
            Status = FormattedExportStatus.Success,
            ExportedFiles = files ?? new List<string>()
        };

        public static FormattedExportResult Cancelled(string message = "") => new()
        {
            Status = FormattedExportStatus.Cancelled,
            Message = message ?? string.Empty
        };

        public static FormattedExportResult ValidationError(string message) => new()
        {
            Status = FormattedExportStatus.ValidationError,
            Message = message ?? string.Empty
        };

        public static FormattedExportResult IoRetryableFailure(string message) => new()
        {
            Status = FormattedExportStatus.IoRetryableFailure,
            Message = message ?? string.Empty
        };

        public static FormattedExportResult FatalFailure(string message) => new()
        {
            Status = FormattedExportStatus.FatalFailure,
            Message = message ?? string.Empty
        };
    }

    /// <summary>
    /// Bundles everything rendering needs for one schedule: the classified table, the table as
    /// originally read, data-only rows, column maps and the Revit schedule. It also carries debug
    /// numbering, given as an ordinal within a count, and page settings copied from the options.
    /// </summary>
    public sealed class FormattedScheduleExportData
    {
        public FormattedScheduleTable ClassifiedTable { get; set; }
        public FormattedScheduleTable OriginalVisibleTable { get; set; }
        public IReadOnlyList<IReadOnlyList<string>> DataOnlyRows { get; set; }
        public VisibleScheduleColumnMap VisibleFieldMap { get; set; }
        public ViewSchedule Schedule { get; set; }
        public string DebugWorkbookMode { get; set; } = string.Empty;
        public int DebugScheduleOrdinal { get; set; }
        public int DebugScheduleCount { get; set; }
        public Models.DLVROrientation? RequestedOrientation { get; set; }
        public string RequestedPaperFormatId { get; set; } = string.Empty;
        public RenderedTableColumnMap RenderedColumnMap { get; set; }
    }

    /// <summary>
    /// Spans of 1 describe a single unmerged cell. SectionColIndex is the column where the merge
    /// starts.
    /// </summary>
    public sealed class CellMerge
    {
        public int SectionColIndex { get; set; }
        public int RowSpan { get; set; } = 1;
        public int ColSpan { get; set; } = 1;
    }

    public sealed class FormattedScheduleRow
    {
        /// <summary>
        /// Copies the cells into a new list and turns null entries into empty strings. A null
        /// sequence gives an empty row, and Kind defaults to Unknown.
        /// </summary>
        public FormattedScheduleRow(IEnumerable<string> cells, FormattedScheduleRowKind kind = FormattedScheduleRowKind.Unknown)
        {
            Cells = (cells ?? Enumerable.Empty<string>()).Select(value => value ?? string.Empty).ToList();
            Kind = kind;
        }

        public List<string> Cells { get; }
        public FormattedScheduleRowKind Kind { get; set; }
        public string NormalizedSignature { get; set; }
        public int? MatchedDataOnlyRowIndex { get; set; }
        public string ClassificationReason { get; set; }
        public string SourceSection { get; set; }
        /// <summary>
        /// Here and in HeaderLevel and the Debug*BodyRow and DebugHeaderCursor fields, -1 marks
        /// "not set".
        /// </summary>
        public int SourceSectionRowIndex { get; set; } = -1;
        public string RawCellsJoined { get; set; }
        public bool ContainsHorizontalMergedCells { get; set; }
        public bool ContainsVerticalMergedCells { get; set; }
        public List<CellMerge> Merges { get; set; } = new List<CellMerge>();
        public bool DebugIsEmptyRow { get; set; }
        public bool DebugIsHeaderSectionRow { get; set; }
        public bool DebugIsBodySectionRow { get; set; }
        public bool DebugMatchedDataSignature { get; set; }
        public int HeaderLevel { get; set; } = -1;
        public bool DebugShowTitle { get; set; }
        public bool DebugShowHeaders { get; set; }
        public string DebugDecisionBranch { get; set; }
        public string DebugMergedRanges { get; set; }
        public int DebugHeaderCursor { get; set; } = -1;
        public bool DebugHasGroupHeader { get; set; }
        public bool DebugHasGroupBlankLine { get; set; }
        public int DebugFirstDataBodyRow { get; set; } = -1;
        public int DebugFirstGroupHeaderBodyRow { get; set; } = -1;
        public int DebugLastTableHeaderBodyRow { get; set; } = -1;
    }

    public sealed class FormattedScheduleTable
    {
        /// <summary>
        /// A negative column count is clamped to 0 and the rows are copied into a new list.
        /// ColumnCount is not checked against each row's cell count.
        /// </summary>
        public FormattedScheduleTable(string scheduleName, int columnCount, IEnumerable<FormattedScheduleRow> rows)
        {
            ScheduleName = scheduleName ?? string.Empty;
            ColumnCount = columnCount < 0 ? 0 : columnCount;
            Rows = (rows ?? Enumerable.Empty<FormattedScheduleRow>()).ToList();
        }

        public string ScheduleName { get; }
        public List<FormattedScheduleRow> Rows { get; }
        public int ColumnCount { get; }
    }
}
