// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.UI;

public partial class TaskDialog
{
    private static readonly List<string> ShownTexts = new();

    /// <summary>Stand-in helper: the texts of the task dialogs shown so far, as "title: text", oldest first.</summary>
    public static IReadOnlyList<string> Shown
    {
        get { lock (ShownTexts) return ShownTexts.ToList(); }
    }

    private static TaskDialogResult Record(string title, string mainInstruction)
    {
        lock (ShownTexts)
            ShownTexts.Add(title + ": " + mainInstruction);
        return TaskDialogResult.Close;
    }
}
