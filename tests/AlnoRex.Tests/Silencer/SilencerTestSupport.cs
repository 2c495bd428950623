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
    private static readonly SilencerDecisionService DecisionService = new SilencerDecisionService();

    /// <summary>
    /// Silencer's files go under ApplicationData, which is the test profile's XDG_CONFIG_HOME.
    /// </summary>
    public static void Prepare()
    {
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
    }

    public static UIApplication App(string pathName)
    {
        return new UIApplication(pathName == null ? null : new Document(Path.GetFileName(pathName)) { PathName = pathName });
    }

    /// <summary>
    /// What SilencerDialogLogger.OnDialogBoxShowing does with one dialog, call by call in its order
    /// (only the WPF-bound EnsureStarted subscribes it). It stops after the history entry's update:
    /// the auto-action record, the log line and the overlay hand-off are left out.
    /// </summary>
    public static SilencerDecision Handle(UIApplication app, TaskDialogShowingEventArgs args, out int historyIndex)
    {
        var now = DateTime.Now;
        var argsType = args.GetType().FullName;
        var data = DialogMessageNormalizer.NormalizeWithPlaceholders(args.Message);
        var buttons = typeof(SilencerDialogLogger).GetMethod("DetectKnownButtons", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { args, data.RawMessage, data.NormalizedMessage, now }) as List<SilencerButtonOption>;
        var project = SilencerProjectContext.ResolveActiveProject(app);
        var rule = SilencerStateStore.ResolveMatchingEnabledRuleAndMarkSeen(project.ProjectKey, args.DialogId, argsType, data.NormalizedMessage, now);
        SilencerStateStore.UpsertDiscoveredDialog(args.DialogId, argsType, data.NormalizedMessage, data.RawMessage, buttons, now);
        var mode = SilencerStateStore.GetMode();
        var decision = DecisionService.Decide(
            mode,
            project.Identity,
            new DialogCapture { DialogId = args.DialogId, ArgsType = argsType, RawMessage = data.RawMessage, NormalizedMessage = data.NormalizedMessage },
            SilencerStateStore.IsProjectProfileEnabled(project.ProjectKey),
            rule);
        historyIndex = DialogHistoryService.RecordDialog(new DialogHistoryEntry { Mode = mode, DialogId = args.DialogId, MatchedRuleId = rule?.Id ?? string.Empty });
        if (decision.ShouldAutoResolve && decision.OverrideResult.HasValue)
        {
            args.OverrideResult(decision.OverrideResult.Value);
            SilencerStateStore.MarkRuleTriggered(decision.MatchedRule.Id, now);
            DialogHistoryService.UpdateEntry(historyIndex, x =>
            {
                x.ResolvedBy = DialogResolvedBy.Auto;
                x.ChosenResult = SilencerActionMapper.ToDisplayLabel(decision.MatchedRule.DefaultAction);
                x.AutoActionSuccess = true;
            });
        }

        return decision;
    }

    /// <summary>
    /// Shows the dialog once (Discovery) and saves a rule for it in the app's project, as the
    /// Manager's chip click does.
    /// </summary>
    public static SavedDialogRule DiscoverAndSaveRule(UIApplication app, string dialogId, string message, SilencerDialogAction action, int resultCode)
    {
        SilencerStateStore.SetMode(SilencerMode.Discovery);
        Handle(app, new TaskDialogShowingEventArgs(dialogId, message), out _);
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
