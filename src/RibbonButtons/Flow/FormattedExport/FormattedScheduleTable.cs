/*
 * Models a schedule as a grid of string rows. A table holds a name, a column count and its rows,
 * and each row carries its cells plus classification, source position and merge details. The
 * constructors replace null names, cells and row lists with empty values and clamp a negative
 * column count to zero, so later readers can iterate without null checks.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    /// <summary>
    /// One merged block anchored at a cell; a span of 1 means no merge in that direction.
    /// </summary>
    public sealed class CellMerge
    {
        public int RowSpan { get; set; } = 1;
        public int ColSpan { get; set; } = 1;
        /// <summary>
        /// Column index within the source section the row was read from.
        /// </summary>
        public int SectionColIndex { get; set; }
    }

    public sealed class FormattedScheduleRow
    {
        public FormattedScheduleRow(IEnumerable<string> cells, FormattedScheduleRowKind kind = FormattedScheduleRowKind.Unknown)
        {
            // Null entries become empty strings, so every cell is non-null, and ToList makes the
            // list a fresh copy of the input sequence.
            Cells = (cells ?? Enumerable.Empty<string>()).Select(value => value ?? string.Empty).ToList();
            Kind = kind;
        }

        public List<string> Cells { get; }
        public FormattedScheduleRowKind Kind { get; set; }
        public string NormalizedSignature { get; set; }
        public int? MatchedDataOnlyRowIndex { get; set; }
        public string ClassificationReason { get; set; }

        /// <summary>
        /// Stays -1 until a reader assigns the row's position within its section.
        /// </summary>
        public int SourceSectionRowIndex { get; set; } = -1;
        public string SourceSection { get; set; }
        public string RawCellsJoined { get; set; }
        public List<CellMerge> Merges { get; set; } = new List<CellMerge>();
        public bool ContainsHorizontalMergedCells { get; set; }
        public bool ContainsVerticalMergedCells { get; set; }
        /// <summary>
        /// Stays -1 unless AssignHeaderLevels numbers the row as a table header above the first
        /// data row.
        /// </summary>
        public int HeaderLevel { get; set; } = -1;
    }

    public sealed class FormattedScheduleTable
    {
        public FormattedScheduleTable(
            string scheduleName,
            int columnCount,
            IEnumerable<FormattedScheduleRow> rows)
        {
            ScheduleName = scheduleName ?? string.Empty;
            ColumnCount = columnCount < 0 ? 0 : columnCount;
            Rows = (rows ?? Enumerable.Empty<FormattedScheduleRow>()).ToList();
        }

        public string ScheduleName { get; }
        public List<FormattedScheduleRow> Rows { get; }
        public int ColumnCount { get; }
    }
}
