using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    // Mapping between Revit ScheduleDefinition field order, visible Revit schedule fields and LayoutSnapshot table columns.
    // This is not a domain object. It is a technical contract for the outgoing formatted export.
    public sealed class VisibleScheduleColumn
    {
        // Zero-based visible column index: 0, 1, 2, ...
        public int VisibleColumnIndex { get; set; }

        // Zero-based index within the schedule definition field order, including hidden fields.
        public int DefinitionFieldIndex { get; set; }

        // GetFieldOrder and GetField work with ScheduleFieldId.
        public ScheduleFieldId FieldId { get; set; }

        public string Heading { get; set; }
        public bool IsHidden { get; set; }

        // Zero-based column index in LayoutSnapshot.Table.GetCell(row, column).
        public int ResolvedTableColumnIndex { get; set; }
    }
}

// Wrapper between raw Revit schedule definition and normalized formatted-export layout.
namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class VisibleScheduleColumnMap
    {
        public List<VisibleScheduleColumn> Columns { get; } = new List<VisibleScheduleColumn>();
        public int VisibleColumnCount => Columns.Count;
    }

    public sealed class VisibleScheduleColumnMapBuilder
    {
        // Build strict mapping between visible Revit schedule fields and LayoutSnapshot table columns.
        // If hidden fields change relative indexing, this map becomes the single source of export column layout.
        public VisibleScheduleColumnMap Build(ViewSchedule schedule)
        {
            // A null schedule fails fast here; a missing definition gets its own exception further
            // down, so callers can tell the two apart.
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));

            ScheduleDefinition definition = schedule.Definition;
            if (Equals(definition, null))
                throw new InvalidOperationException($"Schedule '{schedule.Name}': definition is not available.");

            var map = new VisibleScheduleColumnMap();

            // Walk the definition field order, hidden fields included, so that
            // DefinitionFieldIndex stays the index into this full order.
            IList<ScheduleFieldId> fieldOrder = definition.GetFieldOrder();
            int visibleColumnIndex = 0;

            for (int definitionFieldIndex = 0; 
                    definitionFieldIndex < fieldOrder.Count; 
                    definitionFieldIndex++)
            {
                ScheduleFieldId fieldId = fieldOrder[definitionFieldIndex];

                ScheduleField field;
                // A field that cannot be resolved is logged and skipped. It takes no visible
                // index, so the later columns still pack with no gap.
                try
                {
                    field = definition.GetField(fieldId);
                }
                catch (Exception ex)
                {
                    Utils.ArcLogger.Warn($"Formatted export: cannot resolve field at definition index {definitionFieldIndex}: {ex.Message}");
                    continue;
                }

                // Hidden fields consume a definition index but no visible index. With fields A,
                // hidden B, C: C gets definition index 2 and visible index 1.
                if (field == null || field.IsHidden)
                    continue;

                string heading = string.Empty;
                // A heading that fails to read becomes empty rather than dropping the column, so
                // the visible indices still line up with the table.
                try
                {
                    heading = field.ColumnHeading ?? string.Empty;
                }
                catch
                {
                    heading = string.Empty;
                }

                // Only non-hidden fields reach this point, so IsHidden is always false and the
                // table column equals the visible index.
                map.Columns.Add(new VisibleScheduleColumn
                {
                    VisibleColumnIndex = visibleColumnIndex,
                    DefinitionFieldIndex = definitionFieldIndex,
                    FieldId = fieldId,
                    Heading = heading,
                    IsHidden = false,
                    ResolvedTableColumnIndex = visibleColumnIndex
                });

                visibleColumnIndex++;
            }

            return map;
        }
    }
}
