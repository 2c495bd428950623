/*
 * Exercises the snapshot path of the Deliver feature from start to finish. A DeliverModel takes a
 * snapshot of a schedule, and DLVRSnapshotStorageService saves it into the document's extensible
 * storage, then lists, counts, loads, renames and deletes it by id. Other tests hand storage a
 * legacy record built by hand and round-trip the binary codec and compressor. They also corrupt a
 * stored chunk or the index, to check that bad bytes are refused and that deleting all snapshots
 * still works afterwards. Each test builds its own model, so stored snapshots never carry over
 * from one test to the next.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace AlnoRex.Tests.Deliver;

/// <summary>Taking, storing, listing, renaming and deleting snapshots, as the Deliver window does.</summary>
public class DeliverSnapshotTests
{
    /// <summary>
    /// One service instance serves every test in the class; every call passes the document, so each
    /// test's snapshots live in that test's own model.
    /// </summary>
    private readonly DLVRSnapshotStorageService _storage = new();

    [Fact]
    public void Itemized_snapshot_pairs_rows_with_elements_and_is_stored_listed_and_loaded_back()
    {
        var model = new DeliverModel();
        // Snapshot of the itemized schedule; the assertions below show it yields three door rows
        // with marks D1, D2 and D3.
        var snapshot = model.Snapshot(model.Itemized);

        // Compared below against the model's doors in order, so the snapshot must give one data
        // row per door, in schedule order.
        var rows = DeliverModel.DataRows(snapshot);
        Assert.Equal(DLVRSnapshotMode.Itemized, snapshot.SnapshotMode);
        // Cell index 1 holds the Mark column in this schedule.
        Assert.Equal(new[] { "D1", "D2", "D3" }, rows.Select(r => r.VisibleCellTexts[1]));
        // The door ids are cast to int? so that the two sequences compare element by element with
        // ElementIdInteger.
        Assert.Equal(model.Doors1.Select(d => (int?)d.Id.Value), rows.Select(r => r.ElementIdInteger));
        // The temporary schedule copies are rolled back.
        Assert.Equal(2, new FilteredElementCollector(model.Document).OfClass(typeof(ViewSchedule)).ToElements().Count);

        // The error text is passed as the assert message, so a failing call shows why it failed.
        Assert.True(_storage.SaveNamedSnapshot(model.Document, snapshot, "Issue A", out _, out var error), error);
        // The listing is filtered by the schedule's UniqueId and the snapshot's export profile id;
        // exactly one entry must come back.
        Assert.True(_storage.TryListSnapshots(model.Document, model.Itemized.UniqueId, snapshot.ExportProfileId, out var listed, out error), error);
        Assert.Equal("Issue A", Assert.Single(listed).SnapshotName);
        // Counts are keyed by schedule UniqueId; one save gives a count of 1.
        Assert.True(_storage.TryGetSnapshotCountsBySchedule(model.Document, out var counts, out error), error);
        Assert.Equal(1, counts[model.Itemized.UniqueId]);

        // Loading by id must bring back the cell texts, the element ids and the mode, so all three
        // have to survive storage.
        Assert.True(_storage.TryLoadSnapshotById(model.Document, snapshot.SnapshotId, out var loaded, out error), error);
        Assert.Equal(snapshot.Rows.Select(r => r.VisibleCellTexts), loaded.Rows.Select(r => r.VisibleCellTexts));
        Assert.Equal(rows.Select(r => r.ElementIdInteger), DeliverModel.DataRows(loaded).Select(r => r.ElementIdInteger));
        Assert.Equal(DLVRSnapshotMode.Itemized, loaded.SnapshotMode);
    }

    [Fact]
    public void Not_itemized_snapshot_gives_each_data_row_an_identity_that_survives_storage()
    {
        var model = new DeliverModel();
        // In the grouped schedule a row stands for a group rather than a single element, so rows
        // need their own identity.
        var snapshot = model.Snapshot(model.Grouped);

        var rows = DeliverModel.DataRows(snapshot);
        Assert.Equal(DLVRSnapshotMode.NotItemized, snapshot.SnapshotMode);
        // Cells are joined with '|': one row per type, and the second cell reads 2 for T1 and 1
        // for T2.
        Assert.Equal(new[] { "Door: T1|2", "Door: T2|1" }, rows.Select(r => string.Join("|", r.VisibleCellTexts)));
        // Identities must be non-empty and distinct, or the two grouped rows could not be told
        // apart.
        Assert.All(rows, r => Assert.False(string.IsNullOrEmpty(r.Identity)));
        Assert.NotEqual(rows[0].Identity, rows[1].Identity);

        Assert.True(_storage.SaveNamedSnapshot(model.Document, snapshot, "Counts", out _, out var error), error);
        Assert.True(_storage.TryLoadSnapshotById(model.Document, snapshot.SnapshotId, out var loaded, out error), error);
        // After a save and a load the identities must equal the originals, in the same order.
        Assert.Equal(rows.Select(r => r.Identity), DeliverModel.DataRows(loaded).Select(r => r.Identity));
        Assert.Equal(snapshot.Rows.Select(r => r.VisibleCellTexts), loaded.Rows.Select(r => r.VisibleCellTexts));
    }

    [Fact]
    public void Rename_sets_the_listed_name_and_delete_removes_the_snapshot_and_its_blobs()
    {
        var model = new DeliverModel();
        var snapshot = model.Snapshot(model.Itemized);
        Assert.True(_storage.SaveNamedSnapshot(model.Document, snapshot, "Draft", out _, out var error), error);

        // Rename works on the id alone; ListNames reads the name back through the list call.
        Assert.True(_storage.TryRenameSnapshot(model.Document, snapshot.SnapshotId, "Checked", out error), error);
        Assert.Equal("Checked", ListNames(model).Single());
        // A blank name falls back to the snapshot id.
        Assert.True(_storage.TryRenameSnapshot(model.Document, snapshot.SnapshotId, "  ", out error), error);
        Assert.Equal(snapshot.SnapshotId, ListNames(model).Single());

        // After a delete the list entry must be gone, and a load by the same id must return false.
        Assert.True(_storage.TryDeleteSnapshot(model.Document, snapshot.SnapshotId, out error), error);
        Assert.Empty(ListNames(model));
        Assert.False(_storage.TryLoadSnapshotById(model.Document, snapshot.SnapshotId, out _, out _));
        // Only the (now empty) index record is left.
        Assert.Single(new FilteredElementCollector(model.Document).OfClass(typeof(DataStorage)).ToElements());
    }

    [Fact]
    public void A_model_with_only_the_legacy_record_lists_and_decodes_its_snapshot()
    {
        var model = new DeliverModel();
        var snapshot = model.Snapshot(model.Itemized);
        // Builds a legacy-format payload holding just this snapshot, serialized and then
        // compressed into the string that the legacy string field stores.
        var compressed = DLVRSnapshotCompression.Compress(
            DLVRSnapshotPayloadStore.Serialize(DLVRSnapshotPayloadStore.AddOrReplaceLatest(null, snapshot)));
        // Fixed schema id of the legacy record; the entity written below is created under this id.
        var guid = new Guid("d6f2dbd7-a25d-4c56-8c66-65d3b19f5038");
        // Reuses the schema when it is already registered, and otherwise builds it with
        // LegacySchema.
        var schema = Schema.Lookup(guid) ?? LegacySchema(guid);
        // Writes one DataStorage element that carries only the legacy entity; no new-format
        // snapshot is saved in this test.
        model.Edit(() =>
        {
            var entity = new Entity(schema);
            entity.Set(schema.GetField("StorageKey"), "AlnoRexDeliverSnapshots");
            entity.Set(schema.GetField("PayloadJsonCompressedBase64"), compressed);
            entity.Set(schema.GetField("UpdatedAtUtc"), DateTime.UtcNow.ToString("o"));
            DataStorage.Create(model.Document).SetEntity(entity);
        });

        // The legacy entry has no name, so the listed name falls back to the snapshot id.
        Assert.Equal(snapshot.SnapshotId, ListNames(model).Single());
        Assert.True(_storage.TryLoadSnapshotById(model.Document, snapshot.SnapshotId, out var loaded, out var error), error);
        Assert.Equal(snapshot.Rows.Select(r => r.VisibleCellTexts), loaded.Rows.Select(r => r.VisibleCellTexts));
        Assert.Equal(DeliverModel.DataRows(snapshot).Select(r => r.ElementIdInteger), DeliverModel.DataRows(loaded).Select(r => r.ElementIdInteger));
    }

    [Fact]
    public void Codec_and_compressor_round_trip_and_a_corrupted_blob_is_refused()
    {
        var model = new DeliverModel();
        var snapshot = model.Snapshot(model.Itemized);
        // The codec and compressor are used directly, without document storage, to check encoding
        // on its own.
        var codec = new DLVRSnapshotBinaryCodec();
        var compressor = new DLVRSnapshotCompressor();

        // Encode then compress to write, decompress then decode to read; the order must mirror on
        // both sides.
        var blob = compressor.Compress(codec.Encode(snapshot));
        var decoded = codec.Decode(compressor.Decompress(blob));
        Assert.Equal(snapshot.Rows.Select(r => r.VisibleCellTexts), decoded.Rows.Select(r => r.VisibleCellTexts));
        // StableKey and FieldFingerprint must also come back unchanged, besides the cell texts.
        Assert.Equal(snapshot.Rows.Select(r => r.StableKey), decoded.Rows.Select(r => r.StableKey));
        Assert.Equal(snapshot.FieldFingerprint, decoded.FieldFingerprint);

        var raw = codec.Encode(snapshot);
        // Flipping all bits of the first encoded byte must make Decode throw
        // InvalidOperationException specifically.
        raw[0] ^= 0xFF;
        Assert.Throws<InvalidOperationException>(() => codec.Decode(raw));
        // Half a compressed blob may fail in either Decompress or Decode, so any exception type is
        // accepted.
        Assert.ThrowsAny<Exception>(() => codec.Decode(compressor.Decompress(blob.Take(blob.Length / 2).ToArray())));

        // A stored chunk whose bytes changed fails its hash check and is not loaded.
        Assert.True(_storage.SaveNamedSnapshot(model.Document, snapshot, "Stored", out _, out var error), error);
        // Schema id of the chunk records; Single below requires that exactly one DataStorage
        // carries it after this one save.
        var blobSchema = Schema.Lookup(new Guid("bcb82908-6245-4888-8e6f-144b576db165"));
        var chunk = new FilteredElementCollector(model.Document).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .Single(s => s.GetEntity(blobSchema).IsValid());
        model.Edit(() =>
        {
            var entity = chunk.GetEntity(blobSchema);
            var bytes = entity.Get<IList<byte>>(blobSchema.GetField("PayloadChunk")).ToArray();
            // Flips the last byte of the chunk so that its stored hash no longer matches.
            bytes[^1] ^= 0xFF;
            entity.Set<IList<byte>>(blobSchema.GetField("PayloadChunk"), bytes);
            chunk.SetEntity(entity);
        });
        // The load must return false rather than hand back the altered data.
        Assert.False(_storage.TryLoadSnapshotById(model.Document, snapshot.SnapshotId, out _, out _));
    }

    /// <summary>
    /// Lists the itemized schedule's snapshots with an empty export profile id, asserts that the
    /// call succeeded, and returns the names in list order.
    /// </summary>
    private List<string> ListNames(DeliverModel model)
    {
        Assert.True(_storage.TryListSnapshots(model.Document, model.Itemized.UniqueId, string.Empty, out var listed, out var error), error);
        return listed.Select(item => item.SnapshotName).ToList();
    }

    /// <summary>
    /// Builds the legacy schema with three string fields whose names match the ones the test sets
    /// on the entity.
    /// </summary>
    private static Schema LegacySchema(Guid guid)
    {
        var builder = new SchemaBuilder(guid);
        builder.SetSchemaName("AlnoRex_DLVR_ExportSnapshots");
        builder.AddSimpleField("StorageKey", typeof(string));
        builder.AddSimpleField("PayloadJsonCompressedBase64", typeof(string));
        builder.AddSimpleField("UpdatedAtUtc", typeof(string));
        return builder.Finish();
    }

    [Fact]
    public void A_legacy_raw_snapshot_keeps_its_name_when_the_payload_is_read()
    {
        var model = new DeliverModel();
        var snapshot = model.Snapshot(model.Itemized);
        // A payload built by hand, with the name on its entry, serialized with default
        // System.Text.Json options instead of through the store.
        var legacy = new DLVRSnapshotPayload
        {
            Snapshots = new List<DLVRSnapshotPayloadEntry>
            {
                new() { SnapshotId = snapshot.SnapshotId, SnapshotName = "Issue A", ScheduleUniqueId = snapshot.ScheduleUniqueId, Snapshot = snapshot }
            }
        };

        // Deserialize must accept this JSON and keep SnapshotName; its second out value is
        // ignored.
        var payload = DLVRSnapshotPayloadStore.Deserialize(System.Text.Json.JsonSerializer.Serialize(legacy), out _);

        Assert.Equal("Issue A", Assert.Single(payload.Snapshots).SnapshotName);
    }

    [Fact]
    public void An_index_that_cannot_be_read_is_kept_by_a_delete_and_cleared_by_a_reset()
    {
        var model = new DeliverModel();
        // Saving once creates the index record that CorruptIndex then overwrites.
        Assert.True(_storage.SaveNamedSnapshot(model.Document, model.Snapshot(model.Itemized), "Issue A", out _, out var error), error);
        var corrupted = CorruptIndex(model);

        // A delete against an unreadable index must fail and leave the index bytes exactly as they
        // were.
        Assert.False(_storage.TryDeleteSnapshot(model.Document, "some-other-id", out _));
        Assert.Equal(corrupted, ReadIndexBytes(model));

        // Deleting all snapshots must succeed despite the corrupted index, and a later save must
        // work again.
        Assert.True(_storage.TryDeleteAllSnapshots(model.Document, out error), error);
        Assert.True(_storage.SaveNamedSnapshot(model.Document, model.Snapshot(model.Itemized), "Issue B", out _, out error), error);
    }

    /// <summary>
    /// Schema id of the snapshot index record.
    /// </summary>
    private static readonly Guid IndexSchemaGuid = new("0b13c0e5-08ef-43e4-a88e-9d6ef3abf4e1");

    /// <summary>
    /// Exactly one DataStorage must carry the given schema; Single throws otherwise.
    /// </summary>
    private static DataStorage IndexStorage(DeliverModel model, Schema schema) =>
        new FilteredElementCollector(model.Document).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .Single(s => s.GetEntity(schema).IsValid());

    private static byte[] ReadIndexBytes(DeliverModel model)
    {
        var schema = Schema.Lookup(IndexSchemaGuid);
        // Reads the raw SnapshotIndexPayload bytes so they can be compared byte for byte.
        return IndexStorage(model, schema).GetEntity(schema).Get<IList<byte>>(schema.GetField("SnapshotIndexPayload")).ToArray();
    }

    private static byte[] CorruptIndex(DeliverModel model)
    {
        var schema = Schema.Lookup(IndexSchemaGuid);
        var storage = IndexStorage(model, schema);
        // Valid compressed bytes without the index header, so the decode throws.
        var bytes = new DLVRSnapshotCompressor().Compress(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        model.Edit(() =>
        {
            var entity = storage.GetEntity(schema);
            entity.Set<IList<byte>>(schema.GetField("SnapshotIndexPayload"), bytes);
            storage.SetEntity(entity);
        });
        // Returned so the test can compare it with what is stored after the failed delete.
        return bytes;
    }
}
