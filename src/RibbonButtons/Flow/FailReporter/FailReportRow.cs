/*
 * Builds one six-cell row of a fail report from plain strings, one cell per value, in the same
 * order as the header columns of FailReportTable. Each cell is also kept in a named property, so
 * callers can reach it without indexing Cells.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Enums;

namespace AlnoRex.RibbonButtons.Flow.FailReporter
{
    public class FailReportRow : TableRow
    {
        /// <summary>
        /// Every argument except elementId defaults to an empty string, so a row can carry only the
        /// element id.
        /// </summary>
        public FailReportRow(string elementId, string parameterName = "", string isReadOnly = "",
            string storageType = "", string originalValue = "", string value = "")
        {
            // Column ids run from 1 to 6 in the order the cells are added, so ElementId is 1 and
            // Value is 6. This add order, not the property order below, lines up with the header.
            int idCol = 1;
            Cells.Add(ElementId = new TableCell(idCol)
            { Content = elementId, CellType = TableCellTypes.Default });
            idCol++;
            Cells.Add(ParameterName = new TableCell(idCol)
            { Content = parameterName, CellType = TableCellTypes.Default });
            idCol++;
            Cells.Add(IsReadOnly = new TableCell(idCol)
            { Content = isReadOnly, CellType = TableCellTypes.Default });
            idCol++;
            Cells.Add(StorageType = new TableCell(idCol)
            { Content = storageType, CellType = TableCellTypes.Default });
            idCol++;
            Cells.Add(OriginalValue = new TableCell(idCol)
            { Content = originalValue, CellType = TableCellTypes.Default });
            idCol++;
            Cells.Add(Value = new TableCell(idCol)
            { Content = value, CellType = TableCellTypes.Default });
        }

        public TableCell ElementId { get; set; }
        public TableCell ParameterName { get; set; }
        public TableCell StorageType { get; set; }
        public TableCell IsReadOnly { get; set; }
        public TableCell OriginalValue { get; set; }
        public TableCell Value { get; set; }
    }
}
