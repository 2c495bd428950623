// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.UI.Events;

public partial class IdlingEventArgs : EventArgs
{
}

public partial class ViewActivatedEventArgs : EventArgs
{
}

/// <summary>A dialog about to be shown; OverrideResult records the answer a handler gives.</summary>
public partial class DialogBoxShowingEventArgs : EventArgs
{
    public DialogBoxShowingEventArgs(string dialogId) => DialogId = dialogId;

    public string DialogId { get; }

    /// <summary>Stand-in helper: the result a handler chose with OverrideResult, or null.</summary>
    public int? OverriddenResult { get; private set; }

    public bool OverrideResult(int resultCode)
    {
        OverriddenResult = resultCode;
        return true;
    }
}

public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
{
    public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) => Message = message;

    public string Message { get; }
}
