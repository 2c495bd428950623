/*
 * Finds schedule views in a document: either all non-template schedules outside one excluded
 * category, or the first schedule whose name matches, ignoring case.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Retrievers;

public class ScheduleRetriever
{
    public IList<ViewSchedule> GetSchedules(Document document)
    {
        var collector = new FilteredElementCollector(document);
        return collector.OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Where(s => !s.IsTemplate && s.Definition.CategoryId.Value != -2006070)
            .ToList();
    }

    public ViewSchedule? GetScheduleByName(string name, Document document)
    {
        var collector = new FilteredElementCollector(document);
        // With several name matches, the first one the collector returns wins; no match gives
        // null.
        return collector.OfClass(typeof(ViewSchedule))
            .OfType<ViewSchedule>()
            .FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
