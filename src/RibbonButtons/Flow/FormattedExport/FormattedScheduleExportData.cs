/*
 * Carries everything one formatted schedule export needs: the classified and visible tables, the
 * data-only rows, both column maps and the source schedule. All are plain settable properties with
 * no checks.
 */
#nullable disable
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class FormattedScheduleExportData
    {
        public FormattedScheduleTable ClassifiedTable { get; set; }
        public FormattedScheduleTable OriginalVisibleTable { get; set; }
        public IReadOnlyList<IReadOnlyList<string>> DataOnlyRows { get; set; }
        public VisibleScheduleColumnMap VisibleFieldMap { get; set; }
        public RenderedTableColumnMap RenderedColumnMap { get; set; }
        public ViewSchedule Schedule { get; set; }
    }
}
