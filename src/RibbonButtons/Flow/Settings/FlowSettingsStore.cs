/*
 * Reads and writes the Flow add-in's user preferences through the shared FlowSettings.Instance
 * object, and defines the style model for formatted exports. Enum preferences are stored as their
 * names and parsed back on read, and each getter substitutes a fixed default when the stored text
 * is missing or cannot be parsed. TrySave validates its inputs before writing anything, then
 * assigns every field and calls Save once. FormattedExportStyleSettings holds the editable style
 * tree and flattens it through ToRuntimeStyles into a FormattedExportStyles. Any null branch or
 * blank value is filled with the same defaults the property initializers use.
 */
using System;
using System.IO;
using AlnoRex.Utils;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.FormattedExport;

namespace AlnoRex.RibbonButtons.Flow.Settings
{
    /// <summary>
    /// Immutable carrier for applied settings; SelectedLanguage is nullable so it can hold the
    /// no-saved-language case that GetLanguage returns, while EffectiveLocale is always a concrete
    /// locale.
    /// </summary>
    public sealed class FlowSettingsApplyResult
    {
        public FlowSettingsApplyResult(
            FlowLocale? selectedLanguage,
            FlowLocale effectiveLocale,
            bool languageChanged,
            FlowElementSortMode elementSortMode,
            FlowScheduleSortMode scheduleSortMode,
            FlowThemeMode themeMode,
            string defaultSaveDirectory)
        {
            SelectedLanguage = selectedLanguage;
            EffectiveLocale = effectiveLocale;
            LanguageChanged = languageChanged;
            ElementSortMode = elementSortMode;
            ScheduleSortMode = scheduleSortMode;
            ThemeMode = themeMode;
            DefaultSaveDirectory = defaultSaveDirectory;
        }

        public FlowLocale? SelectedLanguage { get; }
        public FlowLocale EffectiveLocale { get; }
        public bool LanguageChanged { get; }
        public FlowElementSortMode ElementSortMode { get; }
        public FlowScheduleSortMode ScheduleSortMode { get; }
        public FlowThemeMode ThemeMode { get; }
        public string DefaultSaveDirectory { get; }
    }

    /// <summary>
    /// Static front over FlowSettings.Instance; the getters use TryParse and null checks instead of
    /// throwing on bad stored data, so an unusable stored value resets only that one preference to
    /// its default.
    /// </summary>
    public static class FlowSettingsStore
    {
        public static FlowLocale? GetLanguage()
        {
            // No valid saved language → return null. Do NOT fall back to EN.
            string raw = FlowSettings.Instance.Language;
            return Enum.TryParse<FlowLocale>(raw, out var locale)
                ? locale
                : (FlowLocale?)null;
        }

        public static FlowElementSortMode GetElementSortMode()
        {
            string? raw = FlowSettings.Instance.ElementSortMode;
            // A null or unrecognised name makes TryParse fail, so the element sort falls back to
            // ByElementId.
            return Enum.TryParse<FlowElementSortMode>(raw, out var mode)
                ? mode
                : FlowElementSortMode.ByElementId;
        }

        public static FlowScheduleSortMode GetScheduleSortMode()
        {
            string? raw = FlowSettings.Instance.ScheduleSortMode;
            // Same pattern as the element sort, with Alphabetical as the fallback.
            return Enum.TryParse<FlowScheduleSortMode>(raw, out var mode)
                ? mode
                : FlowScheduleSortMode.Alphabetical;
        }

        public static FlowThemeMode GetThemeMode()
        {
            string? raw = FlowSettings.Instance.ThemeMode;
            // Unparsable or missing theme text gives Auto.
            return Enum.TryParse<FlowThemeMode>(raw, out var mode)
                ? mode
                : FlowThemeMode.Auto;
        }

        public static int GetMinCommentRowsForFlush()
        {
            int? raw = FlowSettings.Instance.MinCommentRowsForFlush;
            // Unset means 100; a stored negative is clamped to 0, so -5 becomes 0 while 250 passes
            // through unchanged.
            return raw == null ? 100 : Math.Max(0, raw.Value);
        }

        /// <summary>
        /// Whether the experimental Type-tier export pipeline is used.
        /// Default TRUE when the setting is not stored.
        /// </summary>
        public static bool GetUseExperimentalTypeExportPipeline()
        {
            bool? raw = FlowSettings.Instance.UseExperimentalTypeExportPipeline;
            // Both null (never stored) and true give true; only an explicitly stored false turns
            // the pipeline off.
            return raw == null || raw.Value; // default ON
        }

        /// <summary>
        /// Whether the experimental direct-instance export is used.
        /// Default TRUE when the setting is not stored.
        /// </summary>
        public static bool GetUseExperimentalDirectInstanceExport()
        {
            bool? raw = FlowSettings.Instance.UseExperimentalDirectInstanceExport;
            return raw == null || raw.Value; // default ON
        }

        public static FormattedExportStyleSettings GetFormattedExportStyleSettings()
        {
            // When nothing is stored, defaults are returned but not written back, so the setting
            // stays absent until Save or Reset is called.
            return FlowSettings.Instance.FormattedExportStyleSettings
                   ?? FormattedExportStyleSettings.CreateDefault();
        }

        public static void SaveFormattedExportStyleSettings(FormattedExportStyleSettings settings)
        {
            // Null is replaced by a fresh default tree, and Save is called straight away, so there
            // is no separate commit step.
            FlowSettings.Instance.FormattedExportStyleSettings = settings ?? FormattedExportStyleSettings.CreateDefault();
            FlowSettings.Instance.Save();
        }

        public static void ResetFormattedExportStyleSettings()
        {
            FlowSettings.Instance.FormattedExportStyleSettings = FormattedExportStyleSettings.CreateDefault();
            FlowSettings.Instance.Save();
        }

        /// <summary>
        /// Validates, then persists all general preferences in one Save. Returns false without
        /// touching any stored value when minCommentRowsForFlush is negative or a non-blank
        /// directory does not exist. On success the out parameter carries the trimmed directory, or
        /// null when the input was blank, so the caller can show what was actually stored.
        /// </summary>
        public static bool TrySave(
            FlowLocale? language,
            FlowElementSortMode elementSortMode,
            FlowScheduleSortMode scheduleSortMode,
            FlowThemeMode themeMode,
            string? defaultSaveDirectory,
            int minCommentRowsForFlush,
            out string? normalizedDefaultSaveDirectory)
        {
            // Set first so every early return leaves the out value null.
            normalizedDefaultSaveDirectory = null;
            // Whitespace-only input clears the directory: "   " becomes null, while " C:\Exports "
            // becomes "C:\Exports".
            string? normalizedDir = string.IsNullOrWhiteSpace(defaultSaveDirectory)
                ? null
                : defaultSaveDirectory.Trim();
            if (minCommentRowsForFlush < 0) return false;

            // The existence check runs on the trimmed path at save time; a null directory skips it
            // and is stored as null.
            if (!string.IsNullOrWhiteSpace(normalizedDir) && !Directory.Exists(normalizedDir))
            {
                return false;
            }

            var settings = FlowSettings.Instance;
            // A null language is stored as null, which GetLanguage reads back as null rather than
            // as a default locale.
            settings.Language = language?.ToString();
            // The getters parse these ToString names, so each stored value round-trips through
            // Enum.TryParse.
            settings.ElementSortMode = elementSortMode.ToString();
            settings.ScheduleSortMode = scheduleSortMode.ToString();
            settings.ThemeMode = themeMode.ToString();
            settings.DefaultSaveDirectory = normalizedDir;
            settings.MinCommentRowsForFlush = minCommentRowsForFlush;
            // Save runs only after every field is assigned, so one call writes the whole set.
            settings.Save();
            normalizedDefaultSaveDirectory = normalizedDir;

            return true;
        }
    }

    /// <summary>
    /// Font settings shared by every section; the initializers give Arial 11 regular, and each
    /// section overrides size or weight in its own initializer, for example 16 bold for the title.
    /// </summary>
    public sealed class FormattedExportFontStyle
    {
        public string FontFamily { get; set; } = "Arial";
        public double FontSize { get; set; } = 11;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
    }

    public sealed class FormattedExportTitleStyleSettings
    {
        public string FillHex { get; set; } = "#C9C9C9";
        public string FontColorHex { get; set; } = "#000000";
        public string HorizontalAlignment { get; set; } = "Center";
        public string VerticalAlignment { get; set; } = "Center";
        public FormattedBorderStyle OuterBorder { get; set; } = FormattedBorderStyle.ThickSolid;
        public FormattedExportFontStyle Font { get; set; } = new FormattedExportFontStyle { FontSize = 16, Bold = true };
    }

    public sealed class FormattedExportTableHeaderStyleSettings
    {
        public string FillHex { get; set; } = "#C9C9C9";
        public string FontColorHex { get; set; } = "#000000";
        public string HorizontalAlignment { get; set; } = "Center";
        public string VerticalAlignment { get; set; } = "Center";
        public FormattedBorderStyle OuterBorder { get; set; } = FormattedBorderStyle.ThickSolid;
        public FormattedBorderStyle InnerBorder { get; set; } = FormattedBorderStyle.ThinSolid;
        public FormattedExportFontStyle Font { get; set; } = new FormattedExportFontStyle { FontSize = 12 };
    }

    public sealed class FormattedExportDataRowStyleSettings
    {
        public string NormalFillHex { get; set; } = "#FFFFFF";
        public string FontColorHex { get; set; } = "#000000";
        public string HorizontalAlignment { get; set; } = "Left";
        public string VerticalAlignment { get; set; } = "Center";
        public string StripeFillHex { get; set; } = "#F5F5F5";
        public bool EnableStriping { get; set; } = true;
        public FormattedBorderStyle OuterBorder { get; set; } = FormattedBorderStyle.ThickSolid;
        public FormattedBorderStyle InnerHorizontalBorder { get; set; } = FormattedBorderStyle.ThinSolid;
        public FormattedBorderStyle InnerVerticalBorder { get; set; } = FormattedBorderStyle.Dashed;
        public FormattedExportFontStyle Font { get; set; } = new FormattedExportFontStyle { FontSize = 11 };
    }

    public sealed class FormattedExportFooterStyleSettings
    {
        public string FillHex { get; set; } = "#FFFFFF";
        public string FontColorHex { get; set; } = "#000000";
        public string HorizontalAlignment { get; set; } = "Left";
        public string VerticalAlignment { get; set; } = "Center";
        /// <summary>
        /// No initializer, so this starts at the enum's default value; ToRuntimeStyles uses None
        /// only when the whole FooterStyle is null.
        /// </summary>
        public FormattedBorderStyle OuterBorder { get; set; }
        public FormattedExportFontStyle Font { get; set; } = new FormattedExportFontStyle { FontSize = 12, Bold = true };
    }

    public sealed class FormattedExportEmptyRowStyleSettings
    {
        public string FillHex { get; set; } = "#FFFFFF";
        /// <summary>
        /// Like the footer, this starts at the enum's default value unless set.
        /// </summary>
        public FormattedBorderStyle OuterBorder { get; set; }
    }

    /// <summary>
    /// Root of the editable style tree; every section is created by its initializer, so
    /// CreateDefault is simply a new instance.
    /// </summary>
    public sealed class FormattedExportStyleSettings
    {
        public static FormattedExportStyleSettings CreateDefault()
        {
            return new FormattedExportStyleSettings();
        }

        public FormattedExportTitleStyleSettings TitleStyle { get; set; } = new FormattedExportTitleStyleSettings();
        public FormattedExportTableHeaderStyleSettings TableHeaderStyle { get; set; } = new FormattedExportTableHeaderStyleSettings();
        public FormattedExportDataRowStyleSettings DataRowStyle { get; set; } = new FormattedExportDataRowStyleSettings();
        public FormattedExportFooterStyleSettings FooterStyle { get; set; } = new FormattedExportFooterStyleSettings();
        public FormattedExportEmptyRowStyleSettings EmptyRowStyle { get; set; } = new FormattedExportEmptyRowStyleSettings();

        /// <summary>
        /// Every access is null-conditional, so a section or Font set to null yields the same
        /// defaults as the initializers instead of a NullReferenceException. The footer section
        /// feeds the GroupRow* properties, and the border colour is fixed at black rather than read
        /// from the tree.
        /// </summary>
        public FormattedExportStyles ToRuntimeStyles()
        {
            return new FormattedExportStyles
            {
                TitleFillHex = NormalizeHex(TitleStyle?.FillHex, "#C9C9C9"),
                TitleFontColorHex = NormalizeHex(TitleStyle?.FontColorHex, "#000000"),
                TitleFontName = SafeFont(TitleStyle?.Font?.FontFamily, "Arial"),
                TitleFontSize = SafeSize(TitleStyle?.Font?.FontSize, 16),
                TitleBold = TitleStyle?.Font?.Bold ?? true,
                TitleItalic = TitleStyle?.Font?.Italic ?? false,
                TitleHorizontalAlignment = SafeAlign(TitleStyle?.HorizontalAlignment, "Center"),
                TitleVerticalAlignment = SafeAlign(TitleStyle?.VerticalAlignment, "Center"),
                TitleOuterBorderStyle = TitleStyle?.OuterBorder ?? FormattedBorderStyle.ThickSolid,

                TableHeaderFillHex = NormalizeHex(TableHeaderStyle?.FillHex, "#C9C9C9"),
                TableHeaderFontColorHex = NormalizeHex(TableHeaderStyle?.FontColorHex, "#000000"),
                TableHeaderFontName = SafeFont(TableHeaderStyle?.Font?.FontFamily, "Arial"),
                TableHeaderFontSize = SafeSize(TableHeaderStyle?.Font?.FontSize, 12),
                TableHeaderBold = TableHeaderStyle?.Font?.Bold ?? false,
                TableHeaderItalic = TableHeaderStyle?.Font?.Italic ?? false,
                TableHeaderHorizontalAlignment = SafeAlign(TableHeaderStyle?.HorizontalAlignment, "Center"),
                TableHeaderVerticalAlignment = SafeAlign(TableHeaderStyle?.VerticalAlignment, "Center"),
                HeaderOuterBorderStyle = TableHeaderStyle?.OuterBorder ?? FormattedBorderStyle.ThickSolid,
                HeaderInnerBorderStyle = TableHeaderStyle?.InnerBorder ?? FormattedBorderStyle.ThinSolid,

                GroupRowFillHex = NormalizeHex(FooterStyle?.FillHex, "#FFFFFF"),
                GroupRowFontColorHex = NormalizeHex(FooterStyle?.FontColorHex, "#000000"),
                GroupRowFontName = SafeFont(FooterStyle?.Font?.FontFamily, "Arial"),
                GroupRowFontSize = SafeSize(FooterStyle?.Font?.FontSize, 12),
                GroupRowBold = FooterStyle?.Font?.Bold ?? true,
                GroupRowItalic = FooterStyle?.Font?.Italic ?? false,
                GroupRowHorizontalAlignment = SafeAlign(FooterStyle?.HorizontalAlignment, "Left"),
                GroupRowVerticalAlignment = SafeAlign(FooterStyle?.VerticalAlignment, "Center"),
                GroupOuterBorderStyle = FooterStyle?.OuterBorder ?? FormattedBorderStyle.None,

                EmptyRowFillHex = NormalizeHex(EmptyRowStyle?.FillHex, "#FFFFFF"),
                EmptyRowOuterBorderStyle = EmptyRowStyle?.OuterBorder ?? FormattedBorderStyle.None,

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
                DataOuterBorderStyle = DataRowStyle?.OuterBorder ?? FormattedBorderStyle.ThickSolid,
                DataInnerHorizontalBorderStyle = DataRowStyle?.InnerHorizontalBorder ?? FormattedBorderStyle.ThinSolid,
                DataInnerVerticalBorderStyle = DataRowStyle?.InnerVerticalBorder ?? FormattedBorderStyle.Dashed,

                BorderColorHex = "#000000"
            };
        }

        /// <summary>
        /// A blank value gives the fallback; otherwise the value is trimmed and given a leading #
        /// when it lacks one, so " C9C9C9 " becomes "#C9C9C9". The remaining characters are passed
        /// on as typed.
        /// </summary>
        private static string NormalizeHex(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            var trimmed = value.Trim();
            return trimmed.StartsWith("#", StringComparison.Ordinal)
                ? trimmed
                : "#" + trimmed;
        }

        /// <summary>
        /// Only blanks are replaced; a non-blank family name is trimmed and used as given.
        /// </summary>
        private static string SafeFont(string? value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value)
                ? fallback
                : value.Trim();
        }

        /// <summary>
        /// Alignment text is only trimmed, not matched against a set of names, so any non-blank
        /// string reaches the runtime styles.
        /// </summary>
        private static string SafeAlign(string? value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value)
                ? fallback
                : value.Trim();
        }

        /// <summary>
        /// Zero and negative sizes count as unset, so a title size of 0 becomes 16, while 9.5
        /// passes through.
        /// </summary>
        private static double SafeSize(double? value, double fallback)
        {
            return !value.HasValue || value.Value <= 0 ? fallback : value.Value;
        }
    }
}
