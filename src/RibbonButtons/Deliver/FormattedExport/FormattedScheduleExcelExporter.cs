using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport;

public sealed class FormattedScheduleExcelExporter
{
    private readonly FormattedExportDebugWorkbookWriter _debugWorkbookWriter;
    private readonly List<string> _lastExportedFiles = new List<string>();
    private readonly List<string> _lastDebugExportFiles = new List<string>();

    public FormattedScheduleExcelExporter()
        : this(null)
    {
    }

    internal FormattedScheduleExcelExporter(FormattedExportDebugWorkbookWriter debugWorkbookWriter)
    {
        _debugWorkbookWriter = debugWorkbookWriter ?? new FormattedExportDebugWorkbookWriter();
    }

    public IReadOnlyList<string> LastExportedFiles => _lastExportedFiles;
    public IReadOnlyList<string> LastDebugExportFiles => _lastDebugExportFiles;

    public FormattedExportResult Export(
        FormattedScheduleTable classifiedTable,
        FormattedScheduleTable? originalVisibleTable,
        IReadOnlyList<IReadOnlyList<string>>? dataOnlyRows,
        VisibleScheduleColumnMap? visibleFieldMap,
        RenderedTableColumnMap? renderedColumnMap,
        ViewSchedule? schedule,
        FormattedExportStyles? styles,
        FormattedExportOptions? options,
        FlowLocalization? localization,
        bool openAfterExport = true,
        bool includeDebugSheets = true)
    {
        _lastExportedFiles.Clear();
        _lastDebugExportFiles.Clear();
        IReadOnlyList<string> debugWorksheetNames = Array.Empty<string>();

        if (classifiedTable == null)
            throw new ArgumentNullException(nameof(classifiedTable));

        styles ??= new FormattedExportStyles();
        options ??= new FormattedExportOptions();

        var exportData = new FormattedScheduleExportData
        {
            ClassifiedTable = classifiedTable,
            OriginalVisibleTable = originalVisibleTable,
            DataOnlyRows = dataOnlyRows,
            VisibleFieldMap = visibleFieldMap,
            RenderedColumnMap = renderedColumnMap,
            Schedule = schedule,
            DebugWorkbookMode = FormattedExportMode.SingleSchedule.ToString(),
            DebugScheduleOrdinal = 1,
            DebugScheduleCount = 1
        };

        var rowsToExport = BuildRowsToExport(classifiedTable, options);
        if (rowsToExport.Count == 0)
        {
            ShowDeliverPrompt(
                localization?.T("feature.formatted_export.no_rows", "Selected schedule has no visible rows to export."),
                localization?.T("feature.formatted_export.failed_title", "Formatted export"),
                "deliver.formatted-export.no-visible-rows",
                "Deliver/FormattedExport/NoVisibleRows");
            return FormattedExportResult.ValidationError(localization?.T("feature.formatted_export.no_rows", "Selected schedule has no visible rows to export."));
        }

        var singleOutputPath = FormattedExportPathService.AskForOutputPath(classifiedTable.ScheduleName, localization);
        if (string.IsNullOrWhiteSpace(singleOutputPath))
            return FormattedExportResult.Cancelled(localization?.T("feature.progress.export.cancelled", "Export cancelled."));

        var singleTempPath = singleOutputPath + ".tmp.xlsx";
        ArcLogger.Action($"Flow formatted export start: target='{singleOutputPath}', temp='{singleTempPath}', openAfterExport={openAfterExport}.");
        ArcLogger.Action($"Flow formatted export debug request: includeDebugSheets={includeDebugSheets}, buildFlavor={GetBuildFlavorLabel()}.");
        if (File.Exists(singleOutputPath) && FormattedExportFileHelper.IsFileLocked(singleOutputPath))
        {
            ShowDeliverPrompt(
                localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again.") ?? "Cannot export because this Excel file is already open or locked. Close it and try again.",
                localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                "deliver.formatted-export.target-locked",
                "Deliver/FormattedExport/TargetLocked");
            ArcLogger.Warn($"Flow formatted export aborted: target is locked '{singleOutputPath}'.");
            return FormattedExportResult.IoRetryableFailure(localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again."));
        }

        if (!FormattedExportFileHelper.TryDeleteFile(singleTempPath, out var tempDeleteFailure))
        {
            ShowDeliverPrompt(
                localization?.T("feature.formatted_export.temp_locked", "Export completed, but the temporary Excel file is still locked or unavailable.") ?? "Export completed, but the temporary Excel file is still locked or unavailable.",
                localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                "deliver.formatted-export.temp-locked",
                "Deliver/FormattedExport/TempLocked");
            ArcLogger.Warn($"Flow formatted export could not clear temp file '{singleTempPath}': {tempDeleteFailure}");
            return FormattedExportResult.IoRetryableFailure(tempDeleteFailure);
        }

        try
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheetName = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(classifiedTable.ScheduleName);
                var worksheet = workbook.Worksheets.Add(worksheetName);
                ExportScheduleToWorksheet(workbook, worksheet, exportData, styles, BuildOptionsForData(options, exportData), false);
                try
                {
                    worksheet.SetTabActive();
                }
                catch
                {
                }
                workbook.SaveAs(singleTempPath);
            }

            ArcLogger.Action($"Flow formatted export workbook save completed: temp='{singleTempPath}'.");

            try
            {
                var singleTempInfo = new FileInfo(singleTempPath);
                ArcLogger.Action($"Flow formatted export temp file length after save: '{singleTempPath}' | length={singleTempInfo.Length}.");
            }
            catch (Exception tempLenEx)
            {
                ArcLogger.Warn($"Flow formatted export could not read temp file length after save: '{singleTempPath}' | {tempLenEx.Message}");
            }

            if (!FormattedExportFileHelper.WaitForFileReady(singleTempPath, TimeSpan.FromSeconds(10), out var tempStabilityFailure))
            {
                ShowDeliverPrompt(
                    localization?.T("feature.formatted_export.temp_locked", "Export completed, but the Excel file is still locked or unavailable.") ?? "Export completed, but the Excel file is still locked or unavailable.",
                    localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                    "deliver.formatted-export.temp-not-ready",
                    "Deliver/FormattedExport/TempNotReady");
                ArcLogger.Warn($"Flow formatted export temp file not ready: '{singleTempPath}' | {tempStabilityFailure}");
                return FormattedExportResult.IoRetryableFailure(tempStabilityFailure);
            }

            ArcLogger.Action($"Flow formatted export temp file ready: '{singleTempPath}'.");

            if (File.Exists(singleOutputPath) && FormattedExportFileHelper.IsFileLocked(singleOutputPath))
            {
                ShowDeliverPrompt(
                    localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again.") ?? "Cannot export because this Excel file is already open or locked. Close it and try again.",
                    localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                    "deliver.formatted-export.target-locked-before-replace",
                    "Deliver/FormattedExport/TargetLockedBeforeReplace");
                ArcLogger.Warn($"Flow formatted export target became locked before replace: '{singleOutputPath}'.");
                return FormattedExportResult.IoRetryableFailure(localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again."));
            }

            if (!FormattedExportFileHelper.TryReplaceFile(singleTempPath, singleOutputPath, out var replaceFailure))
            {
                ShowDeliverPrompt(
                    localization?.T("feature.formatted_export.failed", "Formatted export failed.") ?? "Formatted export failed.",
                    localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                    "deliver.formatted-export.replace-failed",
                    "Deliver/FormattedExport/ReplaceFailed");
                ArcLogger.Error($"Flow formatted export failed while replacing final file: temp='{singleTempPath}', target='{singleOutputPath}' | {replaceFailure}");
                return FormattedExportResult.IoRetryableFailure(replaceFailure);
            }

            ArcLogger.Action($"Flow formatted export final file replaced: '{singleOutputPath}'.");

            try
            {
                var singleFinalInfo = new FileInfo(singleOutputPath);
                ArcLogger.Action($"Flow formatted export final file length: '{singleOutputPath}' | length={singleFinalInfo.Length}.");
            }
            catch (Exception finalLenEx)
            {
                ArcLogger.Warn($"Flow formatted export could not read final file length: '{singleOutputPath}' | {finalLenEx.Message}");
            }

            _lastExportedFiles.Add(singleOutputPath);

            if (includeDebugSheets)
            {
                var debugOutputPath = FormattedExportPathService.BuildDebugWorkbookPath(singleOutputPath, classifiedTable.ScheduleName);
                if (_debugWorkbookWriter.TryWriteDebugWorkbook(
                        new[] { exportData },
                        styles,
                        options,
                        debugOutputPath,
                        FormattedExportMode.SingleSchedule,
                        (workbook, worksheet, data, debugStyles, debugOptions, addDebugSheets) =>
                            ExportScheduleToWorksheet(workbook, worksheet, data, debugStyles, debugOptions, addDebugSheets),
                        out debugWorksheetNames))
                {
                    _lastDebugExportFiles.Add(debugOutputPath);
                }
            }

            if (openAfterExport)
            {
                if (!FormattedExportFileHelper.TryOpenAfterStableWait(singleOutputPath, "Flow formatted export", out var openFailure))
                {
                    ShowDeliverPrompt(
                        localization?.T("feature.formatted_export.readonly_open", "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.") ?? "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.",
                        localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                        "deliver.formatted-export.open-readonly",
                        "Deliver/FormattedExport/OpenReadOnly");
                }
            }

            ArcLogger.Action($"Flow formatted export saved: '{singleOutputPath}'.");

            return new FormattedExportResult
            {
                Status = FormattedExportStatus.Success,
                ExportedFiles = _lastExportedFiles.ToArray(),
                DebugExportFiles = _lastDebugExportFiles.ToArray(),
                Mode = FormattedExportMode.SingleSchedule,
                WorkbookPath = _lastExportedFiles.FirstOrDefault() ?? string.Empty,
                DebugWorksheetNames = debugWorksheetNames
            };
        }
        catch (Exception ex)
        {
            ArcLogger.Error($"Flow formatted export failed: target='{singleOutputPath}', temp='{singleTempPath}'", ex);
            ShowDeliverPrompt(
                localization?.T("feature.formatted_export.failed", "Formatted export failed.") ?? "Formatted export failed.",
                localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                "deliver.formatted-export.single-failed",
                "Deliver/FormattedExport/SingleFailed");
            return FormattedExportResult.FatalFailure(ex.Message);
        }
    }

    public FormattedExportResult ExportMultiSheet(
        IReadOnlyList<FormattedScheduleExportData> exports,
        FormattedExportStyles? styles,
        FormattedExportOptions? options,
        FlowLocalization? localization,
        bool openAfterExport = true,
        bool includeDebugSheets = true)
    {
        _lastExportedFiles.Clear();
        _lastDebugExportFiles.Clear();

        if (exports == null || exports.Count == 0)
            return FormattedExportResult.ValidationError("No schedules selected.");

        styles ??= new FormattedExportStyles();
        options ??= new FormattedExportOptions();

        var firstData = exports[0];
        var firstClassified = firstData?.ClassifiedTable;
        var workbookBaseName = firstClassified?.ScheduleName ?? "Schedules";

        var outputPath = FormattedExportPathService.AskForOutputPath(workbookBaseName, localization);
        if (string.IsNullOrWhiteSpace(outputPath))
            return FormattedExportResult.Cancelled(localization?.T("feature.progress.export.cancelled", "Export cancelled."));

        var tempPath = outputPath + ".tmp.xlsx";
        ArcLogger.Action($"Flow formatted export multi-sheet start: target='{outputPath}', temp='{tempPath}', openAfterExport={openAfterExport}.");
        ArcLogger.Action($"Flow formatted export multi-sheet debug request: includeDebugSheets={includeDebugSheets}, buildFlavor={GetBuildFlavorLabel()}.");

        if (File.Exists(outputPath) && FormattedExportFileHelper.IsFileLocked(outputPath))
        {
            ShowDeliverPrompt(
                localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again.") ?? "Cannot export because this Excel file is already open or locked. Close it and try again.",
                localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                "deliver.formatted-export.multi-sheet-target-locked",
                "Deliver/FormattedExport/MultiSheetTargetLocked");
            ArcLogger.Warn($"Flow formatted export multi-sheet aborted: target is locked '{outputPath}'.");
            return FormattedExportResult.IoRetryableFailure(localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again."));
        }

        if (!FormattedExportFileHelper.TryDeleteFile(tempPath, out var tempDeleteFailure))
        {
            ArcLogger.Warn($"Flow formatted export multi-sheet could not clear temp file '{tempPath}': {tempDeleteFailure}");
            return FormattedExportResult.IoRetryableFailure(tempDeleteFailure);
        }

        var currentSheetScheduleName = string.Empty;

        try
        {
            IReadOnlyList<string> debugWorksheetNames = Array.Empty<string>();
            var bindingsByKey = new Dictionary<string, FormattedExportWorksheetBinding>(StringComparer.Ordinal);
            using (var workbook = new XLWorkbook())
            {
                IXLWorksheet? firstWorksheet = null;
                var seenSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var scheduledExportCount = exports.Count(item => item?.ClassifiedTable != null);
                var currentExportOrdinal = 0;
                foreach (var data in exports)
                {
                    if (data?.ClassifiedTable == null)
                        continue;

                    currentSheetScheduleName = data.ClassifiedTable.ScheduleName ?? string.Empty;
                    currentExportOrdinal++;
                    data.DebugWorkbookMode = FormattedExportMode.MultiSheet.ToString();
                    data.DebugScheduleOrdinal = currentExportOrdinal;
                    data.DebugScheduleCount = scheduledExportCount;
                    var scheduleId = data.Schedule?.Id?.Value ?? -1;
                    var scheduleUniqueId = data.Schedule?.UniqueId ?? string.Empty;
                    var scheduleKey = FormattedExportWorksheetNamingService.BuildScheduleKey(scheduleUniqueId, scheduleId);
                    var rawSheetName = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(data.ClassifiedTable.ScheduleName);
                    var worksheetName = FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName(rawSheetName, seenSheetNames);
                    var worksheet = workbook.Worksheets.Add(worksheetName);
                    ExportScheduleToWorksheet(workbook, worksheet, data, styles, BuildOptionsForData(options, data), false);
                    bindingsByKey[scheduleKey] = new FormattedExportWorksheetBinding
                    {
                        ScheduleId = scheduleId,
                        ScheduleUniqueId = scheduleUniqueId,
                        ScheduleKey = scheduleKey,
                        OriginalScheduleName = data.ClassifiedTable.ScheduleName ?? string.Empty,
                        ActualWorksheetName = worksheet.Name,
                        IsExportSheet = true,
                        IsDebugSheet = false
                    };

                    firstWorksheet ??= worksheet;
                }

                debugWorksheetNames = workbook.Worksheets
                    .Where(ws => ws != null && FormattedExportWorksheetNamingService.IsDebugWorksheetName(ws.Name))
                    .Select(ws => ws.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var scheduleDataCount = exports.Count(item => item?.ClassifiedTable != null);
                if (bindingsByKey.Count != scheduleDataCount)
                {
                    return FormattedExportResult.ValidationError("Export worksheet binding count mismatch.");
                }

                if (firstWorksheet != null)
                {
                    try
                    {
                        firstWorksheet.SetTabActive();
                    }
                    catch
                    {
                    }
                }

                workbook.SaveAs(tempPath);
            }

            ArcLogger.Action($"Flow formatted export multi-sheet workbook save completed: temp='{tempPath}'.");

            try
            {
                var tempMultiInfo = new FileInfo(tempPath);
                ArcLogger.Action($"Flow formatted export multi-sheet temp file length after save: '{tempPath}' | length={tempMultiInfo.Length}.");
            }
            catch (Exception tempLenEx)
            {
                ArcLogger.Warn($"Flow formatted export multi-sheet could not read temp file length after save: '{tempPath}' | {tempLenEx.Message}");
            }

            if (!FormattedExportFileHelper.WaitForFileReady(tempPath, TimeSpan.FromSeconds(10), out var tempStabilityFailure))
            {
                ArcLogger.Warn($"Flow formatted export multi-sheet temp file not ready: '{tempPath}' | {tempStabilityFailure}");
                return FormattedExportResult.IoRetryableFailure(tempStabilityFailure);
            }

            if (File.Exists(outputPath) && FormattedExportFileHelper.IsFileLocked(outputPath))
            {
                ArcLogger.Warn($"Flow formatted export multi-sheet target became locked before replace: '{outputPath}'.");
                return FormattedExportResult.IoRetryableFailure(localization?.T("feature.formatted_export.target_locked", "Cannot export because this Excel file is already open or locked. Close it and try again."));
            }

            if (!FormattedExportFileHelper.TryReplaceFile(tempPath, outputPath, out var replaceFailure))
            {
                ArcLogger.Error($"Flow formatted export multi-sheet failed while replacing final file: temp='{tempPath}', target='{outputPath}' | {replaceFailure}");
                return FormattedExportResult.IoRetryableFailure(replaceFailure);
            }

            if (!FormattedExportFileHelper.WaitForFileReady(outputPath, TimeSpan.FromSeconds(10), out var finalStabilityFailure))
            {
                ArcLogger.Warn($"Flow formatted export multi-sheet final file not ready: '{outputPath}' | {finalStabilityFailure}");
            }

            try
            {
                var finalInfo = new FileInfo(outputPath);
                ArcLogger.Action($"Flow formatted export multi-sheet final file length: '{outputPath}' | length={finalInfo.Length}.");
            }
            catch (Exception finalLenEx)
            {
                ArcLogger.Warn($"Flow formatted export multi-sheet could not read final file length: '{outputPath}' | {finalLenEx.Message}");
            }

            _lastExportedFiles.Add(outputPath);

            if (includeDebugSheets)
            {
                var debugOutputPath = FormattedExportPathService.BuildDebugWorkbookPath(outputPath, workbookBaseName);
                if (_debugWorkbookWriter.TryWriteDebugWorkbook(
                        exports,
                        styles,
                        options,
                        debugOutputPath,
                        FormattedExportMode.MultiSheet,
                        (workbook, worksheet, data, debugStyles, debugOptions, addDebugSheets) =>
                            ExportScheduleToWorksheet(workbook, worksheet, data, debugStyles, debugOptions, addDebugSheets),
                        out debugWorksheetNames))
                {
                    _lastDebugExportFiles.Add(debugOutputPath);
                }
            }

            if (openAfterExport)
            {
                if (!FormattedExportFileHelper.TryOpenAfterStableWait(outputPath, "Flow formatted export multi-sheet", out var openFailure))
                {
                    ShowDeliverPrompt(
                        localization?.T("feature.formatted_export.readonly_open", "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.") ?? "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.",
                        localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                        "deliver.formatted-export.open-readonly",
                        "Deliver/FormattedExport/OpenReadOnly");
                }
            }

            ArcLogger.Action($"Flow formatted export (multi-sheet, {exports.Count} schedules) saved: '{outputPath}'.");

            return new FormattedExportResult
            {
                Status = FormattedExportStatus.Success,
                ExportedFiles = _lastExportedFiles.ToArray(),
                DebugExportFiles = _lastDebugExportFiles.ToArray(),
                Mode = FormattedExportMode.MultiSheet,
                WorkbookPath = outputPath,
                ScheduleWorksheetBindingsByKey = bindingsByKey,
                DebugWorksheetNames = debugWorksheetNames
            };
        }
        catch (Exception ex)
        {
            ArcLogger.Error($"Flow formatted export multi-sheet failed: target='{outputPath}', temp='{tempPath}'", ex);
            DLVRLogService.Error($"[Deliver][WorkbookExport] Fatal export failure. mode={FormattedExportMode.MultiSheet}, scheduleCount={(exports?.Count ?? 0)}, currentSchedule='{currentSheetScheduleName}', workbookPath='{outputPath}', debugEnabled={includeDebugSheets}", ex);
            return FormattedExportResult.FatalFailure(ex.Message);
        }
    }

    public FormattedExportResult ExportMultiFile(
        IReadOnlyList<FormattedScheduleExportData> exports,
        FormattedExportStyles? styles,
        FormattedExportOptions? options,
        FlowLocalization? localization,
        bool openAfterExport = true,
        bool includeDebugSheets = true)
    {
        _lastExportedFiles.Clear();
        _lastDebugExportFiles.Clear();

        if (exports == null || exports.Count == 0)
            return FormattedExportResult.ValidationError("No schedules selected.");

        styles ??= new FormattedExportStyles();
        options ??= new FormattedExportOptions();

        var folder = FormattedExportPathService.AskForOutputFolder(localization);
        if (string.IsNullOrWhiteSpace(folder))
            return FormattedExportResult.Cancelled(localization?.T("feature.progress.export.cancelled", "Export cancelled."));

        ArcLogger.Action($"Flow formatted export multi-file debug request: includeDebugSheets={includeDebugSheets}, buildFlavor={GetBuildFlavorLabel()}.");

        var usedPaths = new HashSet<string>();

        var scheduleDataCount = exports.Count(item => item?.ClassifiedTable != null);
        var currentExportOrdinal = 0;
        foreach (var data in exports)
        {
            if (data?.ClassifiedTable == null)
                continue;

            currentExportOrdinal++;
            data.DebugWorkbookMode = FormattedExportMode.MultiFile.ToString();
            data.DebugScheduleOrdinal = currentExportOrdinal;
            data.DebugScheduleCount = scheduleDataCount;
            var sanitizedName = FormattedExportPathService.SanitizeFileName(data.ClassifiedTable.ScheduleName);
            var outputPath = Path.Combine(folder, sanitizedName + ".xlsx");
            outputPath = FormattedExportPathService.EnsureUniqueFilePath(outputPath, usedPaths);
            usedPaths.Add(outputPath.ToLowerInvariant());

            var tempPath = outputPath + ".tmp.xlsx";

            if (File.Exists(outputPath) && FormattedExportFileHelper.IsFileLocked(outputPath))
            {
                ArcLogger.Warn($"Flow formatted export multi-file target is locked: '{outputPath}'.");
                continue;
            }

            if (!FormattedExportFileHelper.TryDeleteFile(tempPath, out var tempDeleteFailure))
            {
                ArcLogger.Warn($"Flow formatted export multi-file could not clear temp file '{tempPath}': {tempDeleteFailure}");
                continue;
            }

            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheetName = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(data.ClassifiedTable.ScheduleName);
                    var worksheet = workbook.Worksheets.Add(worksheetName);
                    ExportScheduleToWorksheet(workbook, worksheet, data, styles, BuildOptionsForData(options, data), false);
                    try
                    {
                        worksheet.SetTabActive();
                    }
                    catch
                    {
                    }
                    workbook.SaveAs(tempPath);
                }

                if (!FormattedExportFileHelper.WaitForFileReady(tempPath, TimeSpan.FromSeconds(10), out var tempStabilityFailure))
                {
                    ArcLogger.Warn($"Flow formatted export multi-file temp file not ready: '{tempPath}' | {tempStabilityFailure}");
                    continue;
                }

                try
                {
                    var tempInfo = new FileInfo(tempPath);
                    ArcLogger.Action($"Flow formatted export multi-file temp file length after save: '{tempPath}' | length={tempInfo.Length}.");
                }
                catch (Exception tempLenEx)
                {
                    ArcLogger.Warn($"Flow formatted export multi-file could not read temp file length after save: '{tempPath}' | {tempLenEx.Message}");
                }

                if (File.Exists(outputPath) && FormattedExportFileHelper.IsFileLocked(outputPath))
                {
                    ArcLogger.Warn($"Flow formatted export multi-file target became locked before replace: '{outputPath}'.");
                    continue;
                }

                if (!FormattedExportFileHelper.TryReplaceFile(tempPath, outputPath, out var replaceFailure))
                {
                    ArcLogger.Error($"Flow formatted export multi-file replace failed: temp='{tempPath}', target='{outputPath}' | {replaceFailure}");
                    continue;
                }

                if (!FormattedExportFileHelper.WaitForFileReady(outputPath, TimeSpan.FromSeconds(10), out var finalStabilityFailure))
                {
                    ArcLogger.Warn($"Flow formatted export multi-file final file not ready: '{outputPath}' | {finalStabilityFailure}");
                }

                try
                {
                    var finalInfo = new FileInfo(outputPath);
                    ArcLogger.Action($"Flow formatted export multi-file final file length: '{outputPath}' | length={finalInfo.Length}.");
                }
                catch (Exception finalLenEx)
                {
                    ArcLogger.Warn($"Flow formatted export multi-file could not read final file length: '{outputPath}' | {finalLenEx.Message}");
                }

                _lastExportedFiles.Add(outputPath);

                if (includeDebugSheets)
                {
                    var debugOutputPath = FormattedExportPathService.BuildDebugWorkbookPath(outputPath, data.ClassifiedTable.ScheduleName);
                    if (_debugWorkbookWriter.TryWriteDebugWorkbook(
                            new[] { data },
                            styles,
                            options,
                            debugOutputPath,
                            FormattedExportMode.MultiFile,
                            (workbook, worksheet, exportData, debugStyles, debugOptions, addDebugSheets) =>
                                ExportScheduleToWorksheet(workbook, worksheet, exportData, debugStyles, debugOptions, addDebugSheets),
                            out _))
                    {
                        _lastDebugExportFiles.Add(debugOutputPath);
                    }
                }

                if (openAfterExport)
                {
                    if (!FormattedExportFileHelper.TryOpenAfterStableWait(outputPath, "Flow formatted export multi-file", out var openFailure))
                    {
                        ShowDeliverPrompt(
                            localization?.T("feature.formatted_export.readonly_open", "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.") ?? "Export succeeded, but Excel opened the file as read-only because another process temporarily locked it. Open the file manually after a few seconds.",
                            localization?.T("feature.formatted_export.failed_title", "Formatted export failed") ?? "Formatted export failed",
                            "deliver.formatted-export.open-readonly",
                            "Deliver/FormattedExport/OpenReadOnly");
                    }
                }

                ArcLogger.Action($"Flow formatted export saved: '{outputPath}'.");
            }
            catch (Exception ex)
            {
                ArcLogger.Error($"Flow formatted export multi-file failed for '{outputPath}'", ex);
                DLVRLogService.Error($"[Deliver][WorkbookExport] Fatal export failure. mode={FormattedExportMode.MultiFile}, scheduleCount={(exports?.Count ?? 0)}, currentSchedule='{data?.ClassifiedTable?.ScheduleName}', workbookPath='{outputPath}', debugEnabled={includeDebugSheets}", ex);
            }
        }

        if (scheduleDataCount > 0 && _lastExportedFiles.Count == 0)
        {
            ArcLogger.Warn($"Flow formatted export multi-file produced no files in '{folder}'.");
            return FormattedExportResult.IoRetryableFailure(localization?.T("feature.formatted_export.failed", "Formatted export failed.") ?? "Formatted export failed.");
        }

        if (openAfterExport)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        return new FormattedExportResult
        {
            Status = FormattedExportStatus.Success,
            ExportedFiles = _lastExportedFiles.ToArray(),
            DebugExportFiles = _lastDebugExportFiles.ToArray(),
            Mode = FormattedExportMode.MultiFile
        };
    }

    private static void ShowDeliverPrompt(string? message, string? title, string dialogId, string uiPath)
    {
        DLVRDialogService.ShowInfo(
            System.Windows.Application.Current?.Windows?.OfType<Window>()?.FirstOrDefault(window => window.IsActive),
            title ?? "AlnoRex Deliver",
            message ?? string.Empty,
            dialogId,
            uiPath);
    }

    internal void WriteSnapshotWorkbook(Stream output, FormattedScheduleTable table, FormattedExportStyles styles, FormattedExportOptions options)
    {
        using var workbook = new XLWorkbook();
        var worksheetName = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(table.ScheduleName);
        var worksheet = workbook.Worksheets.Add(worksheetName);
        ExportScheduleToWorksheet(workbook, worksheet, new FormattedScheduleExportData { ClassifiedTable = table }, styles, options, false);
        workbook.SaveAs(output);
    }

    private void ExportScheduleToWorksheet(
        XLWorkbook workbook,
        IXLWorksheet worksheet,
        FormattedScheduleExportData data,
        FormattedExportStyles styles,
        FormattedExportOptions options,
        bool addDebugSheets)
    {
        var classifiedTable = data.ClassifiedTable;
        var rowsToExport = BuildRowsToExport(classifiedTable, options);
        var columnCount = Math.Max(1, classifiedTable.ColumnCount);
        var worksheetRowCount = rowsToExport.Count;

        for (var rowZero = 0; rowZero < worksheetRowCount; rowZero++)
            WriteRow(worksheet, rowZero + 1, columnCount, rowsToExport[rowZero], styles);

        MergeTitleRows(worksheet, rowsToExport, columnCount, styles);
        ApplyHeaderBlockFormatting(worksheet, rowsToExport, columnCount, styles);
        ApplyRevitMerges(worksheet, rowsToExport, columnCount);
        ApplyWholeRowOuterBorders(worksheet, rowsToExport, columnCount, styles);
        ApplyDataBlockFormatting(worksheet, rowsToExport, columnCount, styles);
        ApplyColumnWidthsAndWrap(worksheet, data.Schedule, columnCount, rowsToExport, styles, options);
        FormattedExportExcelLayoutService.ApplyFreezePanes(worksheet, rowsToExport);
        FormattedExportExcelLayoutService.ApplyAutoFilter(worksheet, rowsToExport, columnCount);
        FormattedExportExcelLayoutService.SetupPrintAndPageLayout(worksheet, worksheetRowCount, columnCount, options);
        FinalizeWorksheetLayout(worksheet, options, styles);

        if (addDebugSheets)
        {
            AddDebugDiagnosticsSheets(workbook, data, classifiedTable, worksheet);
        }
    }

    private static FormattedExportOptions BuildOptionsForData(FormattedExportOptions? baseOptions, FormattedScheduleExportData? data)
    {
        var source = baseOptions ?? new FormattedExportOptions();
        if (data == null)
            return source;

        return new FormattedExportOptions
        {
            ExportEmptyRows = source.ExportEmptyRows,
            AutoFitColumns = source.AutoFitColumns,
            AutoFitRows = source.AutoFitRows,
            MaxColumnWidth = source.MaxColumnWidth,
            RequestedPaperFormatId = string.IsNullOrWhiteSpace(data.RequestedPaperFormatId)
                ? source.RequestedPaperFormatId
                : data.RequestedPaperFormatId,
            RequestedOrientation = data.RequestedOrientation ?? source.RequestedOrientation
        };
    }

    private static List<FormattedScheduleRow> BuildRowsToExport(
        FormattedScheduleTable classifiedTable,
        FormattedExportOptions options)
    {
        return options.ExportEmptyRows
            ? classifiedTable.Rows.ToList()
            : classifiedTable.Rows.Where(row => row.Kind != FormattedScheduleRowKind.Empty).ToList();
    }

    private static string GetBuildFlavorLabel()
    {
#if DEBUG
        return "DEBUG";
#else
        return "RELEASE";
#endif
    }

    private void AddDebugDiagnosticsSheets(
        XLWorkbook workbook,
        FormattedScheduleExportData data,
        FormattedScheduleTable classifiedTable,
        IXLWorksheet worksheet)
    {
        _debugWorkbookWriter.AddDebugDiagnosticsSheets(workbook, data, classifiedTable, worksheet);
    }

    private static void WriteRow(
        IXLWorksheet worksheet,
        int worksheetRow,
        int columnCount,
        FormattedScheduleRow row,
        FormattedExportStyles styles)
    {
        for (var worksheetColumn = 1; worksheetColumn <= columnCount; worksheetColumn++)
        {
            var value = worksheetColumn - 1 < row.Cells.Count ? row.Cells[worksheetColumn - 1] : string.Empty;
            worksheet.Cell(worksheetRow, worksheetColumn).Value = value ?? string.Empty;
        }

        var range = worksheet.Range(worksheetRow, 1, worksheetRow, columnCount);
        range.Style.Fill.PatternType = XLFillPatternValues.None;
        range.Style.Font.Bold = false;

        switch (row.Kind)
        {
            case FormattedScheduleRowKind.Title:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.TitleFontName, styles.TitleFontSize, styles.TitleBold, styles.TitleItalic, styles.TitleFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.TitleFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.TitleHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.TitleVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.TableHeader:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.TableHeaderFontName, styles.TableHeaderFontSize, styles.TableHeaderBold, styles.TableHeaderItalic, styles.TableHeaderFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.TableHeaderFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.TableHeaderHorizontalAlignment, XLAlignmentHorizontalValues.Center);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.TableHeaderVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.GroupHeader:
            case FormattedScheduleRowKind.SectionNonDataRow:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.GroupHeaderFontName, styles.GroupHeaderFontSize, styles.GroupHeaderBold, styles.GroupHeaderItalic, styles.GroupHeaderFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.GroupHeaderFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.GroupHeaderHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.GroupHeaderVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.GroupFooter:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.GroupFooterFontName, styles.GroupFooterFontSize, styles.GroupFooterBold, styles.GroupFooterItalic, styles.GroupFooterFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.GroupFooterFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.GroupFooterHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.GroupFooterVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.Data:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.DataFontName, styles.DataFontSize, styles.DataBold, styles.DataItalic, styles.DataRowFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.DataRowFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.DataRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.DataRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.TableFooter:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.TableFooterFontName, styles.TableFooterFontSize, styles.TableFooterBold, styles.TableFooterItalic, styles.TableFooterFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.TableFooterFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.TableFooterHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.TableFooterVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            case FormattedScheduleRowKind.Empty:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.DataFontName, styles.DataFontSize, false, styles.DataItalic, styles.DataRowFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.EmptyRowFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.DataRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.DataRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;

            default:
                FormattedExportStyleApplier.ApplyRowFont(range, styles.UnknownRowFontName, styles.UnknownRowFontSize, styles.UnknownRowBold, styles.UnknownRowItalic, styles.UnknownRowFontColorHex);
                FormattedExportStyleApplier.ApplyFill(range, styles.UnknownRowFillHex);
                range.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.UnknownRowHorizontalAlignment, XLAlignmentHorizontalValues.Left);
                range.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.UnknownRowVerticalAlignment, XLAlignmentVerticalValues.Center);
                break;
        }
    }

    private static void ApplyWholeRowOuterBorders(
        IXLWorksheet worksheet,
        IReadOnlyList<FormattedScheduleRow> rows,
        int columnCount,
        FormattedExportStyles styles)
    {
        var borderColor = XLColor.FromHtml(styles.BorderColorHex);

        for (var rowIndex0 = 0; rowIndex0 < rows.Count; rowIndex0++)
        {
            DeliverFormattedBorderStyle borderStyle = DeliverFormattedBorderStyle.None;
            switch (rows[rowIndex0].Kind)
            {
                case FormattedScheduleRowKind.Title:
                    borderStyle = styles.TitleOuterBorderStyle;
                    break;
                case FormattedScheduleRowKind.GroupHeader:
                case FormattedScheduleRowKind.SectionNonDataRow:
                    borderStyle = styles.GroupHeaderOuterBorderStyle;
                    break;
                case FormattedScheduleRowKind.GroupFooter:
                    borderStyle = styles.GroupFooterOuterBorderStyle;
                    break;
                case FormattedScheduleRowKind.TableFooter:
                    borderStyle = styles.TableFooterOuterBorderStyle;
                    break;
                case FormattedScheduleRowKind.Empty:
                    borderStyle = styles.EmptyRowOuterBorderStyle;
                    break;
                default:
                    borderStyle = styles.UnknownRowOuterBorderStyle;
                    break;
            }

            if (borderStyle == DeliverFormattedBorderStyle.None)
                continue;

            var worksheetRow = rowIndex0 + 1;
            var xlBorderStyle = FormattedExportStyleApplier.ToBorderStyle(borderStyle);
            var rowBand = worksheet.Range(worksheetRow, 1, worksheetRow, columnCount);
            rowBand.Style.Border.TopBorder = xlBorderStyle;
            rowBand.Style.Border.BottomBorder = xlBorderStyle;
            rowBand.Style.Border.TopBorderColor = borderColor;
            rowBand.Style.Border.BottomBorderColor = borderColor;

            var leftEdge = worksheet.Cell(worksheetRow, 1).AsRange();
            leftEdge.Style.Border.LeftBorder = xlBorderStyle;
            leftEdge.Style.Border.LeftBorderColor = borderColor;

            var rightEdge = worksheet.Cell(worksheetRow, columnCount).AsRange();
            rightEdge.Style.Border.RightBorder = xlBorderStyle;
            rightEdge.Style.Border.RightBorderColor = borderColor;
        }
    }

    private static void MergeTitleRows(
        IXLWorksheet worksheet,
        IReadOnlyList<FormattedScheduleRow> rows,
        int columnCount,
        FormattedExportStyles styles)
    {
        if (columnCount <= 1)
            return;

        for (var rowZero = 0; rowZero < rows.Count; rowZero++)
        {
            if (rows[rowZero].Kind != FormattedScheduleRowKind.Title)
                continue;

            var worksheetRow = rowZero + 1;
            var titleRange = worksheet.Range(worksheetRow, 1, worksheetRow, columnCount);
            titleRange.Merge();
            titleRange.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.TitleHorizontalAlignment, XLAlignmentHorizontalValues.Center);
            titleRange.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.TitleVerticalAlignment, XLAlignmentVerticalValues.Center);
        }
    }

    private static void ApplyRevitMerges(IXLWorksheet worksheet, IReadOnlyList<FormattedScheduleRow> rows, int columnCount)
    {
        for (var rowZero = 0; rowZero < rows.Count; rowZero++)
        {
            var row = rows[rowZero];
            if (row.Kind == FormattedScheduleRowKind.Title ||
                row.Kind == FormattedScheduleRowKind.TableHeader ||
                row.Merges == null ||
                row.Merges.Count == 0)
                continue;

            var worksheetRow = rowZero + 1;
            var mergedSpan = new HashSet<int>();

            foreach (var merge in row.Merges)
            {
                var columnZero = merge.SectionColIndex;
                if (mergedSpan.Contains(columnZero))
                    continue;

                if (merge.RowSpan != 1 || merge.ColSpan <= 1)
                    continue;

                var colStartHorizontalMerge = columnZero + 1;
                var colEndHorizontalMerge = Math.Min(columnZero + merge.ColSpan - 1, columnCount - 1);
                if (colEndHorizontalMerge <= columnZero)
                    continue;

                try
                {
                    worksheet.Range(worksheetRow, colStartHorizontalMerge, worksheetRow, colEndHorizontalMerge + 1).Merge();
                    for (var mapColumn = columnZero + 1; mapColumn <= colEndHorizontalMerge; mapColumn++)
                        mergedSpan.Add(mapColumn);
                }
                catch
                {
                    // Keep export rendering when Excel rejects the requested merge.
                }
            }
        }
    }

    private static void ApplyHeaderBlockFormatting(
        IXLWorksheet worksheet,
        IReadOnlyList<FormattedScheduleRow> rows,
        int columnCount,
        FormattedExportStyles styles)
    {
        var headerStart = -1;
        var headerEnd = -1;

        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind == FormattedScheduleRowKind.Data)
                break;

            if (rows[i].Kind == FormattedScheduleRowKind.TableHeader)
            {
                if (headerStart < 0)
                    headerStart = i;

                headerEnd = i;
            }
        }

        if (headerStart < 0)
            return;

        var borderColor = XLColor.FromHtml(styles.BorderColorHex);
        var claimed = new HashSet<(int worksheetRow, int worksheetColumn)>();
        var forcedCenterMerges = new List<(int startRow, int startColumn, int endRow, int endColumn)>();

        for (var rowIdx = headerStart; rowIdx <= headerEnd; rowIdx++)
        {
            var row = rows[rowIdx];
            if (row.Kind != FormattedScheduleRowKind.TableHeader ||
                row.Merges == null ||
                row.Merges.Count == 0)
                continue;

            var worksheetRow = rowIdx + 1;
            foreach (var merge in row.Merges)
            {
                var rowSpan = Math.Max(1, merge.RowSpan);
                var colSpan = Math.Max(1, merge.ColSpan);

                // Single-cell merges already follow normal alignment; only multi-row or multi-column
                // header groups need the header-specific fixup.
                if (rowSpan == 1 && colSpan == 1)
                    continue;

                var startColumn = merge.SectionColIndex + 1;
                var endColumn = Math.Min(startColumn + colSpan - 1, columnCount);
                var endRow = Math.Min(worksheetRow + rowSpan - 1, headerEnd + 1);
                if (endColumn < startColumn || endRow < worksheetRow)
                    continue;

                var anyClaimed = false;
                for (var mergeRow = worksheetRow; mergeRow <= endRow && !anyClaimed; mergeRow++)
                {
                    for (var mergeColumn = startColumn; mergeColumn <= endColumn; mergeColumn++)
                    {
                        if (!claimed.Contains((mergeRow, mergeColumn)))
                            continue;

                        anyClaimed = true;
                        break;
                    }
                }

                if (anyClaimed)
                    continue;

                forcedCenterMerges.Add((worksheetRow, startColumn, endRow, endColumn));
                for (var mergeRow = worksheetRow; mergeRow <= endRow; mergeRow++)
                {
                    for (var mergeColumn = startColumn; mergeColumn <= endColumn; mergeColumn++)
                        claimed.Add((mergeRow, mergeColumn));
                }
            }
        }

        for (var columnZero = 0; columnZero < columnCount; columnZero++)
        {
            var worksheetColumn = columnZero + 1;
            for (var rowIdx = headerStart; rowIdx <= headerEnd; rowIdx++)
            {
                var worksheetRow = rowIdx + 1;
                if (claimed.Contains((worksheetRow, worksheetColumn)))
                    continue;

                if (IsHeaderCellEmpty(rows, rowIdx, columnZero))
                    continue;

                var lastSameColumnRow0 = rowIdx;
                for (var nextRow0 = rowIdx + 1; nextRow0 <= headerEnd; nextRow0++)
                {
                    if (rows[nextRow0].Kind != FormattedScheduleRowKind.TableHeader)
                        break;

                    var nextWorksheetRow = nextRow0 + 1;
                    if (claimed.Contains((nextWorksheetRow, worksheetColumn)))
                        break;

                    if (!IsHeaderCellEmpty(rows, nextRow0, columnZero))
                        break;

                    lastSameColumnRow0 = nextRow0;
                }

                if (lastSameColumnRow0 <= rowIdx)
                    continue;

                var worksheetEndRow = lastSameColumnRow0 + 1;
                forcedCenterMerges.Add((worksheetRow, worksheetColumn, worksheetEndRow, worksheetColumn));
                for (var claimedRow0 = rowIdx; claimedRow0 <= lastSameColumnRow0; claimedRow0++)
                    claimed.Add((claimedRow0 + 1, worksheetColumn));
            }
        }

        foreach (var (startWorksheetRow, startColumn, endWorksheetRow, endColumn) in forcedCenterMerges)
        {
            try
            {
                var mergedRange = worksheet.Range(startWorksheetRow, startColumn, endWorksheetRow, endColumn);
                mergedRange.Merge();
                mergedRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                mergedRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                mergedRange.Style.Alignment.WrapText = true;
            }
            catch
            {
                // Keep export rendering when Excel rejects the requested header merge.
            }
        }

        for (var rowIdx = headerStart; rowIdx <= headerEnd; rowIdx++)
        {
            if (rows[rowIdx].Kind != FormattedScheduleRowKind.TableHeader)
                continue;

            var worksheetRow = rowIdx + 1;
            var headerStripe = worksheet.Range(worksheetRow, 1, worksheetRow, columnCount);
            headerStripe.Style.Alignment.Horizontal = FormattedExportStyleApplier.ParseHorizontalAlignment(styles.TableHeaderHorizontalAlignment, XLAlignmentHorizontalValues.Center);
            headerStripe.Style.Alignment.Vertical = FormattedExportStyleApplier.ParseVerticalAlignment(styles.TableHeaderVerticalAlignment, XLAlignmentVerticalValues.Center);
            headerStripe.Style.Alignment.WrapText = true;
        }

        var innerBorder = FormattedExportStyleApplier.ToBorderStyle(styles.HeaderInnerBorderStyle);
        var outerBorder = FormattedExportStyleApplier.ToBorderStyle(styles.HeaderOuterBorderStyle);
        var firstHeaderWorksheetRow = headerStart + 1;
        var lastHeaderWorksheetRow = headerEnd + 1;

        for (var rowIdx = headerStart; rowIdx < headerEnd; rowIdx++)
        {
            var ws = rowIdx + 1;
            var seam = worksheet.Range(ws, 1, ws, columnCount);
            seam.Style.Border.BottomBorder = innerBorder;
            seam.Style.Border.BottomBorderColor = borderColor;
        }

        for (var interiorColumn = 1; interiorColumn < columnCount; interiorColumn++)
        {
            var vSeam = worksheet.Range(firstHeaderWorksheetRow, interiorColumn, lastHeaderWorksheetRow, interiorColumn);
            vSeam.Style.Border.RightBorder = innerBorder;
            vSeam.Style.Border.RightBorderColor = borderColor;
        }

        var topEdge = worksheet.Range(firstHeaderWorksheetRow, 1, firstHeaderWorksheetRow, columnCount);
        topEdge.Style.Border.TopBorder = outerBorder;
        topEdge.Style.Border.TopBorderColor = borderColor;

        var bottomEdge = worksheet.Range(lastHeaderWorksheetRow, 1, lastHeaderWorksheetRow, columnCount);
        bottomEdge.Style.Border.BottomBorder = outerBorder;
        bottomEdge.Style.Border.BottomBorderColor = borderColor;

        var leftEdge = worksheet.Range(firstHeaderWorksheetRow, 1, lastHeaderWorksheetRow, 1);
        leftEdge.Style.Border.LeftBorder = outerBorder;
        leftEdge.Style.Border.LeftBorderColor = borderColor;

        var rightEdge = worksheet.Range(firstHeaderWorksheetRow, columnCount, lastHeaderWorksheetRow, columnCount);
        rightEdge.Style.Border.RightBorder = outerBorder;
        rightEdge.Style.Border.RightBorderColor = borderColor;
    }

    private static bool IsHeaderCellEmpty(
        IReadOnlyList<FormattedScheduleRow> rows,
        int rowIdx,
        int col0)
    {
        if (rowIdx < 0 || rowIdx >= rows.Count)
            return true;

        var cells = rows[rowIdx].Cells;
        if (col0 < 0 || col0 >= cells.Count)
            return true;

        return string.IsNullOrWhiteSpace(cells[col0]);
    }

    private static void EnsureHeaderColumnWidths(
        IXLWorksheet worksheet,
        IReadOnlyList<FormattedScheduleRow> rowsToExport,
        int columnCount,
        FormattedExportStyles styles)
    {
        var headerRowFontSize = FormattedExportExcelLayoutService.GetRowFontSize(FormattedScheduleRowKind.TableHeader, styles);
        var requiredColumnWidths = new double[columnCount];

        for (var rowIndex0 = 0; rowIndex0 < rowsToExport.Count; rowIndex0++)
        {
            var row = rowsToExport[rowIndex0];
            if (row.Kind == FormattedScheduleRowKind.Data)
                break;

            if (row.Kind != FormattedScheduleRowKind.TableHeader)
                continue;

            var colSpanMap = new Dictionary<int, int>();
            if (row.Merges != null)
            {
                foreach (var merge in row.Merges)
                {
                    if (merge.ColSpan > 1)
                        colSpanMap[merge.SectionColIndex] = merge.ColSpan;
                }
            }

            for (var columnZero = 0; columnZero < columnCount; columnZero++)
            {
                var value = columnZero < row.Cells.Count ? row.Cells[columnZero] : string.Empty;
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (colSpanMap.TryGetValue(columnZero, out var colSpan) && colSpan > 1)
                {
                    var perColumnWidth = FormattedExportExcelLayoutService.EstimateTextExcelWidth(value, headerRowFontSize) / Math.Max(1, colSpan);
                    var mergeEnd = Math.Min(columnZero + colSpan - 1, columnCount - 1);
                    for (var mergedColumn = columnZero; mergedColumn <= mergeEnd; mergedColumn++)
                    {
                        requiredColumnWidths[mergedColumn] = Math.Max(requiredColumnWidths[mergedColumn], perColumnWidth);
                    }
                }
                else
                {
                    requiredColumnWidths[columnZero] = Math.Max(requiredColumnWidths[columnZero], FormattedExportExcelLayoutService.EstimateTextExcelWidth(value, headerRowFontSize));
                }
            }
        }

        for (var columnZero = 0; columnZero < columnCount; columnZero++)
        {
            if (requiredColumnWidths[columnZero] <= 0)
                continue;

            var worksheetColumn = columnZero + 1;
            if (worksheet.Column(worksheetColumn).Width >= requiredColumnWidths[columnZero])
                continue;

            worksheet.Column(worksheetColumn).Width = requiredColumnWidths[columnZero];
        }
    }

    private void ApplyDataBlockFormatting(
        IXLWorksheet worksheet,
        IReadOnlyList<FormattedScheduleRow> rows,
        int columnCount,
        FormattedExportStyles styles)
    {
        var borderColor = XLColor.FromHtml(styles.BorderColorHex);
        var dataBlockZeroRanges = FormattedExportDataBlockFinder.FindDataBlocks(rows);

        foreach (var (blockStartZero, blockEndZero) in dataBlockZeroRanges)
        {
            for (var rowZero = blockStartZero; rowZero <= blockEndZero; rowZero++)
            {
                if (!styles.DataStripeEnabled || (rowZero - blockStartZero) % 2 != 1)
                    continue;

                FormattedExportStyleApplier.ApplyFill(worksheet.Range(rowZero + 1, 1, rowZero + 1, columnCount), styles.DataStripeFillHex);
            }

            for (var rowZero = blockStartZero; rowZero < blockEndZero; rowZero++)
            {
                var rowSeam = worksheet.Range(rowZero + 1, 1, rowZero + 1, columnCount);
                rowSeam.Style.Border.BottomBorder = FormattedExportStyleApplier.ToBorderStyle(styles.DataInnerHorizontalBorderStyle);
                rowSeam.Style.Border.BottomBorderColor = borderColor;
            }

            for (var interiorColumn = 1; interiorColumn < columnCount; interiorColumn++)
            {
                var columnSeam = worksheet.Range(blockStartZero + 1, interiorColumn, blockEndZero + 1, interiorColumn);
                columnSeam.Style.Border.RightBorder = FormattedExportStyleApplier.ToBorderStyle(styles.DataInnerVerticalBorderStyle);
                columnSeam.Style.Border.RightBorderColor = borderColor;
            }

            var outerBorder = FormattedExportStyleApplier.ToBorderStyle(styles.DataOuterBorderStyle);
            var topLeftRow = blockStartZero + 1;
            var bottomLeftRow = blockEndZero + 1;

            var topBorder = worksheet.Range(topLeftRow, 1, topLeftRow, columnCount);
            topBorder.Style.Border.TopBorder = outerBorder;
            topBorder.Style.Border.TopBorderColor = borderColor;

            var bottomBorder = worksheet.Range(bottomLeftRow, 1, bottomLeftRow, columnCount);
            bottomBorder.Style.Border.BottomBorder = outerBorder;
            bottomBorder.Style.Border.BottomBorderColor = borderColor;

            var leftBorder = worksheet.Range(topLeftRow, 1, bottomLeftRow, 1);
            leftBorder.Style.Border.LeftBorder = outerBorder;
            leftBorder.Style.Border.LeftBorderColor = borderColor;

            var rightBorder = worksheet.Range(topLeftRow, columnCount, bottomLeftRow, columnCount);
            rightBorder.Style.Border.RightBorder = outerBorder;
            rightBorder.Style.Border.RightBorderColor = borderColor;
        }
    }

    private static void ApplyColumnWidthsAndWrap(
        IXLWorksheet worksheet,
        ViewSchedule? schedule,
        int columnCount,
        IReadOnlyList<FormattedScheduleRow> rowsToExport,
        FormattedExportStyles styles,
        FormattedExportOptions options)
    {
        var maxWidth = FormattedExportExcelLayoutService.GetEffectiveMaxColumnWidth(options);
        var worksheetRowCount = rowsToExport.Count;

        if (options?.AutoFitColumns ?? true)
            worksheet.Columns(1, columnCount).AdjustToContents();

        if (schedule != null)
        {
            TableSectionData? bodySection = null;
            try
            {
                bodySection = schedule.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch
            {
            }

            if (bodySection != null)
            {
                for (var columnZero = 0; columnZero < columnCount; columnZero++)
                {
                    var revitWidth = FormattedExportExcelLayoutService.TryGetRevitColumnWidth(bodySection, columnZero);
                    if (revitWidth <= 0)
                        continue;

                    worksheet.Column(columnZero + 1).Width = FormattedExportExcelLayoutService.RevitWidthToExcelWidth(revitWidth);
                }
            }
        }

        EnsureHeaderColumnWidths(worksheet, rowsToExport, columnCount, styles);

        for (var columnZero = 0; columnZero < columnCount; columnZero++)
        {
            if (worksheet.Column(columnZero + 1).Width > maxWidth)
                worksheet.Column(columnZero + 1).Width = maxWidth;
        }

        if (worksheetRowCount > 0)
            worksheet.Range(1, 1, worksheetRowCount, columnCount).Style.Alignment.WrapText = true;
    }

    private static void FinalizeWorksheetLayout(
        IXLWorksheet worksheet,
        FormattedExportOptions options,
        FormattedExportStyles styles)
    {
        if (worksheet == null)
            return;

        if (!(options?.AutoFitRows ?? true))
            return;

        ExcelRowHeightAutoFitService.ApplyWrappedRowHeights(
            worksheet,
            FormattedExportExcelLayoutService.BuildRowHeightAutoFitOptions(styles));
    }
}
