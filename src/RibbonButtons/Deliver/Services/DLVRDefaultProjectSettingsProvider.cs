/*
 * Builds the Deliver project settings that apply when nothing has been saved yet, and fills the
 * gaps in settings that were loaded. Paper formats and the default paper size depend on whether
 * the Revit document looks metric or imperial. MergeMissingDefaults builds a complete default set
 * from the same document and copies from it only the members that are missing or blank. Export
 * styling is carried as a JSON string, so it is merged by deserializing both sides, filling null
 * styles and fonts, and serializing again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal static class DLVRDefaultProjectSettingsProvider
    {
        /// <summary>
        /// Shared by every serialize and deserialize call on the export style payload, so the
        /// stored string and its parsing use the same settings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// A null document gives the metric defaults, because DetermineIsProjectMetric returns true
        /// for it.
        /// </summary>
        public static DLVRProjectSettings CreateDefaultProjectSettings(Document document = null)
        {
            var isMetricProject = DetermineIsProjectMetric(document, out var unitSystemLabel);
            // A metric project gets ISO A4 and A3 with no US formats and a default of A4. Any
            // other project gets Letter, Legal and Tabloid with no ISO formats and a default of
            // Letter.
            DLVRProjectSettings settings = new DLVRProjectSettings
            {
                SchemaVersion = 3,
                AvailablePaperFormats = new DLVRAvailablePaperFormats
                {
                    EnabledIsoFormats = isMetricProject ? new List<string> { "A4", "A3" } : new List<string>(),
                    EnabledUsFormats = isMetricProject ? new List<string>() : new List<string> { "Letter", "Legal", "Tabloid" }
                },
                DefaultPaperFormat = isMetricProject ? "A4" : "Letter",
                ExportFormatSettings = new DLVRExportFormatSettings(),
                SchedulePrintSettings = new Dictionary<string, DLVRSchedulePrintSetting>(StringComparer.Ordinal),
                CompareFormatting = CreateDefaultCompareFormatting()
            };

            // Export styling is stored as serialized JSON, not as an object, and
            // MergeExportFormattingPayload later reads this string back as its fallback.
            settings.FormattedExportStyleSettingsJson = JsonSerializer.Serialize(
                CreateDefaultExportFormatting(),
                JsonOptions);

            // Logs the detected unit label next to the chosen formats, so a wrong paper default
            // can be traced back to the unit check.
            DLVRLogService.Info(
                $"[Deliver][ProjectDefaults] Unit check for '{document?.Title ?? "<no document>"}': " +
                $"unitSystem={unitSystemLabel}, " +
                $"metric={isMetricProject}, " +
                $"isoFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledIsoFormats ?? new List<string>())}], " +
                $"usFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledUsFormats ?? new List<string>())}], " +
                $"defaultPaperFormat='{settings.DefaultPaperFormat}'.");
            return settings;
        }

        public static DeliverFormattedExportStyleSettings CreateDefaultExportFormatting()
        {
            return DLVRDefaultFormattingSettingsProvider.CreateDefaultExportFormatting();
        }

        public static DLVRCompareFormattingSettings CreateDefaultCompareFormatting()
        {
            return DLVRDefaultFormattingSettingsProvider.CreateDefaultCompareFormatting();
        }

        /// <summary>
        /// Mutates and returns the loaded instance, or a new one when it is null. Members that are
        /// present are kept, and only null or blank members are taken from freshly built defaults.
        /// </summary>
        public static DLVRProjectSettings MergeMissingDefaults(DLVRProjectSettings loaded, Document document = null)
        {
            // Defaults are built for the same document, so any missing paper lists follow the
            // document's current unit system.
            DLVRProjectSettings defaults = CreateDefaultProjectSettings(document);
            DLVRProjectSettings settings = loaded ?? new DLVRProjectSettings();

            // The version only moves up. A loaded version of 2 becomes 3, while a loaded 5 stays
            // 5.
            settings.SchemaVersion = Math.Max(settings.SchemaVersion, defaults.SchemaVersion);
            settings.AvailablePaperFormats = settings.AvailablePaperFormats ?? defaults.AvailablePaperFormats;
            // Each list is copied, so changes to the merged settings never reach the defaults
            // object.
            settings.AvailablePaperFormats.EnabledIsoFormats =
                settings.AvailablePaperFormats.EnabledIsoFormats ?? new List<string>(defaults.AvailablePaperFormats.EnabledIsoFormats);
            settings.AvailablePaperFormats.EnabledUsFormats =
                settings.AvailablePaperFormats.EnabledUsFormats ?? new List<string>(defaults.AvailablePaperFormats.EnabledUsFormats);
            // A blank default format is replaced, and a non-blank one is trimmed. For example, "
            // A3 " becomes "A3".
            settings.DefaultPaperFormat = string.IsNullOrWhiteSpace(settings.DefaultPaperFormat)
                ? defaults.DefaultPaperFormat
                : settings.DefaultPaperFormat.Trim();
            settings.ExportFormatSettings = settings.ExportFormatSettings ?? defaults.ExportFormatSettings;
            settings.SchedulePrintSettings = settings.SchedulePrintSettings ??
                                             new Dictionary<string, DLVRSchedulePrintSetting>(StringComparer.Ordinal);
            // Only the top-level compare styles are filled in, and a style that is present is kept
            // as it is.
            settings.CompareFormatting = MergeCompareFormatting(settings.CompareFormatting, defaults.CompareFormatting);
            settings.FormattedExportStyleSettingsJson = MergeExportFormattingPayload(
                settings.FormattedExportStyleSettingsJson,
                defaults.FormattedExportStyleSettingsJson);

            return settings;
        }

        /// <summary>
        /// Returns true for metric. The out label records what decided the result, for logging.
        /// </summary>
        private static bool DetermineIsProjectMetric(Document document, out string unitSystemLabel)
        {
            unitSystemLabel = "metric";
            try
            {
                // With no document there is nothing to inspect, so it returns metric with the
                // label "metric".
                if (document == null)
                {
                    return true;
                }

                var unitSystem = document.DisplayUnitSystem;
                if (unitSystem == UnitSystem.Metric)
                {
                    unitSystemLabel = "metric";
                    return true;
                }

                if (unitSystem == UnitSystem.Imperial)
                {
                    unitSystemLabel = "imperial";
                    return false;
                }

                // This is reached only when DisplayUnitSystem is neither Metric nor Imperial, so
                // the active length unit decides.
                var format = document.GetUnits()?.GetFormatOptions(SpecTypeId.Length);
                var unitTypeId = format?.GetUnitTypeId()?.TypeId ?? string.Empty;
                // These are substring checks, so any length unit id that contains "meter" counts
                // as metric. An id with none of the three words, or an empty one, gives false.
                var looksMetricByLengthUnit =
                    unitTypeId.IndexOf("millimeter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    unitTypeId.IndexOf("centimeter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    unitTypeId.IndexOf("meter", StringComparison.OrdinalIgnoreCase) >= 0;
                // Fallback heuristic: active length unit suggests metric.
                unitSystemLabel = string.IsNullOrWhiteSpace(unitTypeId) ? "unknown" : unitTypeId;
                return looksMetricByLengthUnit;
            }
            catch
            {
                // Any failure while reading units falls back to metric and labels the result
                // "unknown".
                unitSystemLabel = "unknown";
                return true;
            }
        }

        /// <summary>
        /// Keeps every style that was loaded and fills only the null ones from the defaults.
        /// </summary>
        private static DLVRCompareFormattingSettings MergeCompareFormatting(
            DLVRCompareFormattingSettings loaded,
            DLVRCompareFormattingSettings defaults)
        {
            var settings = loaded ?? new DLVRCompareFormattingSettings();
            settings.ChangedCellStyle = settings.ChangedCellStyle ?? defaults.ChangedCellStyle;
            settings.ChangedRowStyle = settings.ChangedRowStyle ?? defaults.ChangedRowStyle;
            settings.AddedRowStyle = settings.AddedRowStyle ?? defaults.AddedRowStyle;
            settings.DeletedRowStyle = settings.DeletedRowStyle ?? defaults.DeletedRowStyle;
            return settings;
        }

        /// <summary>
        /// Returns a JSON string in every case. A blank, unreadable or incomplete payload becomes
        /// the default styling, or is repaired with pieces from it.
        /// </summary>
        private static string MergeExportFormattingPayload(string loadedJson, string defaultJson)
        {
            // The default JSON is parsed outside the try block. A literal "null" payload falls
            // back to CreateDefault.
            var fallback = JsonSerializer.Deserialize<DeliverFormattedExportStyleSettings>(defaultJson, JsonOptions)
                           ?? DeliverFormattedExportStyleSettings.CreateDefault();

            // Nothing was stored, so the whole default styling is written back.
            if (string.IsNullOrWhiteSpace(loadedJson))
            {
                return JsonSerializer.Serialize(fallback, JsonOptions);
            }

            try
            {
                var loaded = JsonSerializer.Deserialize<DeliverFormattedExportStyleSettings>(loadedJson, JsonOptions)
                             ?? DeliverFormattedExportStyleSettings.CreateDefault();

                loaded.TitleStyle = loaded.TitleStyle ?? fallback.TitleStyle;
                loaded.TableHeaderStyle = loaded.TableHeaderStyle ?? fallback.TableHeaderStyle;
                loaded.DataRowStyle = loaded.DataRowStyle ?? fallback.DataRowStyle;
                // Runs before FooterStyle is filled, so a missing group header inherits the loaded
                // footer only when one was saved. If neither was saved, it takes the default group
                // header.
                loaded.GroupHeaderStyle = loaded.GroupHeaderStyle ?? loaded.FooterStyle ?? fallback.GroupHeaderStyle;
                loaded.FooterStyle = loaded.FooterStyle ?? fallback.FooterStyle;
                // Runs after FooterStyle is filled, so a missing table footer takes whichever
                // footer is now set, loaded or default.
                loaded.TableFooterStyle = loaded.TableFooterStyle ?? loaded.FooterStyle ?? fallback.TableFooterStyle;
                loaded.UnknownRowStyle = loaded.UnknownRowStyle ?? fallback.UnknownRowStyle;
                loaded.EmptyRowStyle = loaded.EmptyRowStyle ?? fallback.EmptyRowStyle;

                // Font fill-ins follow the same rules as the styles above. They expect every style
                // to be non-null by this point, and a null here ends in the catch.
                loaded.TitleStyle.Font = loaded.TitleStyle.Font ?? fallback.TitleStyle.Font;
                loaded.TableHeaderStyle.Font = loaded.TableHeaderStyle.Font ?? fallback.TableHeaderStyle.Font;
                loaded.DataRowStyle.Font = loaded.DataRowStyle.Font ?? fallback.DataRowStyle.Font;
                loaded.GroupHeaderStyle.Font = loaded.GroupHeaderStyle.Font ?? loaded.FooterStyle.Font ?? fallback.GroupHeaderStyle.Font;
                loaded.FooterStyle.Font = loaded.FooterStyle.Font ?? fallback.FooterStyle.Font;
                loaded.TableFooterStyle.Font = loaded.TableFooterStyle.Font ?? loaded.FooterStyle.Font ?? fallback.TableFooterStyle.Font;
                loaded.UnknownRowStyle.Font = loaded.UnknownRowStyle.Font ?? fallback.UnknownRowStyle.Font;
                // NormalizeMaxColumnWidth decides the accepted width.
                loaded.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(loaded.MaxColumnWidth);

                return JsonSerializer.Serialize(loaded, JsonOptions);
            }
            catch
            {
                // Malformed JSON, or any exception while merging, drops the loaded styling
                // completely in favour of the default.
                return JsonSerializer.Serialize(fallback, JsonOptions);
            }
        }
    }
}
