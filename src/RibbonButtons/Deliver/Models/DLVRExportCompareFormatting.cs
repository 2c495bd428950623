/*
 * Describes the highlight styles that a comparison export applies to changed cells, changed rows,
 * added rows and deleted rows. Each style is a DLVRCellStyle in which fill, text colour, font name
 * and border are strings, and the font flags and size are nullable. DLVRCompareFormattingSettings
 * fills each of its four styles from a factory method, so every settings instance starts with its
 * own style objects. The factories set only FillColor, plus Strikethrough for deleted rows, and
 * leave every other property empty or null.
 */
namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public sealed class DLVRCellStyle
    {
        public string FillColor { get; set; } = string.Empty;
        public string TextColor { get; set; } = string.Empty;
        public string FontName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a style can leave a flag unset, which is distinct from an explicit false.
        /// </summary>
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public bool? Underline { get; set; }
        public bool? Strikethrough { get; set; }
        /// <summary>
        /// Null leaves the size unspecified; a size of 0 would be an actual value.
        /// </summary>
        public double? FontSize { get; set; }
        public string BorderStyle { get; set; } = string.Empty;
    }

    public sealed class DLVRCompareFormattingSettings
    {
        /// <summary>
        /// Each initializer calls a factory that returns a new object, so changing one settings
        /// instance's styles never changes another instance's styles.
        /// </summary>
        public DLVRCellStyle ChangedCellStyle { get; set; } = DLVRCompareFormattingDefaults.ChangedCell();
        public DLVRCellStyle ChangedRowStyle { get; set; } = DLVRCompareFormattingDefaults.ChangedRow();
        public DLVRCellStyle AddedRowStyle { get; set; } = DLVRCompareFormattingDefaults.AddedRow();
        public DLVRCellStyle DeletedRowStyle { get; set; } = DLVRCompareFormattingDefaults.DeletedRow();
    }

    public static class DLVRCompareFormattingDefaults
    {
        public static DLVRCellStyle ChangedCell()
        {
            return new DLVRCellStyle
            {
                FillColor = "#F59E0B"
            };
        }

        public static DLVRCellStyle ChangedRow()
        {
            return new DLVRCellStyle
            {
                FillColor = "#FDE68A"
            };
        }

        public static DLVRCellStyle AddedRow()
        {
            return new DLVRCellStyle
            {
                FillColor = "#86EFAC"
            };
        }

        /// <summary>
        /// This is the only default that sets a font flag: deleted rows get strikethrough on top of
        /// the fill colour.
        /// </summary>
        public static DLVRCellStyle DeletedRow()
        {
            return new DLVRCellStyle
            {
                FillColor = "#FCA5A5",
                Strikethrough = true
            };
        }

        /// <summary>
        /// All defaults come from the property initializers of DLVRCompareFormattingSettings, so
        /// this is the same as calling its constructor directly.
        /// </summary>
        public static DLVRCompareFormattingSettings CreateDefault()
        {
            return new DLVRCompareFormattingSettings();
        }
    }
}
