/*
 * Holds the formatting settings for a formatted export as one mutable object. Settings are grouped
 * by row kind: title, table header, group row, group header, group footer, table footer, unknown
 * row, empty row and data row. Most kinds carry the same eight settings: fill, font color,
 * horizontal and vertical alignment, font name, size, bold and italic. Border colors and styles
 * follow the row settings. Every value has an initializer or a type default, so a freshly
 * constructed instance can be used without any configuration.
 */
using AlnoRex.RibbonButtons.Deliver.Services;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Colors are plain hex strings and alignments are plain words. Nothing in this class checks
    /// their format, so any string a caller assigns is kept as given.
    /// </summary>
    public sealed class FormattedExportStyles
    {
        /// <summary>
        /// The title and the table header default to the same fill. The title uses a larger, bold
        /// font (16 against 12).
        /// </summary>
        public string TitleFillHex { get; set; } = "#C9C9C9";
        public string TitleFontColorHex { get; set; } = "#000000";
        public string TitleHorizontalAlignment { get; set; } = "Center";
        public string TitleVerticalAlignment { get; set; } = "Center";
        public string TitleFontName { get; set; } = "Arial";
        public double TitleFontSize { get; set; } = 16;
        public bool TitleBold { get; set; } = true;
        public bool TitleItalic { get; set; }

        public string TableHeaderFillHex { get; set; } = "#C9C9C9";
        public string TableHeaderFontColorHex { get; set; } = "#000000";
        public string TableHeaderHorizontalAlignment { get; set; } = "Center";
        public string TableHeaderVerticalAlignment { get; set; } = "Center";
        public string TableHeaderFontName { get; set; } = "Arial";
        public double TableHeaderFontSize { get; set; } = 12;
        public bool TableHeaderBold { get; set; }
        public bool TableHeaderItalic { get; set; }

        /// <summary>
        /// The group row, group header, group footer and table footer defaults are identical: white
        /// fill, left alignment, bold, size 12. A change made to one of them does not carry over to
        /// the others.
        /// </summary>
        public string GroupRowFillHex { get; set; } = "#FFFFFF";
        public string GroupRowFontColorHex { get; set; } = "#000000";
        public string GroupRowHorizontalAlignment { get; set; } = "Left";
        public string GroupRowVerticalAlignment { get; set; } = "Center";
        public string GroupRowFontName { get; set; } = "Arial";
        public double GroupRowFontSize { get; set; } = 12;
        public bool GroupRowBold { get; set; } = true;
        public bool GroupRowItalic { get; set; }

        public string GroupHeaderFillHex { get; set; } = "#FFFFFF";
        public string GroupHeaderFontColorHex { get; set; } = "#000000";
        public string GroupHeaderHorizontalAlignment { get; set; } = "Left";
        public string GroupHeaderVerticalAlignment { get; set; } = "Center";
        public string GroupHeaderFontName { get; set; } = "Arial";
        public double GroupHeaderFontSize { get; set; } = 12;
        public bool GroupHeaderBold { get; set; } = true;
        public bool GroupHeaderItalic { get; set; }

        public string GroupFooterFillHex { get; set; } = "#FFFFFF";
        public string GroupFooterFontColorHex { get; set; } = "#000000";
        public string GroupFooterHorizontalAlignment { get; set; } = "Left";
        public string GroupFooterVerticalAlignment { get; set; } = "Center";
        public string GroupFooterFontName { get; set; } = "Arial";
        public double GroupFooterFontSize { get; set; } = 12;
        public bool GroupFooterBold { get; set; } = true;
        public bool GroupFooterItalic { get; set; }

        public string TableFooterFillHex { get; set; } = "#FFFFFF";
        public string TableFooterFontColorHex { get; set; } = "#000000";
        public string TableFooterHorizontalAlignment { get; set; } = "Left";
        public string TableFooterVerticalAlignment { get; set; } = "Center";
        public string TableFooterFontName { get; set; } = "Arial";
        public double TableFooterFontSize { get; set; } = 12;
        public bool TableFooterBold { get; set; } = true;
        public bool TableFooterItalic { get; set; }

        /// <summary>
        /// Unknown rows default to size 11 and not bold, matching the data rows rather than the
        /// group rows.
        /// </summary>
        public string UnknownRowFillHex { get; set; } = "#FFFFFF";
        public string UnknownRowFontColorHex { get; set; } = "#000000";
        public string UnknownRowHorizontalAlignment { get; set; } = "Left";
        public string UnknownRowVerticalAlignment { get; set; } = "Center";
        public string UnknownRowFontName { get; set; } = "Arial";
        public double UnknownRowFontSize { get; set; } = 11;
        public bool UnknownRowBold { get; set; }
        public bool UnknownRowItalic { get; set; }

        /// <summary>
        /// Empty rows have a fill setting only, so no font or alignment setting exists for them
        /// here.
        /// </summary>
        public string EmptyRowFillHex { get; set; } = "#FFFFFF";

        public string DataRowFillHex { get; set; } = "#FFFFFF";
        public string DataRowFontColorHex { get; set; } = "#000000";
        public string DataRowHorizontalAlignment { get; set; } = "Left";
        public string DataRowVerticalAlignment { get; set; } = "Center";
        /// <summary>
        /// The data font settings are named without the "Row" part that the other data settings
        /// use. Callers must use these exact property names.
        /// </summary>
        public string DataFontName { get; set; } = "Arial";
        public double DataFontSize { get; set; } = 11;
        public bool DataBold { get; set; }
        public bool DataItalic { get; set; }

        /// <summary>
        /// The stripe fill and its on/off flag are separate properties. The flag defaults to true.
        /// </summary>
        public string DataStripeFillHex { get; set; } = "#F5F5F5";
        public bool DataStripeEnabled { get; set; } = true;

        public string BorderColorHex { get; set; } = "#000000";

        /// <summary>
        /// Border style properties without an initializer take the default value of the
        /// DeliverFormattedBorderStyle enum, whichever member that is.
        /// </summary>
        public DeliverFormattedBorderStyle HeaderOuterBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
        public DeliverFormattedBorderStyle HeaderInnerBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThinSolid;

        public DeliverFormattedBorderStyle TitleOuterBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
        public DeliverFormattedBorderStyle GroupOuterBorderStyle { get; set; }
        public DeliverFormattedBorderStyle GroupHeaderOuterBorderStyle { get; set; }
        public DeliverFormattedBorderStyle GroupFooterOuterBorderStyle { get; set; }
        public DeliverFormattedBorderStyle TableFooterOuterBorderStyle { get; set; }
        /// <summary>
        /// Unknown rows default to a ThickSolid outer border, unlike the other group-level outer
        /// borders, which have no initializer.
        /// </summary>
        public DeliverFormattedBorderStyle UnknownRowOuterBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
        public DeliverFormattedBorderStyle EmptyRowOuterBorderStyle { get; set; }

        /// <summary>
        /// Data borders are split into outer, inner horizontal and inner vertical. Their defaults
        /// are ThickSolid, ThinSolid and Dashed respectively.
        /// </summary>
        public DeliverFormattedBorderStyle DataOuterBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
        public DeliverFormattedBorderStyle DataInnerHorizontalBorderStyle { get; set; } = DeliverFormattedBorderStyle.ThinSolid;
        public DeliverFormattedBorderStyle DataInnerVerticalBorderStyle { get; set; } = DeliverFormattedBorderStyle.Dashed;
    }
}
