/*
 * Converts between pixel widths and Excel column width units at a fixed 7 pixels per unit, so 70
 * pixels become width 10 and width 10 becomes 70 pixels.
 */
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Services;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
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
