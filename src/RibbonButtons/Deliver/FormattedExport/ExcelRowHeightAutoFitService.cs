/*
 * Grows the heights of visible worksheet rows so that wrapped cell text fits. Text size is
 * measured with WPF font metrics, with character-count estimates used if that measurement throws.
 * ApplyWrappedRowHeights first runs EnsureWrapForLayout, which turns on WrapText for cells that
 * have explicit line breaks or text wider than their column. It then asks MeasureRequiredRowHeight
 * for the tallest cell estimate in each visible row, adds padding and clamps the result.
 * GetCellContext supplies each cell's font and usable pixel width, adding up the visible columns
 * of a merged range. Rows are only ever raised, never lowered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public static class ExcelRowHeightAutoFitService
    {
        /// <summary>
        /// Uses an ExcelRowHeightOptions built by its parameterless constructor.
        /// </summary>
        public static void ApplyWrappedRowHeights(IXLWorksheet worksheet)
        {
            ApplyWrappedRowHeights(worksheet, new ExcelRowHeightOptions());
        }

        public static void ApplyWrappedRowHeights(IXLWorksheet worksheet, ExcelRowHeightOptions options)
        {
            // A null worksheet is a no-op rather than an error.
            if (worksheet == null)
                return;

            // A null options argument gets the same defaults as the one-argument overload.
            options = options ?? new ExcelRowHeightOptions();

            // Wrap flags are set on the whole used area before any row is measured.
            EnsureWrapForLayout(worksheet, options);

            // LastRowUsed returns null on an empty sheet, which maps to 0 and ends the method.
            int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
            if (lastRow <= 0)
                return;

            for (int rowNumber = 1; rowNumber <= lastRow; rowNumber++)
            {
                IXLRow row = worksheet.Row(rowNumber);
                // Hidden rows keep their height and are not measured.
                if (row.IsHidden)
                    continue;

                RowMeasureResult rowMeasure = MeasureRequiredRowHeight(row, options);
                // Rows whose cells are all blank after formatting are left untouched.
                if (!rowMeasure.HasContent)
                    continue;

                // Example: MinRowHeight 15, MinimumExtraPadding 3 and a measured 40 pt give
                // max(15, 43) = 43 pt.
                double finalHeight = Math.Max(
                    options.MinRowHeight,
                    rowMeasure.RequiredHeight + options.MinimumExtraPadding);

                // A MaxRowHeight of zero or less means no upper cap.
                if (options.MaxRowHeight > 0)
                    finalHeight = Math.Min(options.MaxRowHeight, finalHeight);

                // The 0.1 pt tolerance skips rows that are already tall enough. For example, a
                // current height of 42.95 is kept against a target of 43, because 43.05 >= 43.
                // This also means a taller manual height is never reduced.
                if (row.Height + 0.1 >= finalHeight)
                    continue;

                row.Height = finalHeight;
            }
        }

        /// <summary>
        /// Walks every cell in the used rectangle of visible rows. It only ever sets WrapText to
        /// true and never clears it.
        /// </summary>
        private static void EnsureWrapForLayout(IXLWorksheet worksheet, ExcelRowHeightOptions options)
        {
            int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
            int lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            if (lastRow <= 0 || lastColumn <= 0)
                return;

            for (int rowNumber = 1; rowNumber <= lastRow; rowNumber++)
            {
                if (worksheet.Row(rowNumber).IsHidden)
                    continue;

                for (int colNumber = 1; colNumber <= lastColumn; colNumber++)
                {
                    IXLCell cell = worksheet.Cell(rowNumber, colNumber);
                    // Cells of blank or whitespace-only formatted text are skipped, so they keep
                    // their wrap setting.
                    if (cell == null)
                        continue;

                    string text = cell.GetFormattedString();
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    // Both LF and lone CR count as line breaks, matching NormalizeLineBreaks.
                    bool explicitBreak = text.Contains('\n') || text.Contains('\r');

                    if (explicitBreak || LooksLikeWillWrap(cell, text, options))
                        cell.Style.Alignment.WrapText = true;
                }
            }
        }

        /// <summary>
        /// Compares the single-line pixel width of the whole text with the usable cell width. Line
        /// breaks are not split here, because the caller has already handled text that contains
        /// them.
        /// </summary>
        private static bool LooksLikeWillWrap(IXLCell cell, string text, ExcelRowHeightOptions options)
        {
            CellMeasureContext context = GetCellContext(cell, options);
            if (!context.ShouldMeasure)
                return false;

            double lineWidthPx = MeasureTextWidthPx(text, context.FontName, context.FontSize);
            // The text is measured at normal weight, so the width is scaled up for bold cells.
            if (context.IsBold)
                lineWidthPx *= options.BoldWidthMultiplier;

            double availableWidthPx = Math.Max(options.MinAvailableWidthPx, context.AvailableWidthPx);
            return lineWidthPx > availableWidthPx;
        }

        /// <summary>
        /// Returns the largest height estimate among the row's measurable cells. HasContent is true
        /// once any non-blank cell is seen, even if that cell cannot be measured. The Max* fields
        /// record the cell that set the height, and the caller reads only HasContent and
        /// RequiredHeight.
        /// </summary>
        private static RowMeasureResult MeasureRequiredRowHeight(IXLRow row, ExcelRowHeightOptions options)
        {
            // Each merged range is measured once per row, keyed by its first cell's address and
            // compared without regard to case.
            HashSet<string> processedMergedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            double requiredHeight = 0;
            double maxLines = 0;
            string maxCellAddress = string.Empty;
            string maxCellPreview = string.Empty;
            double maxCellWidthPx = 0;
            // Stays 1 when no cell is measured.
            int explicitLineCount = 1;
            string maxCellFontName = options.DefaultFontName;
            double maxCellFontSize = options.DefaultFontSize;
            bool maxCellWrapEnabled = false;
            bool maxCellMerged = false;
            bool hasContent = false;

            foreach (IXLCell cell in row.CellsUsed(XLCellsUsedOptions.AllContents))
            {
                if (cell == null)
                    continue;

                string formatted = cell.GetFormattedString();
                if (string.IsNullOrWhiteSpace(formatted))
                    continue;

                hasContent = true;

                CellMeasureContext context = GetCellContext(cell, options);
                // Cells in hidden columns, or with no usable width, add content but no height.
                if (!context.ShouldMeasure)
                    continue;

                if (context.IsMerged && !processedMergedRoots.Add(context.MergeRootAddress))
                    continue;

                double lineHeightPt = MeasureSingleLineHeightPt(
                    context.FontName,
                    context.FontSize,
                    options.LineHeightMultiplier);

                double lines = EstimateWrappedLineCount(
                    formatted,
                    context.AvailableWidthPx,
                    context.FontName,
                    context.FontSize,
                    context.IsBold,
                    options);

                // Example: 3 lines at 18 pt plus VerticalPadding 5 give 59. A SafetyMultiplier of
                // 1.15 makes that 67.85, and a narrow column with a 1.10 penalty brings it to
                // about 74.6 pt.
                double measured = (lines * lineHeightPt) + options.VerticalPadding;
                measured *= options.SafetyMultiplier;

                // 84 px is the threshold below which a column counts as narrow.
                if (context.AvailableWidthPx < 84)
                    measured *= options.NarrowColumnPenaltyMultiplier;

                if (context.IsMerged)
                    measured *= options.MergedCellSafetyMultiplier;

                // A strictly greater measurement is needed to replace the current maximum, so on a
                // tie the earlier cell stays.
                if (measured > requiredHeight)
                {
                    requiredHeight = measured;
                    maxLines = lines;
                    maxCellAddress = cell.Address.ToStringRelative();
                    maxCellPreview = formatted;
                    maxCellWidthPx = context.AvailableWidthPx;
                    explicitLineCount = CountExplicitLines(formatted);
                    maxCellFontName = context.FontName;
                    maxCellFontSize = context.FontSize;
                    maxCellWrapEnabled = context.WrapEnabled;
                    maxCellMerged = context.IsMerged;
                }
            }

            return new RowMeasureResult
            {
                HasContent = hasContent,
                RequiredHeight = requiredHeight,
                MaxLines = maxLines,
                MaxCellAddress = maxCellAddress,
                MaxCellPreview = maxCellPreview,
                MaxCellWidthPx = maxCellWidthPx,
                ExplicitLineCount = explicitLineCount,
                MaxCellFontName = maxCellFontName,
                MaxCellFontSize = maxCellFontSize,
                MaxCellWrapEnabled = maxCellWrapEnabled,
                MaxCellMerged = maxCellMerged
            };
        }

        /// <summary>
        /// Font size and name come from the cell's own style, with option defaults when they are
        /// missing or not positive. Width comes either from the whole merged range or from the
        /// single column.
        /// </summary>
        private static CellMeasureContext GetCellContext(IXLCell cell, ExcelRowHeightOptions options)
        {
            double fontSize = cell.Style.Font.FontSize > 0
                ? cell.Style.Font.FontSize
                : options.DefaultFontSize;

            string fontName = string.IsNullOrWhiteSpace(cell.Style.Font.FontName)
                ? options.DefaultFontName
                : cell.Style.Font.FontName;

            bool isBold = cell.Style.Font.Bold;

            if (cell.IsMerged())
            {
                IXLRange mergedRange = cell.MergedRange();
                IXLCell mergeRoot = mergedRange?.FirstCell();
                // Without a resolvable merged range and first cell, the cell is marked as not to
                // be measured.
                if (mergedRange == null || mergeRoot == null)
                    return new CellMeasureContext { ShouldMeasure = false };

                int firstCol = mergedRange.RangeAddress.FirstAddress.ColumnNumber;
                int lastCol = mergedRange.RangeAddress.LastAddress.ColumnNumber;

                double mergedWidthPx = 0;
                // Only the columns of the merged range are summed, and hidden columns add nothing.
                // A range whose columns are all hidden totals 0 and is not measured.
                for (int colNumber = firstCol; colNumber <= lastCol; colNumber++)
                {
                    IXLColumn column = cell.Worksheet.Column(colNumber);
                    if (column.IsHidden)
                        continue;

                    mergedWidthPx += ExcelWidthConverter.ExcelWidthToPixels(column.Width);
                }

                // For merged cells, WrapEnabled is read from the range's first cell, while the
                // font is read from the cell being measured.
                return new CellMeasureContext
                {
                    ShouldMeasure = mergedWidthPx > 0,
                    IsMerged = true,
                    MergeRootAddress = mergeRoot.Address.ToStringRelative(),
                    AvailableWidthPx = Math.Max(options.MinAvailableWidthPx, mergedWidthPx - 4),
                    FontName = fontName,
                    FontSize = fontSize,
                    IsBold = isBold,
                    WrapEnabled = mergeRoot.Style.Alignment.WrapText
                };
            }

            IXLColumn singleColumn = cell.WorksheetColumn();
            if (singleColumn.IsHidden)
                return new CellMeasureContext { ShouldMeasure = false };

            double widthPx = ExcelWidthConverter.ExcelWidthToPixels(singleColumn.Width);

            return new CellMeasureContext
            {
                ShouldMeasure = widthPx > 0,
                IsMerged = false,
                MergeRootAddress = string.Empty,
                AvailableWidthPx = Math.Max(options.MinAvailableWidthPx, widthPx - 2),
                FontName = fontName,
                FontSize = fontSize,
                IsBold = isBold,
                WrapEnabled = cell.Style.Alignment.WrapText
            };
        }

        /// <summary>
        /// Splits the text at explicit breaks. Each piece adds ceil(pixel width / usable width),
        /// with at least one line per piece. Example: "abc\n\ndef" in a wide column gives 1 + 1 + 1
        /// = 3, and a 250 px piece in 100 px adds ceil(2.5) = 3.
        /// </summary>
        private static double EstimateWrappedLineCount(
            string text,
            double availableWidthPx,
            string fontName,
            double fontSizePt,
            bool isBold,
            ExcelRowHeightOptions options)
        {
            string normalized = NormalizeLineBreaks(text);
            string[] lines = normalized.Split('\n');
            if (lines.Length == 0)
                return 1;

            double total = 0;

            foreach (string rawLine in lines)
            {
                string line = rawLine ?? string.Empty;

                // Important:
                // a blank explicit line still consumes a full row height in Excel,
                // so it must count as 1 rendered line.
                if (line.Length == 0)
                {
                    total += 1;
                    continue;
                }

                // Each piece is measured on its own, so a long line and a short line are wrapped
                // separately.
                double lineWidthPx = MeasureTextWidthPx(line, fontName, fontSizePt);
                if (isBold)
                    lineWidthPx *= options.BoldWidthMultiplier;

                // The usable width is floored at MinAvailableWidthPx here as well, so the division
                // never uses a smaller width.
                double renderedSegments = Math.Ceiling(
                    lineWidthPx / Math.Max(options.MinAvailableWidthPx, availableWidthPx));

                total += Math.Max(1, renderedSegments);
            }

            return Math.Max(1, total);
        }

        // The WPF measuring lines stand in their own non-inlined method, so a missing WPF
        // runtime fails inside the callers' try blocks and their fallbacks apply.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (double Width, double Height) MeasureWpfTextPx(string text, string fontName, double sizePx)
        {
            // The text is always measured at normal weight and style; callers scale the width for
            // bold. A null font name falls back to Arial.
            Typeface typeface = new Typeface(
                new FontFamily(fontName ?? "Arial"),
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal);

            // The invariant culture and a pixels-per-dip of 1.0 make the result depend only on
            // text, font and size.
            FormattedText ft = new FormattedText(
                text ?? string.Empty,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                sizePx,
                Brushes.Black,
                1.0);

            // The width counts trailing spaces, so padded text is not under-measured.
            return (ft.WidthIncludingTrailingWhitespace, ft.Height);
        }

        /// <summary>
        /// Measures the height of "Ag" in points and multiplies it by the line-height factor, which
        /// is floored at 1. Example: 11 pt becomes 14.67 px for WPF, and the measured pixel height
        /// is converted back to points.
        /// </summary>
        private static double MeasureSingleLineHeightPt(string fontName, double fontSizePt, double lineHeightMultiplier)
        {
            try
            {
                double sizePx = fontSizePt * 96.0 / 72.0;
                double heightPx = MeasureWpfTextPx("Ag", fontName, sizePx).Height;
                double heightPt = heightPx * 72.0 / 96.0;

                return heightPt * Math.Max(1.0, lineHeightMultiplier);
            }
            catch
            {
                // Example fallback: 11 pt with multiplier 1.25 gives 11 × 1.35 × 1.25 = 18.5625
                // pt.
                return fontSizePt * 1.35 * Math.Max(1.0, lineHeightMultiplier);
            }
        }

        private static double MeasureTextWidthPx(string text, string fontName, double fontSizePt)
        {
            try
            {
                double sizePx = fontSizePt * 96.0 / 72.0;

                // The result is at least 1 px, so empty text still has a positive width.
                return Math.Max(1.0, MeasureWpfTextPx(text, fontName, sizePx).Width);
            }
            catch
            {
                // Fallback is characters × max(5, 0.55 × size). For example, 10 characters at 11
                // pt give 60.5 px, and at 8 pt each character counts as 5 px.
                return Math.Max(1, (text ?? string.Empty).Length) * Math.Max(5.0, fontSizePt * 0.55);
            }
        }

        private static string NormalizeLineBreaks(string text)
        {
            // CRLF must be replaced before lone CR, or each CRLF would become two breaks and count
            // an extra blank line.
            return (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
        }

        /// <summary>
        /// Counts pieces between breaks, so "a\n" counts 2, and the result is at least 1.
        /// </summary>
        private static int CountExplicitLines(string text)
        {
            string normalized = NormalizeLineBreaks(text);
            return Math.Max(1, normalized.Split('\n').Length);
        }

        /// <summary>
        /// Per-cell measuring inputs. When ShouldMeasure is false, the other members are not read.
        /// </summary>
        private sealed class CellMeasureContext
        {
            public bool ShouldMeasure { get; set; }
            public bool IsMerged { get; set; }
            public string MergeRootAddress { get; set; } = string.Empty;
            public double AvailableWidthPx { get; set; }
            public string FontName { get; set; } = "Arial";
            public double FontSize { get; set; } = 11;
            public bool IsBold { get; set; }
            public bool WrapEnabled { get; set; }
        }

        /// <summary>
        /// Result for one row. Only HasContent and RequiredHeight affect the height that is set.
        /// </summary>
        private sealed class RowMeasureResult
        {
            public bool HasContent { get; set; }
            public double RequiredHeight { get; set; }
            public double MaxLines { get; set; }
            public string MaxCellAddress { get; set; } = string.Empty;
            public string MaxCellPreview { get; set; } = string.Empty;
            public double MaxCellWidthPx { get; set; }
            public int ExplicitLineCount { get; set; }
            public string MaxCellFontName { get; set; } = "Arial";
            public double MaxCellFontSize { get; set; }
            public bool MaxCellWrapEnabled { get; set; }
            public bool MaxCellMerged { get; set; }
        }
    }
}
