/*
 * Turns Revit schedules into formatted Excel output and runs that work from a Revit external
 * event. FormattedExportEventHandler stores a request through SetRequest, and when Revit calls
 * Execute it resolves the IDs to schedules and hands them to a new FormattedExportController. The
 * controller reads each schedule's visible table and classifies its rows. It joins that
 * classification onto the visible rows by section and row index, resolves paper format and
 * orientation from project settings, and passes everything to FormattedScheduleExcelExporter.
 * Failures are logged and returned as FormattedExportResult values rather than thrown, and the
 * controller also shows a dialog for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Holds the table reader, classifier, exporter and settings service for export runs; the
    /// handler below creates one per Execute call, so _lastExportResult only reflects exports made
    /// through this instance.
    /// </summary>
    public sealed class FormattedExportController
    {
        private readonly FlowLocalization _localization;
        private readonly ScheduleVisibleTableReader _visibleTableReader;
        private readonly IScheduleClassificationService _classificationService;
        private readonly FormattedScheduleExcelExporter _excelExporter;
        private readonly DeliverProjectSettingsService _settingsService;
        /// <summary>
        /// Set by both export methods after the exporter returns; it stays null when an export
        /// returns early on validation or ends in the catch block.
        /// </summary>
        private FormattedExportResult _lastExportResult;

        public FormattedExportController(FlowLocalization localization)
        {
            _localization = localization;
            _visibleTableReader = new ScheduleVisibleTableReader();
            // Used only through the IScheduleClassificationService interface, by the Classify call
            // in BuildExportData.
            _classificationService = new DLVRSnapshotBuildService(null, null, null, null, null, null);
            _excelExporter = new FormattedScheduleExcelExporter();
            _settingsService = new DeliverProjectSettingsService();
        }

        /// <summary>
        /// Read straight from the exporter, so it lists the files of the exporter's most recent
        /// run.
        /// </summary>
        public IReadOnlyList<string> LastExportedFiles => _excelExporter.LastExportedFiles;
        public FormattedExportResult LastExportResult => _lastExportResult;

        /// <summary>
        /// Exports one schedule. Any exception inside, including the no-columns exception from
        /// BuildExportData, is logged, shown in a dialog and returned as a fatal failure. A null
        /// schedule yields a validation error without a dialog.
        /// </summary>
        public FormattedExportResult ExportFormattedSchedule(ViewSchedule schedule, bool openAfterExport = true, bool includeDebugSheets = true)
        {
            if (schedule == null)
            {
                return FormattedExportResult.ValidationError("Schedule is null.");
            }

            try
            {
                FormattedScheduleExportData data = BuildExportData(schedule);
                // Style settings come from the schedule's own document; the log line below records
                // their fill colors so the applied styles can be checked afterwards.
                var settings = DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(schedule.Document);
                DLVRLogService.Info(
                    $"[Deliver][Export] Formatting settings source=project/default | titleFill='{settings?.TitleStyle?.FillHex}' | headerFill='{settings?.TableHeaderStyle?.FillHex}' | dataFill='{settings?.DataRowStyle?.NormalFillHex}' | groupHeaderFill='{settings?.GroupHeaderStyle?.FillHex}' | footerFill='{settings?.FooterStyle?.FillHex}'.");
                FormattedExportStyles styles = settings.ToRuntimeStyles();
                FormattedExportOptions options = settings.ToRuntimeOptions();
                // The single-schedule path copies the schedule's resolved paper format and
                // orientation onto the options. The multi-schedule path leaves options as loaded,
                // and each data item carries its own values.
                options.RequestedPaperFormatId = data.RequestedPaperFormatId;
                options.RequestedOrientation = data.RequestedOrientation;
                _lastExportResult = _excelExporter.Export(
                    data.ClassifiedTable,
                    data.OriginalVisibleTable,
                    data.DataOnlyRows,
                    data.VisibleFieldMap,
                    data.RenderedColumnMap,
                    data.Schedule,
                    styles,
                    options,
                    _localization,
                    openAfterExport,
                    includeDebugSheets);

                return _lastExportResult;
            }
            catch (Exception ex)
            {
                DLVRLogService.Error("Deliver formatted schedule export failed.", ex);
                DLVRDialogService.ShowInfo(
                    null,
                    _localization?.T("feature.window_title", "AlnoRex"),
                    _localization?.T("feature.formatted_export.failed", "Formatted export failed."),
                    "deliver.formatted-export.failed",
                    "Deliver/FormattedExport/Failed");
                return FormattedExportResult.FatalFailure(ex.Message);
            }
        }

        /// <summary>
        /// Exports a batch. A null or empty list is a validation error. Exactly one schedule is
        /// sent through ExportFormattedSchedule, so it keeps that method's paper settings and
        /// dialog. Two or more are prepared one by one and handed to the exporter together.
        /// </summary>
        public FormattedExportResult ExportFormattedSchedules(
            IReadOnlyList<ViewSchedule> schedules,
            FormattedExportMode mode,
            bool openAfterExport = true,
            bool includeDebugSheets = true)
        {
            if (schedules == null || schedules.Count == 0)
            {
                return FormattedExportResult.ValidationError("No schedules selected.");
            }

            if (schedules.Count == 1)
            {
                return ExportFormattedSchedule(schedules[0], openAfterExport, includeDebugSheets);
            }

            try
            {
                List<FormattedScheduleExportData> dataList = new List<FormattedScheduleExportData>(schedules.Count);
                // A schedule whose data cannot be built is logged and skipped, so one bad schedule
                // does not stop the batch and the export goes on with the rest.
                foreach (ViewSchedule schedule in schedules)
                {
                    try
                    {
                        dataList.Add(BuildExportData(schedule));
                    }
                    catch (Exception innerEx)
                    {
                        DLVRLogService.Error(
                            $"Deliver formatted export: failed to build data for '{schedule?.Name}'.",
                            innerEx);
                    }
                }

                // Reached only when every schedule failed to build; for example, three selected
                // schedules that each render no columns end here with a dialog and a validation
                // error.
                if (dataList.Count == 0)
                {
                    DLVRDialogService.ShowInfo(
                        null,
                        _localization?.T("feature.window_title", "AlnoRex"),
                        _localization?.T("feature.formatted_export.no_rows", "No schedules could be prepared for export."),
                        "deliver.formatted-export.no-rows",
                        "Deliver/FormattedExport/NoRows");
                    return FormattedExportResult.ValidationError("No schedules could be prepared for export.");
                }

                // Style settings for the whole batch come from the first schedule's document.
                var settings = DeliverFormattedExportSettingsStore.GetFormattedExportStyleSettings(schedules.FirstOrDefault()?.Document);
                DLVRLogService.Info(
                    $"[Deliver][Export] Formatting settings source=project/default | titleFill='{settings?.TitleStyle?.FillHex}' | headerFill='{settings?.TableHeaderStyle?.FillHex}' | dataFill='{settings?.DataRowStyle?.NormalFillHex}' | groupHeaderFill='{settings?.GroupHeaderStyle?.FillHex}' | footerFill='{settings?.FooterStyle?.FillHex}'.");
                FormattedExportStyles styles = settings.ToRuntimeStyles();
                FormattedExportOptions options = settings.ToRuntimeOptions();

                // MultiFile selects ExportMultiFile; any other mode value, SingleSchedule
                // included, selects ExportMultiSheet.
                _lastExportResult = mode == FormattedExportMode.MultiFile
                    ? _excelExporter.ExportMultiFile(dataList, styles, options, _localization, openAfterExport, includeDebugSheets)
                    : _excelExporter.ExportMultiSheet(dataList, styles, options, _localization, openAfterExport, includeDebugSheets);

                return _lastExportResult;
            }
            catch (Exception ex)
            {
                DLVRLogService.Error("Deliver formatted schedule multi-export failed.", ex);
                DLVRDialogService.ShowInfo(
                    null,
                    _localization?.T("feature.window_title", "AlnoRex"),
                    _localization?.T("feature.formatted_export.failed", "Formatted export failed."),
                    "deliver.formatted-export.multi-failed",
                    "Deliver/FormattedExport/MultiFailed");
                return FormattedExportResult.FatalFailure(ex.Message);
            }
        }

        /// <summary>
        /// Gathers what the exporter needs for one schedule: the visible table, the field and
        /// rendered column maps, the resolved print settings, the classified table and the
        /// data-only rows. It throws when the schedule renders no columns, and the callers decide
        /// whether that ends the export or just skips the schedule.
        /// </summary>
        private FormattedScheduleExportData BuildExportData(ViewSchedule schedule)
        {
            FormattedScheduleTable visibleTable = _visibleTableReader.ReadVisibleTable(schedule);
            if (visibleTable.ColumnCount == 0)
            {
                throw new InvalidOperationException($"Schedule '{schedule.Name}' has no rendered columns.");
            }

            VisibleScheduleColumnMap visibleFieldMap = TryBuildVisibleFieldMap(schedule);
            // Built from the visible table even when the field map fell back to an empty map.
            RenderedTableColumnMap renderedColumnMap = new RenderedTableColumnMapBuilder().Build(visibleTable, visibleFieldMap);
            DLVRSchedulePrintSetting printSettings = ResolveSchedulePrintSettings(schedule);
            // Classification runs in the export context with debug diagnostics off, using the same
            // format and orientation that are later handed to the exporter.
            ScheduleClassificationResult classification = _classificationService.Classify(
                schedule.Document,
                schedule,
                new ScheduleClassificationOptions
                {
                    PrintFormat = printSettings.FormatId,
                    Orientation = printSettings.Orientation,
                    CallerContext = ScheduleClassificationCallerContext.Export,
                    IncludeDebugDiagnostics = false
                });

            FormattedScheduleTable classifiedTable = BuildClassifiedTable(visibleTable, classification);
            // A null Rows list counts as empty.
            IReadOnlyList<DLVRExportSnapshotRow> canonicalRows = classification.Rows ?? Array.Empty<DLVRExportSnapshotRow>();
            // Each classification row becomes one list of texts: its data-only cells if present,
            // else its visible cells, else an empty list. A null row still takes a slot, so
            // indexes stay aligned with classification.Rows.
            IReadOnlyList<IReadOnlyList<string>> canonicalDataOnlyRows = canonicalRows
                .Select(row => (row?.DataOnlyCellTexts ?? row?.VisibleCellTexts) ?? new List<string>())
                .ToList();

            return new FormattedScheduleExportData
            {
                ClassifiedTable = classifiedTable,
                OriginalVisibleTable = visibleTable,
                DataOnlyRows = canonicalDataOnlyRows,
                VisibleFieldMap = visibleFieldMap,
                RenderedColumnMap = renderedColumnMap,
                Schedule = schedule,
                RequestedPaperFormatId = printSettings.FormatId,
                RequestedOrientation = printSettings.Orientation,
            };
        }

        /// <summary>
        /// Rebuilds the visible table with row kinds, signatures and reasons taken from the
        /// classification. Rows are joined by the key from BuildRowKey, and a visible row with no
        /// match keeps its own signature and reason and gets kind Unknown. Row count, row order and
        /// column count match the visible table.
        /// </summary>
        private static FormattedScheduleTable BuildClassifiedTable(
            FormattedScheduleTable visibleTable,
            ScheduleClassificationResult classification)
        {
            IReadOnlyList<DLVRExportSnapshotRow> canonicalRows = classification?.Rows ?? Array.Empty<DLVRExportSnapshotRow>();
            // Null snapshots are dropped, and when several share a key only the first is kept, so
            // duplicate keys cannot make ToDictionary throw.
            var snapshotIndex = canonicalRows
                .Where(row => row != null)
                .GroupBy(row => BuildRowKey(row.SourceSection, row.SourceSectionRowIndex))
                .ToDictionary(group => group.Key, group => group.First());

            var rows = new List<FormattedScheduleRow>(visibleTable?.Rows?.Count ?? 0);
            // A null visible table or row list yields an empty table with an empty name and zero
            // columns.
            foreach (FormattedScheduleRow row in visibleTable?.Rows ?? new List<FormattedScheduleRow>())
            {
                string key = BuildRowKey(row.SourceSection, row.SourceSectionRowIndex);
                snapshotIndex.TryGetValue(key, out var snapshot);
                // Cells are passed on as they are; merges below are copied into new CellMerge
                // objects, and the debug fields are carried over unchanged.
                rows.Add(new FormattedScheduleRow(row.Cells, snapshot != null ? MapRowKind(snapshot.RowKind) : FormattedScheduleRowKind.Unknown)
                {
                    SourceSection = row.SourceSection,
                    SourceSectionRowIndex = row.SourceSectionRowIndex,
                    NormalizedSignature = snapshot?.DisplaySignature ?? row.NormalizedSignature,
                    MatchedDataOnlyRowIndex = snapshot?.MatchedTempDataRowIndex,
                    ClassificationReason = snapshot?.RowClassificationReason ?? row.ClassificationReason,
                    RawCellsJoined = row.RawCellsJoined,
                    ContainsHorizontalMergedCells = row.ContainsHorizontalMergedCells,
                    ContainsVerticalMergedCells = row.ContainsVerticalMergedCells,
                    HeaderLevel = row.HeaderLevel,
                    Merges = row.Merges?.Select(merge => new CellMerge
                    {
                        SectionColIndex = merge.SectionColIndex,
                        RowSpan = merge.RowSpan,
                        ColSpan = merge.ColSpan
                    }).ToList() ?? new List<CellMerge>(),
                    DebugIsEmptyRow = row.DebugIsEmptyRow,
                    DebugIsHeaderSectionRow = row.DebugIsHeaderSectionRow,
                    DebugIsBodySectionRow = row.DebugIsBodySectionRow,
                    DebugMatchedDataSignature = row.DebugMatchedDataSignature,
                    DebugHeaderCursor = row.DebugHeaderCursor,
                    DebugShowTitle = row.DebugShowTitle,
                    DebugShowHeaders = row.DebugShowHeaders,
                    DebugDecisionBranch = row.DebugDecisionBranch,
                    DebugMergedRanges = row.DebugMergedRanges,
                    DebugHasGroupHeader = row.DebugHasGroupHeader,
                    DebugHasGroupBlankLine = row.DebugHasGroupBlankLine,
                    DebugFirstDataBodyRow = row.DebugFirstDataBodyRow,
                    DebugFirstGroupHeaderBodyRow = row.DebugFirstGroupHeaderBodyRow,
                    DebugLastTableHeaderBodyRow = row.DebugLastTableHeaderBodyRow,
                });
            }

            return new FormattedScheduleTable(
                visibleTable?.ScheduleName ?? string.Empty,
                visibleTable?.ColumnCount ?? 0,
                rows);
        }

        /// <summary>
        /// Translates snapshot row kinds to formatted row kinds: BlankRow becomes Empty, TableTitle
        /// becomes Title, and Unknown or any unlisted value becomes Unknown.
        /// </summary>
        internal static FormattedScheduleRowKind MapRowKind(DLVRExportSnapshotRowKind kind)
        {
            switch (kind)
            {
                case DLVRExportSnapshotRowKind.Data:
                    return FormattedScheduleRowKind.Data;
                case DLVRExportSnapshotRowKind.GroupHeader:
                    return FormattedScheduleRowKind.GroupHeader;
                case DLVRExportSnapshotRowKind.GroupFooter:
                    return FormattedScheduleRowKind.GroupFooter;
                case DLVRExportSnapshotRowKind.BlankRow:
                    return FormattedScheduleRowKind.Empty;
                case DLVRExportSnapshotRowKind.TableHeader:
                    return FormattedScheduleRowKind.TableHeader;
                case DLVRExportSnapshotRowKind.TableTitle:
                    return FormattedScheduleRowKind.Title;
                case DLVRExportSnapshotRowKind.TableFooter:
                    return FormattedScheduleRowKind.TableFooter;
                case DLVRExportSnapshotRowKind.Unknown:
                default:
                    return FormattedScheduleRowKind.Unknown;
            }
        }

        /// <summary>
        /// Join key for BuildClassifiedTable. A null section is treated as empty, so a null section
        /// with row index 3 gives "|3", the same key as an empty section with index 3.
        /// </summary>
        private static string BuildRowKey(string sourceSection, int sourceSectionRowIndex)
        {
            return $"{sourceSection ?? string.Empty}|{sourceSectionRowIndex}";
        }

        /// <summary>
        /// Logs the total, Data and Unknown row counts of the classified table plus the
        /// classification hash; null inputs log zeros and an empty hash.
        /// </summary>
        private static void LogCanonicalClassificationDebug(
            ScheduleClassificationResult classification,
            FormattedScheduleTable classifiedTable)
        {
            int rows = classifiedTable?.Rows?.Count ?? 0;
            int dataRows = classifiedTable?.Rows?.Count(r => r.Kind == FormattedScheduleRowKind.Data) ?? 0;
            int unknownRows = classifiedTable?.Rows?.Count(r => r.Kind == FormattedScheduleRowKind.Unknown) ?? 0;
            DLVRLogService.Info(
                $"[Deliver][Export] Canonical classification rows={rows}, dataRows={dataRows}, unknownRows={unknownRows}, hash={classification?.ClassificationHash ?? string.Empty}.");
        }

        /// <summary>
        /// Picks paper format and orientation for a schedule, and without a document returns A4
        /// portrait. Otherwise a failed settings load is only logged, and the lookup continues with
        /// whatever settings the load produced. A missing per-schedule setting becomes a new
        /// default object. The format is then passed through ResolveValidFormatOrDefault, while
        /// orientation is kept as found.
        /// </summary>
        private DLVRSchedulePrintSetting ResolveSchedulePrintSettings(ViewSchedule schedule)
        {
            if (schedule?.Document == null)
            {
                return new DLVRSchedulePrintSetting
                {
                    FormatId = "A4",
                    Orientation = DLVROrientation.Portrait
                };
            }

            if (!_settingsService.TryLoad(schedule.Document, out DLVRProjectSettings settings, out string loadError))
            {
                DLVRLogService.Warn($"[Deliver][Export] Project settings load failed for resolved export settings. {loadError}");
            }

            // Only the out value is used here; a null result is replaced just below.
            _settingsService.TryGetSchedulePrintSetting(schedule.Document, schedule, settings, out DLVRSchedulePrintSetting resolved);
            if (resolved == null)
            {
                resolved = new DLVRSchedulePrintSetting();
            }

            resolved.FormatId = _settingsService.ResolveValidFormatOrDefault(settings, resolved.FormatId);
            DLVRLogService.Info(
                $"[Deliver][Export] Resolved settings for '{schedule.Name}': format='{resolved.FormatId}', orientation={resolved.Orientation}.");
            return resolved;
        }

        /// <summary>
        /// A failure to build the field map is logged as a warning and replaced by an empty map, so
        /// the schedule still exports instead of failing.
        /// </summary>
        private static VisibleScheduleColumnMap TryBuildVisibleFieldMap(ViewSchedule schedule)
        {
            try
            {
                return new VisibleScheduleColumnMapBuilder().Build(schedule);
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn(
                    $"Deliver formatted export: could not build visible field map for '{schedule?.Name}': {ex.Message}");
                return new VisibleScheduleColumnMap();
            }
        }

        /// <summary>
        /// Logs the visible table's row and column counts, and does nothing when the table or its
        /// rows are null.
        /// </summary>
        private static void LogOriginalVisibleTableDebug(FormattedScheduleTable visibleTable)
        {
            if (visibleTable?.Rows == null)
            {
                return;
            }

            DLVRLogService.Info(
                $"[Deliver][Export] Original visible table rows={visibleTable.Rows.Count}, columns={visibleTable.ColumnCount}.");
        }
    }

    /// <summary>
    /// Revit external event handler that carries an export request from SetRequest into Execute,
    /// which Revit calls in API context after the event is raised. Each request is consumed once:
    /// Execute clears it on every path and reports the outcome through Completed.
    /// </summary>
    public sealed class FormattedExportEventHandler : IExternalEventHandler
    {
        private IReadOnlyList<ElementId> _scheduleIds;
        private FormattedExportMode _mode;
        private FlowLocale _locale;
        /// <summary>
        /// True only after a SetRequest call with at least one ID. Execute clears it, so a second
        /// Execute without a new request reports a validation error.
        /// </summary>
        private bool _requestPending;
        private bool _openAfterExport = true;
        private bool _includeDebugSheets = true;
        private IReadOnlyList<string> _lastExportedFiles = Array.Empty<string>();
        /// <summary>
        /// Starts as a failure so that reads before the first Execute never return null.
        /// </summary>
        private FormattedExportResult _lastExportResult = FormattedExportResult.FatalFailure("No export result available.");
        /// <summary>
        /// Updated only by the list overloads of SetRequest.
        /// </summary>
        private bool _lastIncludeDebugSheets = true;

        /// <summary>
        /// Raised once at the end of every Execute, from the finally block, with the same result
        /// that is stored in LastExportResult.
        /// </summary>
        public event Action<FormattedExportResult> Completed;

        public IReadOnlyList<string> LastExportedFiles => _lastExportedFiles;
        public FormattedExportResult LastExportResult => _lastExportResult;
        public bool LastIncludeDebugSheets => _lastIncludeDebugSheets;

        /// <summary>
        /// Single-schedule request: a null ID or InvalidElementId gives an empty list and leaves no
        /// request pending. Open-after-export and debug sheets are reset to true.
        /// </summary>
        public void SetRequest(ElementId scheduleId, FlowLocale locale)
        {
            _scheduleIds = scheduleId != null && scheduleId != ElementId.InvalidElementId
                ? new[] { scheduleId }
                : Array.Empty<ElementId>();
            _mode = FormattedExportMode.SingleSchedule;
            _locale = locale;
            _openAfterExport = true;
            _includeDebugSheets = true;
            _requestPending = _scheduleIds.Count > 0;
        }

        public void SetRequest(IReadOnlyList<ElementId> scheduleIds, FormattedExportMode mode, FlowLocale locale)
        {
            SetRequest(scheduleIds, mode, locale, openAfterExport: true, includeDebugSheets: true);
        }

        public void SetRequest(IReadOnlyList<ElementId> scheduleIds, FormattedExportMode mode, FlowLocale locale, bool openAfterExport)
        {
            SetRequest(scheduleIds, mode, locale, openAfterExport, includeDebugSheets: true);
        }

        /// <summary>
        /// Null IDs become an empty list, which leaves no request pending. The mode is stored as
        /// given and passed to the controller by Execute.
        /// </summary>
        public void SetRequest(IReadOnlyList<ElementId> scheduleIds, FormattedExportMode mode, FlowLocale locale, bool openAfterExport, bool includeDebugSheets)
        {
            _scheduleIds = scheduleIds ?? Array.Empty<ElementId>();
            _mode = mode;
            _locale = locale;
            _openAfterExport = openAfterExport;
            _includeDebugSheets = includeDebugSheets;
            _lastIncludeDebugSheets = includeDebugSheets;
            _requestPending = _scheduleIds.Count > 0;
        }

        /// <summary>
        /// Runs the stored request. Early returns for no pending request, no active document or no
        /// resolvable schedules still pass through the finally block, so the request is cleared and
        /// Completed fires with a validation error.
        /// </summary>
        public void Execute(UIApplication app)
        {
            FormattedExportResult result = FormattedExportResult.FatalFailure("Unknown export failure.");
            _lastExportedFiles = Array.Empty<string>();
            _lastExportResult = result;

            try
            {
                DLVRLogService.Info(
                    $"Deliver formatted export external event entered: requestPending={_requestPending}, scheduleCount={_scheduleIds?.Count ?? 0}, mode={_mode}, includeDebugSheets={_includeDebugSheets}.");

                if (!_requestPending)
                {
                    result = FormattedExportResult.ValidationError("No export request is pending.");
                    return;
                }

                Document doc = app?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    result = FormattedExportResult.ValidationError("Active document is not available.");
                    return;
                }

                List<ViewSchedule> schedules = new List<ViewSchedule>(_scheduleIds.Count);
                // IDs that are missing, or that resolve to something other than a schedule, are
                // dropped; with three stored IDs where one resolves to another element type, two
                // schedules are exported.
                foreach (ElementId scheduleId in _scheduleIds)
                {
                    if (doc.GetElement(scheduleId) is ViewSchedule schedule)
                    {
                        schedules.Add(schedule);
                    }
                }

                if (schedules.Count == 0)
                {
                    result = FormattedExportResult.ValidationError("No valid schedules selected for export.");
                    return;
                }

                // A new controller is created for each run, with localization loaded from the
                // stored locale.
                FormattedExportController controller = new FormattedExportController(FlowLocalization.Load(_locale));
                result = controller.ExportFormattedSchedules(schedules, _mode, _openAfterExport, _includeDebugSheets);
                _lastExportedFiles = controller.LastExportedFiles ?? Array.Empty<string>();
                // Falls back to the returned result when the controller stored none, as happens on
                // its early validation errors.
                _lastExportResult = controller.LastExportResult ?? result;
            }
            catch (Exception ex)
            {
                DLVRLogService.Error("Deliver formatted export external event failed.", ex);
                result = FormattedExportResult.FatalFailure(ex.Message);
                _lastExportedFiles = Array.Empty<string>();
                _lastExportResult = result;
            }
            finally
            {
                // Clearing the IDs and the pending flag here makes each request run at most once,
                // whatever happened above.
                _requestPending = false;
                _scheduleIds = Array.Empty<ElementId>();
                // The result object is updated in place with the file list and becomes
                // LastExportResult, replacing what the try block stored.
                result.ExportedFiles = _lastExportedFiles;
                _lastExportResult = result;
                DLVRLogService.Info(
                    $"Deliver formatted export external event completed: status={result.Status}, message='{result.Message}', files={_lastExportedFiles?.Count ?? 0}.");
                Completed?.Invoke(result);
            }
        }

        /// <summary>
        /// Name that Revit uses to identify this handler.
        /// </summary>
        public string GetName()
        {
            return "Deliver Formatted Export Event Handler";
        }
    }
}
