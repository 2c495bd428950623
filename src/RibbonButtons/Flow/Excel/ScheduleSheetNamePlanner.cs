using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Flow.Excel
{
    /// <summary>
    /// Preferred worksheet base names for a multi-schedule workbook, one per schedule in the same
    /// order; the exporter sanitises, cuts and numbers them.
    /// </summary>
    public class ScheduleSheetNamePlanner
    {
        public IList<string> BuildPreferredSheetBases(List<string> scheduleNames)
        {
            return (scheduleNames ?? new List<string>())
                .Select(name => string.IsNullOrWhiteSpace(name) ? "Schedule" : name.Trim())
                .ToList();
        }
    }
}
