/*
 * Mutable settings with defaults for estimating Excel row heights: height bounds, default font,
 * line spacing, padding and safety multipliers. The class holds no logic, so each value only takes
 * effect where a caller reads it.
 */
using AlnoRex.RibbonButtons.Deliver.Services;
using ClosedXML.Excel;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public sealed class ExcelRowHeightOptions
    {
        public double MinRowHeight { get; set; } = 15;
        /// <summary>
        /// 409 points is the largest row height Excel allows, so estimates above it cannot be
        /// applied.
        /// </summary>
        public double MaxRowHeight { get; set; } = 409;

        public double DefaultFontSize { get; set; } = 11;
        public string DefaultFontName { get; set; } = "Arial";

        public double LineHeightMultiplier { get; set; } = 1.05;
        public double VerticalPadding { get; set; } = 3;
        public double MinimumExtraPadding { get; set; } = 3;

        public double BoldWidthMultiplier { get; set; } = 1.03;
        public double SafetyMultiplier { get; set; } = 1.12;

        public double NarrowColumnPenaltyMultiplier { get; set; } = 1.10;
        public double MergedCellSafetyMultiplier { get; set; } = 1.10;

        public double MinAvailableWidthPx { get; set; } = 6;
    }
}
