/*
 * Holds a row's id, kind and cells. Each constructor chains down to the parameterless one, so
 * every row starts with an empty Cells list.
 */
using AlnoRex.Utils.Enums;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public class TableRow
    {
        public TableRow()
        {
            Cells = new List<TableCell>();
        }

        public TableRow(int id) : this()
        {
            Id = id;
        }

        /// <summary>
        /// The index argument becomes Id.
        /// </summary>
        public TableRow(int index, TableRowTypes tableRowType) : this(index)
        {
            TableRowType = tableRowType;
        }

        public int Id { get; set; }
        public TableRowTypes TableRowType { get; set; }
        public IList<TableCell> Cells { get; set; }
    }
}
