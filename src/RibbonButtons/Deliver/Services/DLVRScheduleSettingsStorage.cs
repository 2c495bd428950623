/*
 * Stores one settings object per schedule as JSON on the ViewSchedule element itself, under a
 * three-field extensible-storage schema. Loading yields a new default object when the schedule,
 * entity or payload is missing, and false only on an exception. Saving stamps a fixed data
 * version, the schedule's UniqueId and a UTC time, then replaces the schedule's entity. Clearing
 * overwrites existing entities with empty default settings rather than removing them.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using SchemaClass = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal sealed class DLVRScheduleSettingsStorage
    {
        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions
            {
                WriteIndented = false
            };

        /// <summary>
        /// A null schedule counts as success with default settings.
        /// </summary>
        public bool TryLoad(
            ViewSchedule schedule,
            out DLVRScheduleSettings settings,
            out string error)
        {
            settings = new DLVRScheduleSettings();
            error = string.Empty;

            if (schedule == null)
                return true;

            try
            {
                var schema = GetOrCreateSchema();
                var entity = schedule.GetEntity(schema);
                if (!entity.IsValid())
                    return true;

                var field = schema.GetField("PayloadJson");
                // The value is read directly rather than through a guard, so a read failure goes
                // to the catch and returns false with defaults.
                var payload = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(payload))
                    return true;

                settings = JsonSerializer.Deserialize<DLVRScheduleSettings>(payload, JsonOptions)
                           ?? new DLVRScheduleSettings();

                return true;
            }
            catch (Exception ex)
            {
                settings = new DLVRScheduleSettings();
                error = ex.Message;
                DLVRLogService.Error(
                    "[Deliver][Storage] Schedule settings load failed for '" + schedule?.Name + "'.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Fails on a null document or schedule; otherwise it wraps SaveWithoutTransaction in its
        /// own transaction, which is rolled back on dispose if the commit is not reached.
        /// </summary>
        public bool TrySave(
            Document document,
            ViewSchedule schedule,
            DLVRScheduleSettings settings,
            out string error)
        {
            error = string.Empty;

            if (document == null || schedule == null)
            {
                error = "Document or schedule is null.";
                return false;
            }

            try
            {
                using (var transaction = new Transaction(document, DLVRTransactionNames.SaveScheduleSettings()))
                {
                    transaction.Start();
                    SaveWithoutTransaction(schedule, settings);
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error(
                    "[Deliver][Storage] Schedule settings save failed for '" + schedule?.Name + "'.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Only schedules that already carry a valid entity are rewritten, each with a fresh
        /// default object. Schedules without data stay untouched. Errors are logged and swallowed,
        /// so callers cannot detect a failed clear. The caller must hold an open transaction.
        /// </summary>
        public void TryClearAllWithoutTransaction(Document document)
        {
            if (document == null) return;
            try
            {
                var schema = SchemaClass.Lookup(DLVRStorageSchema.ScheduleSchemaGuid);
                // An unregistered schema means no schedule can hold data, so there is nothing to
                // clear.
                if (schema == null) return;

                var schedules = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>();

                foreach (var schedule in schedules)
                {
                    if (schedule.GetEntity(schema).IsValid())
                        SaveWithoutTransaction(schedule, new DLVRScheduleSettings());
                }
            }
            catch (Exception ex)
            {
                DLVRLogService.Error("[Deliver][Storage] Schedule settings clear-all failed.", ex);
            }
        }

        /// <summary>
        /// A null settings argument becomes a new default object. A passed-in object is changed in
        /// place, with DataVersion, ScheduleUniqueId and UpdatedAtUtc overwritten before it is
        /// serialized. It needs an open transaction, because SetEntity modifies the document.
        /// </summary>
        public void SaveWithoutTransaction(ViewSchedule schedule, DLVRScheduleSettings settings)
        {
            if (settings == null)
                settings = new DLVRScheduleSettings();

            settings.DataVersion = 1;
            // The schedule's UniqueId replaces any id already in the settings.
            settings.ScheduleUniqueId = schedule?.UniqueId ?? settings.ScheduleUniqueId;
            settings.UpdatedAtUtc = DateTime.UtcNow.ToString("o");

            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField("DataVersion"), settings.DataVersion);
            // The JSON also contains the DataVersion and timestamp just set, so they are stored
            // twice.
            entity.Set(schema.GetField("PayloadJson"), JsonSerializer.Serialize(settings, JsonOptions));
            entity.Set(schema.GetField("UpdatedAtUtc"), settings.UpdatedAtUtc);
            schedule.SetEntity(entity);
        }

        /// <summary>
        /// Looks up or registers the schedule schema. Its field names must match the GetField calls
        /// above, and a change to the field list needs a new GUID.
        /// </summary>
        private static SchemaClass GetOrCreateSchema()
        {
            var existing = SchemaClass.Lookup(DLVRStorageSchema.ScheduleSchemaGuid);
            if (existing != null)
                return existing;

            var builder = new SchemaBuilder(DLVRStorageSchema.ScheduleSchemaGuid);
            builder.SetSchemaName("AlnoRex_DLVR_ScheduleSettings_v1");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("DataVersion", typeof(int));
            builder.AddSimpleField("PayloadJson", typeof(string));
            builder.AddSimpleField("UpdatedAtUtc", typeof(string));

            DLVRLogService.Info("[Deliver][Storage] Created schedule settings schema.");

            return builder.Finish();
        }
    }
}
