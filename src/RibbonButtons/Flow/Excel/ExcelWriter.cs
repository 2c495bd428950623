/*
 * Defines two plain data types for the Excel flow: an immutable snapshot of write progress for one
 * table, and the per-worksheet metadata that ExcelImporter reads back to restore schedule mode,
 * type and material export flags, and aggregation mode.
 */
using System;
using System.Windows;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils;
using AlnoRex.RibbonButtons.Flow.Processing;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Flow.Excel
{
    public sealed class ExcelWriteProgressInfo
    {
        public ExcelWriteProgressInfo(string tableName, int currentDataRow, int totalDataRows, string messageKey = null, string fallbackMessage = null, string detail = null)
        {
            TableName = tableName;
            CurrentDataRow = currentDataRow;
            TotalDataRows = totalDataRows;
            MessageKey = messageKey;
            FallbackMessage = fallbackMessage;
            Detail = detail;
        }

        public string TableName { get; }
        public int CurrentDataRow { get; }
        public int TotalDataRows { get; }
        public string MessageKey { get; }
        public string FallbackMessage { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// ExcelImporter applies its own defaults when no instance is found. Default builds a new
    /// object on every access, so changing it affects no other caller.
    /// </summary>
    internal sealed class FlowWorksheetMetadata
    {
        /// <summary>
        /// Starts equal to CurrentVersion, which is 2.
        /// </summary>
        public int Version { get; set; } = 2;
        public FlowScheduleMode ScheduleMode { get; set; }
        public bool ExportTypeMode { get; set; }
        public bool ExportMaterialMode { get; set; }
        public FlowExportAggregationMode ExportAggregationMode { get; set; }
        public const int CurrentVersion = 2;
        public static FlowWorksheetMetadata Default => new FlowWorksheetMetadata();
    }
}
