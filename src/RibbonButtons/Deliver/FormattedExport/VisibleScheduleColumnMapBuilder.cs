/*
 * Maps a schedule's field order to the columns the user actually sees. Build walks the
 * definition's fields in order and skips hidden fields and any field that cannot be resolved,
 * logging a warning for the latter. The remaining fields are numbered from zero, and each keeps
 * its position in the definition, its field id and its heading.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// VisibleColumnIndex counts only shown fields, while DefinitionFieldIndex counts all of them.
    /// Example: fields [A, hidden B, C] give C a visible index of 1 and a definition index of 2.
    /// </summary>
    public sealed class VisibleScheduleColumn
    {
        public int VisibleColumnIndex { get; set; }
        public int DefinitionFieldIndex { get; set; }
        public ScheduleFieldId FieldId { get; set; }
        public string Heading { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// Build sets this equal to VisibleColumnIndex.
        /// </summary>
        public int ResolvedTableColumnIndex { get; set; }
    }

    public sealed class VisibleScheduleColumnMap
    {
        public System.Collections.Generic.List<VisibleScheduleColumn> Columns { get; }
            = new System.Collections.Generic.List<VisibleScheduleColumn>();

        public int VisibleColumnCount => Columns.Count;
    }

    public sealed class VisibleScheduleColumnMapBuilder
    {
        public VisibleScheduleColumnMap Build(ViewSchedule schedule)
        {
            if (schedule is null)
            {
                throw new System.ArgumentNullException(nameof(schedule));
            }

            // A null schedule or a missing definition throws, while a problem with a single field
            // only skips that field.
            var definition = schedule.Definition;
            if (definition is null)
            {
                throw new System.InvalidOperationException(
                    $"Schedule '{schedule.Name}': definition is not available.");
            }

            var map = new VisibleScheduleColumnMap();
            var fieldOrder = definition.GetFieldOrder();

            int visibleColumnIndex = 0;
            for (int defIndex = 0; defIndex < fieldOrder.Count; defIndex++)
            {
                var fieldId = fieldOrder[defIndex];
                ScheduleField field;

                try
                {
                    field = definition.GetField(fieldId);
                }
                catch (System.Exception ex)
                {
                    AlnoRex.Utils.ArcLogger.Warn($"Formatted export: cannot resolve field at definition index {defIndex}: {ex.Message}");
                    continue;
                }

                if (field is null || field.IsHidden)
                {
                    continue;
                }

                string heading = string.Empty;
                // A heading that cannot be read becomes "", and the column still stays in the map.
                try { heading = field.ColumnHeading ?? string.Empty; }
                catch { }

                map.Columns.Add(new VisibleScheduleColumn
                {
                    VisibleColumnIndex = visibleColumnIndex,
                    DefinitionFieldIndex = defIndex,
                    FieldId = fieldId,
                    Heading = heading,
                    IsHidden = false,
                    ResolvedTableColumnIndex = visibleColumnIndex,
                });

                // The index goes up only after a column is added, so visible indexes have no gaps
                // for skipped fields.
                visibleColumnIndex++;
            }

            return map;
        }
    }
}
