/*
 * Style helpers for writing formatted schedules to Excel. They apply fonts and solid fills to
 * ranges, parse alignment names and map border styles to ClosedXML values. Blank or unknown inputs
 * fall back to defaults rather than failing. Font and fill colors are read as HTML color strings
 * by XLColor.FromHtml.
 */
using AlnoRex.RibbonButtons.Deliver.Services;
using ClosedXML.Excel;
using System;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    internal static class FormattedExportStyleApplier
    {
        public static void ApplyRowFont(
            IXLRange range,
            string fontName,
            double fontSize,
            bool bold,
            bool italic,
            string fontColorHex)
        {
            // A blank font name becomes Arial, and a size of zero or less becomes 11.
            range.Style.Font.FontName = string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName;

            range.Style.Font.FontSize = fontSize > 0 ? fontSize : 11;

            range.Style.Font.Bold = bold;
            range.Style.Font.Italic = italic;

            // A blank color leaves the range's current font color in place.
            if (!string.IsNullOrWhiteSpace(fontColorHex))
            {
                range.Style.Font.FontColor = XLColor.FromHtml(fontColorHex);
            }
        }

        public static XLAlignmentHorizontalValues ParseHorizontalAlignment(
            string value,
            XLAlignmentHorizontalValues fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // Matching ignores surrounding spaces and case, so " Center " gives Center. Any other
            // text gives the fallback.
            switch (value.Trim().ToLowerInvariant())
            {
                case "left":
                    return XLAlignmentHorizontalValues.Left;

                case "right":
                    return XLAlignmentHorizontalValues.Right;

                case "center":
                    return XLAlignmentHorizontalValues.Center;

                case "justify":
                    return XLAlignmentHorizontalValues.Justify;

                case "fill":
                    return XLAlignmentHorizontalValues.Fill;

                case "distributed":
                    return XLAlignmentHorizontalValues.Distributed;

                default:
                    return fallback;
            }
        }

        public static XLAlignmentVerticalValues ParseVerticalAlignment(
            string value,
            XLAlignmentVerticalValues fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // Unlike horizontal parsing, "fill" is not accepted here and gives the fallback.
            switch (value.Trim().ToLowerInvariant())
            {
                case "top":
                    return XLAlignmentVerticalValues.Top;

                case "bottom":
                    return XLAlignmentVerticalValues.Bottom;

                case "center":
                    return XLAlignmentVerticalValues.Center;

                case "justify":
                    return XLAlignmentVerticalValues.Justify;

                case "distributed":
                    return XLAlignmentVerticalValues.Distributed;

                default:
                    return fallback;
            }
        }

        public static void ApplyFill(IXLRange range, string colorHex)
        {
            // A blank color leaves the fill untouched, including its pattern.
            if (string.IsNullOrWhiteSpace(colorHex))
                return;

            // The pattern is set to Solid so that the background color shows.
            range.Style.Fill.PatternType = XLFillPatternValues.Solid;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml(colorHex);
        }

        public static XLBorderStyleValues ToBorderStyle(DeliverFormattedBorderStyle borderStyle)
        {
            // Any value not listed maps to Thin, the same as ThinSolid.
            switch (borderStyle)
            {
                case DeliverFormattedBorderStyle.None:
                    return XLBorderStyleValues.None;

                case DeliverFormattedBorderStyle.ThinSolid:
                    return XLBorderStyleValues.Thin;

                case DeliverFormattedBorderStyle.MediumSolid:
                    return XLBorderStyleValues.Medium;

                case DeliverFormattedBorderStyle.ThickSolid:
                    return XLBorderStyleValues.Thick;

                case DeliverFormattedBorderStyle.Dashed:
                    return XLBorderStyleValues.Dashed;

                default:
                    return XLBorderStyleValues.Thin;
            }
        }
    }
}
