/*
 * Classifies a schedule as material takeoff or normal, first through the definition flag and then
 * by scanning its fields.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    internal static class FlowScheduleModeDetector
    {
        // Detects whether the schedule is a Material Takeoff schedule.
        public static FlowScheduleMode Detect(ViewSchedule schedule)
        {
            // A null schedule or definition counts as normal.
            if (schedule?.Definition == null)
                return FlowScheduleMode.NormalSchedule;

            try
            {
                if (schedule.Definition.IsMaterialTakeoff)
                    return FlowScheduleMode.MaterialTakeoff;
            }
            catch
            {
                // Some Revit variants may not expose IsMaterialTakeoff.
            }

            // Any MaterialQuantity or RevitLinkInstance field makes the schedule a takeoff, and
            // the first such field ends the scan.
            try
            {
                int count = schedule.Definition.GetFieldCount();
                for (int i = 0; i < count; i++)
                {
                    ScheduleField field = schedule.Definition.GetField(i);
                    if (field == null) continue;
                    if (field.FieldType == ScheduleFieldType.MaterialQuantity ||
                        field.FieldType == ScheduleFieldType.RevitLinkInstance) 
                        return FlowScheduleMode.MaterialTakeoff;
                }
            }
            catch
            {
                // Any failure while reading fields falls back to normal, even when a matching
                // field has not yet been reached.
                return FlowScheduleMode.NormalSchedule;
            }

            return FlowScheduleMode.NormalSchedule;
        }
    }
}
