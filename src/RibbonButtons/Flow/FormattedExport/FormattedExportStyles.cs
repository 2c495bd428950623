/*
 * Mutable style settings for a formatted schedule export, grouped into title, table header, group
 * row, empty row, data row and border settings. Colors are kept as hex strings and alignments as
 * plain text. Nothing in this class validates or parses these values, so whatever reads them must
 * handle unexpected input. Each property starts with a default, so a fresh instance is usable
 * without further setup.
 */
using AlnoRex.RibbonButtons.Flow.Settings;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class FormattedExportStyles
    {
        /// <summary>
        /// Title block: grey fill, black centered bold Arial at size 16.
        /// </summary>
        public string TitleFillHex { get; set; } = "#C9C9C9";
        public string TitleFontColorHex { get; set; } = "#000000";
        public string TitleHorizontalAlignment { get; set; } = "Center";
        public string TitleVerticalAlignment { get; set; } = "Center";
        public string TitleFontName { get; set; } = "Arial";
        public double TitleFontSize { get; set; } = 16;
        public bool TitleBold { get; set; } = true;
        public bool TitleItalic { get; set; }

        /// <summary>
        /// Table header: the same grey and centering as the title, but size 12 and not bold.
        /// </summary>
        public string TableHeaderFillHex { get; set; } = "#C9C9C9";
        public string TableHeaderFontColorHex { get; set; } = "#000000";
        public string TableHeaderHorizontalAlignment { get; set; } = "Center";
        public string TableHeaderVerticalAlignment { get; set; } = "Center";
        public string TableHeaderFontName { get; set; } = "Arial";
        public double TableHeaderFontSize { get; set; } = 12;
        public bool TableHeaderBold { get; set; }
        public bool TableHeaderItalic { get; set; }

        /// <summary>
        /// Group rows are left-aligned, bold and white-filled.
        /// </summary>
        public string GroupRowFillHex { get; set; } = "#FFFFFF";
        public string GroupRowFontColorHex { get; set; } = "#000000";
        public string GroupRowHorizontalAlignment { get; set; } = "Left";
        public string GroupRowVerticalAlignment { get; set; } = "Center";
        public string GroupRowFontName { get; set; } = "Arial";
        public double GroupRowFontSize { get; set; } = 12;
        public bool GroupRowBold { get; set; } = true;
        public bool GroupRowItalic { get; set; }

        /// <summary>
        /// Empty rows only have a fill color here; their font comes from none of these properties.
        /// </summary>
        public string EmptyRowFillHex { get; set; } = "#FFFFFF";

        /// <summary>
        /// Data rows use the smallest font, Arial at size 11, left-aligned on white.
        /// </summary>
        public string DataRowFillHex { get; set; } = "#FFFFFF";
        public string DataRowFontColorHex { get; set; } = "#000000";
        public string DataRowHorizontalAlignment { get; set; } = "Left";
        public string DataRowVerticalAlignment { get; set; } = "Center";
        public string DataFontName { get; set; } = "Arial";
        public double DataFontSize { get; set; } = 11;
        public bool DataBold { get; set; }
        public bool DataItalic { get; set; }
        /// <summary>
        /// When DataStripeEnabled is true, this light grey is the alternate fill for striped data
        /// rows.
        /// </summary>
        public string DataStripeFillHex { get; set; } = "#F5F5F5";
        public bool DataStripeEnabled { get; set; } = true;

        public string BorderColorHex { get; set; } = "#000000";
        public FormattedBorderStyle HeaderOuterBorderStyle { get; set; } = FormattedBorderStyle.ThickSolid;
        public FormattedBorderStyle HeaderInnerBorderStyle { get; set; } = FormattedBorderStyle.ThinSolid;
        public FormattedBorderStyle TitleOuterBorderStyle { get; set; } = FormattedBorderStyle.ThickSolid;
        /// <summary>
        /// This property and EmptyRowOuterBorderStyle have no initializer, so they take the default
        /// value of the FormattedBorderStyle enum.
        /// </summary>
        public FormattedBorderStyle GroupOuterBorderStyle { get; set; }
        public FormattedBorderStyle EmptyRowOuterBorderStyle { get; set; }
        public FormattedBorderStyle DataOuterBorderStyle { get; set; } = FormattedBorderStyle.ThickSolid;
        public FormattedBorderStyle DataInnerHorizontalBorderStyle { get; set; } = FormattedBorderStyle.ThinSolid;
        /// <summary>
        /// Inside the data area, dashed vertical lines set columns apart, while the horizontal
        /// lines between rows are thin and solid.
        /// </summary>
        public FormattedBorderStyle DataInnerVerticalBorderStyle { get; set; } = FormattedBorderStyle.Dashed;
    }
}
