/*
 * Splits a list of schedule rows into maximal runs of consecutive Data rows. Each run is returned
 * lazily as an inclusive pair of 0-based start and end indexes. Example: kinds Header, Data, Data,
 * Footer, Data give (1,2) then (4,4). A null or empty list gives no pairs.
 */
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public static class FormattedExportDataBlockFinder
    {
        public static IEnumerable<(int StartIndex, int EndIndex)> FindDataBlocks(
            IReadOnlyList<FormattedScheduleRow> rows)
        {
            if (rows == null || rows.Count == 0)
                yield break;

            // A value of -1 means no block is open.
            int blockStart = -1;

            for (int i = 0; i < rows.Count; i++)
            {
                bool isData = rows[i].Kind == FormattedScheduleRowKind.Data;

                if (isData && blockStart < 0)
                {
                    blockStart = i;   // begin block
                }
                else if (!isData && blockStart >= 0)
                {
                    yield return (blockStart, i - 1); // close block
                    blockStart = -1;
                }
            }

            // close trailing block
            if (blockStart >= 0)
                yield return (blockStart, rows.Count - 1);
        }
    }
}
