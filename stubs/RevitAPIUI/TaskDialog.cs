// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

/// <summary>Shows nothing off Revit: Show records the texts and returns Close at once.</summary>
public partial class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction) => Record(title, mainInstruction);
}
