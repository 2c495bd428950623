using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    internal sealed class FormattedExportDebugWorkbookWriter
    {
        public bool TryWriteDebugWorkbook(
            IReadOnlyList<FormattedScheduleExportData> exports,
            FormattedExportStyles styles,
            FormattedExportOptions options,
            string debugWorkbookPath,
            FormattedExportMode mode,
            Action<XLWorkbook, IXLWorksheet, FormattedScheduleExportData, FormattedExportStyles, FormattedExportOptions, bool> exportScheduleToWorksheet,
            out IReadOnlyList<string> debugWorksheetNames)
        {
            debugWorksheetNames = Array.Empty<string>();
            if (exports == null || exports.Count == 0 || string.IsNullOrWhiteSpace(debugWorkbookPath) || exportScheduleToWorksheet == null)
            {
                return false;
            }

            try
            {
                string clearError;
                if (File.Exists(debugWorkbookPath) && !FormattedExportFileHelper.TryDeleteFile(debugWorkbookPath, out clearError))
                {
                    ArcLogger.Warn("Flow formatted export could not clear debug workbook '" + debugWorkbookPath + "': " + clearError);
                }

                using (var workbook = new XLWorkbook())
                {
                    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var writtenNames = new List<string>();
                    int scheduleCount = exports.Count(item => item?.ClassifiedTable != null);
                    int scheduleOrdinal = 0;

                    foreach (var export in exports)
                    {
                        if (export?.ClassifiedTable == null)
                        {
                            continue;
                        }

                        scheduleOrdinal++;
                        export.DebugWorkbookMode = mode.ToString();
                        export.DebugScheduleOrdinal = scheduleOrdinal;
                        export.DebugScheduleCount = scheduleCount;

                        string worksheetName = FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName(
                            FormattedExportWorksheetNamingService.BuildSafeWorksheetName(export.ClassifiedTable.ScheduleName),
                            usedNames);
                        var worksheet = workbook.Worksheets.Add(worksheetName);
                        exportScheduleToWorksheet(workbook, worksheet, export, styles, options, true);
                        writtenNames.Add(worksheetName);
                    }

                    if (writtenNames.Count == 0)
                    {
                        return false;
                    }

                    workbook.SaveAs(debugWorkbookPath);
                    debugWorksheetNames = writtenNames;
                }

                ArcLogger.Action("Flow formatted export debug workbook saved: '" + debugWorkbookPath + "'.");
                return true;
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Flow formatted export debug workbook failed: '" + debugWorkbookPath + "' | " + ex.Message);
                DLVRLogService.Warn("[Deliver][WorkbookExport] Debug workbook creation failed. path='" + debugWorkbookPath + "', mode=" + mode + ", message=" + ex.Message);
                return false;
            }
        }

        public void AddDebugDiagnosticsSheets(XLWorkbook workbook, FormattedScheduleExportData data, FormattedScheduleTable classifiedTable, IXLWorksheet worksheet)
        {
            string scheduleName = data?.ClassifiedTable?.ScheduleName ?? worksheet?.Name ?? "Schedule";

            AddDebugStatusSheet(workbook, data, scheduleName);
            AddVisibleColumnMapSheet(workbook, data?.VisibleFieldMap, data);
            AddRenderedColumnsSheet(workbook, data?.RenderedColumnMap, data);
            AddDebugOriginalSheet(workbook, data?.OriginalVisibleTable, data);
            AddDebugDataOnlySheet(workbook, data?.DataOnlyRows, classifiedTable?.ColumnCount ?? 0, data);
            AddDebugClassifiedSheet(workbook, classifiedTable, data);
        }

        private static string GetBuildFlavorLabel()
        {
#if DEBUG
            return "DEBUG";
#else
            return "RELEASE";
#endif
        }

        private static void AddDebugStatusSheet(XLWorkbook workbook, FormattedScheduleExportData data, string scheduleName)
        {
            if (workbook == null)
            {
                return;
            }

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_STATUS", data);
            worksheet.Cell(1, 1).Value = "Schedule";
            worksheet.Cell(1, 2).Value = scheduleName ?? string.Empty;
            worksheet.Cell(2, 1).Value = "BuildFlavor";
            worksheet.Cell(2, 2).Value = GetBuildFlavorLabel();
#if DEBUG
            worksheet.Cell(3, 1).Value = "DebugTabsRequested";
            worksheet.Cell(3, 2).Value = "True";
            worksheet.Cell(4, 1).Value = "DebugTabsCompiled";
            worksheet.Cell(4, 2).Value = "True";
#else
            worksheet.Cell(3, 1).Value = "DebugTabsRequested";
            worksheet.Cell(3, 2).Value = "True";
            worksheet.Cell(4, 1).Value = "DebugTabsCompiled";
            worksheet.Cell(4, 2).Value = "False";
#endif
            worksheet.Cell(5, 1).Value = "WorkbookMode";
            worksheet.Cell(5, 2).Value = data?.DebugWorkbookMode ?? string.Empty;
            worksheet.Cell(6, 1).Value = "ScheduleOrdinal";
            worksheet.Cell(6, 2).Value = data?.DebugScheduleOrdinal ?? 0;
            worksheet.Cell(7, 1).Value = "ScheduleCount";
            worksheet.Cell(7, 2).Value = data?.DebugScheduleCount ?? 0;
            worksheet.Columns(1, 2).AdjustToContents();
        }

        private static IXLWorksheet AddDebugWorksheet(XLWorkbook workbook, string requestedBaseName, FormattedScheduleExportData data)
        {
            string requestedName = BuildDebugWorksheetRequestedName(requestedBaseName, data);
            string scheduleName = data?.ClassifiedTable?.ScheduleName ?? data?.Schedule?.Name ?? string.Empty;
            string workbookMode = data?.DebugWorkbookMode ?? "Unknown";
            var existingNames = new HashSet<string>(
                workbook.Worksheets?.Select(ws => ws?.Name).Where(name => !string.IsNullOrWhiteSpace(name)) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            string safeRequestedName = FormattedExportWorksheetNamingService.BuildSafeWorksheetName(requestedName);
            string resolvedName = FormattedExportWorksheetNamingService.EnsureUniqueWorksheetName(safeRequestedName, existingNames);
            bool collisionResolved = !string.Equals(resolvedName, safeRequestedName, StringComparison.OrdinalIgnoreCase);

            DLVRLogService.Info(
                $"[Deliver][DebugSheet] Adding debug sheet. requestedName='{requestedName}', resolvedName='{resolvedName}', schedule='{scheduleName}', workbookMode='{workbookMode}'");
            if (collisionResolved)
            {
                DLVRLogService.Warn(
                    $"[Deliver][DebugSheet] Debug sheet name collision resolved. requestedName='{requestedName}', resolvedName='{resolvedName}'");
            }

            return workbook.Worksheets.Add(resolvedName);
        }

        private static string BuildDebugWorksheetRequestedName(string baseName, FormattedScheduleExportData data)
        {
            int debugOrdinal = Math.Max(1, data?.DebugScheduleOrdinal ?? 1);
            string ordinalSuffix = debugOrdinal.ToString("000");
            return (baseName ?? "_DLVR_DBG") + "_" + ordinalSuffix;
        }

        private static string GetDebugSectionLabel(FormattedScheduleRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (row.Kind == FormattedScheduleRowKind.TableHeader || row.Kind == FormattedScheduleRowKind.Title)
            {
                return SectionType.Header.ToString();
            }

            return row.SourceSection ?? string.Empty;
        }

        private static void AddVisibleColumnMapSheet(XLWorkbook workbook, VisibleScheduleColumnMap columnMap, FormattedScheduleExportData data)
        {
            if (workbook == null)
            {
                return;
            }

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_COLMAP", data);
            worksheet.Cell(1, 1).Value = "VisibleIndex";
            worksheet.Cell(1, 2).Value = "DefinitionFieldIndex";
            worksheet.Cell(1, 3).Value = "FieldId";
            worksheet.Cell(1, 4).Value = "Heading";
            worksheet.Cell(1, 5).Value = "IsHidden";
            worksheet.Cell(1, 6).Value = "ResolvedTableColumnIndex";
            var header = worksheet.Range(1, 1, 1, 6);
            header.Style.Font.Bold = true;
            header.Style.Fill.PatternType = XLFillPatternValues.Solid;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#E2EFDA");

            var columns = (IReadOnlyList<VisibleScheduleColumn>)columnMap?.Columns ?? Array.Empty<VisibleScheduleColumn>();
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                int rowIndex = i + 2;
                worksheet.Cell(rowIndex, 1).Value = column.VisibleColumnIndex;
                worksheet.Cell(rowIndex, 2).Value = column.DefinitionFieldIndex;
                worksheet.Cell(rowIndex, 3).Value = column.FieldId?.ToString() ?? string.Empty;
                worksheet.Cell(rowIndex, 4).Value = column.Heading ?? string.Empty;
                worksheet.Cell(rowIndex, 5).Value = column.IsHidden.ToString();
                worksheet.Cell(rowIndex, 6).Value = column.ResolvedTableColumnIndex;
            }

            worksheet.Columns(1, 6).AdjustToContents();
        }

        private static void AddRenderedColumnsSheet(XLWorkbook workbook, RenderedTableColumnMap renderedColumnMap, FormattedScheduleExportData data)
        {
            if (workbook == null)
            {
                return;
            }

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_RENDER", data);
            worksheet.Cell(1, 1).Value = "RenderedColumnIndex";
            worksheet.Cell(1, 2).Value = "HeaderText";
            worksheet.Cell(1, 3).Value = "NormalizedHeaderText";
            worksheet.Cell(1, 4).Value = "MappedFieldId";
            worksheet.Cell(1, 5).Value = "MappedFieldHeading";
            worksheet.Cell(1, 6).Value = "MappingConfidence";
            var header = worksheet.Range(1, 1, 1, 6);
            header.Style.Font.Bold = true;
            header.Style.Fill.PatternType = XLFillPatternValues.Solid;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");

            var columns = (IReadOnlyList<RenderedTableColumn>)renderedColumnMap?.Columns ?? Array.Empty<RenderedTableColumn>();
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                int rowIndex = i + 2;
                worksheet.Cell(rowIndex, 1).Value = column.RenderedColumnIndex;
                worksheet.Cell(rowIndex, 2).Value = column.HeaderText ?? string.Empty;
                worksheet.Cell(rowIndex, 3).Value = column.NormalizedHeaderText ?? string.Empty;
                worksheet.Cell(rowIndex, 4).Value = column.MappedFieldId ?? string.Empty;
                worksheet.Cell(rowIndex, 5).Value = column.MappedFieldHeading ?? string.Empty;
                worksheet.Cell(rowIndex, 6).Value = column.MappingConfidence ?? string.Empty;
            }

            worksheet.Columns(1, 6).AdjustToContents();
        }

        private static void AddDebugOriginalSheet(XLWorkbook workbook, FormattedScheduleTable originalVisibleTable, FormattedScheduleExportData data)
        {
            if (workbook == null || originalVisibleTable == null)
            {
                return;
            }

            int fixedColumns = 5;
            int dataColumns = Math.Max(1, originalVisibleTable.ColumnCount);

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_ORIG", data);
            worksheet.Cell(1, 1).Value = "Row";
            worksheet.Cell(1, 2).Value = "Section";
            worksheet.Cell(1, 3).Value = "SectionRow";
            worksheet.Cell(1, 4).Value = "Signature";
            worksheet.Cell(1, 5).Value = "Raw";
            for (int c = 0; c < dataColumns; c++)
            {
                worksheet.Cell(1, fixedColumns + 1 + c).Value = $"C{c + 1}";
            }

            var header = worksheet.Range(1, 1, 1, fixedColumns + dataColumns);
            header.Style.Font.Bold = true;
            header.Style.Fill.PatternType = XLFillPatternValues.Solid;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");

            for (int r = 0; r < originalVisibleTable.Rows.Count; r++)
            {
                var row = originalVisibleTable.Rows[r];
                int rowIndex = r + 2;
                worksheet.Cell(rowIndex, 1).Value = r + 1;
                worksheet.Cell(rowIndex, 2).Value = GetDebugSectionLabel(row);
                worksheet.Cell(rowIndex, 3).Value = row.SourceSectionRowIndex;
                worksheet.Cell(rowIndex, 4).Value = row.NormalizedSignature ?? string.Empty;
                worksheet.Cell(rowIndex, 5).Value = row.RawCellsJoined ?? FormattedRowSignature.JoinCellsVisible(row.Cells);

                for (int c = 0; c < dataColumns; c++)
                {
                    string value = c < row.Cells.Count ? row.Cells[c] : string.Empty;
                    worksheet.Cell(rowIndex, fixedColumns + 1 + c).Value = value ?? string.Empty;
                }
            }

            worksheet.Columns(1, fixedColumns + dataColumns).AdjustToContents();
        }

        private static void AddDebugDataOnlySheet(
            XLWorkbook workbook,
            IReadOnlyList<IReadOnlyList<string>> dataOnlyRows,
            int fallbackColumnCount,
            FormattedScheduleExportData data)
        {
            if (workbook == null)
            {
                return;
            }

            var rows = dataOnlyRows ?? Array.Empty<IReadOnlyList<string>>();
            int columnCount = rows.Count == 0
                ? Math.Max(1, fallbackColumnCount)
                : rows.Max(row => row?.Count ?? 0);
            int dataColumns = Math.Max(1, columnCount);
            int fixedColumns = 5;

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_DATA", data);
            worksheet.Cell(1, 1).Value = "Row";
            worksheet.Cell(1, 2).Value = "Section";
            worksheet.Cell(1, 3).Value = "SectionRow";
            worksheet.Cell(1, 4).Value = "Signature";
            worksheet.Cell(1, 5).Value = "Raw";
            for (int c = 0; c < dataColumns; c++)
            {
                worksheet.Cell(1, fixedColumns + 1 + c).Value = $"C{c + 1}";
            }

            var header = worksheet.Range(1, 1, 1, fixedColumns + dataColumns);
            header.Style.Font.Bold = true;
            header.Style.Fill.PatternType = XLFillPatternValues.Solid;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE4D6");

            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r] ?? Array.Empty<string>();
                int rowIndex = r + 2;
                worksheet.Cell(rowIndex, 1).Value = r + 1;
                worksheet.Cell(rowIndex, 2).Value = "Body";
                worksheet.Cell(rowIndex, 3).Value = r;
                worksheet.Cell(rowIndex, 4).Value = FormattedRowSignature.BuildSignature(row);
                worksheet.Cell(rowIndex, 5).Value = FormattedRowSignature.JoinCellsVisible(row);

                for (int c = 0; c < dataColumns; c++)
                {
                    string value = c < row.Count ? row[c] : string.Empty;
                    worksheet.Cell(rowIndex, fixedColumns + 1 + c).Value = value ?? string.Empty;
                }
            }

            worksheet.Columns(1, fixedColumns + dataColumns).AdjustToContents();
        }

        private static void AddDebugClassifiedSheet(XLWorkbook workbook, FormattedScheduleTable table, FormattedScheduleExportData data)
        {
            if (workbook == null || table == null)
            {
                return;
            }

            int fixedColumns = 22;
            int dataColumns = Math.Max(1, table.ColumnCount);

            var worksheet = AddDebugWorksheet(workbook, "_DLVR_DBG_CLASS", data);
            worksheet.Cell(1, 1).Value = "Row";
            worksheet.Cell(1, 2).Value = "Kind";
            worksheet.Cell(1, 3).Value = "Section";
            worksheet.Cell(1, 4).Value = "SectionRow";
            worksheet.Cell(1, 5).Value = "Signature";
            worksheet.Cell(1, 6).Value = "MatchedDataOnlyRowIndex";
            worksheet.Cell(1, 7).Value = "Reason";
            worksheet.Cell(1, 8).Value = "Raw";
            worksheet.Cell(1, 9).Value = "DebugDecisionBranch";
            worksheet.Cell(1, 10).Value = "DebugMatchedDataSignature";
            worksheet.Cell(1, 11).Value = "DebugIsEmptyRow";
            worksheet.Cell(1, 12).Value = "DebugIsHeaderSectionRow";
            worksheet.Cell(1, 13).Value = "DebugIsBodySectionRow";
            worksheet.Cell(1, 14).Value = "DebugHeaderCursor";
            worksheet.Cell(1, 15).Value = "DebugShowTitle";
            worksheet.Cell(1, 16).Value = "DebugShowHeaders";
            worksheet.Cell(1, 17).Value = "DebugHasGroupHeader";
            worksheet.Cell(1, 18).Value = "DebugHasGroupBlankLine";
            worksheet.Cell(1, 19).Value = "DebugFirstDataBodyRow";
            worksheet.Cell(1, 20).Value = "DebugFirstGroupHeaderBodyRow";
            worksheet.Cell(1, 21).Value = "DebugLastTableHeaderBodyRow";
            worksheet.Cell(1, 22).Value = "DebugMergedRanges";
            for (int c = 0; c < dataColumns; c++)
            {
                worksheet.Cell(1, fixedColumns + 1 + c).Value = $"C{c + 1}";
            }

            var header = worksheet.Range(1, 1, 1, fixedColumns + dataColumns);
            header.Style.Font.Bold = true;
            header.Style.Fill.PatternType = XLFillPatternValues.Solid;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E1F2");

            for (int r = 0; r < table.Rows.Count; r++)
            {
                var row = table.Rows[r];
                int rowIndex = r + 2;
                worksheet.Cell(rowIndex, 1).Value = r + 1;
                worksheet.Cell(rowIndex, 2).Value = row.Kind.ToString();
                worksheet.Cell(rowIndex, 3).Value = row.SourceSection ?? string.Empty;
                worksheet.Cell(rowIndex, 4).Value = row.SourceSectionRowIndex;
                worksheet.Cell(rowIndex, 5).Value = row.NormalizedSignature ?? string.Empty;
                worksheet.Cell(rowIndex, 6).Value = row.MatchedDataOnlyRowIndex.HasValue ? row.MatchedDataOnlyRowIndex.Value.ToString() : "null";
                worksheet.Cell(rowIndex, 7).Value = row.ClassificationReason ?? string.Empty;
                worksheet.Cell(rowIndex, 8).Value = row.RawCellsJoined ?? FormattedRowSignature.JoinCellsVisible(row.Cells);
                worksheet.Cell(rowIndex, 9).Value = row.DebugDecisionBranch ?? string.Empty;
                worksheet.Cell(rowIndex, 10).Value = row.DebugMatchedDataSignature.ToString();
                worksheet.Cell(rowIndex, 11).Value = row.DebugIsEmptyRow.ToString();
                worksheet.Cell(rowIndex, 12).Value = row.DebugIsHeaderSectionRow.ToString();
                worksheet.Cell(rowIndex, 13).Value = row.DebugIsBodySectionRow.ToString();
                worksheet.Cell(rowIndex, 14).Value = row.DebugHeaderCursor;
                worksheet.Cell(rowIndex, 15).Value = row.DebugShowTitle.ToString();
                worksheet.Cell(rowIndex, 16).Value = row.DebugShowHeaders.ToString();
                worksheet.Cell(rowIndex, 17).Value = row.DebugHasGroupHeader.ToString();
                worksheet.Cell(rowIndex, 18).Value = row.DebugHasGroupBlankLine.ToString();
                worksheet.Cell(rowIndex, 19).Value = row.DebugFirstDataBodyRow;
                worksheet.Cell(rowIndex, 20).Value = row.DebugFirstGroupHeaderBodyRow;
                worksheet.Cell(rowIndex, 21).Value = row.DebugLastTableHeaderBodyRow;
                worksheet.Cell(rowIndex, 22).Value = row.DebugMergedRanges ?? string.Empty;

                for (int c = 0; c < dataColumns; c++)
                {
                    string value = c < row.Cells.Count ? row.Cells[c] : string.Empty;
                    worksheet.Cell(rowIndex, fixedColumns + 1 + c).Value = value ?? string.Empty;
                }
            }

            worksheet.Columns(1, fixedColumns + dataColumns).AdjustToContents();
        }
    }
}
