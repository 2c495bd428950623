/*
 * Builds the data-only rows for a schedule by delegating to the shared
 * ScheduleDataOnlyExtractionService. It supplies the injected reader's ReadBodyRows as the
 * row-reading callback, along with a fixed label for the temporary schedule. A null reader is
 * rejected in the constructor, so the callback always has a reader to call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Получает чистые строки данных расписания для temporary schedule pipeline
    /// через ScheduleDataOnlyExtractionService, передавая ScheduleVisibleTableReader.ReadBodyRows.
    /// </summary>
    public sealed class ScheduleDataOnlyTableBuilder
    {
        private readonly ScheduleVisibleTableReader _tableReader;

        public ScheduleDataOnlyTableBuilder(ScheduleVisibleTableReader tableReader)
        {
            _tableReader = tableReader ?? throw new ArgumentNullException(nameof(tableReader));
        }

        public List<IReadOnlyList<string>> BuildDataOnlyRows(ViewSchedule originalSchedule)
        {
            return AlnoRex.RibbonButtons.Shared.Schedules.ScheduleDataOnlyExtractionService
                .BuildDataOnlyRowsForDeliver(
                    originalSchedule,
                    schedule => _tableReader.ReadBodyRows(schedule),
                    "DLVR formatted export temporary schedule");
        }
    }
}
