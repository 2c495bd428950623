/*
 * Turns one or more schedules into formatted spreadsheet exports. BuildExportData reads each
 * schedule's visible table, maps rendered columns to schedule fields, builds data-only rows and
 * classifies the visible rows against them. The results go to FormattedScheduleExcelExporter
 * together with the style settings. A single export reports any exception in an error dialog and
 * returns false. A multi export skips schedules whose data cannot be built and writes the rest as
 * separate files or as sheets of one workbook. The reader, builder, classifier, exporter and
 * options are created once per controller and reused on every call.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using MessageBox = System.Windows.MessageBox;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class FormattedExportController
    {
        private readonly FlowLocalization _localization;
        private readonly ScheduleVisibleTableReader _visibleTableReader;
        private readonly ScheduleDataOnlyTableBuilder _dataOnlyTableBuilder;
        private readonly ScheduleVisualRowClassifier _rowClassifier;
        private readonly FormattedScheduleExcelExporter _excelExporter;
        private readonly FormattedExportOptions _options;

        public FormattedExportController(FlowLocalization localization)
        {
            _localization = localization;
            _visibleTableReader = new ScheduleVisibleTableReader();
            // The data-only builder gets the same reader instance the controller uses, so both
            // read tables the same way.
            _dataOnlyTableBuilder = new ScheduleDataOnlyTableBuilder(_visibleTableReader);
            _rowClassifier = new ScheduleVisualRowClassifier();
            _excelExporter = new FormattedScheduleExcelExporter();
            _options = new FormattedExportOptions();
        }

        public bool ExportFormattedSchedule(ViewSchedule schedule)
        {
            if (schedule == null)
                return false;

            try
            {
                FormattedScheduleExportData data = BuildExportData(schedule);
                // Styles are read from the settings store on each export, so style changes made
                // after the controller was built still apply.
                FormattedExportStyles styles = AlnoRex.RibbonButtons.Flow.Settings.FlowSettingsStore
                    .GetFormattedExportStyleSettings()
                    .ToRuntimeStyles();
                // The exporter's own result is returned unchanged; false covers outcomes it
                // handles itself without throwing.
                bool success = _excelExporter.Export(
                    data.ClassifiedTable,
                    data.OriginalVisibleTable,
                    data.DataOnlyRows,
                    data.VisibleFieldMap,
                    data.RenderedColumnMap,
                    data.Schedule,
                    styles,
                    _options,
                    _localization);

                return success;
            }
            catch (Exception ex)
            {
                AlnoRex.Utils.ArcLogger.Error("Formatted schedule export failed", ex);
                System.Windows.MessageBox.Show(
                    _localization?.T(
                        "feature.formatted_export.failed",
                        "Formatted export failed."),
                    _localization?.T("feature.window_title", "AlnoRex"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// Exports several schedules in one go; an empty or null list returns false without any
        /// message.
        /// </summary>
        public bool ExportFormattedSchedules(IReadOnlyList<ViewSchedule> schedules, FormattedExportMode mode)
        {
            if (schedules == null || schedules.Count == 0)
                return false;

            // With exactly one schedule, mode is ignored and the single-schedule path runs,
            // including its error dialog.
            if (schedules.Count == 1)
                return ExportFormattedSchedule(schedules[0]);

            try
            {
                var exportDatas = new List<FormattedScheduleExportData>(schedules.Count);
                foreach (ViewSchedule schedule in schedules)
                {
                    // Each schedule has its own try so that one broken schedule is logged and
                    // skipped rather than cancelling the batch.
                    try
                    {
                        exportDatas.Add(BuildExportData(schedule));
                    }
                    catch (Exception ex)
                    {
                        AlnoRex.Utils.ArcLogger.Error($"Formatted export: failed to build data for '{schedule?.Name}'", ex);
                    }
                }

                // If every schedule failed to build, the user sees a message and no export is
                // attempted.
                if (exportDatas.Count == 0)
                {
                    System.Windows.MessageBox.Show(_localization?.T("feature.formatted_export.no_rows", "No schedules could be prepared for export."));
                    return false;
                }

                FormattedExportStyles styles = AlnoRex.RibbonButtons.Flow.Settings.FlowSettingsStore
                    .GetFormattedExportStyleSettings()
                    .ToRuntimeStyles();

                // Any mode other than MultiFile gives the multi-sheet export.
                return mode == FormattedExportMode.MultiFile
                    ? _excelExporter.ExportMultiFile(exportDatas, styles, _options, _localization)
                    : _excelExporter.ExportMultiSheet(exportDatas, styles, _options, _localization);
            }
            catch (Exception ex)
            {
                AlnoRex.Utils.ArcLogger.Error("Formatted schedule multi-export failed", ex);
                System.Windows.MessageBox.Show(
                    _localization?.T("feature.formatted_export.failed", "Formatted export failed."),
                    _localization?.T("feature.window_title", "AlnoRex"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Builds all export data for a single schedule (reads table, classifies rows).
        /// </summary>
        private FormattedScheduleExportData BuildExportData(ViewSchedule schedule)
        {
            // Validation here throws instead of returning false, so the caller's catch decides
            // between an error dialog and skipping the schedule.
            FormattedScheduleTable originalVisibleTable = _visibleTableReader.ReadVisibleTable(schedule);

            if (originalVisibleTable.ColumnCount == 0)
                throw new InvalidOperationException($"Schedule '{schedule.Name}' has no rendered columns.");

            // The field map is optional: if it cannot be built, an empty map is used and the
            // export continues.
            VisibleScheduleColumnMap visibleFieldMap = TryBuildVisibleFieldMap(schedule);
            RenderedTableColumnMap renderedColumnMap =
                new RenderedTableColumnMapBuilder().Build(originalVisibleTable, visibleFieldMap);

            var dataOnlyRows = _dataOnlyTableBuilder.BuildDataOnlyRows(schedule);

            if (dataOnlyRows.Count == 0)
            {
                string scheduleName = schedule.Name;
                throw new InvalidOperationException(
                    $"Schedule '{scheduleName}': stripped data-only schedule returned no rows. " +
                    "Cannot classify schedule rows.");
            }

            // Classify pairs visible rows with data-only rows; each matched row records the
            // pairing in MatchedDataOnlyRowIndex.
            FormattedScheduleTable classifiedTable = _rowClassifier.Classify(originalVisibleTable, dataOnlyRows);

            // At least one visible row must match a data row; if none do, the classified table is
            // treated as unusable.
            if (!classifiedTable.Rows.Any(r => r.MatchedDataOnlyRowIndex.HasValue))
            {
                throw new InvalidOperationException(
                    "Data row matching failed completely. No original rows matched stripped schedule data rows.");
            }

            return new FormattedScheduleExportData
            {
                ClassifiedTable = classifiedTable,
                OriginalVisibleTable = originalVisibleTable,
                DataOnlyRows = dataOnlyRows,
                VisibleFieldMap = visibleFieldMap,
                RenderedColumnMap = renderedColumnMap,
                Schedule = schedule
            };
        }

        /// <summary>
        /// Any exception while building the map is logged as a warning and replaced by an empty
        /// map, so the export never stops here.
        /// </summary>
        private static VisibleScheduleColumnMap TryBuildVisibleFieldMap(ViewSchedule schedule)
        {
            try
            {
                var mapBuilder = new VisibleScheduleColumnMapBuilder();
                return mapBuilder.Build(schedule);
            }
            catch (Exception ex)
            {
                AlnoRex.Utils.ArcLogger.Warn(
                    $"Formatted export: could not build visible field map for '{schedule?.Name}': {ex.Message}");
                return new VisibleScheduleColumnMap();
            }
        }
    }
}
