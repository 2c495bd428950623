/*
 * Creates a fail report table that starts with one header row naming the six columns that a
 * FailReportRow fills.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Enums;

namespace AlnoRex.RibbonButtons.Flow.FailReporter
{
    public class FailReportTable : Table
    {
        private readonly string[] ColumnNames = [
            "ElementId",
            "Parameter Name",
            "IsReadOnly",
            "Storage Type",
            "Original Value",
            "Import Value"];
        public FailReportTable()
        {
            CreateHeaderRow();
        }

        private void CreateHeaderRow()
        {
            TableRow headerRow = new TableRow(1, TableRowTypes.Header);
            // The row is added before its cells because the list holds the same object, so cells
            // added later still appear in the table.
            Rows.Add(headerRow);
            // Cell ids start at 1 and follow the ColumnNames order, so id 6 is "Import Value",
            // which matches the Value cell of FailReportRow.
            int id = 1;
            foreach (string columnName in ColumnNames)
            {
                TableCell tableCell = new TableCell(id)
                {
                    Content = columnName,
                    CellType = TableCellTypes.HeaderText
                };
                headerRow.Cells.Add(tableCell);
                id++;
            }
        }
    }
}
