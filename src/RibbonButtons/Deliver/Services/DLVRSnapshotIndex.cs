/*
 * Holds a per-project list of snapshot summaries and a binary codec for it. The codec writes an
 * ASCII magic, a layout version, the index's StorageVersion and project GUID, an entry count, and
 * then each entry's fields inline as length-prefixed strings and numbers. Decode reads them back
 * in the same order. Unlike the snapshot payload there is no string table, and a null or empty
 * array decodes to a new default index instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal sealed class DLVRSnapshotIndex
    {
        /// <summary>
        /// Stored as data inside the index; the codec's Version alone decides whether Decode
        /// accepts the bytes.
        /// </summary>
        public int StorageVersion { get; set; } = 3;
        public string ProjectGuid { get; set; } = string.Empty;
        public List<DLVRSnapshotIndexEntry> Entries { get; set; } = new();
    }

    internal sealed class DLVRSnapshotIndexEntry
    {
        public string SnapshotId { get; set; } = string.Empty;
        public string SnapshotName { get; set; } = string.Empty;
        public string ScheduleUniqueId { get; set; } = string.Empty;
        /// <summary>
        /// Held and written as a 32-bit int.
        /// </summary>
        public int ScheduleElementId { get; set; }
        public string ScheduleName { get; set; } = string.Empty;
        public string ExportProfileId { get; set; } = string.Empty;
        /// <summary>
        /// Raw DateTime ticks, stored as an int64 with no conversion in either direction.
        /// </summary>
        public long CreatedUtcTicks { get; set; }
        public string PrintFormat { get; set; } = string.Empty;
        public DLVROrientation Orientation { get; set; }
    }

    internal sealed class DLVRSnapshotIndexCodec
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DLVRIDX");
        /// <summary>
        /// Decode throws for any other value, so a layout change is caught before fields are
        /// misread.
        /// </summary>
        private const int Version = 1;

        public byte[] Encode(DLVRSnapshotIndex index)
        {
            // A null index encodes as defaults: StorageVersion 3, an empty GUID and no entries.
            index ??= new DLVRSnapshotIndex();
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms, Encoding.UTF8);
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(index.StorageVersion);
            writer.Write(index.ProjectGuid ?? string.Empty);
            // A null Entries list is written as count 0, and the loop then runs over an empty
            // list.
            writer.Write(index.Entries?.Count ?? 0);
            foreach (var entry in index.Entries ?? new List<DLVRSnapshotIndexEntry>())
            {
                writer.Write(entry.SnapshotId ?? string.Empty);
                writer.Write(entry.SnapshotName ?? string.Empty);
                writer.Write(entry.ScheduleUniqueId ?? string.Empty);
                writer.Write(entry.ScheduleElementId);
                writer.Write(entry.ScheduleName ?? string.Empty);
                writer.Write(entry.ExportProfileId ?? string.Empty);
                writer.Write(entry.CreatedUtcTicks);
                writer.Write(entry.PrintFormat ?? string.Empty);
                // Stored as one byte, so the enum's values must fit 0 to 255.
                writer.Write((byte)entry.Orientation);
            }

            return ms.ToArray();
        }

        public DLVRSnapshotIndex Decode(byte[] bytes)
        {
            // Missing data means no index yet, so defaults are returned; non-empty bytes with a
            // wrong header still throw.
            if (bytes == null || bytes.Length == 0)
            {
                return new DLVRSnapshotIndex();
            }

            using var ms = new MemoryStream(bytes);
            using var reader = new BinaryReader(ms, Encoding.UTF8);
            // A short stream gives fewer bytes, which also ends in the magic mismatch.
            var magic = Encoding.ASCII.GetString(reader.ReadBytes(Magic.Length));
            if (!string.Equals(magic, Encoding.ASCII.GetString(Magic), StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Snapshot index magic header is invalid.");
            }

            var version = reader.ReadInt32();
            if (version != Version)
            {
                throw new InvalidOperationException($"Unsupported snapshot index version '{version}'.");
            }

            // Initializer members run in textual order, matching the write order in Encode.
            var index = new DLVRSnapshotIndex
            {
                StorageVersion = reader.ReadInt32(),
                ProjectGuid = reader.ReadString(),
                Entries = new List<DLVRSnapshotIndexEntry>()
            };
            // ReadString never returns null, so every decoded string field is at least empty.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                index.Entries.Add(new DLVRSnapshotIndexEntry
                {
                    SnapshotId = reader.ReadString(),
                    SnapshotName = reader.ReadString(),
                    ScheduleUniqueId = reader.ReadString(),
                    ScheduleElementId = reader.ReadInt32(),
                    ScheduleName = reader.ReadString(),
                    ExportProfileId = reader.ReadString(),
                    CreatedUtcTicks = reader.ReadInt64(),
                    PrintFormat = reader.ReadString(),
                    Orientation = (DLVROrientation)reader.ReadByte()
                });
            }

            return index;
        }
    }
}
