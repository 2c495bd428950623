/*
 * Holds the per-project export settings: which ISO and US paper formats are offered, the default
 * format and orientation, print settings for each schedule, compare highlight formatting, and
 * formatted-export style and preset data kept as raw JSON text. Every nested object and list gets
 * a value in its initializer, so a freshly constructed instance has none of them null. Only the
 * enum-typed DefaultPaperOrientation starts as null.
 */
using System;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public sealed class DLVRAvailablePaperFormats
    {
        /// <summary>
        /// A new instance enables A4 and A3 and no US formats.
        /// </summary>
        public List<string> EnabledIsoFormats { get; set; } = new List<string>
        {
            "A4",
            "A3"
        };
        public List<string> EnabledUsFormats { get; set; } = new List<string>();
    }

    public sealed class DLVRSchedulePrintSetting
    {
        /// <summary>
        /// FormatId starts as "A4". Orientation starts at the enum's default value because it is
        /// not nullable.
        /// </summary>
        public string FormatId { get; set; } = "A4";
        public DLVROrientation Orientation { get; set; }
    }

    public sealed class DLVRExportFormatSettings
    {
        /// <summary>
        /// A string setting, separate from the enum-typed DefaultPaperOrientation on
        /// DLVRProjectSettings.
        /// </summary>
        public string DefaultOrientation { get; set; } = string.Empty;
    }

    public sealed class DLVRProjectSettings
    {
        /// <summary>
        /// Starts at 1 for a newly created settings object.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Null until a default orientation is set.
        /// </summary>
        public DLVROrientation? DefaultPaperOrientation { get; set; }
        /// <summary>
        /// The timestamp is stored as text and is empty until it is assigned.
        /// </summary>
        public string UpdatedAtUtc { get; set; } = string.Empty;
        public DLVRAvailablePaperFormats AvailablePaperFormats { get; set; } =
            new DLVRAvailablePaperFormats();
        public string DefaultPaperFormat { get; set; } = "A4";
        public DLVRCompareFormattingSettings CompareFormatting { get; set; } =
            new DLVRCompareFormattingSettings();
        /// <summary>
        /// Both values are kept as raw JSON strings rather than typed objects, and both are empty
        /// by default.
        /// </summary>
        public string FormattedExportStyleSettingsJson { get; set; } = string.Empty;
        public string FormattedExportPresetsJson { get; set; } = string.Empty;
        public string ActiveFormattedExportPresetId { get; set; } = "default";

        public DLVRExportFormatSettings ExportFormatSettings { get; set; } =
            new DLVRExportFormatSettings();
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "Doors" and "doors" would be two
        /// separate entries.
        /// </summary>
        public Dictionary<string, DLVRSchedulePrintSetting> SchedulePrintSettings { get; set; } =
            new Dictionary<string, DLVRSchedulePrintSetting>(StringComparer.Ordinal);
    }
}
