/*
 * Renumbers a table's rows in place to 1, 2, 3 and so on by list position, and returns the same
 * table for chaining.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;

namespace AlnoRex.Utils;

public static class RowReNumberer
{
    public static Table ReNumberRows(this Table table)
    {
        IList<TableRow> rows = table.Rows;

        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Id = i + 1;
        }

        return table;
    }
}
