/*
 * Applies comparison styling to one worksheet of an exported XLSX. It finds the sheet, builds a
 * row map from the comparison result, inserts synthetic rows, colors rows and cells by compare
 * status, and then recomputes row heights. The path overload edits a loaded copy, saves it to a
 * temp file beside the target and then replaces the target, checking file locks before loading and
 * again before the replace. The XLWorkbook overload changes a workbook the caller holds and leaves
 * saving to the caller. Synthetic insertion must run before formatting, because it rewrites the
 * ExcelRowNumberFinal values that formatting reads.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using System.IO;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Applies comparison formatting (colors, insertions, styles) to an exported XLSX.
    /// This service takes a fully-exported workbook and applies styling based on comparison results.
    /// </summary>
    public sealed class DLVRCompareExcelFormattingService
    {
        /// <summary>
        /// One builder instance is reused by every TryApply call on this service, both the path
        /// overloads and the in-memory overload.
        /// </summary>
        private readonly DLVRCompareExportRowMapBuilder _rowMapBuilder = new DLVRCompareExportRowMapBuilder();

        /// <summary>
        /// Applies comparison formatting (colors, synthetic rows) to the workbook.
        /// Must be called AFTER export is complete — workbook file must exist first.
        /// </summary>
        public bool TryApply(
            string workbookPath,
            DLVRComparisonResult comparison,
            DLVRProjectSettings projectSettings,
            out string error)
        {
            // A null worksheet name makes the main overload pick the first worksheet in the
            // workbook.
            return TryApply(workbookPath, null, comparison, projectSettings, out error);
        }

        /// <summary>
        /// Reports failure through the return value and error text. Exceptions raised inside the
        /// try block are caught and turned into error text instead of propagating.
        /// </summary>
        public bool TryApply(
            string workbookPath,
            string worksheetName,
            DLVRComparisonResult comparison,
            DLVRProjectSettings projectSettings,
            out string error)
        {
            // On success, error stays empty rather than null.
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(workbookPath))
            {
                error = "Workbook path is empty.";
                return false;
            }

            if (!File.Exists(workbookPath))
            {
                error = "Workbook file does not exist.";
                return false;
            }

            if (comparison == null)
            {
                error = "Comparison result is null.";
                return false;
            }

            // Checks the lock before loading the workbook, so a file held open elsewhere fails
            // fast instead of after all the styling work.
            if (FormattedExportFileHelper.IsFileLocked(workbookPath))
            {
                error = "Workbook is locked.";
                DLVRLogService.Warn($"DLVRCompareExcelFormatting target is locked before apply: '{workbookPath}'.");
                return false;
            }

            // Falls back to default formatting when settings are null or carry no
            // CompareFormatting.
            var fmt = projectSettings?.CompareFormatting
                      ?? DLVRCompareFormattingDefaults.CreateDefault();

            // The temp file sits next to the target, for example report.xlsx becomes
            // report.xlsx.tmp.xlsx, so the later replace stays within one directory.
            var tempPath = workbookPath + ".tmp.xlsx";

            try
            {
                // Removes a leftover temp file from an earlier run. If it cannot be deleted, the
                // method stops before any workbook is opened.
                if (!FormattedExportFileHelper.TryDeleteFile(tempPath, out var clearError))
                {
                    error = clearError;
                    DLVRLogService.Warn($"DLVRCompareExcelFormatting could not clear temp workbook '{tempPath}': {clearError}");
                    return false;
                }

                // Only the in-memory copy is edited, so the target file on disk stays as it was
                // until TryReplaceFile runs.
                using (var wb = new XLWorkbook(workbookPath))
                {
                    // The sheet name is matched case-insensitively, so "Compare" finds a sheet
                    // named "COMPARE".
                    IXLWorksheet sheet = string.IsNullOrWhiteSpace(worksheetName)
                        ? wb.Worksheets.FirstOrDefault()
                        : wb.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, worksheetName, StringComparison.OrdinalIgnoreCase));

                    if (sheet == null)
                    {
                        error = string.IsNullOrWhiteSpace(worksheetName)
                            ? "Workbook has no worksheets."
                            : $"Worksheet '{worksheetName}' was not found.";
                        return false;
                    }

                    var rowMap = _rowMapBuilder.Build(sheet, comparison);
                    // Row map warnings are only logged; formatting still goes ahead.
                    if (rowMap.BuildWarnings.Count > 0)
                    {
                        DLVRLogService.Warn($"DLVRCompareExcelFormatting row map warnings:\n{string.Join("\n", rowMap.BuildWarnings)}");
                    }

                    if (rowMap.PlannerDebug.Count > 0)
                    {
                        DLVRLogService.Info($"DLVRCompareExcelFormatting final row map:\n{string.Join("\n", rowMap.PlannerDebug)}");
                    }

                    // The order matters. Insertion shifts the final row numbers, formatting styles
                    // those rows, and auto height runs last so inserted and restyled rows are
                    // measured.
                    InsertSyntheticRows(sheet, rowMap);
                    ApplyRowFormatting(sheet, rowMap, fmt);
                    ApplyFinalRowAutoHeight(sheet);

                    // The save happens inside the using block, so the workbook is disposed before
                    // the temp file is waited on and moved.
                    wb.SaveAs(tempPath);
                    DLVRLogService.Info($"DLVRCompareExcelFormatting applied: {rowMap.Entries.Count} row entries, {rowMap.BuildWarnings.Count} warnings.");
                }

                DLVRLogService.Info($"DLVRCompareExcelFormatting workbook save completed: temp='{tempPath}'.");
                // Waits up to 10 seconds for the freshly saved temp file to become available
                // before trying to use it.
                if (!FormattedExportFileHelper.WaitForFileReady(tempPath, TimeSpan.FromSeconds(10), out var tempReadyError))
                {
                    error = "Export completed, but the Excel file is still locked or unavailable.";
                    DLVRLogService.Warn($"DLVRCompareExcelFormatting temp workbook not ready: '{tempPath}' | {tempReadyError}");
                    return false;
                }

                // The target is checked again because it may have been opened elsewhere while the
                // workbook was being processed.
                if (FormattedExportFileHelper.IsFileLocked(workbookPath))
                {
                    error = "Workbook is locked.";
                    DLVRLogService.Warn($"DLVRCompareExcelFormatting target became locked before replace: '{workbookPath}'.");
                    return false;
                }

                if (!FormattedExportFileHelper.TryReplaceFile(tempPath, workbookPath, out var replaceError))
                {
                    error = replaceError;
                    DLVRLogService.Error($"DLVRCompareExcelFormatting replace failed: temp='{tempPath}', target='{workbookPath}'.", new System.InvalidOperationException(replaceError));
                    return false;
                }

                DLVRLogService.Info($"DLVRCompareExcelFormatting final workbook replaced: '{workbookPath}'.");
                // After the replace, waits up to 10 seconds for the final file. A timeout still
                // returns false even though the replace succeeded.
                if (!FormattedExportFileHelper.WaitForFileReady(workbookPath, TimeSpan.FromSeconds(10), out var finalReadyError))
                {
                    error = "Export completed, but the Excel file is still locked or unavailable.";
                    DLVRLogService.Warn($"DLVRCompareExcelFormatting final workbook not ready: '{workbookPath}' | {finalReadyError}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("DLVRCompareExcelFormattingService.TryApply failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Uses default formatting and the first worksheet.
        /// </summary>
        public bool TryApply(
            string workbookPath,
            DLVRComparisonResult comparison,
            out string error)
        {
            return TryApply(workbookPath, comparison, null, out error);
        }

        // ── Insert synthetic rows ────────────────────────────────────────

        private static void InsertSyntheticRows(
            IXLWorksheet sheet,
            DLVRCompareExportRowMap rowMap)
        {
            // Holds all entries, not just synthetic ones, in render order. Non-synthetic entries
            // act as anchors for placement and also receive row shifts.
            var syntheticEntries = rowMap.Entries
                .OrderBy(e => e.FinalRenderIndex)
                .ToList();

            if (syntheticEntries.Count == 0)
                return;

            for (int i = 0; i < syntheticEntries.Count; i++)
            {
                var entry = syntheticEntries[i];
                if (!entry.IsSynthetic) continue;

                int insertAt = ResolveInsertRow(syntheticEntries, i, sheet);

                // Inserting above insertAt pushes the existing row at that number, and every row
                // below it, down by one.
                sheet.Row(insertAt).InsertRowsAbove(1);

                var values = entry.CellTexts ?? new List<string>();
                // CellTexts index 0 goes to column A. Null texts are written as empty strings.
                for (int col = 0; col < values.Count; col++)
                {
                    sheet.Cell(insertAt, col + 1).Value = values[col] ?? string.Empty;
                }

                // Keeps the map in step with the sheet after each insert. For example, with
                // entries at rows 5 and 8 and an insert at 5, they become 6 and 9. Entries above
                // insertAt, and unplaced ones at 0, are left alone.
                int shifted = 0;
                foreach (var other in syntheticEntries)
                {
                    if (other == entry) continue;
                    if (other.ExcelRowNumberFinal >= insertAt)
                    {
                        other.ExcelRowNumberFinal++;
                        shifted++;
                    }
                }

                // Set only after the shift loop, which skips this entry, so its own number is not
                // bumped.
                entry.ExcelRowNumberFinal = insertAt;

                // The checksum is recomputed after every insertion, so the log shows how the map
                // changes step by step.
                var checksum = BuildRowMapChecksum(syntheticEntries);
                DLVRLogService.Info($"Inserted synthetic compare row: insertAt={insertAt}, snapshotRow={entry.SnapshotRowIndex?.ToString() ?? "null"}, section='{entry.SectionKey}', stable='{entry.StableKey}', shifted={shifted}, checksum={checksum}");
            }
        }

        /// <summary>
        /// Places a synthetic row directly above the next non-synthetic entry in render order that
        /// has a row number. Consecutive synthetic entries keep their order. For example, with an
        /// anchor at row 10 and synthetic A then B, A goes in at 10 and the anchor moves to 11. B
        /// then goes in at 11 and the anchor moves to 12.
        /// </summary>
        private static int ResolveInsertRow(
            List<DLVRCompareExportRowEntry> ordered,
            int syntheticIndex,
            IXLWorksheet sheet)
        {
            for (int i = syntheticIndex + 1; i < ordered.Count; i++)
            {
                var candidate = ordered[i];
                if (candidate.IsSynthetic)
                    continue;

                if (candidate.ExcelRowNumberFinal > 0)
                    return Math.Max(1, candidate.ExcelRowNumberFinal);
            }

            // With no anchor ahead, the row is appended after the last used row. On an empty sheet
            // this is row 1.
            int lastUsed = sheet.LastRowUsed()?.RowNumber() ?? 0;
            return Math.Max(1, lastUsed + 1);
        }
        /// <summary>
        /// Styles each placed entry from column 1 to the wider of the sheet's last used column and
        /// the row's own last used column. It also records on each entry which style was applied.
        /// </summary>
        private static void ApplyRowFormatting(
            IXLWorksheet sheet,
            DLVRCompareExportRowMap rowMap,
            DLVRCompareFormattingSettings fmt)
        {
            // An empty sheet yields 1, so the styled range always spans at least column A.
            int maxCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;

            foreach (var entry in rowMap.Entries.OrderBy(e => e.FinalRenderIndex))
            {
                int row = entry.ExcelRowNumberFinal;
                // Unplaced entries are skipped without touching AppliedStyle.
                if (row < 1) continue;

                if (!ShouldApplyDataStatusStyle(entry))
                {
                    entry.AppliedStyle = "None";
                    continue;
                }

                int colEnd = Math.Max(maxCol, GetRowLastColumn(sheet, row));

                switch (entry.ComparisonStatus)
                {
                    case DLVRRowCompareStatus.Changed:
                        // The row style is applied first and the changed-cell style is laid over
                        // it, so the cell settings win where both set the same property.
                        ApplyStyle(sheet, row, 1, colEnd, fmt.ChangedRowStyle);
                        entry.AppliedStyle = "ChangedRow";

                        // ChangedCellIndexes are zero-based, so index 0 styles column 1.
                        foreach (var colIdx in entry.ChangedCellIndexes)
                        {
                            ApplyCellStyle(sheet.Cell(row, colIdx + 1), fmt.ChangedCellStyle);
                            entry.AppliedChangedCellIndexes.Add(colIdx);
                            DLVRLogService.Info($"CompareChangedCellApplied row={row} col={colIdx + 1}");
                        }
                        DLVRLogService.Info($"CompareRowStyleApplied row={row} style=Changed");
                        break;

                    case DLVRRowCompareStatus.Added:
                        ApplyStyle(sheet, row, 1, colEnd, fmt.AddedRowStyle);
                        entry.AppliedStyle = "AddedRow";
                        DLVRLogService.Info($"CompareRowStyleApplied row={row} style=Added");
                        break;

                    case DLVRRowCompareStatus.Deleted:
                        ApplyStyle(sheet, row, 1, colEnd, fmt.DeletedRowStyle);
                        entry.AppliedStyle = "DeletedRow";
                        DLVRLogService.Info($"CompareRowStyleApplied row={row} style=Deleted");
                        break;

                    default:
                        entry.AppliedStyle = "None";
                        break;
                }
            }
        }

        /// <summary>
        /// Picks the row kind from the current snapshot when the entry was rendered from Current,
        /// otherwise from the compared snapshot. Structural kinds and data-like kinds (Data,
        /// Unknown or null) qualify only for Changed, Added or Deleted. Any other kind is never
        /// styled.
        /// </summary>
        private static bool ShouldApplyDataStatusStyle(DLVRCompareExportRowEntry entry)
        {
            if (entry == null)
                return false;

            var kind = entry.SourceKind == DLVRCompareRenderSourceKind.Current
                ? entry.CurrentSnapshotRowKind
                : entry.SnapshotRowKind;

            var isStructural =
                kind == DLVRExportSnapshotRowKind.GroupHeader ||
                kind == DLVRExportSnapshotRowKind.GroupFooter ||
                kind == DLVRExportSnapshotRowKind.TableFooter;

            var isDataLike =
                kind == DLVRExportSnapshotRowKind.Data ||
                kind == DLVRExportSnapshotRowKind.Unknown ||
                kind == null;

            if (isStructural)
            {
                if (entry.ComparisonStatus == DLVRRowCompareStatus.Changed)
                    return true;
                return entry.ComparisonStatus == DLVRRowCompareStatus.Added ||
                       entry.ComparisonStatus == DLVRRowCompareStatus.Deleted;
            }

            if (!isDataLike)
                return false;

            return entry.ComparisonStatus == DLVRRowCompareStatus.Changed ||
                   entry.ComparisonStatus == DLVRRowCompareStatus.Added ||
                   entry.ComparisonStatus == DLVRRowCompareStatus.Deleted;
        }

        /// <summary>
        /// The in-memory variant skips the file checks, temp file, save, readiness waits and row
        /// map logging. The caller must save the workbook afterwards.
        /// </summary>
        public bool TryApply(
            XLWorkbook workbook,
            string worksheetName,
            DLVRComparisonResult comparison,
            DLVRProjectSettings projectSettings,
            out string error)
        {
            error = string.Empty;
            if (workbook == null)
            {
                error = "Workbook is null.";
                return false;
            }

            if (comparison == null)
            {
                error = "Comparison result is null.";
                return false;
            }

            try
            {
                var sheet = string.IsNullOrWhiteSpace(worksheetName)
                    ? workbook.Worksheets.FirstOrDefault()
                    : workbook.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, worksheetName, StringComparison.OrdinalIgnoreCase));

                if (sheet == null)
                {
                    error = string.IsNullOrWhiteSpace(worksheetName)
                        ? "Workbook has no worksheets."
                        : $"Worksheet '{worksheetName}' was not found.";
                    return false;
                }

                var fmt = projectSettings?.CompareFormatting
                          ?? DLVRCompareFormattingDefaults.CreateDefault();

                var rowMap = _rowMapBuilder.Build(sheet, comparison);
                InsertSyntheticRows(sheet, rowMap);
                ApplyRowFormatting(sheet, rowMap, fmt);
                ApplyFinalRowAutoHeight(sheet);

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("DLVRCompareExcelFormattingService.TryApply(workbook) failed.", ex);
                return false;
            }
        }

        // ──────────────────────────────────────────────────────────────────
        //  Debug: row map checksum
        // ──────────────────────────────────────────────────────────────────

        /// <summary>
        /// Quick debug checksum: row key hash → final excel row, for regression detection.
        /// </summary>
        private static string BuildRowMapChecksum(
            IReadOnlyList<DLVRCompareExportRowEntry> entries)
        {
            // An empty or null list gives "0".
            if (entries == null || entries.Count == 0) return "0";
            // An order-sensitive rolling hash. Because * binds tighter than ^, each step is
            // (hash*31)^value, so moving an entry or changing its row changes the result.
            int hash = 17;
            foreach (var e in entries)
            {
                hash = hash * 31 ^ e.FinalRenderIndex;
                hash = hash * 31 ^ e.ExcelRowNumberFinal;
                hash = hash * 31 ^ (int)e.ComparisonStatus;
                hash = hash * 31 ^ (e.RowKey?.GetHashCode() ?? 0);
            }
            // Formatted as uppercase hexadecimal for compact log lines.
            return hash.ToString("X");
        }

        // ──────────────────────────────────────────────────────────────────
        //  Styling helpers
        // ──────────────────────────────────────────────────────────────────

        private static void ApplyStyle(
            IXLWorksheet sheet,
            int row,
            int col1,
            int col2,
            DLVRCellStyle style)
        {
            // A null style from settings leaves the row unstyled.
            if (style == null) return;

            // The range covers one row only, from col1 to col2.
            var range = sheet.Range(row, col1, row, col2);
            ApplyStyleToRange(range.Style, style);
        }

        private static void ApplyCellStyle(IXLCell cell, DLVRCellStyle style)
        {
            if (style == null || cell == null) return;
            ApplyStyleToRange(cell.Style, style);
        }

        private static void ApplyStyleToRange(IXLStyle xlStyle, DLVRCellStyle style)
        {
            // The pattern is set to solid so the background color is actually shown. Fill is only
            // touched when a color string is given.
            if (!string.IsNullOrWhiteSpace(style.FillColor))
            {
                try
                {
                    xlStyle.Fill.PatternType = XLFillPatternValues.Solid;
                    xlStyle.Fill.BackgroundColor = XLColor.FromHtml(style.FillColor);
                }
                catch
                {
                    // Invalid hex — skip fill
                }
            }

            if (!string.IsNullOrWhiteSpace(style.TextColor))
            {
                try
                {
                    xlStyle.Font.FontColor = XLColor.FromHtml(style.TextColor);
                }
                catch
                {
                    // Invalid hex — skip text color
                }
            }

            // Nullable flags leave the existing font setting unchanged when null. An explicit
            // false clears the setting.
            if (style.Bold.HasValue)
                xlStyle.Font.Bold = style.Bold.Value;

            if (style.Italic.HasValue)
                xlStyle.Font.Italic = style.Italic.Value;

            // True maps to a single underline. False removes the underline.
            if (style.Underline.HasValue)
                xlStyle.Font.Underline = style.Underline.Value
                    ? XLFontUnderlineValues.Single
                    : XLFontUnderlineValues.None;

            if (style.Strikethrough.HasValue)
                xlStyle.Font.Strikethrough = style.Strikethrough.Value;
        }

        // ──────────────────────────────────────────────────────────────────
        //  Helpers
        // ──────────────────────────────────────────────────────────────────

        private static int GetRowLastColumn(IXLWorksheet sheet, int row)
        {
            // Falls back to column 1 when the row has no used cells.
            return sheet.Row(row).CellsUsed().Select(c => c.Address.ColumnNumber).DefaultIfEmpty(1).Max();
        }

        /// <summary>
        /// Recomputes wrapped row heights after all edits. Heights are clamped between 15 and 409
        /// points, the largest row height Excel allows.
        /// </summary>
        private static void ApplyFinalRowAutoHeight(IXLWorksheet sheet)
        {
            ExcelRowHeightAutoFitService.ApplyWrappedRowHeights(
                sheet,
                new ExcelRowHeightOptions
                {
                    MinRowHeight = 15d,
                    MaxRowHeight = 409d,
                    DefaultFontName = "Arial",
                    DefaultFontSize = 11d,
                    LineHeightMultiplier = 1.25,
                    VerticalPadding = 5d,
                    MinimumExtraPadding = 3d,
                    BoldWidthMultiplier = 1.06,
                    SafetyMultiplier = 1.15,
                    NarrowColumnPenaltyMultiplier = 1.10,
                    MergedCellSafetyMultiplier = 1.10,
                });
        }
    }
}
