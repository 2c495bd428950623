/*
 * Contract for extracting a document's schedule into a result, driven by options.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Shared.Schedules
{
    internal interface IScheduleExtractionService
    {
        ScheduleExtractionResult Extract(
            Document document,
            ViewSchedule schedule,
            ScheduleExtractionOptions options);
    }
}
