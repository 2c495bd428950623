/*
 * Turns a schedule export snapshot into a compact binary payload and back, rebuilding its data
 * groups after decoding. Encode first walks the header, the identity statistics and every kept
 * row, and collects each distinct string into a StringTable. It writes that table once, then
 * writes every string field as an int32 id into it, with numbers, enum bytes and nullable ints
 * written inline. Decode reads the same sequence back and turns ids into strings through S, so the
 * header block, WriteIdentityStats/ReadIdentityStats and WriteRow/ReadRow must stay aligned field
 * for field. DataGroups are not stored; they are derived again from the decoded rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Stateless apart from its two constants, so one instance can encode and decode any number of
    /// payloads; each call builds its own string table.
    /// </summary>
    internal sealed class DLVRSnapshotBinaryCodec : ISnapshotBinaryCodec
    {
        /// <summary>
        /// Eight ASCII bytes written first; Decode compares the first eight bytes against the same
        /// literal before reading anything else.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DLVRSNAP");
        /// <summary>
        /// Written right after the magic. Decode throws for any other value, so a payload carrying
        /// a different number is rejected instead of being read with a mismatched field order.
        /// </summary>
        private const int PayloadFormatVersion = 1;

        public byte[] Encode(DLVRExportSnapshot payload)
        {
            // A null payload encodes as a default snapshot rather than failing.
            payload ??= new DLVRExportSnapshot();
            // Null rows and rows of kind Unknown are dropped before strings are collected and
            // before the row count is written, so the count matches the rows written. RowIndex
            // values are written unchanged, so the decoded list can have gaps in them.
            var rows = (payload.Rows ?? new List<DLVRExportSnapshotRow>()).Where(row => row != null && row.RowKind != DLVRExportSnapshotRowKind.Unknown).ToList();

            // Every string the payload writes must be added in this collection pass, because the
            // table is written before any id. Sid adds an unseen string instead of failing, and
            // such a late id would point past the written table and decode as an empty string.
            var strings = new StringTable();
            AddSnapshotStrings(strings, payload);
            foreach (var row in rows)
            {
                AddRowStrings(strings, row);
            }

            using var ms = new MemoryStream();
            // The UTF-8 encoding here must match the reader in Decode, because BinaryWriter uses
            // it for the length-prefixed strings in the table.
            using var writer = new BinaryWriter(ms, Encoding.UTF8);
            writer.Write(Magic);
            writer.Write(PayloadFormatVersion);
            // After the header comes the string count, then each string with its length prefix; id
            // 0 is the empty string because StringTable adds it in its constructor.
            WriteStringTable(writer, strings.Values);

            writer.Write(Sid(strings, payload.SnapshotId));
            writer.Write(payload.SchemaVersion);
            writer.Write(Sid(strings, payload.RevitDocumentGuid));
            writer.Write(payload.ScheduleElementId);
            writer.Write(Sid(strings, payload.ScheduleUniqueId));
            writer.Write(Sid(strings, payload.ScheduleName));
            writer.Write(Sid(strings, payload.ExportProfileId));
            // ToUniversalTime treats Local and Unspecified kinds as local time, so the stored
            // ticks are UTC; Decode rebuilds the value with DateTimeKind.Utc.
            writer.Write(payload.CreatedAtUtc.ToUniversalTime().Ticks);
            writer.Write(Sid(strings, payload.CreatedBy));
            writer.Write(Sid(strings, payload.RevitVersion));
            writer.Write(Sid(strings, payload.AlnoRexVersion));
            writer.Write(Sid(strings, payload.PrintFormat));
            // Enums are stored as one byte each, so their values must fit 0 to 255; Decode casts
            // the byte back without checking that it names a defined member.
            writer.Write((byte)payload.Orientation);
            writer.Write(Sid(strings, payload.ScheduleFingerprint));
            writer.Write(Sid(strings, payload.FieldFingerprint));
            writer.Write(Sid(strings, payload.SortGroupFingerprint));
            writer.Write(Sid(strings, payload.FilterFingerprint));
            writer.Write(Sid(strings, payload.ItemizationMode));
            writer.Write((byte)payload.SnapshotMode);
            writer.Write((byte)payload.ComparisonMode);
            WriteIdentityStats(writer, payload.IdentityResolutionStats, strings);

            // The count comes from the filtered list, so Decode reads exactly as many rows as
            // follow.
            writer.Write(rows.Count);
            foreach (var row in rows)
            {
                WriteRow(writer, row, strings);
            }

            return ms.ToArray();
        }

        public DLVRExportSnapshot Decode(byte[] bytes)
        {
            // A null array is read as an empty stream, which then fails the magic check with an
            // InvalidOperationException.
            using var ms = new MemoryStream(bytes ?? Array.Empty<byte>());
            using var reader = new BinaryReader(ms, Encoding.UTF8);
            // ReadBytes returns fewer bytes when the stream is short, so a truncated or empty
            // payload also ends up in the magic mismatch.
            var magic = Encoding.ASCII.GetString(reader.ReadBytes(Magic.Length));
            if (!string.Equals(magic, "DLVRSNAP", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Snapshot payload magic header is invalid.");
            }

            var version = reader.ReadInt32();
            if (version != PayloadFormatVersion)
            {
                throw new InvalidOperationException($"Unsupported snapshot payload version '{version}'.");
            }

            // The table has to be read before any id can be resolved, since it sits between the
            // version and the first header field.
            var strings = ReadStringTable(reader);
            // Initializer members run in textual order, so this list reads fields in the order
            // Encode wrote them; moving a line here without the matching write shifts every later
            // field.
            var snapshot = new DLVRExportSnapshot
            {
                SnapshotId = S(strings, reader.ReadInt32()),
                SchemaVersion = reader.ReadInt32(),
                RevitDocumentGuid = S(strings, reader.ReadInt32()),
                ScheduleElementId = reader.ReadInt64(),
                ScheduleUniqueId = S(strings, reader.ReadInt32()),
                ScheduleName = S(strings, reader.ReadInt32()),
                ExportProfileId = S(strings, reader.ReadInt32()),
                CreatedAtUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                CreatedBy = S(strings, reader.ReadInt32()),
                RevitVersion = S(strings, reader.ReadInt32()),
                AlnoRexVersion = S(strings, reader.ReadInt32()),
                PrintFormat = S(strings, reader.ReadInt32()),
                Orientation = (DLVROrientation)reader.ReadByte(),
                ScheduleFingerprint = S(strings, reader.ReadInt32()),
                FieldFingerprint = S(strings, reader.ReadInt32()),
                SortGroupFingerprint = S(strings, reader.ReadInt32()),
                FilterFingerprint = S(strings, reader.ReadInt32()),
                ItemizationMode = S(strings, reader.ReadInt32()),
                SnapshotMode = (DLVRSnapshotMode)reader.ReadByte(),
                ComparisonMode = (DLVRComparisonMode)reader.ReadByte(),
                IdentityResolutionStats = ReadIdentityStats(reader, strings),
                Rows = new List<DLVRExportSnapshotRow>()
            };

            // A corrupt count makes the loop read past the data, and BinaryReader then throws when
            // the stream ends.
            var rowCount = reader.ReadInt32();
            for (int i = 0; i < rowCount; i++)
            {
                snapshot.Rows.Add(ReadRow(reader, strings));
            }

            // Groups are derived from each row's GroupId every time a snapshot is decoded, since
            // they are not part of the payload.
            snapshot.DataGroups = RebuildDataGroups(snapshot.Rows);
            return snapshot;
        }

        /// <summary>
        /// Writes one row in a fixed order that ReadRow mirrors: string fields become table ids,
        /// lists become a count plus ids, nullable ints a presence flag plus value.
        /// </summary>
        private static void WriteRow(BinaryWriter writer, DLVRExportSnapshotRow row, StringTable strings)
        {
            writer.Write(row.RowIndex);
            writer.Write(Sid(strings, row.SourceSection));
            writer.Write(row.SourceSectionRowIndex);
            writer.Write((byte)row.RowKind);
            writer.Write((byte)row.SectionKind);
            WriteNullableInt(writer, row.GroupLevel);
            writer.Write(Sid(strings, row.GroupId));
            WriteStringList(writer, row.GroupKeyValues, strings);
            WriteNullableInt(writer, row.SectionPosition);
            // The two booleans are packed into one int32 by BuildRowFlags and unpacked by ReadRow
            // through bits 0x1 and 0x2.
            writer.Write(BuildRowFlags(row));
            writer.Write(Sid(strings, row.StructuralSection));
            writer.Write(Sid(strings, row.ExpectedRole));
            writer.Write(Sid(strings, row.GroupFieldName));
            writer.Write(Sid(strings, row.PreviousGroupKey));
            writer.Write(Sid(strings, row.NextGroupKey));
            WriteNullableInt(writer, row.ChangedGroupLevel);
            WriteNullableInt(writer, row.StructuralSlotIndex);
            writer.Write(Sid(strings, row.GroupOldValue));
            writer.Write(Sid(strings, row.GroupNewValue));
            WriteNullableInt(writer, row.MatchedTempDataRowIndex);
            writer.Write(Sid(strings, row.StableKey));
            writer.Write(Sid(strings, row.GroupPath));
            writer.Write(Sid(strings, row.DisplaySignature));
            WriteNullableInt(writer, row.ElementIdInteger);
            writer.Write(Sid(strings, row.UniqueId));
            writer.Write(Sid(strings, row.Identity));
            writer.Write(Sid(strings, row.FamilyAndType));
            writer.Write(Sid(strings, row.IdentityResolutionMethod));
            WriteNullableInt(writer, row.CandidateElementCount);
            WriteNullableInt(writer, row.CandidateRowCount);
            writer.Write(Sid(strings, row.IdentityRowKey));
            WriteStringList(writer, row.IdentityRowKeyParts, strings);
            writer.Write(Sid(strings, row.SemanticRowKey));
            writer.Write(Sid(strings, row.SemanticRowKeyDisplay));
            writer.Write(Sid(strings, row.SemanticRowHash));
            writer.Write(Sid(strings, row.DuplicateBucketKey));
            writer.Write(Sid(strings, row.VisibleRowHash));
            WriteStringList(writer, row.VisibleCellHashes, strings);
            WriteStringList(writer, row.VisibleCellTexts, strings);
            WriteStringList(writer, row.DataOnlyFieldKeys, strings);
            WriteStringList(writer, row.DataOnlyCellTexts, strings);
            WriteStringList(writer, row.DataOnlyProjectedVisibleCellTexts, strings);
            writer.Write((byte)row.CompareConfidence);
            writer.Write((byte)row.PairingConfidence);
        }

        /// <summary>
        /// Reads the first fields in the initializer and the rest as assignments; both run top to
        /// bottom, which is the order WriteRow used.
        /// </summary>
        private static DLVRExportSnapshotRow ReadRow(BinaryReader reader, List<string> strings)
        {
            var row = new DLVRExportSnapshotRow
            {
                RowIndex = reader.ReadInt32(),
                SourceSection = S(strings, reader.ReadInt32()),
                SourceSectionRowIndex = reader.ReadInt32(),
                RowKind = (DLVRExportSnapshotRowKind)reader.ReadByte(),
                SectionKind = (DLVRSectionRowKind)reader.ReadByte(),
                GroupLevel = ReadNullableInt(reader),
                GroupId = S(strings, reader.ReadInt32()),
                GroupKeyValues = ReadStringList(reader, strings),
                SectionPosition = ReadNullableInt(reader)
            };
            // Bits not defined here are read and ignored.
            var flags = reader.ReadInt32();
            row.IsEmptyVisibleRow = (flags & 0x1) != 0;
            row.ProtectedFromBlankRowDetection = (flags & 0x2) != 0;
            row.StructuralSection = S(strings, reader.ReadInt32());
            row.ExpectedRole = S(strings, reader.ReadInt32());
            row.GroupFieldName = S(strings, reader.ReadInt32());
            row.PreviousGroupKey = S(strings, reader.ReadInt32());
            row.NextGroupKey = S(strings, reader.ReadInt32());
            row.ChangedGroupLevel = ReadNullableInt(reader);
            row.StructuralSlotIndex = ReadNullableInt(reader);
            row.GroupOldValue = S(strings, reader.ReadInt32());
            row.GroupNewValue = S(strings, reader.ReadInt32());
            row.MatchedTempDataRowIndex = ReadNullableInt(reader);
            row.StableKey = S(strings, reader.ReadInt32());
            row.GroupPath = S(strings, reader.ReadInt32());
            row.DisplaySignature = S(strings, reader.ReadInt32());
            row.ElementIdInteger = ReadNullableInt(reader);
            row.UniqueId = S(strings, reader.ReadInt32());
            row.Identity = S(strings, reader.ReadInt32());
            row.FamilyAndType = S(strings, reader.ReadInt32());
            row.IdentityResolutionMethod = S(strings, reader.ReadInt32());
            row.CandidateElementCount = ReadNullableInt(reader);
            row.CandidateRowCount = ReadNullableInt(reader);
            row.IdentityRowKey = S(strings, reader.ReadInt32());
            row.IdentityRowKeyParts = ReadStringList(reader, strings);
            row.SemanticRowKey = S(strings, reader.ReadInt32());
            row.SemanticRowKeyDisplay = S(strings, reader.ReadInt32());
            row.SemanticRowHash = S(strings, reader.ReadInt32());
            row.DuplicateBucketKey = S(strings, reader.ReadInt32());
            row.VisibleRowHash = S(strings, reader.ReadInt32());
            row.VisibleCellHashes = ReadStringList(reader, strings);
            row.VisibleCellTexts = ReadStringList(reader, strings);
            row.DataOnlyFieldKeys = ReadStringList(reader, strings);
            row.DataOnlyCellTexts = ReadStringList(reader, strings);
            row.DataOnlyProjectedVisibleCellTexts = ReadStringList(reader, strings);
            row.CompareConfidence = (DLVRCompareConfidence)reader.ReadByte();
            row.PairingConfidence = (DLVRRowPairingConfidence)reader.ReadByte();
            return row;
        }

        /// <summary>
        /// Adds the header strings plus the family, type and reason of each unresolved bucket. Null
        /// stats add nothing, matching WriteIdentityStats, which writes an empty bucket list for
        /// them.
        /// </summary>
        private static void AddSnapshotStrings(StringTable strings, DLVRExportSnapshot snapshot)
        {
            strings.Add(snapshot.SnapshotId);
            strings.Add(snapshot.RevitDocumentGuid);
            strings.Add(snapshot.ScheduleUniqueId);
            strings.Add(snapshot.ScheduleName);
            strings.Add(snapshot.ExportProfileId);
            strings.Add(snapshot.CreatedBy);
            strings.Add(snapshot.RevitVersion);
            strings.Add(snapshot.AlnoRexVersion);
            strings.Add(snapshot.PrintFormat);
            strings.Add(snapshot.ScheduleFingerprint);
            strings.Add(snapshot.FieldFingerprint);
            strings.Add(snapshot.SortGroupFingerprint);
            strings.Add(snapshot.FilterFingerprint);
            strings.Add(snapshot.ItemizationMode);
            foreach (var bucket in snapshot.IdentityResolutionStats?.UnresolvedByFamilyType ?? new List<DLVRIdentityUnresolvedBucket>())
            {
                strings.Add(bucket.Family);
                strings.Add(bucket.Type);
                strings.Add(bucket.Reason);
            }
        }

        /// <summary>
        /// Must cover every string field and list that WriteRow passes to Sid or WriteStringList;
        /// AddRange skips null lists.
        /// </summary>
        private static void AddRowStrings(StringTable strings, DLVRExportSnapshotRow row)
        {
            strings.Add(row.SourceSection);
            strings.Add(row.GroupId);
            strings.AddRange(row.GroupKeyValues);
            strings.Add(row.StructuralSection);
            strings.Add(row.ExpectedRole);
            strings.Add(row.GroupFieldName);
            strings.Add(row.PreviousGroupKey);
            strings.Add(row.NextGroupKey);
            strings.Add(row.GroupOldValue);
            strings.Add(row.GroupNewValue);
            strings.Add(row.StableKey);
            strings.Add(row.GroupPath);
            strings.Add(row.DisplaySignature);
            strings.Add(row.UniqueId);
            strings.Add(row.Identity);
            strings.Add(row.FamilyAndType);
            strings.Add(row.IdentityResolutionMethod);
            strings.Add(row.IdentityRowKey);
            strings.AddRange(row.IdentityRowKeyParts);
            strings.Add(row.SemanticRowKey);
            strings.Add(row.SemanticRowKeyDisplay);
            strings.Add(row.SemanticRowHash);
            strings.Add(row.DuplicateBucketKey);
            strings.Add(row.VisibleRowHash);
            strings.AddRange(row.VisibleCellHashes);
            strings.AddRange(row.VisibleCellTexts);
            strings.AddRange(row.DataOnlyFieldKeys);
            strings.AddRange(row.DataOnlyCellTexts);
            strings.AddRange(row.DataOnlyProjectedVisibleCellTexts);
        }

        /// <summary>
        /// Null stats are written as a default instance, so Decode always finds six counters and a
        /// bucket count; each bucket's Count is written inline as an int, not as a string id.
        /// </summary>
        private static void WriteIdentityStats(BinaryWriter writer, DLVRIdentityResolutionStats stats, StringTable strings)
        {
            stats ??= new DLVRIdentityResolutionStats();
            writer.Write(stats.DataRows);
            writer.Write(stats.ResolvedByDirect);
            writer.Write(stats.ResolvedByFieldComparison);
            writer.Write(stats.ResolvedByTempSchedule);
            writer.Write(stats.ResolvedByFlowOrderFallback);
            writer.Write(stats.Unresolved);
            var unresolved = stats.UnresolvedByFamilyType ?? new List<DLVRIdentityUnresolvedBucket>();
            writer.Write(unresolved.Count);
            foreach (var bucket in unresolved)
            {
                writer.Write(Sid(strings, bucket.Family));
                writer.Write(Sid(strings, bucket.Type));
                writer.Write(bucket.Count);
                writer.Write(Sid(strings, bucket.Reason));
            }
        }

        /// <summary>
        /// Reads the six counters, then the bucket count and buckets, in the order
        /// WriteIdentityStats wrote them; the result never has a null bucket list.
        /// </summary>
        private static DLVRIdentityResolutionStats ReadIdentityStats(BinaryReader reader, List<string> strings)
        {
            var stats = new DLVRIdentityResolutionStats
            {
                DataRows = reader.ReadInt32(),
                ResolvedByDirect = reader.ReadInt32(),
                ResolvedByFieldComparison = reader.ReadInt32(),
                ResolvedByTempSchedule = reader.ReadInt32(),
                ResolvedByFlowOrderFallback = reader.ReadInt32(),
                Unresolved = reader.ReadInt32(),
                UnresolvedByFamilyType = new List<DLVRIdentityUnresolvedBucket>()
            };
            var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                stats.UnresolvedByFamilyType.Add(new DLVRIdentityUnresolvedBucket
                {
                    Family = S(strings, reader.ReadInt32()),
                    Type = S(strings, reader.ReadInt32()),
                    Count = reader.ReadInt32(),
                    Reason = S(strings, reader.ReadInt32())
                });
            }

            return stats;
        }

        /// <summary>
        /// Example: a row that is both an empty visible row and protected from blank-row detection
        /// gives 0x1 | 0x2 = 3.
        /// </summary>
        private static int BuildRowFlags(DLVRExportSnapshotRow row)
        {
            int flags = 0;
            if (row.IsEmptyVisibleRow) flags |= 0x1;
            if (row.ProtectedFromBlankRowDetection) flags |= 0x2;
            return flags;
        }

        /// <summary>
        /// Position in the list is the id used everywhere else in the payload, so the order of
        /// Values must not change between collection and writing.
        /// </summary>
        private static void WriteStringTable(BinaryWriter writer, List<string> values)
        {
            writer.Write(values.Count);
            foreach (var value in values)
            {
                writer.Write(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Positions in the returned list are the ids that S looks up; ReadString never returns
        /// null, so each entry is at least empty.
        /// </summary>
        private static List<string> ReadStringTable(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var values = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(reader.ReadString());
            }

            return values;
        }

        /// <summary>
        /// A null list is written as count 0 and so decodes as an empty list, not null.
        /// </summary>
        private static void WriteStringList(BinaryWriter writer, IList<string> values, StringTable strings)
        {
            writer.Write(values?.Count ?? 0);
            foreach (var value in values ?? Array.Empty<string>())
            {
                writer.Write(Sid(strings, value));
            }
        }

        private static List<string> ReadStringList(BinaryReader reader, List<string> strings)
        {
            int count = reader.ReadInt32();
            var values = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(S(strings, reader.ReadInt32()));
            }

            return values;
        }

        /// <summary>
        /// One bool marks presence and the int32 follows only when present, so null costs one byte
        /// and a value five.
        /// </summary>
        private static void WriteNullableInt(BinaryWriter writer, int? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }
        }

        private static int? ReadNullableInt(BinaryReader reader)
        {
            // Reads the int only after a true flag, mirroring WriteNullableInt; a false flag
            // consumes just one byte.
            return reader.ReadBoolean() ? reader.ReadInt32() : null;
        }

        /// <summary>
        /// Goes through Add, so it returns the existing id for a collected string and appends an
        /// unseen one.
        /// </summary>
        private static int Sid(StringTable strings, string value) => strings.GetId(value);

        /// <summary>
        /// Any id outside the table, negative ones included, decodes as an empty string instead of
        /// throwing, so decoded string fields are never null.
        /// </summary>
        private static string S(IList<string> strings, int id)
        {
            return id >= 0 && id < strings.Count ? (strings[id] ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Interns strings: each distinct value, compared ordinally, gets one id equal to its
        /// position in Values, in first-seen order.
        /// </summary>
        private sealed class StringTable
        {
            private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
            public List<string> Values { get; } = new();

            public StringTable()
            {
                // Reserves id 0 for the empty string, so null and empty fields share it from the
                // start.
                Add(string.Empty);
            }

            public void AddRange(IEnumerable<string> values)
            {
                foreach (var value in values ?? Enumerable.Empty<string>())
                {
                    Add(value);
                }
            }

            public int Add(string value)
            {
                // Null maps to empty before the lookup, so null and "" get the same id and both
                // decode as "".
                value ??= string.Empty;
                // A repeated value returns its first id, so a text used in many cells is stored
                // once. Example: adding "A", "B", "A" after the constructor gives ids 1, 2, 1.
                if (_ids.TryGetValue(value, out int existing)) return existing;
                int id = Values.Count;
                Values.Add(value);
                _ids[value] = id;
                return id;
            }

            public int GetId(string value) => Add(value);
        }

        /// <summary>
        /// Groups rows by GroupId in first-seen order, finding each row's group by a linear search.
        /// Example: rows with GroupId "G" of kinds header 0, data 1, data 2, footer 3 give one
        /// group with headers [0], data [1, 2] and footers [3].
        /// </summary>
        private static List<ScheduleDataGroup> RebuildDataGroups(IReadOnlyList<DLVRExportSnapshotRow> rows)
        {
            var groups = new List<ScheduleDataGroup>();
            foreach (var row in rows ?? new List<DLVRExportSnapshotRow>())
            {
                // Rows with a null, empty or whitespace GroupId belong to no group.
                if (row == null || string.IsNullOrWhiteSpace(row.GroupId))
                {
                    continue;
                }

                var group = groups.FirstOrDefault(g => string.Equals(g.GroupId, row.GroupId, StringComparison.Ordinal));
                if (group == null)
                {
                    // The group takes the GroupKeyValues list of the first row that has this
                    // GroupId; later rows with the same id do not change it.
                    group = new ScheduleDataGroup
                    {
                        GroupId = row.GroupId,
                        GroupKeyValues = row.GroupKeyValues ?? new List<string>()
                    };
                    groups.Add(group);
                }

                // Row kinds other than the four handled here still create the group if needed but
                // add no index to it.
                if (row.RowKind == DLVRExportSnapshotRowKind.Data)
                {
                    group.DataRowIndexes.Add(row.RowIndex);
                }
                else if (row.RowKind == DLVRExportSnapshotRowKind.GroupHeader)
                {
                    group.HeaderRowIndexes.Add(row.RowIndex);
                }
                else if (row.RowKind == DLVRExportSnapshotRowKind.GroupFooter)
                {
                    group.FooterRowIndexes.Add(row.RowIndex);
                }
                else if (row.RowKind == DLVRExportSnapshotRowKind.BlankRow && group.LeadingBlankRowIndex == null)
                {
                    // Only the first blank row seen for a group is kept; later blank rows are
                    // ignored.
                    group.LeadingBlankRowIndex = row.RowIndex;
                }
            }

            return groups;
        }
    }
}
