/*
 * Persists Deliver module settings, including per-schedule export preferences, inside the Revit
 * document through Extensible Storage. All settings live as one JSON payload in a single entity of
 * a fixed schema, attached to a DataStorage element that a key field identifies. Loading finds
 * that element, reads the payload and normalizes it. Saving normalizes, serializes and replaces
 * the entity inside a transaction. The schedule preference methods run a full load, change the
 * list in memory, and save the whole payload again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// UpdatedAtUtc is stamped when the object is created. Normalize uses it to choose among
    /// duplicate entries for the same schedule.
    /// </summary>
    public sealed class DLVRScheduleExportPreference
    {
        public string ScheduleUniqueId { get; set; } = string.Empty;
        public string PrintFormat { get; set; } = "A4";
        public DLVROrientation Orientation { get; set; }
        public string UpdatedAtUtc { get; set; } = DateTime.UtcNow.ToString("o");
    }

    /// <summary>
    /// This is the root object that is serialized into the stored payload. Properties without an
    /// initializer start at their type's default value.
    /// </summary>
    public sealed class DLVRModuleSettings
    {
        public int SchemaVersion { get; set; } = 1;
        public string DefaultScheduleGroupingMode { get; set; } = "ABC";
        public string DefaultExportPrintFormat { get; set; } = "A4";
        public DLVROrientation DefaultOrientation { get; set; }
        public DLVRComparisonIntent DefaultComparisonIntent { get; set; }
        public bool AskSnapshotAfterExport { get; set; } = true;
        public List<DLVRScheduleExportPreference> SchedulePreferences { get; set; } = new List<DLVRScheduleExportPreference>();
    }

    /// <summary>
    /// The service holds no instance state. Every call reads from or writes to the document
    /// directly.
    /// </summary>
    public sealed class DLVRModuleSettingsStorageService
    {
        /// <summary>
        /// The field names below must match the ones that GetOrCreateSchema adds, because entity
        /// access looks fields up by these strings.
        /// </summary>
        public const string SchemaName = "AlnoRex_DLVR_ModuleSettings";
        private const string StorageKeyFieldName = "StorageKey";
        private const string PayloadFieldName = "SettingsPayloadJson";
        private const string UpdatedAtUtcFieldName = "UpdatedAtUtc";
        /// <summary>
        /// Written into every saved entity, so FindStorage can recognize this module's DataStorage
        /// element.
        /// </summary>
        private const string StorageKeyValue = "AlnoRexDeliverModuleSettings";
        /// <summary>
        /// Schema.Lookup finds the schema by this GUID. A finished Revit schema cannot change, so
        /// its fields are fixed under this GUID.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("7f2af479-8d7e-4cb1-a5f5-9cbb7a6d7a47");
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Returns true with default settings when there is no document, no storage element, no
        /// valid entity or a blank payload. It returns false only when something throws, for
        /// example on an unparsable payload, and then also gives defaults plus an error message.
        /// </summary>
        public bool TryLoadSettings(Document document, out DLVRModuleSettings settings, out string error)
        {
            settings = new DLVRModuleSettings();
            error = string.Empty;

            if (document == null)
            {
                return true;
            }

            try
            {
                var storage = FindStorage(document);
                if (storage == null)
                {
                    return true;
                }

                // The schema is looked up or built even on a read, because GetEntity needs a
                // Schema instance.
                var schema = GetOrCreateSchema();
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    return true;
                }

                var payload = entity.Get<string>(schema.GetField(PayloadFieldName));
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return true;
                }

                // A "null" payload gives defaults. Normalize then trims text and removes duplicate
                // preferences before the caller sees them.
                settings = JsonSerializer.Deserialize<DLVRModuleSettings>(payload, JsonOptions) ?? new DLVRModuleSettings();
                Normalize(settings);
                return true;
            }
            catch (Exception ex)
            {
                error = $"Deliver settings storage payload is invalid or corrupt: {ex.Message}";
                DLVRLogService.Error("TryLoadSettings failed.", ex);
                settings = new DLVRModuleSettings();
                return false;
            }
        }

        /// <summary>
        /// Saves the whole settings object, replacing whatever was stored before. A null document
        /// fails, and null settings are saved as defaults.
        /// </summary>
        public bool TrySaveSettings(Document document, DLVRModuleSettings settings, string transactionName, out string error)
        {
            error = string.Empty;
            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            if (settings == null)
            {
                settings = new DLVRModuleSettings();
            }

            Normalize(settings);

            try
            {
                var payload = JsonSerializer.Serialize(settings, JsonOptions);
                // Opens its own transaction, so the caller must not already have one open on this
                // document. A blank name uses the shared default name.
                using (var transaction = new Transaction(document, string.IsNullOrWhiteSpace(transactionName)
                           ? DLVRTransactionNames.SaveModuleSettings()
                           : transactionName))
                {
                    transaction.Start();
                    // Runs inside the transaction, because creating a DataStorage element modifies
                    // the document.
                    var storage = GetOrCreateStorage(document);
                    var schema = GetOrCreateSchema();
                    // A new entity is built with all three fields, so SetEntity replaces the
                    // previous entity on that element.
                    var entity = new Entity(schema);
                    entity.Set(schema.GetField(StorageKeyFieldName), StorageKeyValue);
                    entity.Set(schema.GetField(PayloadFieldName), payload);
                    entity.Set(schema.GetField(UpdatedAtUtcFieldName), DateTime.UtcNow.ToString("o"));
                    storage.SetEntity(entity);
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("Persisting Deliver settings payload failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// A blank id gives success with a null preference. A load failure passes the load error
        /// on.
        /// </summary>
        public bool TryGetSchedulePreference(Document document, string scheduleUniqueId, out DLVRScheduleExportPreference preference, out string error)
        {
            preference = null;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(scheduleUniqueId))
            {
                return true;
            }

            if (!TryLoadSettings(document, out var settings, out error))
            {
                return false;
            }

            // The input id is trimmed, while stored ids were already trimmed by Normalize. The
            // match is exact and case-sensitive.
            preference = settings.SchedulePreferences.FirstOrDefault(item =>
                string.Equals(item?.ScheduleUniqueId ?? string.Empty, scheduleUniqueId.Trim(), StringComparison.Ordinal));
            return true;
        }

        /// <summary>
        /// Inserts or updates one schedule's preference, then saves the entire settings payload in
        /// its own transaction.
        /// </summary>
        public bool TryUpsertSchedulePreference(
            Document document,
            string scheduleUniqueId,
            string printFormat,
            DLVROrientation orientation,
            out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(scheduleUniqueId))
            {
                error = "Schedule unique id is empty.";
                return false;
            }

            if (!TryLoadSettings(document, out var settings, out error))
            {
                return false;
            }

            var normalizedId = scheduleUniqueId.Trim();
            // A blank format is stored as "A4".
            var normalizedFormat = string.IsNullOrWhiteSpace(printFormat) ? "A4" : printFormat.Trim();
            var preference = settings.SchedulePreferences.FirstOrDefault(item =>
                string.Equals(item?.ScheduleUniqueId ?? string.Empty, normalizedId, StringComparison.Ordinal));
            if (preference == null)
            {
                preference = new DLVRScheduleExportPreference
                {
                    ScheduleUniqueId = normalizedId
                };
                settings.SchedulePreferences.Add(preference);
            }

            preference.PrintFormat = normalizedFormat;
            preference.Orientation = orientation;
            preference.UpdatedAtUtc = DateTime.UtcNow.ToString("o");
            // Every upsert rewrites the full payload, including all other schedules' preferences.
            return TrySaveSettings(document, settings, "AlnoRex Deliver - Save Schedule Export Preference", out error);
        }

        /// <summary>
        /// Called on both load and save, so stored data stays trimmed, free of blanks and free of
        /// duplicate schedule ids.
        /// </summary>
        private static void Normalize(DLVRModuleSettings settings)
        {
            if (settings == null)
            {
                settings = new DLVRModuleSettings();
            }

            settings.DefaultScheduleGroupingMode = string.IsNullOrWhiteSpace(settings.DefaultScheduleGroupingMode)
                ? "ABC"
                : settings.DefaultScheduleGroupingMode.Trim();
            settings.DefaultExportPrintFormat = string.IsNullOrWhiteSpace(settings.DefaultExportPrintFormat)
                ? "A4"
                : settings.DefaultExportPrintFormat.Trim();
            settings.SchedulePreferences = settings.SchedulePreferences ?? new List<DLVRScheduleExportPreference>();
            // Drops null entries and entries without an id, then groups the rest by trimmed id
            // with ordinal comparison, so " X" and "X" merge into one entry.
            settings.SchedulePreferences = settings.SchedulePreferences
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ScheduleUniqueId))
                .GroupBy(item => item.ScheduleUniqueId.Trim(), StringComparer.Ordinal)
                .Select(group =>
                {
                    // Compares the timestamps as strings. UTC round-trip "o" strings sort in time
                    // order, a null timestamp sorts as empty and loses, and on a tie the earlier
                    // list entry wins.
                    var preference = group.OrderByDescending(item => item.UpdatedAtUtc ?? string.Empty).First();
                    preference.ScheduleUniqueId = preference.ScheduleUniqueId.Trim();
                    preference.PrintFormat = string.IsNullOrWhiteSpace(preference.PrintFormat) ? "A4" : preference.PrintFormat.Trim();
                    preference.UpdatedAtUtc = string.IsNullOrWhiteSpace(preference.UpdatedAtUtc)
                        ? DateTime.UtcNow.ToString("o")
                        : preference.UpdatedAtUtc;
                    return preference;
                })
                .ToList();
        }

        /// <summary>
        /// Scans every DataStorage element in the document and returns the first one whose entity
        /// carries the module key. It returns null when there is none.
        /// </summary>
        private static DataStorage FindStorage(Document document)
        {
            var schema = GetOrCreateSchema();
            var field = schema.GetField(StorageKeyFieldName);
            foreach (var storage in new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    continue;
                }

                // Reading the key field can throw on a malformed entity. That element is skipped
                // so the scan can go on.
                try
                {
                    if (string.Equals(entity.Get<string>(field), StorageKeyValue, StringComparison.Ordinal))
                    {
                        return storage;
                    }
                }
                catch
                {
                    // Ignore malformed entities and continue scanning.
                }
            }

            return null;
        }

        private static DataStorage GetOrCreateStorage(Document document)
        {
            // Reuses the existing element so saves do not pile up new ones. It must be called
            // inside an open transaction.
            return FindStorage(document) ?? DataStorage.Create(document);
        }

        private static Schema GetOrCreateSchema()
        {
            // The schema is looked up first, because a schema with this GUID can be registered
            // only once per session.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Read and write access are both set to Application level, which in Revit's Extensible
            // Storage limits them to the add-in application that created the schema.
            builder.SetReadAccessLevel(AccessLevel.Application);
            builder.SetWriteAccessLevel(AccessLevel.Application);
            builder.AddSimpleField(StorageKeyFieldName, typeof(string));
            builder.AddSimpleField(PayloadFieldName, typeof(string));
            builder.AddSimpleField(UpdatedAtUtcFieldName, typeof(string));
            return builder.Finish();
        }
    }
}
