// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

/// <summary>The running Revit UI over one document; a test raises its dialogs through RaiseDialogBoxShowing.</summary>
public partial class UIApplication
{
    /// <summary>Stand-in constructor: a session with this document active (or none). The newest one receives ExternalEvent calls.</summary>
    public UIApplication(Document? document)
    {
        ActiveUIDocument = document is null ? null : new UIDocument(document) { Application = this };
        Application = document?.Application ?? new Application();
        Current = this;
    }

    internal static UIApplication? Current { get; private set; }

    public UIDocument? ActiveUIDocument { get; }
    public Application Application { get; }
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public event EventHandler<IdlingEventArgs>? Idling;
    public event EventHandler<ViewActivatedEventArgs>? ViewActivated;
    public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;

    /// <summary>Stand-in helper: raises DialogBoxShowing; the handlers' OverrideResult is read back from the arguments.</summary>
    public DialogBoxShowingEventArgs RaiseDialogBoxShowing(DialogBoxShowingEventArgs args)
    {
        DialogBoxShowing?.Invoke(this, args);
        return args;
    }
}

public partial class UIDocument
{
    private readonly List<ElementId> _openViews = new();

    public UIDocument(Document document) => Document = document;

    public Document Document { get; }

    public View? ActiveView
    {
        get => Document.ActiveView;
        set
        {
            Document.ActiveView = value;
            if (value is not null && !_openViews.Contains(value.Id))
                _openViews.Add(value.Id);
        }
    }

    public IList<UIView> GetOpenUIViews()
    {
        if (Document.ActiveView is { } active && !_openViews.Contains(active.Id))
            _openViews.Add(active.Id);
        return _openViews.Where(id => Document.GetElement(id) is not null).Select(id => new UIView(id)).ToList();
    }
}

public partial class UIView
{
    internal UIView(ElementId viewId) => ViewId = viewId;
    public ElementId ViewId { get; }
}

public partial class ExternalCommandData
{
    public ExternalCommandData(UIApplication application) => Application = application;
    public UIApplication Application { get; }
}
