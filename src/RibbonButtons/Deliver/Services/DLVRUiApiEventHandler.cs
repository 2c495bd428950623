/*
 * Collects actions from any thread and runs them, each with the UIApplication, when Revit invokes
 * this handler as an external event. A lock guards the shared queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class DLVRUiApiEventHandler : IExternalEventHandler
{
    private readonly Queue<Action<UIApplication>> _pendingActions = new Queue<Action<UIApplication>>();
    private readonly object _lock = new object();

    public void Enqueue(Action<UIApplication> action)
    {
        // Null actions are dropped without any error.
        if (action == null)
        {
            return;
        }

        lock (_lock)
        {
            _pendingActions.Enqueue(action);
        }
    }

    public void Execute(UIApplication app)
    {
        List<Action<UIApplication>> actionsToProcess;
        lock (_lock)
        {
            // The queue is copied and cleared under the lock and then run outside it. An action
            // can therefore enqueue more work without blocking, and that work waits for the next
            // Execute.
            actionsToProcess = _pendingActions.ToList();
            _pendingActions.Clear();
        }

        foreach (var action in actionsToProcess)
        {
            try
            {
                action(app);
            }
            catch (Exception ex)
            {
                DLVRLogService.Error("Unhandled Deliver API action failed.", ex);
            }
        }
    }

    public string GetName() => "Deliver API Dispatcher";
}
