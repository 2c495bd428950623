/*
 * Produces a lowercase hex SHA-256 fingerprint of an ordered list of export snapshot rows. Each
 * row is written as one pipe-separated line of its classification fields, so any change to a field
 * value or to the row order changes the hash.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal static class ScheduleClassificationHashBuilder
    {
        public static string Build(IReadOnlyList<DLVRExportSnapshotRow> rows)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var builder = new StringBuilder();
                foreach (var row in rows ?? Array.Empty<DLVRExportSnapshotRow>())
                {
                    // Null rows or null fields are written as -1 or empty text, so they still
                    // contribute a line and keep the positions of later rows.
                    builder.Append(row?.RowIndex ?? -1).Append('|')
                        .Append(row?.SourceSection ?? string.Empty).Append('|')
                        .Append(row?.SourceSectionRowIndex ?? -1).Append('|')
                        .Append(row?.RowKind.ToString() ?? string.Empty).Append('|')
                        .Append(row?.GroupId ?? string.Empty).Append('|')
                        .Append(row?.GroupLevel?.ToString() ?? string.Empty).Append('|')
                        .Append(row?.MatchedTempDataRowIndex?.ToString() ?? string.Empty).Append('|')
                        .Append(row?.DisplaySignature ?? string.Empty).Append('|')
                        .Append(row?.StableKey ?? string.Empty)
                        .AppendLine();
                }

                // The text is encoded as UTF-8 before hashing; each byte becomes two lowercase hex
                // digits, giving 64 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
                var result = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    result.Append(b.ToString("x2"));
                }

                return result.ToString();
            }
        }
    }
}
