/*
 * Persists one project-wide settings object in a Revit document by serializing it to JSON and
 * storing it in a string field of an extensible-storage entity on a DataStorage element. Loading
 * finds the DataStorage whose entity carries a fixed key, reads the JSON and fills missing parts
 * through Normalize. A missing element, empty payload or null document yields provider defaults,
 * while a thrown exception yields defaults plus an error message. Saving normalizes the settings,
 * stamps a UTC time and writes a fresh entity inside a Revit transaction, reusing the keyed
 * DataStorage when one exists. Load and save both get the schema by GUID, building it on first
 * use, so they share one field layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlnoRex.RibbonButtons.Deliver.Models;
using System.Text.Json;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed class DLVRProjectSettingsStorageService
    {
        public const string SchemaName = "AlnoRex_DLVR_ProjectSettings";
        /// <summary>
        /// Schema.Lookup finds the schema by this GUID. A registered schema keeps the fields it was
        /// built with, so renaming a field constant below without a new GUID leaves GetField with
        /// nothing to find.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("3c8f1d24-a7b5-4e9f-b3c0-1f2e4a8d6c73");
        private const string StorageKeyFieldName = "StorageKey";
        private const string PayloadFieldName = "ProjectSettingsJson";
        private const string UpdatedAtUtcFieldName = "UpdatedAtUtc";
        /// <summary>
        /// Written into the key field on every save. FindStorage accepts a DataStorage only when
        /// its entity holds exactly this string, compared ordinally.
        /// </summary>
        private const string StorageKeyValue = "AlnoRexDeliverProjectSettings";

        /// <summary>
        /// Shared by the payload and the nested default export style, so both are written compactly
        /// with the same options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Returns true with defaults for a null document, no keyed storage, an invalid entity or a
        /// blank payload. Returns false only when reading or deserializing throws; settings is then
        /// reset to defaults and error carries the message.
        /// </summary>
        public bool TryLoadSettings(Document document, out DLVRProjectSettings settings, out string error)
        {
            // Assigned before any check so that every early return hands back defaults.
            settings = CreateDefault(document);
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
                    DLVRLogService.Info("DLVRProjectSettings: no storage entity found, using defaults.");
                    return true;
                }

                // May build and register the schema if it is not yet known in this session.
                var schema = GetOrCreateSchema();
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    DLVRLogService.Info("DLVRProjectSettings: storage entity invalid, using defaults.");
                    return true;
                }

                var json = entity.Get<string>(schema.GetField(PayloadFieldName));
                if (string.IsNullOrWhiteSpace(json))
                {
                    return true;
                }

                // A JSON literal null deserializes to null and falls back to defaults. Normalize
                // then fills any null sub-objects left by older or partial payloads.
                settings = JsonSerializer.Deserialize<DLVRProjectSettings>(json, JsonOptions) ?? CreateDefault(document);
                Normalize(document, settings);
                DLVRLogService.Info(
                    $"DLVRProjectSettings loaded: isoFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledIsoFormats ?? new List<string>())}], usFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledUsFormats ?? new List<string>())}]");
                return true;
            }
            catch (Exception ex)
            {
                error = "Deliver project settings storage payload is invalid or corrupt: " + ex.Message;
                DLVRLogService.Error("DLVRProjectSettings: TryLoadSettings failed, using defaults.", ex);
                settings = CreateDefault(document);
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the document when document is null, while a null settings
        /// is replaced by defaults and saved. The passed object is changed in place: Normalize
        /// fills gaps and UpdatedAtUtc is overwritten, so the stamp ends up both inside the JSON
        /// and in its own field.
        /// </summary>
        public bool TrySaveSettings(Document document, DLVRProjectSettings settings, out string error)
        {
            error = string.Empty;
            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            if (settings == null)
            {
                settings = CreateDefault(document);
            }

            Normalize(document, settings);
            // The "o" format gives an ISO 8601 round-trip string, which ends in Z for a UTC time.
            settings.UpdatedAtUtc = DateTime.UtcNow.ToString("o");

            try
            {
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                // Revit allows entity writes only inside an open transaction. If any step throws,
                // the uncommitted transaction is disposed and rolled back.
                using (var transaction = new Transaction(document, DLVRTransactionNames.SaveProjectSettings()))
                {
                    transaction.Start();
                    // Reusing the keyed element makes repeated saves overwrite one DataStorage, so
                    // only the first save creates one.
                    var storage = GetOrCreateStorage(document);
                    var schema = GetOrCreateSchema();
                    // SetEntity replaces any existing entity of this schema on the element, and
                    // all three fields are set each time.
                    var entity = new Entity(schema);
                    entity.Set(schema.GetField(StorageKeyFieldName), StorageKeyValue);
                    entity.Set(schema.GetField(PayloadFieldName), json);
                    entity.Set(schema.GetField(UpdatedAtUtcFieldName), settings.UpdatedAtUtc);
                    storage.SetEntity(entity);
                    transaction.Commit();
                }
                DLVRLogService.Info(
                    $"DLVRProjectSettings saved: isoFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledIsoFormats ?? new List<string>())}], usFormats=[{string.Join(",", settings.AvailablePaperFormats?.EnabledUsFormats ?? new List<string>())}]");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("DLVRProjectSettings: TrySaveSettings failed.", ex);
                return false;
            }
        }

        private static DLVRProjectSettings CreateDefault(Document document)
        {
            return DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);
        }

        /// <summary>
        /// Replaces every null part of settings with a default and trims the default paper format,
        /// so callers can use these members without null checks. Non-null lists and styles are kept
        /// as they are.
        /// </summary>
        private static void Normalize(Document document, DLVRProjectSettings settings)
        {
            var defaults = DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);
            
            // Migrate old AvailablePaperFormats if null
            if (settings.AvailablePaperFormats == null)
            {
                settings.AvailablePaperFormats = new AlnoRex.RibbonButtons.Deliver.Models.DLVRAvailablePaperFormats();
            }

            if (settings.AvailablePaperFormats.EnabledIsoFormats == null)
            {
                // Copied into a new list so settings doesn't share the list instance with the
                // defaults object.
                settings.AvailablePaperFormats.EnabledIsoFormats = new List<string>(defaults.AvailablePaperFormats.EnabledIsoFormats);
            }
            if (settings.AvailablePaperFormats.EnabledUsFormats == null)
            {
                settings.AvailablePaperFormats.EnabledUsFormats = new List<string>(defaults.AvailablePaperFormats.EnabledUsFormats);
            }

            // Blank or whitespace-only values become the provider default; otherwise surrounding
            // spaces are removed, e.g. " A1 " becomes "A1".
            settings.DefaultPaperFormat = string.IsNullOrWhiteSpace(settings.DefaultPaperFormat)
                ? defaults.DefaultPaperFormat
                : settings.DefaultPaperFormat.Trim();
            // Raises lower stored versions to 2 and keeps higher ones, e.g. 1 becomes 2 and 3
            // stays 3.
            settings.SchemaVersion = Math.Max(settings.SchemaVersion, 2); // schema version 2

            if (settings.ExportFormatSettings == null)
            {
                settings.ExportFormatSettings = new AlnoRex.RibbonButtons.Deliver.Models.DLVRExportFormatSettings();
            }

            if (settings.SchedulePrintSettings == null)
            {
                // Ordinal keys make names that differ only in case count as distinct entries.
                settings.SchedulePrintSettings = new Dictionary<string, AlnoRex.RibbonButtons.Deliver.Models.DLVRSchedulePrintSetting>(StringComparer.Ordinal);
            }

            if (settings.CompareFormatting == null)
            {
                settings.CompareFormatting = DLVRDefaultFormattingSettingsProvider.CreateDefaultCompareFormatting();
            }
            
            // Checked apart from the null check above, because a deserialized object can be
            // present with only some of its styles missing.
            if (settings.CompareFormatting.ChangedCellStyle == null)
            {
                settings.CompareFormatting.ChangedCellStyle = AlnoRex.RibbonButtons.Deliver.Models.DLVRCompareFormattingDefaults.ChangedCell();
            }
            if (settings.CompareFormatting.ChangedRowStyle == null)
            {
                settings.CompareFormatting.ChangedRowStyle = AlnoRex.RibbonButtons.Deliver.Models.DLVRCompareFormattingDefaults.ChangedRow();
            }
            if (settings.CompareFormatting.AddedRowStyle == null)
            {
                settings.CompareFormatting.AddedRowStyle = AlnoRex.RibbonButtons.Deliver.Models.DLVRCompareFormattingDefaults.AddedRow();
            }
            if (settings.CompareFormatting.DeletedRowStyle == null)
            {
                settings.CompareFormatting.DeletedRowStyle = AlnoRex.RibbonButtons.Deliver.Models.DLVRCompareFormattingDefaults.DeletedRow();
            }

            // Ensure formatted export style default
            if (string.IsNullOrWhiteSpace(settings.FormattedExportStyleSettingsJson))
            {
                // Serialized to a JSON string that is itself stored inside the JSON payload.
                var scheduleDefaults = DLVRDefaultFormattingSettingsProvider.CreateDefaultExportFormatting();
                settings.FormattedExportStyleSettingsJson = JsonSerializer.Serialize(scheduleDefaults, JsonOptions);
            }
        }

        /// <summary>
        /// Scans every DataStorage in the document and returns the first whose entity of this
        /// schema holds the expected key. Elements with no entity, an invalid one, or a key read
        /// that throws are skipped. Returns null when none matches, and if several match, the
        /// collector's order decides.
        /// </summary>
        private static DataStorage FindStorage(Document document)
        {
            var schema = GetOrCreateSchema();
            var field = schema.GetField(StorageKeyFieldName);
            foreach (var storage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    continue;
                }

                try
                {
                    if (string.Equals(entity.Get<string>(field), StorageKeyValue, StringComparison.Ordinal))
                    {
                        return storage;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Creating a DataStorage changes the document, so this runs inside the save transaction.
        /// </summary>
        private static DataStorage GetOrCreateStorage(Document document)
        {
            return FindStorage(document) ?? DataStorage.Create(document);
        }

        /// <summary>
        /// Returns a schema already registered in the session, for example from an earlier call or
        /// an opened document. Otherwise it builds one with three string fields and public read and
        /// write access.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
            {
                return existing;
            }

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(StorageKeyFieldName, typeof(string));
            builder.AddSimpleField(PayloadFieldName, typeof(string));
            builder.AddSimpleField(UpdatedAtUtcFieldName, typeof(string));
            return builder.Finish();
        }
    }
}
