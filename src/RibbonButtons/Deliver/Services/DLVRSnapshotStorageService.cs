/*
 * Reads, lists, counts, saves, renames and deletes export snapshots kept inside a Revit document.
 * Every read first goes through TryLoadPayload, which builds an in-memory payload. It takes the
 * payload from the repository's index and per-snapshot records when the index has entries. It
 * falls back to one legacy DataStorage entity holding compressed JSON only when no index exists at
 * all. The saves, renames and deletes are handed to the repository. The payload a save method
 * assembles only feeds the summary string returned to the caller. The legacy schema, its storage
 * element and the on-disk debug folders are helpers for reading and reporting.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed class DLVRSnapshotStorageService
    {
        public const string SchemaName = "AlnoRex_DLVR_ExportSnapshots";
        /// <summary>
        /// Stamped on payloads built from the index and quoted in the summary string.
        /// </summary>
        public const int CurrentSchemaVersion = 3;

        /// <summary>
        /// Names of the three string fields in the legacy schema, plus the key value that marks the
        /// legacy storage element.
        /// </summary>
        private const string StorageKeyFieldName = "StorageKey";
        private const string PayloadFieldName = "PayloadJsonCompressedBase64";
        private const string UpdatedAtUtcFieldName = "UpdatedAtUtc";
        private const string StorageKeyValue = "AlnoRexDeliverSnapshots";
        /// <summary>
        /// Fixed identity of the legacy schema; Schema.Lookup finds it by this value.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("d6f2dbd7-a25d-4c56-8c66-65d3b19f5038");

        /// <summary>
        /// Shared by the instance save, delete and rename methods; the static helpers create their
        /// own repository.
        /// </summary>
        private readonly DLVRSnapshotExtensibleStorageRepository _repository = new DLVRSnapshotExtensibleStorageRepository();

        /// <summary>
        /// Discards the error, so callers get null both when loading fails and when no snapshot
        /// matches.
        /// </summary>
        public DLVRExportSnapshot GetLatestSnapshot(Document document, string scheduleUniqueId, string exportProfileId)
        {
            TryLoadLatestSnapshot(document, scheduleUniqueId, out DLVRExportSnapshot snapshot, out _);
            return snapshot;
        }

        public bool TryLoadLatestSnapshot(
            Document document,
            string scheduleUniqueId,
            out DLVRExportSnapshot snapshot,
            out string error)
        {
            snapshot = null;
            error = string.Empty;

            // A load failure passes its error straight through with snapshot still null.
            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            // The find result is ignored, so the method returns true even when no snapshot
            // matches; callers must test snapshot for null.
            DLVRSnapshotPayloadStore.TryFindLatest(payload, scheduleUniqueId, out snapshot);
            return true;
        }

        public bool TryLoadSnapshotById(
            Document document,
            string snapshotId,
            out DLVRExportSnapshot snapshot,
            out string error)
        {
            snapshot = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            // Only the argument is trimmed before the ordinal comparison, so " abc " finds a
            // stored "abc" but a stored id with padding is never matched.
            DLVRSnapshotPayloadEntry entry = payload?.Snapshots?.FirstOrDefault(item => string.Equals(item?.SnapshotId ?? string.Empty, snapshotId.Trim(), StringComparison.Ordinal));
            if (entry == null)
            {
                error = "Snapshot not found.";
                return false;
            }

            if (!DLVRSnapshotPayloadStore.TryDecodeSnapshot(entry, out snapshot, out string decodeError))
            {
                // Falls back to a generic message when the decoder gives no reason.
                error = string.IsNullOrWhiteSpace(decodeError) ? "Snapshot payload is invalid or corrupt." : decodeError;
                DLVRLogService.Warn($"TryLoadSnapshotById failed: id={snapshotId}, error={error}");
                return false;
            }

            return true;
        }

        public bool HasSnapshotForSchedule(Document document, string scheduleUniqueId)
        {
            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out _))
            {
                return false;
            }

            // An entry counts only if it still carries encoded payload text or a decoded snapshot.
            // A null schedule id compares as empty, so it matches entries whose schedule id is
            // null or empty.
            return payload?.Snapshots?.Any(entry =>
                string.Equals(entry?.ScheduleUniqueId ?? string.Empty, scheduleUniqueId ?? string.Empty, StringComparison.Ordinal)
                && (!string.IsNullOrWhiteSpace(entry.Payload) || entry.Snapshot != null)) == true;
        }

        public bool SaveLatestSnapshot(
            Document document,
            DLVRExportSnapshot snapshot,
            out string payloadJson,
            out string error)
        {
            payloadJson = string.Empty;
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                DLVRLogService.Warn("SaveLatestSnapshot skipped: Document is null.");
                return false;
            }

            if (snapshot == null)
            {
                error = "Snapshot is null.";
                DLVRLogService.Warn("SaveLatestSnapshot skipped: Snapshot is null.");
                return false;
            }

            // Loading first means a corrupt store blocks the save instead of being overwritten.
            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            // The merged payload only feeds the summary below; persistence happens through the
            // repository call.
            payload = DLVRSnapshotPayloadStore.AddOrReplaceLatest(payload, snapshot);
            payloadJson = BuildPayloadSummary(payload);
            // The snapshot id doubles as the stored name, and replaceLatestForSchedule is true
            // here, unlike in SaveNamedSnapshot.
            bool saved = _repository.TrySaveSnapshot(document, snapshot, snapshot.SnapshotId, replaceLatestForSchedule: true, out error);
            if (!saved)
            {
                DLVRLogService.Warn($"SaveLatestSnapshot failed for schedule '{snapshot.ScheduleName}' ({snapshot.ScheduleUniqueId}): {error}");
            }

            return saved;
        }

        /// <summary>
        /// Fire-and-forget wrapper: the result, summary and error are all discarded.
        /// </summary>
        public void SaveSnapshot(Document document, DLVRExportSnapshot snapshot)
        {
            SaveLatestSnapshot(document, snapshot, out _, out _);
        }

        public bool TryListSnapshots(
            Document document,
            string scheduleUniqueId,
            string exportProfileId,
            out List<DLVRSnapshotListItem> snapshots,
            out string error)
        {
            snapshots = new List<DLVRSnapshotListItem>();
            error = string.Empty;

            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            // The list is ordered newest first. An entry whose date won't parse gets
            // DateTime.MinValue and sinks to the end, and a blank name falls back to the id. A
            // null entry yields orientation 0 through the cast.
            snapshots = GetEntriesForSchedule(payload, scheduleUniqueId)
                .Select(entry => new DLVRSnapshotListItem
                {
                    SnapshotId = entry?.SnapshotId ?? string.Empty,
                    SnapshotName = !string.IsNullOrWhiteSpace(entry?.SnapshotName) ? entry.SnapshotName : (entry?.SnapshotId ?? string.Empty),
                    CreatedAtUtc = ParseUtcOrMin(entry?.CreatedAtUtc),
                    ScheduleName = entry?.ScheduleName ?? string.Empty,
                    ScheduleUniqueId = entry?.ScheduleUniqueId ?? string.Empty,
                    ExportProfileId = entry?.ExportProfileId ?? string.Empty,
                    PrintFormat = entry?.PrintFormat ?? string.Empty,
                    Orientation = (DLVROrientation)(entry?.Orientation ?? 0)
                })
                .OrderByDescending(item => item.CreatedAtUtc)
                .ToList() ?? new List<DLVRSnapshotListItem>();

            return true;
        }

        public bool TryGetRepositoryState(
            Document document,
            string scheduleUniqueId,
            out DLVRSnapshotRepositoryState state,
            out string error)
        {
            // Pre-filled so the caller sees the schedule id and path description even when loading
            // fails.
            state = new DLVRSnapshotRepositoryState
            {
                ScheduleUniqueId = scheduleUniqueId ?? string.Empty,
                StoragePath = BuildStoragePathDescription(scheduleUniqueId)
            };
            error = string.Empty;

            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            var entries = GetEntriesForSchedule(payload, scheduleUniqueId).ToList();
            state.SnapshotCount = entries.Count;
            // Blank ids are dropped here but still counted above, so SnapshotCount can exceed
            // SnapshotIds.Count.
            state.SnapshotIds = entries.Select(entry => entry?.SnapshotId ?? string.Empty).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();

            // Counts come from files on disk, not from the document, and stay 0 if the scan fails.
            CountDebugFiles(scheduleUniqueId, out int metadataFileCount, out int contentFileCount);
            state.MetadataFileCount = metadataFileCount;
            state.ContentFileCount = contentFileCount;
            return true;
        }

        public bool TryGetSnapshotCountsBySchedule(
            Document document,
            out Dictionary<string, int> countsByScheduleUniqueId,
            out string error)
        {
            countsByScheduleUniqueId = new Dictionary<string, int>(StringComparer.Ordinal);
            error = string.Empty;

            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                return false;
            }

            // Entries with a blank schedule id are skipped. Grouping is ordinal, so ids differing
            // only in case get separate keys.
            foreach (var group in (payload?.Snapshots ?? new List<DLVRSnapshotPayloadEntry>())
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.ScheduleUniqueId))
                .GroupBy(entry => entry.ScheduleUniqueId, StringComparer.Ordinal))
            {
                countsByScheduleUniqueId[group.Key] = group.Count();
            }

            return true;
        }

        public bool SaveNamedSnapshot(
            Document document,
            DLVRExportSnapshot snapshot,
            string snapshotName,
            out string payloadJson,
            out string error)
        {
            payloadJson = string.Empty;
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                DLVRLogService.Warn("SaveNamedSnapshot skipped: Document is null.");
                return false;
            }

            if (snapshot == null)
            {
                error = "Snapshot is null.";
                DLVRLogService.Warn("SaveNamedSnapshot skipped: Snapshot is null.");
                return false;
            }

            // Unlike SaveLatestSnapshot, a load failure here is also logged.
            if (!TryLoadPayload(document, out DLVRSnapshotPayload payload, out _, out error))
            {
                DLVRLogService.Warn($"SaveNamedSnapshot aborted for schedule '{snapshot.ScheduleName}' ({snapshot.ScheduleUniqueId}): {error}");
                return false;
            }

            // The payload is grown only so that the summary reflects the added entry; the
            // repository call below does the storing.
            payload ??= new DLVRSnapshotPayload();
            payload.Snapshots ??= new List<DLVRSnapshotPayloadEntry>();
            payload.Snapshots.Add(DLVRSnapshotPayloadStore.CreateEntry(snapshot, snapshotName));
            payload.UpdatedAtUtc = DateTime.UtcNow.ToString("o");
            payload.SchemaVersion = 2;

            payloadJson = BuildPayloadSummary(payload);
            // The caller's name is passed in place of the snapshot id, with
            // replaceLatestForSchedule false.
            bool saved = _repository.TrySaveSnapshot(document, snapshot, snapshotName, replaceLatestForSchedule: false, out error);
            if (!saved)
            {
                DLVRLogService.Warn($"SaveNamedSnapshot failed for schedule '{snapshot.ScheduleName}' ({snapshot.ScheduleUniqueId}): {error}");
            }

            return saved;
        }

        public bool TryDeleteSnapshot(Document document, string snapshotId, out string error)
        {
            error = string.Empty;

            // The id is checked only for blankness; whether it exists is left to the repository.
            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            return _repository.TryDeleteSnapshot(document, snapshotId, out error);
        }

        public bool TryDeleteAllSnapshots(Document document, out string error)
        {
            return _repository.TryDeleteAllSnapshots(document, out error);
        }

        /// <summary>
        /// The new name is passed on unchecked; only the id is validated here.
        /// </summary>
        public bool TryRenameSnapshot(Document document, string snapshotId, string snapshotName, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            return _repository.TryRenameSnapshot(document, snapshotId, snapshotName, out error);
        }

        /// <summary>
        /// Decodes each payload entry and saves it as its own repository record. A null payload or
        /// list counts as success with nothing written. A decode failure records its message and
        /// moves on, so one bad entry does not stop the rest. The result is true only if every
        /// entry decoded and saved.
        /// </summary>
        private static bool TryPersistPayload(
            Document document,
            DLVRSnapshotPayload payload,
            string transactionName,
            out string error)
        {
            error = string.Empty;
            if (payload?.Snapshots == null)
            {
                return true;
            }

            DLVRSnapshotExtensibleStorageRepository repository = new DLVRSnapshotExtensibleStorageRepository();
            bool ok = true;
            foreach (DLVRSnapshotPayloadEntry entry in payload.Snapshots)
            {
                if (!DLVRSnapshotPayloadStore.TryDecodeSnapshot(entry, out DLVRExportSnapshot snapshot, out string decodeError))
                {
                    ok = false;
                    error = decodeError;
                    continue;
                }

                ok &= repository.TrySaveSnapshot(document, snapshot, entry.SnapshotName, replaceLatestForSchedule: false, out error);
            }

            return ok;
        }

        /// <summary>
        /// Merges an index record with its loaded snapshot, letting index values win and the
        /// snapshot fill gaps. Null inputs are swapped for empty objects so every lookup resolves.
        /// For example, CreatedUtcTicks of 0 falls back to the snapshot's CreatedAtUtc converted to
        /// UTC, then to an "o" string. Orientation always comes from the index, while versions,
        /// fingerprints and modes come only from the snapshot.
        /// </summary>
        private static DLVRSnapshotPayloadEntry CreateIndexPayloadEntry(
            DLVRSnapshotIndexEntry indexEntry,
            DLVRExportSnapshot snapshot)
        {
            if (indexEntry == null)
            {
                indexEntry = new DLVRSnapshotIndexEntry();
            }

            if (snapshot == null)
            {
                snapshot = new DLVRExportSnapshot();
            }

            return new DLVRSnapshotPayloadEntry
            {
                SnapshotId = indexEntry.SnapshotId ?? snapshot.SnapshotId ?? string.Empty,
                SnapshotName = !string.IsNullOrWhiteSpace(indexEntry.SnapshotName)
                    ? indexEntry.SnapshotName
                    : (indexEntry.SnapshotId ?? snapshot.SnapshotId ?? string.Empty),
                ScheduleUniqueId = indexEntry.ScheduleUniqueId ?? snapshot.ScheduleUniqueId ?? string.Empty,
                ScheduleElementId = indexEntry.ScheduleElementId != 0 ? indexEntry.ScheduleElementId : (int)snapshot.ScheduleElementId,
                ScheduleName = indexEntry.ScheduleName ?? snapshot.ScheduleName ?? string.Empty,
                ExportProfileId = indexEntry.ExportProfileId ?? snapshot.ExportProfileId ?? string.Empty,
                CreatedAtUtc = new DateTime(indexEntry.CreatedUtcTicks != 0 ? indexEntry.CreatedUtcTicks : snapshot.CreatedAtUtc.ToUniversalTime().Ticks, DateTimeKind.Utc)
                    .ToString("o"),
                RevitDocumentGuid = snapshot.RevitDocumentGuid ?? string.Empty,
                RevitVersion = snapshot.RevitVersion ?? string.Empty,
                AlnoRexVersion = snapshot.AlnoRexVersion ?? string.Empty,
                PrintFormat = indexEntry.PrintFormat ?? snapshot.PrintFormat ?? string.Empty,
                Orientation = (int)indexEntry.Orientation,
                ScheduleFingerprint = snapshot.ScheduleFingerprint ?? string.Empty,
                FieldFingerprint = snapshot.FieldFingerprint ?? string.Empty,
                SortGroupFingerprint = snapshot.SortGroupFingerprint ?? string.Empty,
                FilterFingerprint = snapshot.FilterFingerprint ?? string.Empty,
                ItemizationMode = snapshot.ItemizationMode ?? string.Empty,
                ComparisonMode = (int)snapshot.ComparisonMode,
                Snapshot = snapshot
            };
        }

        /// <summary>
        /// Returns a descriptive line, not JSON. The timestamp is the current time, not the
        /// payload's UpdatedAtUtc.
        /// </summary>
        private static string BuildPayloadSummary(DLVRSnapshotPayload payload)
        {
            return $"binary-extensible-storage-v{CurrentSchemaVersion}; snapshots={payload?.Snapshots?.Count ?? 0}; updatedUtc={DateTime.UtcNow:o}";
        }

        private static DateTime ParseUtcOrMin(string value)
        {
            // Parses with the current culture and default styles; null or unparseable input gives
            // DateTime.MinValue.
            if (!DateTime.TryParse(value, out DateTime parsed))
            {
                return DateTime.MinValue;
            }

            return parsed;
        }

        /// <summary>
        /// Reads the single legacy entity. A missing storage element or entity is not an error and
        /// yields an empty payload. The field holds compressed text, which is decompressed to JSON
        /// and deserialized. Any exception becomes a false return with the message appended to the
        /// error.
        /// </summary>
        private static bool TryLoadLegacyPayload(
            Document document,
            out DLVRSnapshotPayload payload,
            out string payloadJson,
            out string error)
        {
            payload = new DLVRSnapshotPayload();
            payloadJson = "{}";
            error = string.Empty;

            try
            {
                DataStorage storage = FindStorage(document);
                if (storage == null)
                {
                    return true;
                }

                Schema schema = GetOrCreateSchema();
                Entity entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    return true;
                }

                Field payloadField = schema.GetField(PayloadFieldName);
                string compressedPayload = entity.Get<string>(payloadField);
                payloadJson = DLVRSnapshotCompression.Decompress(compressedPayload);
                // A null result from deserializing becomes an empty payload, and each legacy
                // warning is logged rather than failing the load.
                payload = DLVRSnapshotPayloadStore.Deserialize(payloadJson, out List<string> legacyWarnings) ?? new DLVRSnapshotPayload();
                payload.Snapshots ??= new List<DLVRSnapshotPayloadEntry>();
                foreach (string warning in legacyWarnings)
                {
                    DLVRLogService.Warn(warning);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Legacy Deliver snapshot storage payload is invalid or corrupt: " + ex.Message;
                DLVRLogService.Error("TryLoadLegacyPayload failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Central loader used by every public read and save. A null document returns true with an
        /// empty payload, so callers see no snapshots rather than an error.
        /// </summary>
        private static bool TryLoadPayload(
            Document document,
            out DLVRSnapshotPayload payload,
            out string payloadJson,
            out string error)
        {
            payload = new DLVRSnapshotPayload();
            payloadJson = "{}";
            error = string.Empty;

            if (document == null)
            {
                return true;
            }

            try
            {
                DLVRSnapshotExtensibleStorageRepository repository = new DLVRSnapshotExtensibleStorageRepository();
                if (repository.TryLoadIndex(document, out DLVRSnapshotIndex index, out string indexError, out bool indexExists) && index != null)
                {
                    // Only an index with entries yields a payload from the repository; an empty or
                    // missing index falls through to the checks below.
                    if (index.Entries?.Count > 0)
                    {
                        payload = new DLVRSnapshotPayload
                        {
                            SchemaVersion = CurrentSchemaVersion,
                            UpdatedAtUtc = DateTime.UtcNow.ToString("o"),
                            Snapshots = new List<DLVRSnapshotPayloadEntry>()
                        };

                        // Snapshots are added oldest first by creation ticks.
                        foreach (DLVRSnapshotIndexEntry indexEntry in index.Entries.OrderBy(entry => entry.CreatedUtcTicks))
                        {
                            // A snapshot that fails to load is logged and left out, so one bad
                            // record doesn't fail the whole load.
                            if (!repository.TryLoadSnapshot(document, indexEntry.SnapshotId, out DLVRExportSnapshot snapshot, out string snapshotError))
                            {
                                DLVRLogService.Warn("Skipping invalid Deliver snapshot '" + indexEntry.SnapshotId + "': " + snapshotError);
                                continue;
                            }

                            payload.Snapshots.Add(CreateIndexPayloadEntry(indexEntry, snapshot));
                        }

                        payloadJson = BuildPayloadSummary(payload);
                        return true;
                    }
                }

                // An index error takes precedence and stops the load before the legacy data is
                // tried.
                if (!string.IsNullOrWhiteSpace(indexError))
                {
                    error = indexError;
                    return false;
                }

                // An index that exists but is empty means no snapshots, so legacy data is read
                // only when no index exists at all.
                if (indexExists)
                {
                    return true;
                }

                return TryLoadLegacyPayload(document, out payload, out payloadJson, out error);
            }
            catch (Exception ex)
            {
                error = "Deliver snapshot storage payload is invalid or corrupt: " + ex.Message;
                DLVRLogService.Error("TryLoadPayload failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Scans every DataStorage element and returns the first whose entity under the legacy
        /// schema has a key field equal to StorageKeyValue, or null.
        /// </summary>
        private static DataStorage FindStorage(Document document)
        {
            // Looking up the schema registers it in the session when it isn't there yet.
            Schema schema = GetOrCreateSchema();
            Field key = schema.GetField(StorageKeyFieldName);
            foreach (DataStorage candidate in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                Entity entity = candidate.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    continue;
                }

                try
                {
                    // Read failures on a candidate are swallowed so the scan moves on to the next
                    // element.
                    if (string.Equals(entity.Get<string>(key), StorageKeyValue, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static DataStorage GetOrCreateStorage(Document document)
        {
            // Reuses the keyed storage element when found. DataStorage.Create adds an element to
            // the document, so it needs an open transaction.
            return FindStorage(document) ?? DataStorage.Create(document);
        }

        /// <summary>
        /// Null-safe filter with ordinal matching; a null schedule id is treated as empty.
        /// </summary>
        private static IEnumerable<DLVRSnapshotPayloadEntry> GetEntriesForSchedule(DLVRSnapshotPayload payload, string scheduleUniqueId)
        {
            return (payload?.Snapshots ?? new List<DLVRSnapshotPayloadEntry>())
                .Where(entry => string.Equals(entry?.ScheduleUniqueId ?? string.Empty, scheduleUniqueId ?? string.Empty, StringComparison.Ordinal));
        }

        private static string BuildStoragePathDescription(string scheduleUniqueId)
        {
            // A blank id becomes "noschedule" before it is sanitized into a folder name.
            string scheduleKey = string.IsNullOrWhiteSpace(scheduleUniqueId) ? "noschedule" : scheduleUniqueId.Trim();
            AlnoRex.Utils.DeliverPaths.EnsureInitialized();
            return "RevitExtensibleStorage://" + StorageKeyValue + " | DebugSnapshots="
                + Path.Combine(
                    AlnoRex.Utils.DeliverPaths.SnapshotsDirectory,
                    DLVRDebugSnapshotDumpService.SanitizePathPart(scheduleKey));
        }

        /// <summary>
        /// Counts debug files in snapshot folders whose names contain the sanitized schedule id.
        /// Only the first 16 characters of the id are used, so for a 36-character id the pattern is
        /// "*" plus its first 16 characters plus "*". Any exception is swallowed, leaving whatever
        /// counts were reached.
        /// </summary>
        private static void CountDebugFiles(string scheduleUniqueId, out int metadataFileCount, out int contentFileCount)
        {
            metadataFileCount = 0;
            contentFileCount = 0;

            try
            {
                AlnoRex.Utils.DeliverPaths.EnsureInitialized();
                string scheduleKey = DLVRDebugSnapshotDumpService.SanitizePathPart(scheduleUniqueId);
                if (scheduleKey.Length > 16)
                {
                    scheduleKey = scheduleKey.Substring(0, 16);
                }

                if (Directory.Exists(AlnoRex.Utils.DeliverPaths.SnapshotsDirectory))
                {
                    foreach (string directory in Directory.GetDirectories(
                        AlnoRex.Utils.DeliverPaths.SnapshotsDirectory,
                        "*" + scheduleKey + "*",
                        SearchOption.TopDirectoryOnly))
                    {
                        // fingerprints.json and storage_payload_debug.json count as metadata,
                        // while snapshot_debug.json and table.tsv count as content.
                        metadataFileCount += Directory.GetFiles(directory, "fingerprints.json", SearchOption.TopDirectoryOnly).Length;
                        metadataFileCount += Directory.GetFiles(directory, "storage_payload_debug.json", SearchOption.TopDirectoryOnly).Length;
                        contentFileCount += Directory.GetFiles(directory, "snapshot_debug.json", SearchOption.TopDirectoryOnly).Length;
                        contentFileCount += Directory.GetFiles(directory, "table.tsv", SearchOption.TopDirectoryOnly).Length;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reuses the registered schema when present. Otherwise it builds one with three string
        /// fields and public read and write access.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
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
