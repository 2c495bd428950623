using System.Reflection;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Xunit;

namespace AlnoRex.Tests.Silencer;

/// <summary>
/// Silencer keeps process-wide state (store, history session, project context), so its tests run
/// one at a time.
/// </summary>
[CollectionDefinition("Silencer", DisableParallelization = true)]
public class SilencerCollection
{
}

internal static class SilencerTestSupport
{
    /// <summary>
    /// A session over a document at this path, with SilencerDialogLogger's own dialog handler
    /// attached to its DialogBoxShowing as EnsureStarted attaches it, with the session's log path
    /// (EnsureStarted itself stops at the WPF overlay on Linux). Dialogs are raised with the
    /// app's RaiseDialogBoxShowing.
    /// </summary>
    public static UIApplication App(string pathName)
    {
        var app = new UIApplication(pathName == null ? null : new Document(Path.GetFileName(pathName)) { PathName = pathName });
        var logger = typeof(SilencerDialogLogger);
        logger.GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, logger.GetMethod("BuildSessionLogPath", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        logger.GetField("_subscribedApp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, app);
        app.DialogBoxShowing += logger.GetMethod("OnDialogBoxShowing", BindingFlags.NonPublic | BindingFlags.Static)
            .CreateDelegate<EventHandler<DialogBoxShowingEventArgs>>();
        return app;
    }

    /// <summary>
    /// Shows the dialog once (Discovery) and saves a rule for it in the app's project, as the
    /// Manager's chip click does.
    /// </summary>
    public static SavedDialogRule DiscoverAndSaveRule(UIApplication app, string dialogId, string message, SilencerDialogAction action, int resultCode)
    {
        SilencerStateStore.SetMode(SilencerMode.Discovery);
        app.RaiseDialogBoxShowing(new TaskDialogShowingEventArgs(dialogId, message));
        var discovered = SilencerStateStore.GetSnapshot().DiscoveredDialogs.Single(x => x.DialogId == dialogId);
        var project = SilencerProjectContext.ResolveActiveProject(app);
        return SilencerStateStore.CreateOrUpdateRuleFromDiscovered(project.ProjectKey, discovered.Id, action, resultCode, DateTime.Now);
    }

    /// <summary>
    /// Drops the store's loaded state, so the next call reads the files again as a new Revit
    /// session would.
    /// </summary>
    public static void ReloadStore()
    {
        typeof(SilencerStateStore).GetField("_isLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }
}
