/*
 * Imports Excel data into the Revit document in two phases: ExcelImporter reads every table from
 * the workbook, then ImportParametersProcessor applies each table in turn. Cancellation is checked
 * before the read, after it and before each table. Progress goes to the optional callback as
 * Import-kind reports, and each path that ends the run sends one terminal report. Unlike the
 * export side, there is no latch, so the callback sees every report that is sent.
 */
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.Utils;
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    public class FeatureImportProcessor
    {
        private readonly Document _document;
        private readonly ExcelImporter _excelImporter;
        private readonly ImportParametersProcessor _importParametersProcessor;
        private readonly Action<FlowOperationProgress> _progressCallback;
        private readonly Func<bool> _isCancellationRequested;

        public FeatureImportProcessor(Document document, Action<FlowOperationProgress> progressCallback = null, Func<bool> isCancellationRequested = null)
        {
            _document = document;
            _progressCallback = progressCallback;
            // Without a probe, cancellation is never signalled; the same delegate is shared with
            // the importer and the parameter processor so all three observe the same source.
            _isCancellationRequested = isCancellationRequested ?? (() => false);
            _excelImporter = new ExcelImporter(_document, _progressCallback, _isCancellationRequested);
            _importParametersProcessor = new ImportParametersProcessor(_document, _isCancellationRequested);
        }

        public void Process()
        {
            Stopwatch phaseStopwatch = Stopwatch.StartNew();
            if (TryReportImportCancelled())
            {
                ArcLogger.Action($"Flow import cancel observed before file-read, elapsedMs={phaseStopwatch.ElapsedMilliseconds}.");
                return;
            }

            ArcLogger.Action("Flow import phase start: excel-read.");
            var tables = _excelImporter.ImportExcelTables();
            ArcLogger.Action($"Flow import phase end: excel-read, elapsedMs={phaseStopwatch.ElapsedMilliseconds}.");
            if (TryReportImportCancelled())
            {
                ArcLogger.Action($"Flow import cancel observed after file-read, elapsedMs={phaseStopwatch.ElapsedMilliseconds}.");
                return;
            }
            // An empty or null result is reported as "no data" rather than as a failure.
            if (tables == null || tables.Count == 0)
            {
                ReportProgress("feature.progress.import.no_data", "Nebyla nalezena žádná validní data pro import.", isTerminal: true);
                return;
            }

            // The total includes null entries, which are skipped without being counted. For
            // example, with three tables of which one is null, progress shows 1/3 and 2/3, then
            // completion reports 3/3.
            var totalTables = tables.Count;
            var appliedTables = 0;

            foreach (var table in tables)
            {
                if (_isCancellationRequested())
                {
                    // The probe is called again inside TryReportImportCancelled, so the cancelled
                    // report depends on the probe still returning true.
                    TryReportImportCancelled();
                    ArcLogger.Action($"Flow import cancel observed during apply-loop, elapsedMs={phaseStopwatch.ElapsedMilliseconds}.");
                    return;
                }
                if (table is null)
                    continue;

                appliedTables++;
                ReportProgress("feature.progress.import.applying_table", "Aplikuji tabulku {0}/{1}: {2}", appliedTables, totalTables, table.Name);
                _importParametersProcessor.Process(table);
            }

            ArcLogger.Action($"Flow import phase end: apply-tables, elapsedMs={phaseStopwatch.ElapsedMilliseconds}.");
            ReportProgress("feature.progress.import.completed", "Import dokončen.", totalTables, totalTables, isTerminal: true);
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
            _progressCallback?.Invoke(new FlowOperationProgress(
                FlowOperationKind.Import,
                messageKey,
                fallbackMessage,
                current,
                total,
                detail,
                isIndeterminate,
                isTerminal));
        }

        /// <summary>
        /// Builds the cancelled report directly with the callback, not through ReportProgress.
        /// </summary>
        private bool TryReportImportCancelled()
        {
            if (!_isCancellationRequested())
                return false;

            _progressCallback?.Invoke(new FlowOperationProgress(
                FlowOperationKind.Import,
                "feature.progress.import.cancelled",
                "Import byl zrušen.",
                isTerminal: true));
            return true;
        }
    }
}
