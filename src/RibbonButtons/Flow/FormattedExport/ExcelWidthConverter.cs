/*
 * Converts between pixel widths and Excel column width units at a fixed seven pixels per unit, so
 * 70 pixels become 10 units and back.
 */
#nullable disable

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    internal static class ExcelWidthConverter
    {
        private const double PixelsPerUnit = 7.0;

        public static double PixelsToExcelWidth(double pixels)
        {
            return pixels / PixelsPerUnit;
        }

        public static double ExcelWidthToPixels(double excelWidth)
        {
            return excelWidth * PixelsPerUnit;
        }
    }
}
