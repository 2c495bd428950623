using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// The semantic key of one row: its sort/group values as stable text (Key) and as readable
    /// text (Display). Both are empty for rows that are not data rows.
    /// </summary>
    public sealed class DLVRSemanticRowData
    {
        public string Key { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
    }

    /// <summary>
    /// Builds the semantic key of each data row from the values of the schedule's sort/group
    /// fields, in sort order. The key need not be unique: rows with the same values share it.
    /// </summary>
    public sealed class DLVRSemanticRowKeyBuilder
    {
        /// <summary>
        /// Returns one entry per row, at the same index, so callers can read semantic[i] for
        /// rows[i].
        /// </summary>
        public IReadOnlyList<DLVRSemanticRowData> BuildRowSemanticData(ViewSchedule schedule, IList<DLVRExportSnapshotRow> rows)
        {
            List<SortLevel> levels = ReadSortLevels(schedule?.Definition);
            var result = new List<DLVRSemanticRowData>(rows?.Count ?? 0);
            foreach (DLVRExportSnapshotRow row in rows ?? Array.Empty<DLVRExportSnapshotRow>())
            {
                if (row == null || row.RowKind != DLVRExportSnapshotRowKind.Data || levels.Count == 0)
                {
                    result.Add(new DLVRSemanticRowData());
                    continue;
                }

                var keyParts = new List<string>(levels.Count);
                var displayParts = new List<string>(levels.Count);
                for (int level = 0; level < levels.Count; level++)
                {
                    string value = Normalize(ResolveValue(row, levels[level], level));
                    keyParts.Add(levels[level].FieldKey + "=" + value);
                    displayParts.Add(levels[level].Heading + ": " + value);
                }

                result.Add(new DLVRSemanticRowData
                {
                    Key = string.Join("|", keyParts),
                    Display = string.Join("; ", displayParts)
                });
            }

            return result;
        }

        /// <summary>
        /// The visible cell of the field comes first; a hidden field is read from the row's
        /// data-only texts by field key, and failing that from the row's group key at this level.
        /// </summary>
        private static string ResolveValue(DLVRExportSnapshotRow row, SortLevel level, int levelIndex)
        {
            if (level.VisibleIndex >= 0 && level.VisibleIndex < (row.VisibleCellTexts?.Count ?? 0))
            {
                return row.VisibleCellTexts[level.VisibleIndex] ?? string.Empty;
            }

            int dataOnlyIndex = row.DataOnlyFieldKeys?.IndexOf(level.FieldKey) ?? -1;
            if (dataOnlyIndex >= 0 && dataOnlyIndex < (row.DataOnlyCellTexts?.Count ?? 0))
            {
                return row.DataOnlyCellTexts[dataOnlyIndex] ?? string.Empty;
            }

            return levelIndex < (row.GroupKeyValues?.Count ?? 0)
                ? row.GroupKeyValues[levelIndex] ?? string.Empty
                : string.Empty;
        }

        private static List<SortLevel> ReadSortLevels(ScheduleDefinition definition)
        {
            var levels = new List<SortLevel>();
            if (definition == null)
            {
                return levels;
            }

            try
            {
                // Visible column positions count only fields that are not hidden, in field order.
                List<ScheduleFieldId> visibleOrder = definition.GetFieldOrder()
                    .Where(id => DLVRScheduleFieldIdentityService.SafeGetField(definition, id)?.IsHidden == false)
                    .ToList();
                for (int index = 0; index < definition.GetSortGroupFieldCount(); index++)
                {
                    ScheduleFieldId fieldId = definition.GetSortGroupField(index)?.FieldId;
                    ScheduleField field = DLVRScheduleFieldIdentityService.SafeGetField(definition, fieldId);
                    if (field == null)
                    {
                        continue;
                    }

                    string heading = DLVRScheduleFieldIdentityService.BuildNameKey(field);
                    levels.Add(new SortLevel
                    {
                        FieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(field),
                        Heading = heading,
                        VisibleIndex = field.IsHidden ? -1 : visibleOrder.FindIndex(id => id.IntegerValue == fieldId.IntegerValue)
                    });
                }
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn("Deliver semantic row keys: sort/group fields could not be read. " + ex.Message);
            }

            return levels;
        }

        /// <summary>
        /// Collapses line breaks, tabs and runs of spaces into one space, so "A \r\n B" becomes
        /// "A B".
        /// </summary>
        private static string Normalize(string value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private sealed class SortLevel
        {
            public string FieldKey { get; set; } = string.Empty;
            public string Heading { get; set; } = string.Empty;
            public int VisibleIndex { get; set; } = -1;
        }
    }
}
