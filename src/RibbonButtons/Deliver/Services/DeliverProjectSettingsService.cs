/*
 * Loads, normalizes and saves the Deliver settings stored in a Revit document, both the
 * project-wide record and the per-schedule records, through one repository instance. Both project
 * load paths merge in or create defaults and then run Normalize, which settles the enabled
 * paper-format lists, the default format and the schedule map. ResolveValidFormatOrDefault is the
 * rule used to settle stored and requested formats. The migrating load also moves schedule entries
 * kept in the project record onto the schedules inside one transaction, which the read-only load
 * skips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed class DeliverProjectSettingsService
    {
        /// <summary>
        /// Reads and writes the stored project and schedule records; the load, save, migration and
        /// reset paths all go through this one instance.
        /// </summary>
        private readonly DLVRSettingsRepository _repository = new DLVRSettingsRepository();

        /// <summary>
        /// Loads with legacy migration on, so this call can open a transaction and write to the
        /// document.
        /// </summary>
        public bool TryLoad(Document document, out DLVRProjectSettings settings, out string error)
        {
            return TryLoad(document, allowLegacyMigration: true, out settings, out error);
        }

        /// <summary>
        /// Runs the same load and normalization as TryLoad but skips migration, so the document is
        /// not modified.
        /// </summary>
        public bool TryLoadReadOnly(Document document, out DLVRProjectSettings settings, out string error)
        {
            return TryLoad(document, allowLegacyMigration: false, out settings, out error);
        }

        /// <summary>
        /// The returned flag is the repository's result, but settings is always replaced: stored
        /// settings get missing defaults merged in, and when nothing is stored a fresh default set
        /// is built. Normalize runs before migration because migration resolves legacy formats
        /// against the normalized enabled lists.
        /// </summary>
        private bool TryLoad(Document document, bool allowLegacyMigration, out DLVRProjectSettings settings, out string error)
        {
            bool loaded = _repository.TryLoadProjectSettings(document, out settings, out error, out bool hasStoredProjectSettings);
            settings = hasStoredProjectSettings
                ? DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document)
                : DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);

            Normalize(document, settings);
            if (allowLegacyMigration)
            {
                TryMigrateLegacyScheduleSettings(document, settings);
            }

            return loaded;
        }

        /// <summary>
        /// Merges defaults and normalizes before writing, so the stored payload has the same
        /// cleaned shape that a load would produce.
        /// </summary>
        public bool TrySave(Document document, DLVRProjectSettings settings, out string error)
        {
            settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);
            Normalize(document, settings);
            return _repository.TrySaveProjectSettings(document, settings, out error);
        }

        /// <summary>
        /// Loads through TryLoad, so a pending migration may run first. It then logs one summary
        /// line showing which formatting sections are present, followed by a second line with the
        /// full indented JSON.
        /// </summary>
        public void DumpDeliverProjectSettingsFromExtensibleStorage(Document document)
        {
            if (!TryLoad(document, out DLVRProjectSettings settings, out string error))
            {
                DLVRLogService.Warn("DumpDeliverProjectSettingsFromExtensibleStorage failed to load: " + error);
                return;
            }

            string payloadJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            DeliverFormattedExportStyleSettings exportFormatting = DeliverFormattedExportSettingsStore.GetFromProjectSettings(settings);

            DLVRLogService.Info(
                "DumpDeliverProjectSettingsFromExtensibleStorage | " +
                $"document='{document?.Title}', " +
                $"payloadLength={payloadJson.Length}, " +
                $"hasExportFormatting={exportFormatting != null}, " +
                $"hasCompareFormatting={settings?.CompareFormatting != null}, " +
                $"title={exportFormatting?.TitleStyle != null}, " +
                $"tableHeader={exportFormatting?.TableHeaderStyle != null}, " +
                $"data={exportFormatting?.DataRowStyle != null}, " +
                $"sectionHeader={exportFormatting?.GroupHeaderStyle != null}, " +
                $"sectionFooter={exportFormatting?.FooterStyle != null}, " +
                $"emptyRow={exportFormatting?.EmptyRowStyle != null}");
            DLVRLogService.Info("DumpDeliverProjectSettingsFromExtensibleStorage.Payload | " + payloadJson);
        }

        /// <summary>
        /// Combines the ISO names and then the US names, skipping blanks and trimming the rest.
        /// Duplicates are removed ignoring case, keeping the first spelling. Null settings or null
        /// lists give an empty list rather than an error.
        /// </summary>
        public IReadOnlyList<string> GetEnabledFormats(DLVRProjectSettings settings)
        {
            if (settings == null)
            {
                settings = new DLVRProjectSettings();
            }

            List<string> formats = new List<string>();
            if (settings.AvailablePaperFormats?.EnabledIsoFormats != null)
            {
                formats.AddRange(settings.AvailablePaperFormats.EnabledIsoFormats
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()));
            }

            if (settings.AvailablePaperFormats?.EnabledUsFormats != null)
            {
                formats.AddRange(settings.AvailablePaperFormats.EnabledUsFormats
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()));
            }

            return formats.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Looks up the project-level map by the trimmed id. Keys compare ordinally, so the id must
        /// match case exactly, and a stored null value counts as not found.
        /// </summary>
        public bool TryGetSchedulePrintSetting(DLVRProjectSettings settings, string scheduleUniqueId, out DLVRSchedulePrintSetting value)
        {
            value = null;
            if (settings?.SchedulePrintSettings == null || string.IsNullOrWhiteSpace(scheduleUniqueId))
            {
                return false;
            }

            return settings.SchedulePrintSettings.TryGetValue(scheduleUniqueId.Trim(), out value)
                && value != null;
        }

        /// <summary>
        /// Value is filled with project defaults before any check, so callers get a usable format
        /// and orientation even when false is returned. After a successful schedule load the stored
        /// format is resolved again, and orientation falls back from the schedule to the project to
        /// Landscape.
        /// </summary>
        public bool TryGetSchedulePrintSetting(Document document, ViewSchedule schedule, DLVRProjectSettings projectSettings, out DLVRSchedulePrintSetting value)
        {
            value = new DLVRSchedulePrintSetting
            {
                FormatId = ResolveValidFormatOrDefault(projectSettings, projectSettings?.DefaultPaperFormat),
                Orientation = projectSettings?.DefaultPaperOrientation ?? DLVROrientation.Landscape
            };

            if (document == null || schedule == null)
            {
                return false;
            }

            if (!_repository.TryLoadScheduleSettings(schedule, out DLVRScheduleSettings scheduleSettings, out string error))
            {
                DLVRLogService.Warn($"[Deliver][Storage] Schedule settings load failed for '{schedule?.Name}': {error}");
                return false;
            }

            value.FormatId = ResolveValidFormatOrDefault(projectSettings, scheduleSettings?.SelectedPaperFormat);
            value.Orientation = scheduleSettings?.Orientation ?? projectSettings?.DefaultPaperOrientation ?? DLVROrientation.Landscape;
            return true;
        }

        /// <summary>
        /// Always hands back a non-null settings object; with a null document or schedule it
        /// returns false with an empty error.
        /// </summary>
        public bool TryGetScheduleSettings(Document document, ViewSchedule schedule, out DLVRScheduleSettings settings, out string error)
        {
            settings = new DLVRScheduleSettings();
            error = string.Empty;

            if (document == null || schedule == null)
            {
                return false;
            }

            bool loaded = _repository.TryLoadScheduleSettings(schedule, out settings, out error);
            // A null result from the repository is replaced so callers never need a null check.
            if (settings == null)
            {
                settings = new DLVRScheduleSettings();
            }

            return loaded;
        }

        /// <summary>
        /// Changes only the in-memory map and stores nothing. A blank format takes
        /// DefaultPaperFormat; any other format is trimmed but not checked against the enabled
        /// lists until Normalize runs on the next save or load. An existing entry for the same
        /// trimmed id is overwritten.
        /// </summary>
        public void UpsertSchedulePrintSetting(DLVRProjectSettings settings, string scheduleUniqueId, string formatId, DLVROrientation orientation)
        {
            if (settings == null || string.IsNullOrWhiteSpace(scheduleUniqueId))
            {
                return;
            }

            settings.SchedulePrintSettings ??= new Dictionary<string, DLVRSchedulePrintSetting>(System.StringComparer.Ordinal);
            settings.SchedulePrintSettings[scheduleUniqueId.Trim()] = new DLVRSchedulePrintSetting
            {
                FormatId = string.IsNullOrWhiteSpace(formatId) ? settings.DefaultPaperFormat : formatId.Trim(),
                Orientation = orientation
            };
        }

        public bool TrySaveSchedulePrintSetting(Document document, ViewSchedule schedule, DLVRProjectSettings projectSettings, string formatId, DLVROrientation orientation, bool? compareModeEnabled, DLVRComparisonIntent? comparisonIntent, out string error)
        {
            error = string.Empty;

            if (document == null || schedule == null)
            {
                error = "Document or schedule is null.";
                return false;
            }

            // Builds a fresh record, so properties not set here are written with their
            // DLVRScheduleSettings defaults. The format is resolved first, so the stored
            // SelectedPaperFormat is one of the enabled formats or the final fallback.
            DLVRScheduleSettings settings = new DLVRScheduleSettings
            {
                ScheduleUniqueId = schedule.UniqueId,
                SelectedPaperFormat = ResolveValidFormatOrDefault(projectSettings, formatId),
                Orientation = orientation,
                CompareModeEnabled = compareModeEnabled,
                SelectedComparisonIntent = comparisonIntent
            };

            bool saved = _repository.TrySaveScheduleSettings(document, schedule, settings, out error);
            if (saved)
            {
                DLVRLogService.Info($"[Deliver][Storage] Schedule settings saved: name='{schedule.Name}', uid={schedule.UniqueId}, format='{settings.SelectedPaperFormat}', orientation={settings.Orientation}.");
            }
            else
            {
                DLVRLogService.Warn($"[Deliver][Storage] Schedule settings save failed: name='{schedule?.Name}', uid={schedule?.UniqueId}, error={error}");
            }

            return saved;
        }

        /// <summary>
        /// Tries the trimmed candidate first, then DefaultPaperFormat, then the first enabled
        /// format, and finally "A4". Matching ignores case and returns the spelling from the list.
        /// Example with enabled ["A4","A3"] and default "A4": " a3 " gives "A3", while "Letter"
        /// logs a warning and gives "A4". With no enabled formats nothing can match, so the result
        /// is "A4".
        /// </summary>
        public string ResolveValidFormatOrDefault(DLVRProjectSettings settings, string candidate)
        {
            IReadOnlyList<string> formats = GetEnabledFormats(settings);
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                string match = formats.FirstOrDefault(x => string.Equals(x, candidate.Trim(), System.StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match))
                {
                    return match;
                }

                DLVRLogService.Warn($"Invalid stored paper format '{candidate}'. Falling back to default.");
            }

            if (!string.IsNullOrWhiteSpace(settings?.DefaultPaperFormat))
            {
                string match = formats.FirstOrDefault(x => string.Equals(x, settings.DefaultPaperFormat, System.StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match))
                {
                    return match;
                }
            }

            return formats.FirstOrDefault() ?? "A4";
        }

        /// <summary>
        /// Normalize keeps only the names listed here and drops any other ISO or US name from the
        /// enabled lists. Matching ignores case and surrounding spaces.
        /// </summary>
        private static readonly HashSet<string> KnownIsoFormats = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "A0", "A1", "A2", "A3", "A4", "A5"
        };

        private static readonly HashSet<string> KnownUsFormats = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Letter", "Legal", "Tabloid", "ANSI C", "ANSI D", "ANSI E", "ARCH A", "ARCH B", "ARCH C", "ARCH D", "ARCH E"
        };

        /// <summary>
        /// Expects non-null settings and fills every null section with defaults, including each of
        /// the four compare styles separately. The order matters: the enabled lists must be final
        /// before DefaultPaperFormat is resolved against them, and the default must be settled
        /// before the schedule map, whose entries fall back to it.
        /// </summary>
        private void Normalize(Document document, DLVRProjectSettings settings)
        {
            settings.AvailablePaperFormats ??= new DLVRAvailablePaperFormats();
            settings.CompareFormatting ??= DLVRDefaultFormattingSettingsProvider.CreateDefaultCompareFormatting();
            settings.CompareFormatting.ChangedCellStyle ??= DLVRCompareFormattingDefaults.ChangedCell();
            settings.CompareFormatting.ChangedRowStyle ??= DLVRCompareFormattingDefaults.ChangedRow();
            settings.CompareFormatting.AddedRowStyle ??= DLVRCompareFormattingDefaults.AddedRow();
            settings.CompareFormatting.DeletedRowStyle ??= DLVRCompareFormattingDefaults.DeletedRow();
            settings.ExportFormatSettings ??= new DLVRExportFormatSettings();
            settings.SchedulePrintSettings ??= new Dictionary<string, DLVRSchedulePrintSetting>(System.StringComparer.Ordinal);

            bool isProjectMetric = DetermineIsProjectMetric(document);

            settings.AvailablePaperFormats.EnabledIsoFormats ??= new List<string>();
            settings.AvailablePaperFormats.EnabledUsFormats ??= new List<string>();

            // Seeding by units happens only when both lists are empty, so a project that enabled
            // only US formats keeps them even when its units are metric.
            if (settings.AvailablePaperFormats.EnabledIsoFormats.Count == 0
                && settings.AvailablePaperFormats.EnabledUsFormats.Count == 0)
            {
                if (isProjectMetric)
                {
                    settings.AvailablePaperFormats.EnabledIsoFormats = new List<string> { "A4", "A3" };
                    settings.AvailablePaperFormats.EnabledUsFormats = new List<string>();
                }
                else
                {
                    settings.AvailablePaperFormats.EnabledIsoFormats = new List<string>();
                    settings.AvailablePaperFormats.EnabledUsFormats = new List<string> { "Letter", "Legal", "Tabloid" };
                }

                DLVRLogService.Info("Project paper formats initialized from project units.");
            }

            // Example: [" a4", "A4", "B5"] becomes ["a4"]. The first entry is trimmed and kept
            // with its own casing, the second is a case-insensitive duplicate, and "B5" is not a
            // known name.
            settings.AvailablePaperFormats.EnabledIsoFormats = settings.AvailablePaperFormats.EnabledIsoFormats
                .Where(x => !string.IsNullOrWhiteSpace(x) && KnownIsoFormats.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            settings.AvailablePaperFormats.EnabledUsFormats = settings.AvailablePaperFormats.EnabledUsFormats
                .Where(x => !string.IsNullOrWhiteSpace(x) && KnownUsFormats.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Reached when every stored name was unknown or blank; after this step at least one
            // format is always enabled.
            if (settings.AvailablePaperFormats.EnabledIsoFormats.Count == 0
                && settings.AvailablePaperFormats.EnabledUsFormats.Count == 0)
            {
                settings.AvailablePaperFormats.EnabledIsoFormats = new List<string> { "A4", "A3" };
                DLVRLogService.Warn("No valid project paper formats found. Falling back to A4/A3.");
            }

            settings.DefaultPaperFormat = ResolveValidFormatOrDefault(settings, settings.DefaultPaperFormat);
            NormalizeSchedulePrintSettings(settings);
        }

        /// <summary>
        /// Rebuilds the map instead of editing it: keys are trimmed and blank ones dropped, and
        /// when two keys trim to the same id the later one in enumeration wins. Null values become
        /// new settings objects, and each FormatId is resolved on the value object itself.
        /// </summary>
        private void NormalizeSchedulePrintSettings(DLVRProjectSettings settings)
        {
            var normalized = new Dictionary<string, DLVRSchedulePrintSetting>(System.StringComparer.Ordinal);
            foreach (KeyValuePair<string, DLVRSchedulePrintSetting> pair in settings.SchedulePrintSettings)
            {
                string key = (pair.Key ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                DLVRSchedulePrintSetting value = pair.Value ?? new DLVRSchedulePrintSetting();
                value.FormatId = ResolveValidFormatOrDefault(settings, value.FormatId);
                normalized[key] = value;
            }

            settings.SchedulePrintSettings = normalized;
        }

        /// <summary>
        /// A null document or any exception counts as metric. DisplayUnitSystem decides when it is
        /// Metric or Imperial. Otherwise the length unit's type id is checked: one containing
        /// "millimeter" or "centimeter" is metric, and one containing "meter" is metric only when
        /// it does not also contain "foot".
        /// </summary>
        private static bool DetermineIsProjectMetric(Document document)
        {
            try
            {
                if (document == null)
                {
                    return true;
                }

                var docUnitsSys = document.DisplayUnitSystem;
                if (docUnitsSys == UnitSystem.Metric) return true;
                if (docUnitsSys == UnitSystem.Imperial) return false;

                FormatOptions fmto = document.GetUnits()?.GetFormatOptions(SpecTypeId.Length);
                ForgeTypeId unitTypeId = fmto?.GetUnitTypeId();
                string unitTypeIdStr = unitTypeId?.TypeId ?? string.Empty;

                return unitTypeIdStr.IndexOf("millimeter", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || unitTypeIdStr.IndexOf("centimeter", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (unitTypeIdStr.IndexOf("meter", System.StringComparison.OrdinalIgnoreCase) >= 0 && unitTypeIdStr.IndexOf("foot", System.StringComparison.OrdinalIgnoreCase) < 0);
            }
            catch
            {
                DLVRLogService.Warn("Project unit detection unavailable. Falling back to metric defaults.");
                return true;
            }
        }

        /// <summary>
        /// Runs only when the project record still holds schedule entries. Inside one transaction,
        /// each entry whose key matches a current schedule's UniqueId is written to that schedule
        /// with its format resolved. The project map is then cleared, the timestamp set in
        /// round-trip "o" format, SchemaVersion raised to at least 2 and the project record saved
        /// before commit. Any exception is logged and not rethrown, so the load still returns
        /// normally.
        /// </summary>
        private void TryMigrateLegacyScheduleSettings(Document document, DLVRProjectSettings settings)
        {
            if (document == null || settings?.SchedulePrintSettings == null || settings.SchedulePrintSettings.Count == 0)
            {
                return;
            }

            try
            {
                // Keyed ordinally by UniqueId, matching the ordinal keys of the project map.
                Dictionary<string, ViewSchedule> currentSchedulesById = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.UniqueId))
                    .ToDictionary(x => x.UniqueId, x => x, System.StringComparer.Ordinal);

                int migratedCount = 0;
                using (Transaction tx = new Transaction(document, DLVRTransactionNames.MigrateLegacyScheduleSettings()))
                {
                    tx.Start();
                    foreach (KeyValuePair<string, DLVRSchedulePrintSetting> pair in settings.SchedulePrintSettings)
                    {
                        if (!currentSchedulesById.TryGetValue(pair.Key, out ViewSchedule schedule))
                        {
                            continue;
                        }

                        DLVRSchedulePrintSetting legacy = pair.Value ?? new DLVRSchedulePrintSetting();
                        var scheduleSettings = new DLVRScheduleSettings
                        {
                            ScheduleUniqueId = schedule.UniqueId,
                            SelectedPaperFormat = ResolveValidFormatOrDefault(settings, legacy.FormatId),
                            Orientation = legacy.Orientation
                        };

                        _repository.SaveScheduleWithoutTransaction(schedule, scheduleSettings);
                        migratedCount++;
                    }

                    // Entries with no matching schedule were not copied and are dropped here as
                    // well. The returned settings then carry no schedule entries, so a later load
                    // finds nothing to migrate.
                    settings.SchedulePrintSettings.Clear();
                    settings.UpdatedAtUtc = System.DateTime.UtcNow.ToString("o");
                    settings.SchemaVersion = System.Math.Max(settings.SchemaVersion, 2);
                    _repository.SaveProjectWithoutTransaction(document, settings);
                    tx.Commit();
                }

                if (migratedCount > 0)
                {
                    DLVRLogService.Info($"[Deliver][Storage] Migrated {migratedCount} legacy schedule settings into schedule Extensible Storage.");
                }
            }
            catch (System.Exception ex)
            {
                DLVRLogService.Error("[Deliver][Storage] Legacy schedule settings migration failed.", ex);
            }
        }

        /// <summary>
        /// Delegates entirely to the repository, which decides what is removed.
        /// </summary>
        public bool TryResetAllData(Document document, out string error)
        {
            return _repository.TryResetAllDeliverData(document, out error);
        }
    }
}
