/*
 * Exports one or more Revit schedules to Excel as a chain of steps, one schedule at a time.
 * Process resets the run state and resolves the names into a pending list.
 * RetrieveNextScheduleData then either hands the schedule to an ExternalEvent, whose callback
 * comes back into ContinueProcessing, or calls ContinueProcessing directly for the experimental
 * paths. ContinueProcessing builds the table through field, element, row and sort steps, stores
 * it, advances _pendingIndex and loops back. When the list runs out, FinalizeExport writes the
 * workbooks. Between steps the chain checks cancellation, and a latch makes sure that only the
 * first terminal progress report reaches listeners.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    public class FeatureExportProcessor
    {
        private readonly Document _document;
        private readonly ScheduleRetriever _scheduleRetriever;

        private readonly TableFieldProcessor _tableFieldProcessor;
        private readonly TableElementProcessor _tableElementProcessor;
        /// <summary>
        /// Not readonly because SetLocale replaces the exporter.
        /// </summary>
        private ExcelExporter _excelExporter;

        /// <summary>
        /// Handler behind _retrieveData; it carries the schedule and callback for the legacy
        /// temp-schedule path between the Raise call and the deferred run.
        /// </summary>
        private readonly ScheduleDataRetriever _tempScheduler;
        private readonly ExternalEvent _retrieveData;
        private readonly TableRowProcessor _rowProcessor;

        private readonly TableTypeElementProcessor _tableTypeElementProcessor;
        private readonly TableFinalSortService _tableFinalSortService;

        /// <summary>
        /// Schedules still to be exported, in the order requested; _pendingIndex is the cursor into
        /// this list, shared by RetrieveNextScheduleData and ContinueProcessing.
        /// </summary>
        private readonly List<PendingScheduleExport> _pendingSchedules = new List<PendingScheduleExport>();
        /// <summary>
        /// Finished tables collected across the whole run and written together in FinalizeExport.
        /// </summary>
        private readonly List<Table> _readyTables = new List<Table>();
        /// <summary>
        /// Restarted once per run, so every logged elapsedMs is measured from the start of the
        /// export, not from the start of the phase.
        /// </summary>
        private readonly Stopwatch _phaseStopwatch = new Stopwatch();
        private int _pendingIndex;

        private bool _typeExport;
        private bool _materialExport;
        private MultiScheduleExportMode _exportMode;
        private FlowElementSortMode _elementSortMode;
        private bool _useExperimentalTypeExportPipeline;
        private bool _useExperimentalDirectInstanceExport;
        private ExperimentalInstanceExportProcessor _experimentalInstanceExportProcessor;
        /// <summary>
        /// Sticky flag: once set, either by RequestCancel or by the probe returning true, it stays
        /// set until the next Process call.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Latch that blocks every ReportProgress call after the first terminal report of a run.
        /// </summary>
        private bool _exportTerminal;
        private Func<bool> _cancellationProbe;

        public event Action<FlowOperationProgress> ProgressChanged;

        public FeatureExportProcessor(Document document, FlowLocale locale = FlowLocale.English)
        {
            _document = document;
            _tableFieldProcessor = new TableFieldProcessor(document);
            _tableElementProcessor = new TableElementProcessor(document);
            _scheduleRetriever = new ScheduleRetriever();
            _excelExporter = new ExcelExporter(_document, locale);
            _excelExporter.SetCancellationProbe(IsCancellationRequested);
            _excelExporter.WriteProgressChanged += OnExcelWriteProgressChanged;
            _tempScheduler = new ScheduleDataRetriever();
            // Raise defers the legacy retrieval to Revit, which runs _tempScheduler's handler
            // later in a valid API context.
            _retrieveData = ExternalEvent.Create(_tempScheduler);
            _rowProcessor = new TableRowProcessor();

            _tableTypeElementProcessor = new TableTypeElementProcessor(document);
            _tableFinalSortService = new TableFinalSortService(document);
            _experimentalInstanceExportProcessor = new ExperimentalInstanceExportProcessor(document);
        }

        public void SetLocale(FlowLocale locale)
        {
            // Unsubscribes from the old exporter before replacing it, so that exporter no longer
            // forwards write progress into this processor.
            if (_excelExporter != null)
                _excelExporter.WriteProgressChanged -= OnExcelWriteProgressChanged;

            _excelExporter = new ExcelExporter(_document, locale);
            // A new exporter starts without the cancellation probe, so it has to be attached
            // again.
            _excelExporter.SetCancellationProbe(IsCancellationRequested);
            _excelExporter.WriteProgressChanged += OnExcelWriteProgressChanged;
        }

        public void SetCancellationProbe(Func<bool> cancellationProbe)
        {
            _cancellationProbe = cancellationProbe;
            // The exporter gets IsCancellationRequested rather than the raw probe, so a true
            // answer seen during the Excel write also sets the sticky _cancelRequested flag.
            _excelExporter?.SetCancellationProbe(IsCancellationRequested);
        }

        public void Process(string selectedScheduleName, bool typeExport, bool materialExport = false)
        {
            if (string.IsNullOrWhiteSpace(selectedScheduleName))
            {
                MessageBox.Show("Vyberte výkaz.");
                ReportProgress("feature.progress.export.cancelled", "Export byl zrušen.", isTerminal: true);
                return;
            }

            // A single name always goes out in SeparateFiles mode. With only one table,
            // FinalizeExport uses ExportSchedule and never looks at the mode.
            Process(new[] { selectedScheduleName }, typeExport, materialExport, MultiScheduleExportMode.SeparateFiles);
        }

        public void Process(IList<string> selectedScheduleNames, bool typeExport, bool materialExport, MultiScheduleExportMode exportMode)
        {
            if (selectedScheduleNames == null || selectedScheduleNames.Count == 0)
            {
                MessageBox.Show("Vyberte výkaz.");
                ReportProgress("feature.progress.export.cancelled", "Export byl zrušen.", isTerminal: true);
                return;
            }

            // Resets all per-run state so the same instance can run several exports one after
            // another; this also clears the terminal latch from the previous run.
            _pendingSchedules.Clear();
            _readyTables.Clear();
            _pendingIndex = 0;
            _cancelRequested = false;
            _exportTerminal = false;
            _phaseStopwatch.Restart();
            _typeExport = typeExport;
            _materialExport = materialExport;
            _exportMode = exportMode;
            // The settings are read once per run, so changing them during an export has no effect
            // until the next Process call.
            _elementSortMode = FlowSettingsStore.GetElementSortMode();
            _useExperimentalTypeExportPipeline = FlowSettingsStore.GetUseExperimentalTypeExportPipeline();
            _useExperimentalDirectInstanceExport = FlowSettingsStore.GetUseExperimentalDirectInstanceExport();

            // Blank names are dropped and duplicates removed with a case-sensitive comparison. For
            // example, "A", " ", "A" and "a" leave "A" and "a". Names with no matching schedule
            // are skipped without any message.
            foreach (var scheduleName in selectedScheduleNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal))
            {
                var selectedSchedule = _scheduleRetriever.GetScheduleByName(scheduleName, _document);
                if (selectedSchedule == null)
                    continue;

                _pendingSchedules.Add(new PendingScheduleExport(scheduleName, selectedSchedule));
            }

            if (_pendingSchedules.Count == 0)
            {
                MessageBox.Show("Nepodařilo se najít vybrané výkazy.");
                ReportProgress("feature.progress.export.failed", "Export selhal.", isTerminal: true);
                return;
            }

            ReportProgress("feature.progress.export.preparing", "Připravuji export...", 0, _pendingSchedules.Count);
            LogPhaseStart("schedule-retrieval");
            // Starts the chain; the remaining schedules are driven by callbacks and loop-backs,
            // not by a loop here.
            RetrieveNextScheduleData();
        }

        private void RetrieveNextScheduleData()
        {
            if (TryReportExportCancelled())
            {
                LogCancelObserved("schedule-retrieval");
                return;
            }

            // The index reaching the count means every schedule was either stored or skipped, so
            // the run moves on to writing.
            if (_pendingIndex >= _pendingSchedules.Count)
            {
                LogPhaseEnd("schedule-retrieval");
                FinalizeExport();
                return;
            }

            var pending = _pendingSchedules[_pendingIndex];
            ReportProgress("feature.progress.export.reading_schedule", "Načítám výkaz {0}/{1}: {2}", _pendingIndex + 1, _pendingSchedules.Count, pending.ScheduleName);
            var scheduleFilters = pending.Schedule.Definition;
            var processedTable = new Table(pending.Schedule, pending.ScheduleName, scheduleFilters.GetFilters());
            // The type pipeline ignores _materialExport, but the direct-instance path requires
            // both type and material export to be off.
            var useExperimentalTypePipeline = _typeExport && _useExperimentalTypeExportPipeline;
            var useExperimentalDirectInstancePipeline = !_typeExport && !_materialExport && _useExperimentalDirectInstanceExport;

            if (useExperimentalTypePipeline)
            {
                // Schedules with rendered fields (room or calculated) need the temp-schedule path,
                // so they fall through to the legacy branch below.
                if (ScheduleRequiresRenderedFields(pending.Schedule))
                {
                    ArcLogger.Warn("[ACTION] Experimental Type Export skipped: schedule contains virtual/rendered fields. Falling back to legacy temp schedule pipeline.");
                }
                else
                {
                    ArcLogger.Action("[ACTION] Experimental Type Export enabled.");
                    // The experimental paths call ContinueProcessing synchronously without an
                    // ExternalEvent, so on these paths the schedule chain runs as nested calls.
                    ContinueProcessing(pending.ScheduleName, pending.Schedule, processedTable, typeExport: true, useExperimentalPath: true);
                    return;
                }
            }

            if (useExperimentalDirectInstancePipeline)
            {
                if (ScheduleRequiresRenderedFields(pending.Schedule))
                {
                    ArcLogger.Warn("[ACTION] Experimental Direct Instance Export skipped: schedule contains virtual/rendered fields. Falling back to legacy temp schedule pipeline.");
                }
                else
                {
                    ArcLogger.Action("[ACTION] Experimental Direct Instance Export enabled.");
                    ContinueProcessing(pending.ScheduleName, pending.Schedule, processedTable, typeExport: false, useExperimentalPath: true);
                    return;
                }
            }

            // Both legacy branches hand the same arguments to SetSchedule. The lambda forwards
            // useExperimentalPath false, so ContinueProcessing applies the empty-body check to
            // these tables.
            if (_typeExport)
            {
                _tempScheduler.SetSchedule(pending.Schedule, pending.ScheduleName, processedTable, _typeExport, _elementSortMode, (name, sched, tbl, isTypeExp) =>
                {
                    ContinueProcessing(name, sched, tbl, isTypeExp, useExperimentalPath: false);
                }, IsCancellationRequested);
                _retrieveData.Raise();
                return;
            }

            _tempScheduler.SetSchedule(pending.Schedule, pending.ScheduleName, processedTable, _typeExport, _elementSortMode, (name, sched, tbl, isTypeExp) =>
            {
                ContinueProcessing(name, sched, tbl, isTypeExp, useExperimentalPath: false);
            }, IsCancellationRequested);

            _retrieveData.Raise();
        }

        private void FinalizeExport()
        {
            if (TryReportExportCancelled())
            {
                LogCancelObserved("finalize-export");
                return;
            }

            // Reached when every schedule was skipped because its body was empty.
            if (_readyTables.Count == 0)
            {
                MessageBox.Show("Vybrané výkazy neobsahují data pro export.");
                ReportProgress("feature.progress.export.no_data", "Vybrané výkazy neobsahují data pro export.", isTerminal: true);
                return;
            }

            ReportProgress("feature.progress.export.phase.workbook_creating", "Phase: workbook creating", 0, 1);
            LogPhaseStart("workbook-creating");

            // A single table is written by ExportSchedule no matter which multi-schedule mode was
            // chosen.
            if (_readyTables.Count == 1)
            {
                _excelExporter.ExportSchedule(_readyTables[0]);
                // Cancellation during the write is reported as cancelled. Completion has not been
                // reported yet, so the latch does not block this report.
                if (TryReportExportCancelled())
                {
                    LogCancelObserved("excel-write");
                    return;
                }

                LogPhaseEnd("workbook-creating");
                ReportProgress("feature.progress.export.completed", "Export dokončen.", 1, 1, isTerminal: true);
                return;
            }

            if (_exportMode == MultiScheduleExportMode.SingleWorkbook)
                _excelExporter.ExportSchedulesToSingleWorkbook(_readyTables);
            else
                _excelExporter.ExportSchedulesToSeparateFiles(_readyTables);
            if (TryReportExportCancelled())
            {
                LogCancelObserved("workbook-creating");
                return;
            }

            LogPhaseEnd("workbook-creating");
            ReportProgress("feature.progress.export.completed", "Export dokončen.", _readyTables.Count, _readyTables.Count, isTerminal: true);
        }

        private void ContinueProcessing(string selectedScheduleName, ViewSchedule schedule, Table table, bool typeExport, bool useExperimentalPath = false)
        {
            if (TryReportExportCancelled())
            {
                LogCancelObserved("table-processing");
                return;
            }

            var useExperimentalTypePipeline = typeExport && _useExperimentalTypeExportPipeline && useExperimentalPath;
            var useExperimentalDirectInstancePipeline = !typeExport && _useExperimentalDirectInstanceExport && useExperimentalPath;
            // Only tables that came through the temp-schedule retrieval are skipped when their
            // body is empty; the experimental paths arrive without that step. A skipped table
            // advances the index without being added to _readyTables.
            if (!useExperimentalTypePipeline && !useExperimentalDirectInstancePipeline && table.TableBodyData.Count == 0)
            {
                _pendingIndex++;
                RetrieveNextScheduleData();
                return;
            }

            ReportProgress("feature.progress.export.processing_schedule", "Zpracovávám výkaz {0}/{1}: {2}", _pendingIndex + 1, _pendingSchedules.Count, selectedScheduleName);

            // The parameter-reading phase stays open across all later steps and is closed only
            // after the table is stored.
            LogPhaseStart("parameter-reading");
            if (TryReportExportCancelled())
            {
                LogCancelObserved("parameter-reading");
                return;
            }
            _tableFieldProcessor.Process(schedule, table, IsCancellationRequested);
            if (TryReportExportCancelled())
            {
                LogCancelObserved("table-fields");
                return;
            }

            try
            {
                // Resets the table to itemized defaults; the matching branch below then switches
                // on type or material mode. The direct-instance check comes first, then material,
                // then instance, then type.
                table.ExportTypeMode = false;
                table.ExportMaterialMode = false;
                table.ExportAggregationMode = FlowExportAggregationMode.Itemized;
                if (useExperimentalDirectInstancePipeline)
                {
                    LogPhaseStart("table-elements");
                    _tableElementProcessor.GetRevitElements(table, IsCancellationRequested);
                    if (TryReportExportCancelled())
                    {
                        LogCancelObserved("table-elements");
                        return;
                    }

                    // The locale for the "varies" placeholder comes from the stored language
                    // setting, falling back to English, and not from the locale given to the
                    // exporter.
                    var locale = FlowSettingsStore.GetLanguage().GetValueOrDefault(FlowLocale.English);
                    var varies = FlowLocalization.Load(locale).T("export.varies", "<varies>");
                    _experimentalInstanceExportProcessor.ProcessTable(
                        table,
                        _elementSortMode,
                        table.RevitElements,
                        IsCancellationRequested,
                        varies);
                    LogPhaseEnd("table-elements");
                }
                else if (_materialExport)
                {
                    table.ExportMaterialMode = true;
                    table.ExportAggregationMode = FlowExportAggregationMode.MaterialAggregated;
                    // Identity fields are added before aggregation so the material processor has
                    // them to group on; the type branch does the same with
                    // AddTypeExportIdentityFields.
                    table.AddMaterialExportIdentityFields();
                    LogPhaseStart("table-material-elements");
                    _tableElementProcessor.ProcessMaterialExportAggregated(table, _elementSortMode, IsCancellationRequested);
                    LogPhaseEnd("table-material-elements");
                }
                else if (!typeExport)
                {
                    table.ExportAggregationMode = FlowExportAggregationMode.Itemized;
                    LogPhaseStart("table-elements");
                    _tableElementProcessor.Process(table, _elementSortMode, isCancellationRequested: IsCancellationRequested);
                    LogPhaseEnd("table-elements");
                }
                else
                {
                    table.ExportTypeMode = true;
                    table.ExportAggregationMode = FlowExportAggregationMode.TypeAggregated;
                    table.AddTypeExportIdentityFields();
                    LogPhaseStart("table-type-elements");
                    // When useExperimentalTypePipeline is true, control still lands in this
                    // branch, and the flag is passed on to the type processor.
                    _tableTypeElementProcessor.Process(table, _elementSortMode, useExperimentalTypePipeline, isCancellationRequested: IsCancellationRequested);
                    LogPhaseEnd("table-type-elements");
                }
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message);
                ReportProgress("feature.progress.export.failed", "Export selhal.", _pendingIndex + 1, _pendingSchedules.Count, ex.Message, isTerminal: true);
                return;
            }
            catch (Exception ex)
            {
                ArcLogger.Error("Flow export table processing failed", ex);
                MessageBox.Show(ex.Message);
                ReportProgress("feature.progress.export.failed", "Export selhal.", _pendingIndex + 1, _pendingSchedules.Count, ex.Message, isTerminal: true);
                return;
            }

            if (TryReportExportCancelled())
            {
                LogCancelObserved("row-creation");
                return;
            }

            LogPhaseStart("row-creation");
            _rowProcessor.Process(table, IsCancellationRequested);
            if (TryReportExportCancelled())
            {
                LogCancelObserved("row-creation");
                return;
            }

            LogPhaseEnd("row-creation");

            LogPhaseStart("final-sort");
            _tableFinalSortService.Apply(table, _elementSortMode, typeExport, IsCancellationRequested);
            if (TryReportExportCancelled())
            {
                LogCancelObserved("final-sort");
                return;
            }

            LogPhaseEnd("final-sort");

            // The table is stored only after every step finished without cancellation.
            _readyTables.Add(table);

            LogPhaseEnd("parameter-reading");

            // Advances the shared cursor before looping back, so RetrieveNextScheduleData picks up
            // the next pending schedule.
            _pendingIndex++;
            RetrieveNextScheduleData();
        }

        /// <summary>
        /// Only sets the flag; work stops at the next IsCancellationRequested check between or
        /// inside steps.
        /// </summary>
        public void RequestCancel()
        {
            _cancelRequested = true;
        }

        private bool IsCancellationRequested()
        {
            if (_cancelRequested)
                return true;

            // A true answer from the external probe is latched, so later checks return true
            // without calling the probe again.
            if (_cancellationProbe?.Invoke() == true)
            {
                _cancelRequested = true;
                return true;
            }

            return false;
        }

        private void ReportProgress(
            string messageKey,
            string fallbackMessage,
            int current = 0,
            int total = 0,
            string detail = null,
            bool isIndeterminate = false,
            bool isTerminal = false)
        {
            // After a terminal report (completed, failed, cancelled or no data) every later report
            // is dropped. For example, a failure followed by an observed cancel stays shown as
            // failed.
            if (_exportTerminal)
                return;

            if (isTerminal)
                _exportTerminal = true;

            ProgressChanged?.Invoke(new FlowOperationProgress(
                FlowOperationKind.Export,
                messageKey,
                fallbackMessage,
                current,
                total,
                detail,
                isIndeterminate,
                isTerminal));
        }

        /// <summary>
        /// Returns true on every call once cancellation is set, but the latch lets the cancelled
        /// report through only once, so each caller can check and return on its own.
        /// </summary>
        private bool TryReportExportCancelled()
        {
            if (!IsCancellationRequested())
                return false;

            ReportProgress("feature.progress.export.cancelled", "Export byl zrušen.", isTerminal: true);
            return true;
        }

        /// <summary>
        /// Hidden fields are ignored; one visible room field or calculated field is enough to
        /// return true. A schedule without a definition counts as not needing them.
        /// </summary>
        private static bool ScheduleRequiresRenderedFields(ViewSchedule schedule)
        {
            var def = schedule?.Definition;
            if (def == null)
                return false;

            var fieldCount = def.GetFieldCount();
            for (var i = 0; i < fieldCount; i++)
            {
                var field = def.GetField(i);
                if (field == null || field.IsHidden)
                    continue;

                if (field.FieldType == ScheduleFieldType.Room)
                    return true;

                if (IsCalculatedFieldSafe(field))
                    return true;
            }

            return false;
        }

        private static bool IsCalculatedFieldSafe(ScheduleField scheduleField)
        {
            if (scheduleField == null)
                return false;

            try
            {
                // The property is looked up by name at runtime, so this compiles and runs whether
                // or not the loaded API exposes it; any failure of the lookup is swallowed.
                var property = typeof(ScheduleField).GetProperty(
                    "IsCalculatedField",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (property?.PropertyType == typeof(bool))
                    return (bool)property.GetValue(scheduleField);
            }
            catch
            {
            }

            // Fallback when the property is missing or unreadable: only percentage fields are
            // treated as calculated.
            return scheduleField.FieldType == ScheduleFieldType.Percentage;
        }

        private void OnExcelWriteProgressChanged(ExcelWriteProgressInfo info)
        {
            if (info == null)
                return;

            // Write progress is never terminal, so it cannot close the latch; a total of zero or
            // less shows as indeterminate.
            ReportProgress(
                info.MessageKey,
                info.FallbackMessage,
                info.CurrentDataRow,
                info.TotalDataRows,
                info.Detail,
                isIndeterminate: info.TotalDataRows <= 0);
        }

        private void LogPhaseStart(string phaseName)
        {
            ReportPhaseStartProgress(phaseName);
            ArcLogger.Action($"Flow export phase start: {phaseName}, elapsedMs={_phaseStopwatch.ElapsedMilliseconds}.");
        }

        private void LogPhaseEnd(string phaseName)
        {
            ArcLogger.Action($"Flow export phase end: {phaseName}, elapsedMs={_phaseStopwatch.ElapsedMilliseconds}.");
        }

        private void LogCancelObserved(string phaseName)
        {
            ArcLogger.Action($"Flow export cancel observed at phase '{phaseName}', elapsedMs={_phaseStopwatch.ElapsedMilliseconds}.");
        }

        /// <summary>
        /// Only the three phase names below produce a progress update; the other phases are only
        /// logged. The name is trimmed and lowercased before matching.
        /// </summary>
        private void ReportPhaseStartProgress(string phaseName)
        {
            string key;
            string fallback;
            switch ((phaseName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "schedule-retrieval":
                    key = "feature.progress.export.phase.element_retrieval";
                    fallback = "Phase: element retrieval";
                    break;
                case "parameter-reading":
                    key = "feature.progress.export.phase.parameter_reading";
                    fallback = "Phase: parameter reading";
                    break;
                case "workbook-creating":
                    key = "feature.progress.export.phase.workbook_creating";
                    fallback = "Phase: workbook creating";
                    break;
                default:
                    return;
            }

            // Math.Max keeps the total at least 1, so listeners never get a total of zero while
            // the pending list is empty.
            ReportProgress(key, fallback, _pendingIndex + 1, Math.Max(1, _pendingSchedules.Count), phaseName, isIndeterminate: true);
        }

        /// <summary>
        /// Pairs the name as the user selected it with the schedule resolved for it, so progress
        /// and table titles use the requested name.
        /// </summary>
        private sealed class PendingScheduleExport
        {
            public PendingScheduleExport(string scheduleName, ViewSchedule schedule)
            {
                ScheduleName = scheduleName;
                Schedule = schedule;
            }

            public string ScheduleName { get; }
            public ViewSchedule Schedule { get; }
        }

    }
}
