/*
 * Collects a document's sheets and projects them to names or sheet numbers. Each call runs its own
 * collector.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Retrievers;

public class SheetRetriever
{
    public IList<ViewSheet> GetSheets(Document document)
    {
        var collector = new FilteredElementCollector(document);
        return collector.OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
    }

    public IList<string> GetSheetNames(Document document)
    {
        var viewSheets = GetSheets(document);
        IList<string> names = new List<string>();
        foreach (var viewSheet in viewSheets)
        {
            names.Add(viewSheet.Name);
        }
        return names;
    }

    public IList<string> GetSheetNumbers(Document document)
    {
        var viewSheets = GetSheets(document);
        IList<string> numbers = new List<string>();
        foreach (var viewSheet in viewSheets)
        {
            numbers.Add(viewSheet.SheetNumber);
        }
        return numbers;
    }

    /// <summary>
    /// Returns every sheet whose name matches, ignoring case, so no match gives an empty list
    /// rather than null.
    /// </summary>
    public IList<ViewSheet> GetViewSheetsByName(string name, Document document)
    {
        var collector = new FilteredElementCollector(document);
        return collector.OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
