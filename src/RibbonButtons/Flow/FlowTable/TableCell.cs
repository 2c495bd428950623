/*
 * A plain table cell holding its id, row id, type, text and owning row.
 */
using AlnoRex.Utils.Enums;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public class TableCell
    {
        public TableCell(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Only this constructor sets Content to empty and CellType to Default; the one-argument
        /// form leaves Content null.
        /// </summary>
        public TableCell(int index, int rowIndex)
            : this(index)
        {
            RowId = rowIndex;
            Content = string.Empty;
            CellType = TableCellTypes.Default;
            TableRow = null;
        }

        public int Id { get; set; }

        public int RowId { get; set; }

        public TableCellTypes CellType { get; set; }

        public string Content { get; set; }

        public TableRow TableRow { get; set; }
    }
}
