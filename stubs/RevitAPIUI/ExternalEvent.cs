// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

/// <summary>Raise runs the handler at once on the newest UIApplication (Revit would run it at its next idle moment).</summary>
public partial class ExternalEvent : IDisposable
{
    private readonly IExternalEventHandler _handler;

    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

    public ExternalEventRequest Raise()
    {
        if (UIApplication.Current is not { } app)
            return ExternalEventRequest.Denied;
        _handler.Execute(app);
        return ExternalEventRequest.Accepted;
    }

    public void Dispose() { }
}
