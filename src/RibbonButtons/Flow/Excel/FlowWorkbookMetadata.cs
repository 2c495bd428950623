/*
 * Stores per-worksheet export settings in a metadata sheet inside the workbook and reads them
 * back, matching worksheet names without regard to case. The write path creates the metadata sheet
 * with its headings on first use, then overwrites the worksheet's existing row or appends a new
 * one. The read path finds the same row and parses each column back into a FlowWorksheetMetadata.
 * FindRow is shared by both paths and skips the heading row. Values are written as text with
 * ToString and read with int.Parse, bool.Parse and Enum.Parse, so each written value must parse
 * back through its matching call.
 */
using System;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils;
using ClosedXML.Excel;

namespace AlnoRex.RibbonButtons.Flow.Excel
{
    /// <summary>
    /// Per-worksheet export settings kept in the very hidden sheet "_FLOW_META": a heading row, then
    /// one row per data sheet, enums stored by name.
    /// </summary>
    internal static class FlowWorkbookMetadata
    {
        private const string MetadataSheetName = "_FLOW_META";
        /// <summary>
        /// The column order here matches the column numbers used when writing (1 to 6) and reading
        /// (2 to 6). Reordering one without the others would misread every stored row.
        /// </summary>
        private static readonly string[] Headings = { "SHEET", "VERSION", "SCHEDULE_MODE", "TYPE_MODE", "MATERIAL_MODE", "AGGREGATION" };

        public static void WriteWorksheetMetadata(XLWorkbook workbook, string worksheetName, FlowWorksheetMetadata metadata)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
                return;

            // A null metadata argument writes the default settings instead of failing.
            metadata ??= FlowWorksheetMetadata.Default;
            var sheet = workbook.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, MetadataSheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                sheet = workbook.Worksheets.Add(MetadataSheetName);
                for (var i = 0; i < Headings.Length; i++)
                    sheet.Cell(1, i + 1).Value = Headings[i];
                // VeryHidden keeps the sheet out of Excel's ordinary Unhide list, so users do not
                // see it among the data sheets.
                sheet.Visibility = XLWorksheetVisibility.VeryHidden;
            }

            // A sheet written twice keeps one row: the existing row is overwritten.
            var row = FindRow(sheet, worksheetName) ?? (sheet.LastRowUsed()?.RowNumber() ?? 1) + 1;
            // When the sheet has only its heading row, LastRowUsed is row 1, so the first entry
            // lands on row 2.
            sheet.Cell(row, 1).Value = worksheetName;
            sheet.Cell(row, 2).Value = metadata.Version;
            sheet.Cell(row, 3).Value = metadata.ScheduleMode.ToString();
            sheet.Cell(row, 4).Value = metadata.ExportTypeMode.ToString();
            sheet.Cell(row, 5).Value = metadata.ExportMaterialMode.ToString();
            sheet.Cell(row, 6).Value = metadata.ExportAggregationMode.ToString();
        }

        /// <summary>
        /// Null when the workbook has no metadata for the sheet or its row can't be read.
        /// </summary>
        public static FlowWorksheetMetadata ReadWorksheetMetadata(XLWorkbook workbook, string worksheetName)
        {
            // A null workbook gives no sheet and therefore a null result. Any missing or
            // unparsable cell lands in the catch and also yields null.
            try
            {
                var sheet = workbook?.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, MetadataSheetName, StringComparison.OrdinalIgnoreCase));
                var row = sheet == null ? null : FindRow(sheet, worksheetName);
                if (row == null)
                    return null;

                // Either the whole record is returned or null; no partially filled object comes
                // back. For example, "3" parses as Version 3, and "True" or "False" parse as
                // written by bool.ToString. The enum columns must hold exact member names.
                return new FlowWorksheetMetadata
                {
                    Version = int.Parse(sheet.Cell(row.Value, 2).GetString()),
                    ScheduleMode = Enum.Parse<FlowScheduleMode>(sheet.Cell(row.Value, 3).GetString()),
                    ExportTypeMode = bool.Parse(sheet.Cell(row.Value, 4).GetString()),
                    ExportMaterialMode = bool.Parse(sheet.Cell(row.Value, 5).GetString()),
                    ExportAggregationMode = Enum.Parse<FlowExportAggregationMode>(sheet.Cell(row.Value, 6).GetString())
                };
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Flow workbook metadata unreadable for sheet '{worksheetName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// RowsUsed starts at the first used row, which Skip(1) treats as the heading row. If
        /// several rows carry the same name, the first one wins for both reading and writing.
        /// </summary>
        private static int? FindRow(IXLWorksheet sheet, string worksheetName)
        {
            var match = sheet.RowsUsed()
                .Skip(1)
                .FirstOrDefault(r => string.Equals(r.Cell(1).GetString(), worksheetName, StringComparison.OrdinalIgnoreCase));
            return match?.RowNumber();
        }
    }
}
