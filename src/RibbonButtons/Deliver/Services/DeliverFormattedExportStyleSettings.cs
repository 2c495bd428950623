/*
 * Root of the formatted export style settings: one style object per schedule section plus a
 * maximum column width, with defaults from property initializers. ToRuntimeStyles flattens the
 * sections into FormattedExportStyles, replacing each missing or blank value with a fallback.
 * ToRuntimeOptions builds the export options, and DLVRSnapshotExportService passes both to the
 * Excel exporter. The static NormalizeMaxColumnWidth keeps widths in range and is also called by
 * the settings store.
 */
using AlnoRex.RibbonButtons.Deliver.FormattedExport;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class DeliverFormattedExportStyleSettings
{
    /// <summary>
    /// Allowed widths run from 10 to 300 inclusive. 100 is both the default and the replacement for
    /// values that are too small.
    /// </summary>
    private const int DefaultMaxColumnWidth = 100;
    private const int MinMaxColumnWidth = 10;
    private const int MaxMaxColumnWidth = 300;

    public int SchemaVersion { get; set; } = 1;

    public DeliverFormattedExportTitleStyleSettings TitleStyle { get; set; } = new();

    public DeliverFormattedExportTableHeaderStyleSettings TableHeaderStyle { get; set; } = new();

    public DeliverFormattedExportDataRowStyleSettings DataRowStyle { get; set; } = new();

    public DeliverFormattedExportFooterStyleSettings GroupHeaderStyle { get; set; } = new();

    public DeliverFormattedExportFooterStyleSettings FooterStyle { get; set; } = new();

    public DeliverFormattedExportFooterStyleSettings TableFooterStyle { get; set; } = new();

    public DeliverFormattedExportFooterStyleSettings UnknownRowStyle { get; set; } = new();

    public DeliverFormattedExportEmptyRowStyleSettings EmptyRowStyle { get; set; } = new();

    public int MaxColumnWidth { get; set; } = DefaultMaxColumnWidth;

    public bool MigratedFromFlow { get; set; }

    public static DeliverFormattedExportStyleSettings CreateDefault()
    {
        return new DeliverFormattedExportStyleSettings();
    }

    /// <summary>
    /// Any section may be null, so every value is read through null-conditional access and replaced
    /// by a literal that matches the section class defaults. GroupRow and GroupFooter values are
    /// both read from FooterStyle. GroupHeader values come from GroupHeaderStyle.
    /// </summary>
    public FormattedExportStyles ToRuntimeStyles()
    {
        // Two sections are layered. Table footer values fall back to FooterStyle and then to the
        // literal, and unknown-row values fall back to DataRowStyle. For example, a blank
        // TableFooterStyle.FillHex with FooterStyle.FillHex "ddd" gives "#ddd", and with both
        // blank it gives "#FFFFFF". The border colour is always black.
        var styles = new FormattedExportStyles
        {
            TitleFillHex = NormalizeHex(TitleStyle?.FillHex, "#C9C9C9"),
            TitleFontColorHex = NormalizeHex(TitleStyle?.FontColorHex, "#000000"),
            TitleFontName = SafeFont(TitleStyle?.Font?.FontFamily, "Arial"),
            TitleFontSize = SafeSize(TitleStyle?.Font?.FontSize, 16),
            TitleBold = TitleStyle?.Font?.Bold ?? true,
            TitleItalic = TitleStyle?.Font?.Italic ?? false,
            TitleHorizontalAlignment = SafeAlign(TitleStyle?.HorizontalAlignment, "Center"),
            TitleVerticalAlignment = SafeAlign(TitleStyle?.VerticalAlignment, "Center"),
            TitleOuterBorderStyle = TitleStyle?.OuterBorder ?? DeliverFormattedBorderStyle.ThickSolid,
            TableHeaderFillHex = NormalizeHex(TableHeaderStyle?.FillHex, "#C9C9C9"),
            TableHeaderFontColorHex = NormalizeHex(TableHeaderStyle?.FontColorHex, "#000000"),
            TableHeaderHorizontalAlignment = SafeAlign(TableHeaderStyle?.HorizontalAlignment, "Center"),
            TableHeaderVerticalAlignment = SafeAlign(TableHeaderStyle?.VerticalAlignment, "Center"),
            TableHeaderFontName = SafeFont(TableHeaderStyle?.Font?.FontFamily, "Arial"),
            TableHeaderFontSize = SafeSize(TableHeaderStyle?.Font?.FontSize, 12),
            TableHeaderBold = TableHeaderStyle?.Font?.Bold ?? false,
            TableHeaderItalic = TableHeaderStyle?.Font?.Italic ?? false,
            GroupRowFillHex = NormalizeHex(FooterStyle?.FillHex, "#FFFFFF"),
            GroupRowFontColorHex = NormalizeHex(FooterStyle?.FontColorHex, "#000000"),
            GroupRowHorizontalAlignment = SafeAlign(FooterStyle?.HorizontalAlignment, "Left"),
            GroupRowVerticalAlignment = SafeAlign(FooterStyle?.VerticalAlignment, "Center"),
            GroupRowFontName = SafeFont(FooterStyle?.Font?.FontFamily, "Arial"),
            GroupRowFontSize = SafeSize(FooterStyle?.Font?.FontSize, 12),
            GroupRowBold = FooterStyle?.Font?.Bold ?? true,
            GroupRowItalic = FooterStyle?.Font?.Italic ?? false,
            GroupOuterBorderStyle = FooterStyle?.OuterBorder ?? DeliverFormattedBorderStyle.None,
            GroupHeaderFillHex = NormalizeHex(GroupHeaderStyle?.FillHex, "#FFFFFF"),
            GroupHeaderFontColorHex = NormalizeHex(GroupHeaderStyle?.FontColorHex, "#000000"),
            GroupHeaderHorizontalAlignment = SafeAlign(GroupHeaderStyle?.HorizontalAlignment, "Left"),
            GroupHeaderVerticalAlignment = SafeAlign(GroupHeaderStyle?.VerticalAlignment, "Center"),
            GroupHeaderFontName = SafeFont(GroupHeaderStyle?.Font?.FontFamily, "Arial"),
            GroupHeaderFontSize = SafeSize(GroupHeaderStyle?.Font?.FontSize, 12),
            GroupHeaderBold = GroupHeaderStyle?.Font?.Bold ?? true,
            GroupHeaderItalic = GroupHeaderStyle?.Font?.Italic ?? false,
            GroupHeaderOuterBorderStyle = GroupHeaderStyle?.OuterBorder ?? DeliverFormattedBorderStyle.None,
            GroupFooterFillHex = NormalizeHex(FooterStyle?.FillHex, "#FFFFFF"),
            GroupFooterFontColorHex = NormalizeHex(FooterStyle?.FontColorHex, "#000000"),
            GroupFooterHorizontalAlignment = SafeAlign(FooterStyle?.HorizontalAlignment, "Left"),
            GroupFooterVerticalAlignment = SafeAlign(FooterStyle?.VerticalAlignment, "Center"),
            GroupFooterFontName = SafeFont(FooterStyle?.Font?.FontFamily, "Arial"),
            GroupFooterFontSize = SafeSize(FooterStyle?.Font?.FontSize, 12),
            GroupFooterBold = FooterStyle?.Font?.Bold ?? true,
            GroupFooterItalic = FooterStyle?.Font?.Italic ?? false,
            GroupFooterOuterBorderStyle = FooterStyle?.OuterBorder ?? DeliverFormattedBorderStyle.None,
            TableFooterFillHex = NormalizeHex(TableFooterStyle?.FillHex, NormalizeHex(FooterStyle?.FillHex, "#FFFFFF")),
            TableFooterFontColorHex = NormalizeHex(TableFooterStyle?.FontColorHex, NormalizeHex(FooterStyle?.FontColorHex, "#000000")),
            TableFooterHorizontalAlignment = SafeAlign(TableFooterStyle?.HorizontalAlignment, SafeAlign(FooterStyle?.HorizontalAlignment, "Left")),
            TableFooterVerticalAlignment = SafeAlign(TableFooterStyle?.VerticalAlignment, SafeAlign(FooterStyle?.VerticalAlignment, "Center")),
            TableFooterFontName = SafeFont(TableFooterStyle?.Font?.FontFamily, SafeFont(FooterStyle?.Font?.FontFamily, "Arial")),
            TableFooterFontSize = SafeSize(TableFooterStyle?.Font?.FontSize, SafeSize(FooterStyle?.Font?.FontSize, 12)),
            TableFooterBold = TableFooterStyle?.Font?.Bold ?? FooterStyle?.Font?.Bold ?? true,
            TableFooterItalic = TableFooterStyle?.Font?.Italic ?? FooterStyle?.Font?.Italic ?? false,
            TableFooterOuterBorderStyle = TableFooterStyle?.OuterBorder ?? FooterStyle?.OuterBorder ?? DeliverFormattedBorderStyle.None,
            UnknownRowFillHex = NormalizeHex(UnknownRowStyle?.FillHex, NormalizeHex(DataRowStyle?.NormalFillHex, "#FFFFFF")),
            UnknownRowFontColorHex = NormalizeHex(UnknownRowStyle?.FontColorHex, NormalizeHex(DataRowStyle?.FontColorHex, "#000000")),
            UnknownRowHorizontalAlignment = SafeAlign(UnknownRowStyle?.HorizontalAlignment, SafeAlign(DataRowStyle?.HorizontalAlignment, "Left")),
            UnknownRowVerticalAlignment = SafeAlign(UnknownRowStyle?.VerticalAlignment, SafeAlign(DataRowStyle?.VerticalAlignment, "Center")),
            UnknownRowFontName = SafeFont(UnknownRowStyle?.Font?.FontFamily, SafeFont(DataRowStyle?.Font?.FontFamily, "Arial")),
            UnknownRowFontSize = SafeSize(UnknownRowStyle?.Font?.FontSize, SafeSize(DataRowStyle?.Font?.FontSize, 11)),
            UnknownRowBold = UnknownRowStyle?.Font?.Bold ?? DataRowStyle?.Font?.Bold ?? false,
            UnknownRowItalic = UnknownRowStyle?.Font?.Italic ?? DataRowStyle?.Font?.Italic ?? false,
            UnknownRowOuterBorderStyle = UnknownRowStyle?.OuterBorder ?? DataRowStyle?.OuterBorder ?? DeliverFormattedBorderStyle.ThickSolid,
            EmptyRowFillHex = NormalizeHex(EmptyRowStyle?.FillHex, "#FFFFFF"),
            EmptyRowOuterBorderStyle = EmptyRowStyle?.OuterBorder ?? DeliverFormattedBorderStyle.None,
            DataRowFillHex = NormalizeHex(DataRowStyle?.NormalFillHex, "#FFFFFF"),
            DataRowFontColorHex = NormalizeHex(DataRowStyle?.FontColorHex, "#000000"),
            DataRowHorizontalAlignment = SafeAlign(DataRowStyle?.HorizontalAlignment, "Left"),
            DataRowVerticalAlignment = SafeAlign(DataRowStyle?.VerticalAlignment, "Center"),
            DataStripeFillHex = NormalizeHex(DataRowStyle?.StripeFillHex, "#F5F5F5"),
            DataStripeEnabled = DataRowStyle?.EnableStriping ?? true,
            DataFontName = SafeFont(DataRowStyle?.Font?.FontFamily, "Arial"),
            DataFontSize = SafeSize(DataRowStyle?.Font?.FontSize, 11),
            DataBold = DataRowStyle?.Font?.Bold ?? false,
            DataItalic = DataRowStyle?.Font?.Italic ?? false,
            HeaderOuterBorderStyle = TableHeaderStyle?.OuterBorder ?? DeliverFormattedBorderStyle.ThickSolid,
            HeaderInnerBorderStyle = TableHeaderStyle?.InnerBorder ?? DeliverFormattedBorderStyle.ThinSolid,
            DataOuterBorderStyle = DataRowStyle?.OuterBorder ?? DeliverFormattedBorderStyle.ThickSolid,
            DataInnerHorizontalBorderStyle = DataRowStyle?.InnerHorizontalBorder ?? DeliverFormattedBorderStyle.ThinSolid,
            DataInnerVerticalBorderStyle = DataRowStyle?.InnerVerticalBorder ?? DeliverFormattedBorderStyle.Dashed,
            BorderColorHex = "#000000"
        };

        return styles;
    }

    /// <summary>
    /// Empty rows and auto-fit of rows and columns are always switched on. Only the column width
    /// limit comes from the settings, after range normalization. Paper format and orientation are
    /// not set here.
    /// </summary>
    public FormattedExportOptions ToRuntimeOptions()
    {
        return new FormattedExportOptions
        {
            ExportEmptyRows = true,
            AutoFitColumns = true,
            AutoFitRows = true,
            MaxColumnWidth = NormalizeMaxColumnWidth(MaxColumnWidth)
        };
    }

    /// <summary>
    /// Values below 10 reset to the default rather than to the minimum. For example, 0 or 9 give
    /// 100, 10 stays 10, 250 stays 250, and 301 gives 300.
    /// </summary>
    public static int NormalizeMaxColumnWidth(int value)
    {
        if (value < MinMaxColumnWidth)
        {
            return DefaultMaxColumnWidth;
        }

        if (value > MaxMaxColumnWidth)
        {
            return MaxMaxColumnWidth;
        }

        return value;
    }

    /// <summary>
    /// Only trims the value and adds a leading '#' when it is missing. " c9c9c9 " becomes
    /// "#c9c9c9", and "#FFF" passes through unchanged. The digits, case and length are not checked.
    /// </summary>
    private static string NormalizeHex(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        return trimmed.StartsWith("#", StringComparison.Ordinal) ? trimmed : $"#{trimmed}";
    }

    private static string SafeFont(string? value, string fallback)
    {
        // Null or blank names take the fallback. Other names are trimmed but not checked against
        // installed fonts.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string SafeAlign(string? value, string fallback)
    {
        // Alignment text is trimmed and passed through without being compared to any known values.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static double SafeSize(double? value, double fallback)
    {
        // Null, zero, negative and NaN sizes all give the fallback, since NaN > 0 is false. For
        // example, 0 with fallback 12 gives 12, while 14 stays 14.
        return (value ?? fallback) > 0 ? (value ?? fallback) : fallback;
    }
}
