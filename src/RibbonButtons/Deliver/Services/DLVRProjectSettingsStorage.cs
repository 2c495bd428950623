/*
 * Persists one project-wide settings object as compact JSON inside an extensible-storage entity on
 * a DataStorage element, found by a fixed StorageKey string. TryLoad tries sources in a fixed
 * order: the current-schema DataStorage, then a legacy DataStorage schema, then a legacy schema on
 * ProjectInformation, and finally defaults. Every successful path runs MergeMissingDefaults before
 * returning. Saving merges defaults, stamps a UTC time, serializes, and replaces the entity on an
 * existing or new DataStorage, either inside its own transaction (TrySave) or inside the caller's.
 * TryDeleteWithoutTransaction removes every DataStorage that carries the current schema, and loads
 * and saves each write one diagnostic log line.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlnoRex.RibbonButtons.Deliver.Models;
using SchemaClass = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal sealed class DLVRProjectSettingsStorage
    {
        /// <summary>
        /// Shared by every serialize and deserialize call here, so payloads are written without
        /// indentation and read back with the same settings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions
            {
                WriteIndented = false
            };

        /// <summary>
        /// Same as the four-argument overload, but the caller cannot tell stored settings from
        /// defaults.
        /// </summary>
        public bool TryLoad(
            Document document,
            out DLVRProjectSettings settings,
            out string error)
        {
            return TryLoad(document, out settings, out error, out _);
        }

        /// <summary>
        /// Returns true on every path that does not throw, including a null document, and false
        /// only when an exception reaches the catch. hasPersistedSettings is true only when a
        /// non-blank payload came from one of the three stores.
        /// </summary>
        public bool TryLoad(
            Document document,
            out DLVRProjectSettings settings,
            out string error,
            out bool hasPersistedSettings)
        {
            // Assigned first so every early return already has defaults in the out values;
            // CreateDefaultProjectSettings is called even when document is null.
            settings = DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);
            error = string.Empty;
            hasPersistedSettings = false;

            try
            {
                // A missing document counts as success with defaults, unlike TrySave, which fails
                // on null.
                if (document == null)
                    return true;

                // Loading can register the schema in the session as a side effect of
                // GetOrCreateSchema.
                var schema = GetOrCreateSchema();

                var storage =
                    FindStorage(document, schema);

                // FindStorage only returns elements whose entity under this schema is valid and
                // whose StorageKey matches.
                if (storage != null)
                {
                    var projectEntity = storage.GetEntity(schema);

                    if (projectEntity.IsValid())
                    {
                        var payload = TryGetString(projectEntity, schema.GetField("PayloadJson"));

                        if (!string.IsNullOrWhiteSpace(payload))
                        {
                            hasPersistedSettings = true;
                            // A payload of the JSON literal null deserializes to null, so defaults
                            // are used instead.
                            settings = JsonSerializer
                                           .Deserialize<DLVRProjectSettings>(payload, JsonOptions)
                                       ?? DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);
                            // Fills properties that an older payload did not contain.
                            settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);

                            LogLoad(document, storage, schema, projectEntity, payload, settings, "ExtensibleStorage");

                            return true;
                        }

                        // A valid entity with a blank payload ends the search: the legacy stores
                        // are not consulted and hasPersistedSettings stays false.
                        settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);
                        LogLoad(document, storage, schema, projectEntity, payload, settings, "Defaults");
                        return true;
                    }
                }

                // The legacy DataStorage schema is checked before the legacy ProjectInformation
                // schema. Nothing is written back here, so the document only moves to the current
                // schema the next time settings are saved.
                if (TryLoadLegacyDataStorage(document, out settings))
                {
                    hasPersistedSettings = true;
                    settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(
                        settings,
                        document);
                    // No current-schema storage or entity exists on this path, so the log passes
                    // nulls and uses FormattedExportStyleSettingsJson as the payload it reports.
                    LogLoad(document, null, schema, null, settings?.FormattedExportStyleSettingsJson, settings, "Migrated");
                    return true;
                }

                if (TryLoadLegacyProjectInfo(document, out settings))
                {
                    hasPersistedSettings = true;
                    settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);
                    LogLoad(document, null, schema, null, settings?.FormattedExportStyleSettingsJson, settings, "Migrated");
                    return true;
                }

                // Reached when no store produced settings; the log records source Defaults with no
                // payload.
                settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);
                LogLoad(document, null, schema, null, null, settings, "Defaults");
                return true;
            }
            catch (Exception ex)
            {
                // Any partially loaded value is discarded in favour of fresh defaults, and the
                // exception message is returned to the caller.
                settings = DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(document);
                error = ex.Message;

                DLVRLogService.Error(
                    "[Deliver][Storage] Project settings load failed, using defaults.",
                    ex);

                return false;
            }
        }

        /// <summary>
        /// Fails with a message when document is null. Otherwise it writes inside a single
        /// transaction and logs only after the commit succeeds.
        /// </summary>
        public bool TrySave(
            Document document,
            DLVRProjectSettings settings,
            out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is not available.";
                return false;
            }

            try
            {
                // If SaveWithoutTransaction throws, Commit is never reached, and disposing an
                // uncommitted Revit transaction rolls back the new DataStorage and entity.
                using (var transaction = new Transaction(
                           document,
                           DLVRTransactionNames.SaveProjectSettings()))
                {
                    transaction.Start();

                    // The private overload hands back the storage, schema, entity and payload it
                    // used so LogSave can report them.
                    SaveWithoutTransaction(
                        document,
                        settings,
                        out var storage,
                        out var schema,
                        out var entity,
                        out var payload);

                    transaction.Commit();
                    LogSave(document, storage, schema, entity, payload, settings, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;

                DLVRLogService.Error(
                    "[Deliver][Storage] Project settings save failed.",
                    ex);

                return false;
            }
        }

        // Writes without opening a transaction. Callers are responsible for wrapping this in an enclosing
        // transaction so that side-effect tasks (parameter binding, workset creation, etc.) and persistence
        // commit atomically together.
        public void SaveWithoutTransaction(
            Document document,
            DLVRProjectSettings settings)
        {
            // The diagnostic out values are discarded because this overload does not log.
            SaveWithoutTransaction(document, settings, out _, out _, out _, out _);
        }

        /// <summary>
        /// Builds a complete entity from scratch and replaces the one already on the storage
        /// element, so no field from the old stored entity survives. It needs an open transaction,
        /// because DataStorage.Create and SetEntity modify the document.
        /// </summary>
        private void SaveWithoutTransaction(
            Document document,
            DLVRProjectSettings settings,
            out DataStorage storage,
            out SchemaClass schema,
            out Entity entity,
            out string payload)
        {
            // The merge runs before the timestamp is set so the stamp lands on the object that is
            // serialized.
            settings = DLVRDefaultProjectSettingsProvider.MergeMissingDefaults(settings, document);

            // The "o" round-trip format keeps the UTC offset and full precision; the same string
            // goes into both the JSON and the UpdatedAtUtc field.
            settings.UpdatedAtUtc =
                DateTime.UtcNow.ToString("o");

            schema = GetOrCreateSchema();

            // Reuses the DataStorage that FindStorage matches by key, or creates a new element
            // when none matches.
            storage = GetOrCreateStorage(document, schema);

            payload = JsonSerializer.Serialize(
                settings,
                JsonOptions);

            entity = new Entity(schema);

            // This literal must equal the one FindStorage compares against; if only one of them
            // changes, saved settings are no longer found on load.
            entity.Set(
                schema.GetField("StorageKey"),
                "AlnoRex.Deliver.ProjectSettings");

            entity.Set(
                schema.GetField("Product"),
                "AlnoRex.Deliver");

            // Version holds settings.SchemaVersion, while DataVersion is fixed at 1 for this
            // entity layout.
            entity.Set(
                schema.GetField("Version"),
                settings.SchemaVersion);

            entity.Set(
                schema.GetField("DataVersion"),
                1);

            entity.Set(
                schema.GetField("PayloadJson"),
                payload);

            entity.Set(
                schema.GetField("UpdatedAtUtc"),
                settings.UpdatedAtUtc);

            storage.SetEntity(entity);
        }

        /// <summary>
        /// Returns the schema already registered under ProjectSchemaGuid, or builds it. Revit
        /// schemas cannot change after they are registered, so altering the field list needs a new
        /// GUID. Every GetField name used in this class must appear here, because GetField returns
        /// null for an unknown name and Set then fails.
        /// </summary>
        private static SchemaClass GetOrCreateSchema()
        {
            var existing =
                SchemaClass.Lookup(
                    DLVRStorageSchema.ProjectSchemaGuid);

            if (existing != null)
                return existing;

            var builder =
                new SchemaBuilder(
                    DLVRStorageSchema.ProjectSchemaGuid);

            builder.SetSchemaName("AlnoRexDeliverProjectSettings");

            // Public read and write levels let any add-in read and change these entities.
            builder.SetReadAccessLevel(
                AccessLevel.Public);

            builder.SetWriteAccessLevel(
                AccessLevel.Public);

            builder.AddSimpleField(
                "StorageKey",
                typeof(string));

            builder.AddSimpleField(
                "Product",
                typeof(string));

            builder.AddSimpleField(
                "Version",
                typeof(int));

            builder.AddSimpleField(
                "DataVersion",
                typeof(int));

            builder.AddSimpleField(
                "PayloadJson",
                typeof(string));

            builder.AddSimpleField(
                "UpdatedAtUtc",
                typeof(string));

            DLVRLogService.Info("[Deliver][Storage] Created project settings schema.");

            return builder.Finish();
        }

        /// <summary>
        /// Scans every DataStorage in the document and returns the first one whose entity under
        /// this schema is valid and carries the key, compared ordinally. It returns null when none
        /// matches. If several match, the collector's order decides which one wins.
        /// </summary>
        private static DataStorage FindStorage(
            Document document,
            SchemaClass schema)
        {
            var storageKeyField = schema.GetField("StorageKey");

            foreach (var storage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                var entity =
                    storage.GetEntity(schema);

                if (!entity.IsValid())
                    continue;

                var storageKey = TryGetString(entity, storageKeyField);

                if (string.Equals(
                        storageKey,
                        "AlnoRex.Deliver.ProjectSettings",
                        StringComparison.Ordinal))
                {
                    return storage;
                }
            }

            return null;
        }

        private static DataStorage GetOrCreateStorage(
            Document document,
            SchemaClass schema)
        {
            var existing =
                FindStorage(
                    document,
                    schema);

            // Creating a DataStorage needs an open transaction, which SaveWithoutTransaction's
            // callers provide.
            return existing ?? DataStorage.Create(document);
        }

        /// <summary>
        /// Reads a payload stored on the ProjectInformation element under the legacy schema. It
        /// returns false when there is no ProjectInformation, the schema is not registered, the
        /// entity is invalid, the payload is blank, the JSON is null, or any exception occurs.
        /// </summary>
        private static bool TryLoadLegacyProjectInfo(
            Document document,
            out DLVRProjectSettings settings)
        {
            settings = null;

            try
            {
                if (document?.ProjectInformation == null)
                    return false;

                var schema =
                    SchemaClass.Lookup(
                        DLVRStorageSchema.LegacyProjectInfoSchemaGuid);

                if (schema == null)
                    return false;

                var entity =
                    document.ProjectInformation.GetEntity(schema);

                if (!entity.IsValid())
                    return false;

                var field =
                    schema.GetField("PayloadJson");

                var payload = TryGetString(entity, field);

                if (string.IsNullOrWhiteSpace(payload))
                    return false;

                settings = JsonSerializer
                    .Deserialize<DLVRProjectSettings>(
                        payload,
                        JsonOptions);

                return settings != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for the legacy DataStorage whose StorageKey, compared ordinally, equals a key that
        /// differs from the current one. The first matching element decides the result: a blank
        /// payload returns false without checking further elements. document is not null-checked
        /// here; TryLoad has already returned on null.
        /// </summary>
        private static bool TryLoadLegacyDataStorage(
            Document document,
            out DLVRProjectSettings settings)
        {
            settings = null;

            try
            {
                var legacySchema = SchemaClass.Lookup(
                    DLVRStorageSchema.LegacyDataStorageSchemaGuid);

                if (legacySchema == null)
                    return false;

                var keyField = legacySchema.GetField("StorageKey");
                var payloadField = legacySchema.GetField("ProjectSettingsJson");

                // Both fields must exist in the legacy schema, or nothing can be read.
                if (keyField == null || payloadField == null)
                    return false;

                foreach (var storage in new FilteredElementCollector(document)
                             .OfClass(typeof(DataStorage))
                             .Cast<DataStorage>())
                {
                    var entity = storage.GetEntity(legacySchema);
                    if (!entity.IsValid())
                        continue;

                    var key = TryGetString(entity, keyField);
                    if (!string.Equals(
                            key,
                            "AlnoRexDeliverProjectSettings",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var payload = TryGetString(entity, payloadField);
                    if (string.IsNullOrWhiteSpace(payload))
                        return false;

                    settings = JsonSerializer
                        .Deserialize<DLVRProjectSettings>(
                            payload,
                            JsonOptions);

                    return settings != null;
                }
            }
            catch
            {
                // Ignore legacy migration failures and fall back to defaults.
            }

            return false;
        }

        /// <summary>
        /// Maps a null field, a null value and any read failure, such as a field whose type is not
        /// string, to the empty string. Callers therefore treat unreadable data the same as absent
        /// data.
        /// </summary>
        private static string TryGetString(
            Entity entity,
            Field field)
        {
            try
            {
                return field == null
                    ? string.Empty
                    : entity.Get<string>(field) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Summarizes the title style for the log. For example, a fill of #FFFFFF with Arial at
        /// size 11 gives "fill=#FFFFFF,font=Arial,11", and null members print as empty.
        /// </summary>
        private static string BuildStyleSummary(DeliverFormattedExportStyleSettings style)
        {
            if (style == null)
                return "missing";

            return $"fill={style.TitleStyle?.FillHex}," +
                   $"font={style.TitleStyle?.Font?.FontFamily},{style.TitleStyle?.Font?.FontSize}";
        }

        /// <summary>
        /// Deletes every DataStorage with a valid entity under the current schema, whatever its
        /// StorageKey. Legacy-schema storage and the ProjectInformation entity are left in place.
        /// If the schema is not registered, there is nothing to delete and the method returns true.
        /// The caller must hold an open transaction.
        /// </summary>
        public bool TryDeleteWithoutTransaction(Document document, out string error)
        {
            error = string.Empty;
            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            try
            {
                var schema = SchemaClass.Lookup(DLVRStorageSchema.ProjectSchemaGuid);
                if (schema != null)
                {
                    // The ids are collected into a list before any deletion, so the collector is
                    // not enumerated while elements are being removed.
                    var ids = new FilteredElementCollector(document)
                        .OfClass(typeof(DataStorage))
                        .Cast<DataStorage>()
                        .Where(s => s.GetEntity(schema).IsValid())
                        .Select(s => s.Id)
                        .ToList();

                    foreach (var id in ids)
                        document.Delete(id);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("[Deliver][Storage] Project settings delete failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one Info line for the load. Every value is null-guarded so logging cannot throw:
        /// a missing storage prints "none", a missing entity prints false, and a missing version
        /// prints 0. source tells which TryLoad branch produced the settings.
        /// </summary>
        private static void LogLoad(
            Document document,
            DataStorage storage,
            SchemaClass schema,
            Entity entity,
            string payload,
            DLVRProjectSettings settings,
            string source)
        {
            var format = DeliverFormattedExportSettingsStore.GetFromProjectSettings(settings);
            DLVRLogService.Info(
                "DeliverProjectSettingsLoad | document='" + document?.Title + "', " +
                $"schemaGuid={schema?.GUID}, " +
                $"dataStorageId={(storage != null ? storage.Id.Value.ToString() : "none")}, " +
                $"entityValid={entity?.IsValid() ?? false}, " +
                $"payloadExists={!string.IsNullOrWhiteSpace(payload)}, " +
                $"settingsVersion={settings?.SchemaVersion ?? 0}, " +
                $"exportFormattingExists={format != null}, " +
                $"compareFormattingExists={settings?.CompareFormatting != null}, " +
                $"titleStyle='{BuildStyleSummary(format)}', " +
                $"headerStyle='fill={format?.TableHeaderStyle?.FillHex}', " +
                $"dataStyle='fill={format?.DataRowStyle?.NormalFillHex}', " +
                $"sectionHeaderStyle='fill={format?.GroupHeaderStyle?.FillHex}', " +
                $"sectionFooterStyle='fill={format?.FooterStyle?.FillHex}', " +
                $"source={source}");
        }

        /// <summary>
        /// The save counterpart of LogLoad. It reports the payload length rather than whether a
        /// payload exists, and the commit flag passed by TrySave.
        /// </summary>
        private static void LogSave(
            Document document,
            DataStorage storage,
            SchemaClass schema,
            Entity entity,
            string payload,
            DLVRProjectSettings settings,
            bool transactionCommitted)
        {
            var format = DeliverFormattedExportSettingsStore.GetFromProjectSettings(settings);
            DLVRLogService.Info(
                "DeliverProjectSettingsSave | document='" + document?.Title + "', " +
                $"schemaGuid={schema?.GUID}, " +
                $"dataStorageId={(storage != null ? storage.Id.Value.ToString() : "none")}, " +
                $"settingsVersion={settings?.SchemaVersion ?? 0}, " +
                $"payloadJsonLength={payload?.Length ?? 0}, " +
                $"exportFormattingExists={format != null}, " +
                $"compareFormattingExists={settings?.CompareFormatting != null}, " +
                $"titleStyle='fill={format?.TitleStyle?.FillHex}', " +
                $"headerStyle='fill={format?.TableHeaderStyle?.FillHex}', " +
                $"dataStyle='fill={format?.DataRowStyle?.NormalFillHex}', " +
                $"sectionHeaderStyle='fill={format?.GroupHeaderStyle?.FillHex}', " +
                $"sectionFooterStyle='fill={format?.FooterStyle?.FillHex}', " +
                $"transactionCommitted={transactionCommitted}, " +
                $"entityValid={entity?.IsValid() ?? false}");
        }

    }
}
