/*
 * Stores export snapshots inside a Revit document through Extensible Storage. Each snapshot is
 * encoded, compressed, hashed and split into fixed-size chunks, and each chunk goes into its own
 * DataStorage element. A separate DataStorage element holds a compressed index listing the stored
 * snapshots. Save, delete, rename and reset each open their own transaction and then call the
 * WithoutTransaction helpers, which expect one to be open already. Loading a snapshot gathers the
 * chunks for one id, orders them by ChunkIndex, checks the count and hash, then decompresses and
 * decodes the joined bytes; the static classes at the end convert JSON strings to gzip+base64 text
 * and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// The payload codec and compressor are fixed per instance and shared by every call. The index
    /// payload stores no compression name, so it is always decompressed with this instance's
    /// compressor, while blob chunks record the name of theirs.
    /// </summary>
    internal sealed class DLVRSnapshotExtensibleStorageRepository
    {
        /// <summary>
        /// Written into the index and into every blob chunk; the schema names below carry the same
        /// v3 tag.
        /// </summary>
        public const int StorageVersion = 3;
        /// <summary>
        /// Recorded on each blob chunk as PayloadVersion.
        /// </summary>
        public const int PayloadFormatVersion = 1;
        /// <summary>
        /// 512 KiB, that is 524,288 bytes per chunk, unless the constructor is given another size.
        /// </summary>
        public const int DefaultChunkSizeBytes = 512 * 1024;

        /// <summary>
        /// Every index and blob entity is stamped with this value, and FindIndexStorage and
        /// FindBlobStorages accept only entities whose AppId equals it exactly under ordinal
        /// comparison.
        /// </summary>
        private const string AppId = "AlnoRex.Deliver.ReWise.Snapshots";
        private const string CompressionNameBrotli = "brotli";
        private const string CompressionNameGZip = "gzip";

        /// <summary>
        /// Schema.Lookup finds the schemas by these GUIDs, so changing either one would make the
        /// code build a fresh schema and no longer see entities already stored in documents.
        /// </summary>
        private static readonly Guid IndexSchemaGuid = new("0b13c0e5-08ef-43e4-a88e-9d6ef3abf4e1");
        private static readonly Guid BlobSchemaGuid = new("bcb82908-6245-4888-8e6f-144b576db165");

        private readonly ISnapshotBinaryCodec _payloadCodec;
        private readonly ISnapshotCompressor _compressor;
        private readonly DLVRSnapshotIndexCodec _indexCodec;
        private readonly int _chunkSizeBytes;

        public DLVRSnapshotExtensibleStorageRepository(
            ISnapshotBinaryCodec payloadCodec = null,
            ISnapshotCompressor compressor = null,
            int chunkSizeBytes = DefaultChunkSizeBytes)
        {
            _payloadCodec = payloadCodec ?? new DLVRSnapshotBinaryCodec();
            _compressor = compressor ?? new DLVRSnapshotCompressor();
            _indexCodec = new DLVRSnapshotIndexCodec();
            // Chunk sizes below 64 KiB are raised: for example 10,000 becomes 65,536, while
            // 1,048,576 is kept as given.
            _chunkSizeBytes = Math.Max(64 * 1024, chunkSizeBytes);
        }

        /// <summary>
        /// Same as the four-argument overload, with the storage-exists flag discarded.
        /// </summary>
        public bool TryLoadIndex(Document document, out DLVRSnapshotIndex index, out string error)
        {
            return TryLoadIndex(document, out index, out error, out _);
        }

        /// <summary>
        /// Returns true with a placeholder index (only ProjectGuid filled) when there is no
        /// document, no index element, no valid entity or an empty payload. It returns false only
        /// when reading, decompressing or decoding throws. indexStorageExists becomes true as soon
        /// as an index element is found, even if its payload then turns out empty or unreadable.
        /// </summary>
        public bool TryLoadIndex(
            Document document,
            out DLVRSnapshotIndex index,
            out string error,
            out bool indexStorageExists)
        {
            index = new DLVRSnapshotIndex
            {
                ProjectGuid = ResolveProjectGuid(document)
            };

            error = string.Empty;
            indexStorageExists = false;

            // A null document still counts as a successful empty load, and ResolveProjectGuid has
            // already given an empty ProjectGuid for it.
            if (document == null)
            {
                return true;
            }

            try
            {
                // The schema is built and registered on first use if Schema.Lookup does not find
                // it.
                Schema schema = GetOrCreateIndexSchema();
                DataStorage storage = FindIndexStorage(document, schema);

                if (storage == null)
                {
                    return true;
                }

                indexStorageExists = true;

                Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return true;
                }

                // Only SnapshotIndexPayload is read back; the AppId, version, ProjectGuid and
                // SnapshotIds fields are not used when loading.
                IList<byte> payload = entity.Get<IList<byte>>(schema.GetField("SnapshotIndexPayload"));
                if (payload == null || payload.Count == 0)
                {
                    return true;
                }

                byte[] compressed = payload.ToArray();
                // Decompressed with this instance's compressor, the same one
                // SaveIndexWithoutTransaction compresses with.
                byte[] json = _compressor.Decompress(compressed);

                // A decoded index replaces the placeholder, so its ProjectGuid comes from the
                // stored payload; a null decode result gives a fresh index without the resolved
                // ProjectGuid.
                index = _indexCodec.Decode(json) ?? new DLVRSnapshotIndex();
                index.Entries ??= new List<DLVRSnapshotIndexEntry>();

                return true;
            }
            catch (Exception ex)
            {
                // index still holds the placeholder created above, so a caller that ignores the
                // false result sees that instead of partial data.
                error = "Deliver snapshot index is invalid or corrupt: " + ex.Message;
                DLVRLogService.Error("TryLoadIndex failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// In one transaction this loads the index, removes the blobs and entries being replaced,
        /// writes the new chunks, appends an entry and saves the index. With
        /// replaceLatestForSchedule every entry for the same ScheduleUniqueId is dropped; otherwise
        /// only an entry with the same SnapshotId is. An exception leaves the using block before
        /// Commit, so the disposed transaction discards all of these changes together.
        /// </summary>
        public bool TrySaveSnapshot(
            Document document,
            DLVRExportSnapshot snapshot,
            string snapshotName,
            bool replaceLatestForSchedule,
            out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            if (snapshot == null)
            {
                error = "Snapshot is null.";
                return false;
            }

            try
            {
                using Transaction transaction = new(
                    document,
                    DLVRTransactionNames.SaveSnapshot());

                transaction.Start();

                // A corrupt index makes the load throw, so the save stops here and the stored
                // index and the blob elements it lists stay as they are.
                DLVRSnapshotIndex index = LoadIndexWithoutTransaction(document);
                index.Entries ??= new List<DLVRSnapshotIndexEntry>();

                if (replaceLatestForSchedule)
                {
                    // A null ScheduleUniqueId on either side is compared as empty, so all
                    // snapshots without a schedule id are treated as one schedule. Blank snapshot
                    // ids are skipped because they do not name any blob elements to delete.
                    List<string> removeIds = index.Entries
                        .Where(entry => string.Equals(
                            entry.ScheduleUniqueId ?? string.Empty,
                            snapshot.ScheduleUniqueId ?? string.Empty,
                            StringComparison.Ordinal))
                        .Select(entry => entry.SnapshotId)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .ToList();

                    foreach (string id in removeIds)
                    {
                        DeleteBlobElementsWithoutTransaction(document, id);
                    }

                    // Entries are dropped only after their blobs are deleted, inside the same
                    // transaction.
                    index.Entries.RemoveAll(entry =>
                        removeIds.Contains(entry.SnapshotId));
                }
                else
                {
                    // Removing chunks already stored under this id keeps old and new chunk sets
                    // from mixing. For example, an old three-chunk save plus a new two-chunk save
                    // would leave five chunks reporting ChunkCount 2, which TryLoadSnapshot
                    // rejects.
                    DeleteBlobElementsWithoutTransaction(document, snapshot.SnapshotId);

                    index.Entries.RemoveAll(entry =>
                        string.Equals(
                            entry.SnapshotId,
                            snapshot.SnapshotId,
                            StringComparison.Ordinal));
                }

                // Blobs are written before the index entry is added, so if writing throws, the
                // index is never saved and nothing is committed.
                WriteSnapshotBlobsWithoutTransaction(document, snapshot);

                index.ProjectGuid = ResolveProjectGuid(document);
                index.StorageVersion = StorageVersion;
                // The new entry goes at the end, so surviving entries keep their save order.
                index.Entries.Add(ToIndexEntry(snapshot, snapshotName));

                SaveIndexWithoutTransaction(document, index);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message goes back to the caller; the log line adds the
                // schedule name.
                error = ex.Message;
                DLVRLogService.Error(
                    "Save snapshot to binary Extensible Storage failed for '" +
                    snapshot?.ScheduleName + "'.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// A null document returns false with an empty error, unlike the other public methods,
        /// which report it. The id is trimmed before it is matched against stored chunks.
        /// </summary>
        public bool TryLoadSnapshot(
            Document document,
            string snapshotId,
            out DLVRExportSnapshot snapshot,
            out string error)
        {
            snapshot = null;
            error = string.Empty;

            if (document == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            try
            {
                // Chunk order comes only from the stored ChunkIndex, not from the order the
                // collector returns elements in.
                List<Entity> chunks = FindBlobEntities(document, snapshotId.Trim())
                    .OrderBy(entity => entity.Get<int>(GetOrCreateBlobSchema().GetField("ChunkIndex")))
                    .ToList();

                if (chunks.Count == 0)
                {
                    error = "Snapshot not found.";
                    return false;
                }

                Schema blobSchema = GetOrCreateBlobSchema();
                // Metadata is read from the first chunk only; all chunks of one save carry the
                // same values because WriteSnapshotBlobsWithoutTransaction sets them in a single
                // loop.
                string firstSha256 = chunks[0].Get<string>(blobSchema.GetField("Sha256")) ?? string.Empty;
                string firstCompression = chunks[0].Get<string>(blobSchema.GetField("Compression")) ?? string.Empty;
                int firstChunkCount = chunks[0].Get<int>(blobSchema.GetField("ChunkCount"));

                // Example: a 1,200,000-byte compressed payload saved with 524,288-byte chunks has
                // ChunkCount 3, so finding 2 or 4 chunks fails here before any bytes are joined.
                if (chunks.Count != firstChunkCount)
                {
                    error =
                        $"Snapshot chunk count mismatch. Expected {firstChunkCount}, found {chunks.Count}.";
                    return false;
                }

                using MemoryStream ms = new();

                // A missing chunk array is read as zero bytes, which shortens the joined payload;
                // a stored hash then no longer matches.
                foreach (Entity chunk in chunks)
                {
                    IList<byte> chunkBytes =
                        chunk.Get<IList<byte>>(blobSchema.GetField("PayloadChunk")) ??
                        Array.Empty<byte>();

                    byte[] part = chunkBytes.ToArray();
                    ms.Write(part, 0, part.Length);
                }

                byte[] compressed = ms.ToArray();
                // The hash covers the compressed bytes, the same bytes
                // WriteSnapshotBlobsWithoutTransaction hashes.
                string actualSha = Sha256Hex(compressed);

                // A blank stored hash skips the check; the comparison ignores case, while
                // Sha256Hex itself produces lowercase hex.
                if (!string.IsNullOrWhiteSpace(firstSha256) &&
                    !string.Equals(firstSha256, actualSha, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Snapshot payload hash mismatch.";
                    return false;
                }

                // The decompressor follows the name stored with the chunks, not this instance's
                // compressor setting.
                ISnapshotCompressor compressor = ResolveCompressor(firstCompression);
                byte[] raw = compressor.Decompress(compressed);

                snapshot = _payloadCodec.Decode(raw);
                return true;
            }
            catch (Exception ex)
            {
                error = "Snapshot payload is invalid or corrupt: " + ex.Message;
                DLVRLogService.Error(
                    "TryLoadSnapshot failed for id=" + snapshotId + ".",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// In one transaction, deletes the blob elements of every indexed snapshot and overwrites
        /// the index with an empty one. Blob elements are found only through the index entries, so
        /// chunks whose ids are not listed there stay in the document.
        /// </summary>
        public bool TryDeleteAllSnapshots(Document document, out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            try
            {
                using Transaction transaction = new(
                    document,
                    DLVRTransactionNames.ResetProjectData());

                transaction.Start();

                // Reset must also clear an index that cannot be read, so its load error is ignored.
                TryLoadIndex(document, out DLVRSnapshotIndex index, out _);
                // Null lists and null entries are tolerated; blank ids are skipped because
                // FindBlobStorages would otherwise match chunks whose stored SnapshotId is empty.
                foreach (DLVRSnapshotIndexEntry entry in index?.Entries ?? new List<DLVRSnapshotIndexEntry>())
                {
                    if (!string.IsNullOrWhiteSpace(entry?.SnapshotId))
                    {
                        DeleteBlobElementsWithoutTransaction(document, entry.SnapshotId);
                    }
                }

                // An empty index is written rather than the index element being deleted, so the
                // element stays and later loads read it as having no entries.
                SaveIndexWithoutTransaction(
                    document,
                    new DLVRSnapshotIndex());

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("TryDeleteAllSnapshots failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// In one transaction, removes the index entry and every blob chunk with the trimmed id. An
        /// id that is not listed still succeeds and rewrites the index. An unreadable index makes
        /// LoadIndexWithoutTransaction throw, so nothing is deleted and false is returned.
        /// </summary>
        public bool TryDeleteSnapshot(
            Document document,
            string snapshotId,
            out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            try
            {
                using Transaction transaction = new(
                    document,
                    DLVRTransactionNames.DeleteSnapshot());

                transaction.Start();

                DLVRSnapshotIndex index = LoadIndexWithoutTransaction(document);
                // Entries is never null here because LoadIndexWithoutTransaction fills it in.
                index.Entries.RemoveAll(entry =>
                    string.Equals(
                        entry.SnapshotId,
                        snapshotId.Trim(),
                        StringComparison.Ordinal));

                DeleteBlobElementsWithoutTransaction(document, snapshotId.Trim());
                SaveIndexWithoutTransaction(document, index);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error(
                    "Deleting snapshot '" + snapshotId + "' failed.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Updates the friendly name of a snapshot ONLY in the index.
        /// Blob chunks are not touched, so the rename is a fast, index-only write.
        /// </summary>
        public bool TryRenameSnapshot(
            Document document,
            string snapshotId,
            string snapshotName,
            out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                error = "Snapshot ID is empty.";
                return false;
            }

            try
            {
                using Transaction transaction = new(
                    document,
                    DLVRTransactionNames.RenameSnapshot());

                transaction.Start();

                DLVRSnapshotIndex index = LoadIndexWithoutTransaction(document);

                DLVRSnapshotIndexEntry entry = index.Entries.FirstOrDefault(
                    item => string.Equals(
                        item.SnapshotId,
                        snapshotId.Trim(),
                        StringComparison.Ordinal));

                // An unknown id is not an error: the index is saved unchanged and true is
                // returned.
                if (entry != null)
                {
                    // A blank name falls back to the id, as ToIndexEntry does when saving.
                    entry.SnapshotName = string.IsNullOrWhiteSpace(snapshotName)
                        ? entry.SnapshotId
                        : snapshotName.Trim();
                }

                SaveIndexWithoutTransaction(document, index);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error(
                    "Renaming snapshot '" + snapshotId + "' failed.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Needs an open transaction. Encodes and compresses the snapshot once, then creates a new
        /// DataStorage element for each chunk. Each chunk carries the full metadata plus its own
        /// ChunkIndex and the shared ChunkCount and hash, so any single chunk describes the whole
        /// payload.
        /// </summary>
        private void WriteSnapshotBlobsWithoutTransaction(
            Document document,
            DLVRExportSnapshot snapshot)
        {
            byte[] raw = _payloadCodec.Encode(snapshot);
            byte[] compressed = _compressor.Compress(raw);

            // Example: 1,200,000 compressed bytes with 524,288-byte chunks gives ceil(2.29) = 3
            // chunks. Math.Max keeps an empty payload at one chunk, so the snapshot still has an
            // element that lookups can find.
            int totalChunks = Math.Max(1, (int)Math.Ceiling(compressed.Length / (double)_chunkSizeBytes));
            string sha = Sha256Hex(compressed);

            Schema schema = GetOrCreateBlobSchema();

            for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
            {
                int offset = chunkIndex * _chunkSizeBytes;
                // The last chunk takes the remainder: in the example, offset 1,048,576 leaves
                // 151,424 bytes. With an empty payload the single chunk has length 0.
                int length = Math.Min(_chunkSizeBytes, compressed.Length - offset);

                byte[] chunk = new byte[length];
                Buffer.BlockCopy(compressed, offset, chunk, 0, length);

                Entity entity = new(schema);
                entity.Set<string>(schema.GetField("AppId"), AppId);
                entity.Set<int>(schema.GetField("StorageVersion"), StorageVersion);

                entity.Set<string>(schema.GetField("SnapshotId"), snapshot.SnapshotId ?? string.Empty);
                entity.Set<int>(schema.GetField("ScheduleId"), (int)snapshot.ScheduleElementId);
                entity.Set<string>(schema.GetField("ScheduleUniqueId"), snapshot.ScheduleUniqueId ?? string.Empty);
                entity.Set<string>(schema.GetField("CreatedUtcTicks"), snapshot.CreatedAtUtc.ToUniversalTime().Ticks.ToString());

                entity.Set<int>(schema.GetField("PayloadVersion"), PayloadFormatVersion);
                // This name is what TryLoadSnapshot later passes to ResolveCompressor when reading
                // these chunks.
                entity.Set<string>(schema.GetField("Compression"), _compressor.Name);
                entity.Set<string>(schema.GetField("UncompressedSize"), raw.Length.ToString());
                entity.Set<string>(schema.GetField("CompressedSize"), compressed.Length.ToString());
                entity.Set<string>(schema.GetField("Sha256"), sha);

                entity.Set<int>(schema.GetField("ChunkIndex"), chunkIndex);
                entity.Set<int>(schema.GetField("ChunkCount"), totalChunks);
                entity.Set<IList<byte>>(schema.GetField("PayloadChunk"), chunk);

                // Every chunk gets a fresh element; only the index element is ever reused.
                DataStorage storage = DataStorage.Create(document);
                storage.SetEntity(entity);
            }
        }

        /// <summary>
        /// This delegates to TryLoadIndex and throws when the load fails, so a stored index that
        /// cannot be read is never replaced by an empty one.
        /// </summary>
        private DLVRSnapshotIndex LoadIndexWithoutTransaction(Document document)
        {
            if (!TryLoadIndex(
                document,
                out DLVRSnapshotIndex index,
                out string loadError))
            {
                throw new InvalidOperationException(loadError);
            }

            // Guarantees that callers can add to and remove from Entries without null checks.
            index ??= new DLVRSnapshotIndex();
            index.Entries ??= new List<DLVRSnapshotIndexEntry>();

            return index;
        }

        /// <summary>
        /// Needs an open transaction. Restamps the version and project GUID, compresses the encoded
        /// index with this instance's compressor, and writes it into the existing index element. A
        /// new element is created only when none is found.
        /// </summary>
        private void SaveIndexWithoutTransaction(
            Document document,
            DLVRSnapshotIndex index)
        {
            index ??= new DLVRSnapshotIndex();
            index.Entries ??= new List<DLVRSnapshotIndexEntry>();
            index.StorageVersion = StorageVersion;
            index.ProjectGuid = ResolveProjectGuid(document);

            byte[] json = _indexCodec.Encode(index);
            byte[] compressed = _compressor.Compress(json);

            Schema schema = GetOrCreateIndexSchema();
            DataStorage storage = FindIndexStorage(document, schema) ?? DataStorage.Create(document);

            Entity entity = new(schema);
            entity.Set<string>(schema.GetField("AppId"), AppId);
            entity.Set<int>(schema.GetField("StorageVersion"), StorageVersion);
            entity.Set<string>(
                schema.GetField("ProjectGuid"),
                index.ProjectGuid ?? string.Empty);
            // Stores the non-empty ids from the entries as a plain string array next to the
            // compressed payload.
            entity.Set<IList<string>>(
                schema.GetField("SnapshotIds"),
                index.Entries
                    .Select(e => e.SnapshotId ?? string.Empty)
                    .Where(id => id.Length > 0)
                    .ToList());
            entity.Set<IList<byte>>(
                schema.GetField("SnapshotIndexPayload"),
                compressed);

            // SetEntity replaces any entity of this schema already on the element, so the index
            // stays in one element instead of growing a new one on each save.
            storage.SetEntity(entity);
        }

        private void DeleteBlobElementsWithoutTransaction(
            Document document,
            string snapshotId)
        {
            // Matches are copied into a list before anything is deleted, because FindBlobStorages
            // yields lazily from a collector over the document being changed.
            List<ElementId> ids = FindBlobStorages(document, snapshotId)
                .Select(storage => storage.Id)
                .ToList();

            foreach (ElementId id in ids)
            {
                document.Delete(id);
            }
        }

        /// <summary>
        /// Yields the blob-schema entity of each matching element, skipping elements whose entity
        /// is not valid.
        /// </summary>
        private IEnumerable<Entity> FindBlobEntities(
            Document document,
            string snapshotId)
        {
            Schema schema = GetOrCreateBlobSchema();

            foreach (DataStorage storage in FindBlobStorages(document, snapshotId))
            {
                Entity entity = storage.GetEntity(schema);

                if (entity.IsValid())
                {
                    yield return entity;
                }
            }
        }

        /// <summary>
        /// Scans every DataStorage element and yields those whose blob entity has this AppId and
        /// exactly this SnapshotId, using ordinal comparison with no trimming. A null snapshotId
        /// matches stored ids that are empty.
        /// </summary>
        private IEnumerable<DataStorage> FindBlobStorages(
            Document document,
            string snapshotId)
        {
            Schema schema = GetOrCreateBlobSchema();
            Field appField = schema.GetField("AppId");
            Field snapshotField = schema.GetField("SnapshotId");

            foreach (DataStorage storage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid())
                {
                    continue;
                }

                string app = SafeGetString(entity, appField);
                string id = SafeGetString(entity, snapshotField);

                if (string.Equals(app, AppId, StringComparison.Ordinal) &&
                    string.Equals(id, snapshotId ?? string.Empty, StringComparison.Ordinal))
                {
                    yield return storage;
                }
            }
        }

        /// <summary>
        /// Returns the first DataStorage whose index-schema entity carries AppId, or null. If
        /// several exist, which one is returned depends on the collector's order.
        /// </summary>
        private static DataStorage FindIndexStorage(
            Document document,
            Schema schema)
        {
            Field appField = schema.GetField("AppId");

            foreach (DataStorage storage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid())
                {
                    continue;
                }

                string app = SafeGetString(entity, appField);
                if (string.Equals(app, AppId, StringComparison.Ordinal))
                {
                    return storage;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the listing fields from the snapshot, mapping null strings to empty and a blank
        /// name to the snapshot id. ToUniversalTime treats a DateTime of unspecified kind as local
        /// time before the ticks are taken.
        /// </summary>
        private static DLVRSnapshotIndexEntry ToIndexEntry(
            DLVRExportSnapshot snapshot,
            string snapshotName)
        {
            return new DLVRSnapshotIndexEntry
            {
                SnapshotId = snapshot.SnapshotId ?? string.Empty,
                SnapshotName = string.IsNullOrWhiteSpace(snapshotName)
                    ? (snapshot.SnapshotId ?? string.Empty)
                    : snapshotName.Trim(),
                ScheduleUniqueId = snapshot.ScheduleUniqueId ?? string.Empty,
                ScheduleElementId = (int)snapshot.ScheduleElementId,
                ScheduleName = snapshot.ScheduleName ?? string.Empty,
                ExportProfileId = snapshot.ExportProfileId ?? string.Empty,
                CreatedUtcTicks = snapshot.CreatedAtUtc.ToUniversalTime().Ticks,
                PrintFormat = snapshot.PrintFormat ?? string.Empty,
                Orientation = snapshot.Orientation
            };
        }

        /// <summary>
        /// Returns this instance's compressor when the stored name equals its Name, ignoring case.
        /// Otherwise "brotli" and "gzip" each give a new default DLVRSnapshotCompressor, and any
        /// other name throws, which TryLoadSnapshot reports as an invalid or corrupt payload.
        /// </summary>
        private ISnapshotCompressor ResolveCompressor(string compression)
        {
            if (string.Equals(compression, _compressor.Name, StringComparison.OrdinalIgnoreCase))
            {
                return _compressor;
            }

            if (string.Equals(compression, CompressionNameBrotli, StringComparison.OrdinalIgnoreCase))
            {
                return new DLVRSnapshotCompressor();
            }

            if (string.Equals(
                    compression,
                    CompressionNameGZip,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new DLVRSnapshotCompressor();
            }

            throw new InvalidOperationException(
                "Unsupported snapshot compression '" + compression + "'.");
        }

        /// <summary>
        /// Schema.Lookup returns a schema already registered, so the builder runs only when none
        /// exists. The field names added here must match the GetField strings used throughout the
        /// class.
        /// </summary>
        private static Schema GetOrCreateIndexSchema()
        {
            Schema existing = Schema.Lookup(IndexSchemaGuid);
            if (existing != null)
            {
                return existing;
            }

            SchemaBuilder builder = new(IndexSchemaGuid);
            builder.SetSchemaName("AlnoRex_DLVR_SnapshotIndex_v3");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);

            builder.AddSimpleField("AppId", typeof(string));
            builder.AddSimpleField("StorageVersion", typeof(int));
            builder.AddSimpleField("ProjectGuid", typeof(string));
            builder.AddArrayField("SnapshotIds", typeof(string));
            builder.AddArrayField("SnapshotIndexPayload", typeof(byte));

            return builder.Finish();
        }

        /// <summary>
        /// Same pattern as the index schema. ChunkIndex and ChunkCount are stored as ints, while
        /// ticks and byte sizes are stored as strings.
        /// </summary>
        private static Schema GetOrCreateBlobSchema()
        {
            Schema existing = Schema.Lookup(BlobSchemaGuid);
            if (existing != null)
            {
                return existing;
            }

            SchemaBuilder builder = new(BlobSchemaGuid);
            builder.SetSchemaName("AlnoRex_DLVR_SnapshotBlob_v3");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);

            builder.AddSimpleField("AppId", typeof(string));
            builder.AddSimpleField("StorageVersion", typeof(int));

            builder.AddSimpleField("SnapshotId", typeof(string));
            builder.AddSimpleField("ScheduleId", typeof(int));
            builder.AddSimpleField("ScheduleUniqueId", typeof(string));
            builder.AddSimpleField("CreatedUtcTicks", typeof(string));

            builder.AddSimpleField("PayloadVersion", typeof(int));
            builder.AddSimpleField("Compression", typeof(string));
            builder.AddSimpleField("UncompressedSize", typeof(string));
            builder.AddSimpleField("CompressedSize", typeof(string));
            builder.AddSimpleField("Sha256", typeof(string));

            builder.AddSimpleField("ChunkIndex", typeof(int));
            builder.AddSimpleField("ChunkCount", typeof(int));
            builder.AddArrayField("PayloadChunk", typeof(byte));

            return builder.Finish();
        }

        /// <summary>
        /// Returns the UniqueId of the project information element, or empty when the document or
        /// that element is null or reading it throws.
        /// </summary>
        private static string ResolveProjectGuid(Document document)
        {
            try
            {
                return document?.ProjectInformation?.UniqueId ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a string field without throwing: a null field, a null value or an exception each
        /// give an empty string, so an entity that cannot be read just fails the AppId match.
        /// </summary>
        private static string SafeGetString(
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
        /// Lowercase hex of the SHA-256 hash, always 64 characters; null input is hashed as empty.
        /// </summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
            System.Text.StringBuilder sb = new(hash.Length * 2);

            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Legacy JSON compression helpers kept for backward compatibility.
    /// </summary>
    public static class DLVRSnapshotCompression
    {
        /// <summary>
        /// Null input is compressed as the empty JSON object "{}".
        /// </summary>
        public static string Compress(string value)
        {
            return DLVRSnapshotPayloadCodec.CompressToBase64(value ?? "{}");
        }

        /// <summary>
        /// Blank input returns "{}" without decoding; any other input must be gzip+base64 text.
        /// </summary>
        public static string Decompress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "{}";
            }

            return DLVRSnapshotPayloadCodec.DecompressFromBase64(
                value,
                DLVRSnapshotPayloadCodec.EncodingName);
        }
    }

    public static class DLVRSnapshotPayloadCodec
    {
        /// <summary>
        /// The only encoding name DecompressFromBase64 accepts.
        /// </summary>
        public const string EncodingName = "gzip+base64";

        public static string CompressToBase64(string json)
        {
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(
                json ?? "{}");

            using MemoryStream output = new();

            // leaveOpen keeps output usable after the GZipStream is disposed. Disposing it at the
            // end of this block writes the final gzip data, so output.ToArray has to come after
            // the block.
            using (GZipStream gzip = new(
                       output,
                       System.IO.Compression.CompressionLevel.Optimal,
                       leaveOpen: true))
            {
                gzip.Write(jsonBytes, 0, jsonBytes.Length);
            }

            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>
        /// Blank Base64 throws rather than returning "{}". A blank encoding defaults to gzip+base64
        /// and is compared after trimming, ignoring case. Both Base64 and gzip failures are
        /// rethrown as InvalidOperationException with the original error as the inner exception.
        /// </summary>
        public static string DecompressFromBase64(
            string base64,
            string encoding = null)
        {
            if (string.IsNullOrWhiteSpace(base64))
            {
                throw new InvalidOperationException(
                    "Payload Base64 is empty.");
            }

            string finalEncoding = string.IsNullOrWhiteSpace(encoding)
                ? EncodingName
                : encoding.Trim();

            if (!string.Equals(
                    finalEncoding,
                    EncodingName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Unsupported payload encoding '" +
                    finalEncoding +
                    "'.");
            }

            byte[] compressed;

            try
            {
                compressed = Convert.FromBase64String(base64);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(
                    "Payload is not valid Base64.",
                    ex);
            }

            try
            {
                using MemoryStream input = new(compressed);
                using GZipStream gzip = new(
                    input,
                    System.IO.Compression.CompressionMode.Decompress);
                using MemoryStream output = new();

                // CopyTo reads the gzip stream to its end, so the whole decompressed text is held
                // in memory.
                gzip.CopyTo(output);

                return System.Text.Encoding.UTF8.GetString(
                    output.ToArray());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Payload decompression failed.",
                    ex);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string, with null treated as empty, and writes 64
        /// lowercase hex characters, the same format as Sha256Hex.
        /// </summary>
        public static string ComputeSha256(string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
                value ?? string.Empty);

            using System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create();

            byte[] hash = sha.ComputeHash(bytes);

            var sb = new System.Text.StringBuilder(hash.Length * 2);

            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
