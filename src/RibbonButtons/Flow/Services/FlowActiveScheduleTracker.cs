/*
 * Keeps one document's active schedule id in sync with a publish callback. Revit's ViewActivated
 * event and the external event raised by RequestRefresh both lead to Refresh. Refresh reads the
 * active view and publishes only when the id changes, publishing null when no schedule of this
 * document is active. Dispose does not unsubscribe directly: it marks the tracker disposed, drops
 * the callback and raises the external event. The actual cleanup runs in CleanupInRevitContext on
 * the next Execute or ViewActivated.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Services;

internal sealed class FlowActiveScheduleTracker : IExternalEventHandler, IDisposable
{
    private readonly UIApplication _application;
    private readonly Document _document;
    private Action<long?>? _publish;
    private readonly ExternalEvent _refreshEvent;
    /// <summary>
    /// _disposed closes the tracker to callers. _cleanupCompleted records that the handler was
    /// detached and the event disposed, which happens later in Revit context.
    /// </summary>
    private bool _disposed;
    private bool _cleanupCompleted;
    private bool _initialized;
    private long? _lastKey;

    public FlowActiveScheduleTracker(
        UIApplication application,
        Document document,
        Action<long?> publish)
    {
        _application = application;
        _document = document;
        _publish = publish;
        _refreshEvent = ExternalEvent.Create(this);
        _application.ViewActivated += OnViewActivated;
    }

    public void RequestRefresh()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            ExternalEventRequest request = _refreshEvent.Raise();
            // Accepted and Pending both mean Execute will run. Any other result is only logged, so
            // no refresh happens until the next view activation.
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                ArcLogger.Warn($"Flow active schedule refresh rejected: {request}.");
            }
        }
        catch (Exception ex)
        {
            ArcLogger.Warn("Flow active schedule refresh failed: " + ex.Message);
        }
    }

    public void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        // key stays null unless the active view is a schedule of this same, still valid document.
        // A read failure is logged and also leaves null.
        long? key = null;
        try
        {
            UIDocument? active = _application.ActiveUIDocument;
            if (_document.IsValidObject && active?.Document.Equals(_document) == true
                && active.ActiveView is ViewSchedule schedule)
            {
                key = schedule.Id.Value;
            }
        }
        catch (Exception ex)
        {
            ArcLogger.Warn("Flow active schedule read failed: " + ex.Message);
        }

        // The first call always publishes, even null. After that, repeats are dropped: activating
        // schedule 123 twice publishes 123 once.
        if (_initialized && key == _lastKey)
        {
            return;
        }

        _initialized = true;
        _lastKey = key;
        ArcLogger.Action($"Flow active schedule changed: scheduleId={key?.ToString() ?? "none"}.");
        _publish?.Invoke(key);
    }

    private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        if (_disposed)
        {
            CleanupInRevitContext();
            return;
        }

        Refresh();
    }

    public void Execute(UIApplication app)
    {
        if (_disposed)
        {
            CleanupInRevitContext();
            return;
        }

        Refresh();
    }

    public string GetName() => "Flow active schedule synchronization";

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Clearing the callback stops any later Refresh from publishing, even before cleanup has
        // run.
        _publish = null;
        try
        {
            // Raising the event brings Execute into Revit context, where the handler can be
            // removed. If the raise is rejected, the next ViewActivated does the cleanup instead.
            ExternalEventRequest request = _refreshEvent.Raise();
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                ArcLogger.Warn($"Flow active schedule cleanup deferred until ViewActivated: {request}.");
            }
        }
        catch (Exception ex)
        {
            ArcLogger.Warn($"Flow active schedule cleanup request failed; awaiting ViewActivated. {ex}");
        }
    }

    private void CleanupInRevitContext()
    {
        if (_cleanupCompleted)
        {
            return;
        }

        try
        {
            _application.ViewActivated -= OnViewActivated;
            // This is set before the event is disposed, so a throw during disposal does not repeat
            // the unsubscribe on a later call.
            _cleanupCompleted = true;
            _refreshEvent.Dispose();
            ArcLogger.Action("Flow active schedule tracker cleanup completed in Revit context.");
        }
        catch (Exception ex)
        {
            ArcLogger.Warn($"Flow active schedule tracker cleanup failed: {ex}");
        }
    }
}
