/*
 * Drives the Silencer through a test application from SilencerTestSupport that raises
 * DialogBoxShowing. Each test sets the global mode and opens a history session before raising a
 * dialog, then ends that session. The asserts read the results from the state snapshot, the
 * history session and the runtime log file.
 */
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Xunit;

namespace AlnoRex.Tests.Silencer;

/// <summary>
/// The "Silencer" collection runs these tests one at a time, since they share the static store, the
/// history and the log files.
/// </summary>
[Collection("Silencer")]
public class SilencerDialogTests
{
    private const string GeometryMessage = "Geometrie přesahuje větší rozsah (1E9). Kliknutím na tlačítko OK pokračujte.";

    [Fact]
    public void DialogInDiscoveryIsRecordedAndNotAnswered()
    {
        SilencerStateStore.SetMode(SilencerMode.Discovery);
        DialogHistoryService.StartNewSession(SilencerMode.Discovery);
        var app = SilencerTestSupport.App("C:/Work/Discovery.rvt");

        // In Discovery the dialog is recorded but OverriddenResult stays null, leaving it for the
        // user.
        var args = app.RaiseDialogBoxShowing(new TaskDialogShowingEventArgs("Geometry.Discovery", GeometryMessage));

        Assert.Null(args.OverriddenResult);
        var dialog = SilencerStateStore.GetSnapshot().DiscoveredDialogs.Single(x => x.DialogId == "Geometry.Discovery");
        // Normalisation lowercases the text and drops diacritics, keeping digits and punctuation;
        // the raw text is kept beside it.
        Assert.Equal("geometrie presahuje vetsi rozsah (1e9). kliknutim na tlacitko ok pokracujte.", dialog.NormalizedMessage);
        Assert.Equal(GeometryMessage, dialog.LatestRawMessage);
        Assert.Equal(1, dialog.SeenCount);
        Assert.False(dialog.IsSaved);
        Assert.Equal(new[] { "OK", "Cancel" }, dialog.KnownButtons.Select(x => x.Label));
        var session = DialogHistoryService.CurrentSession;
        var entry = session.Entries.Single(x => x.DialogId == "Geometry.Discovery");
        Assert.Equal(DialogResolvedBy.None, entry.ResolvedBy);
        Assert.Equal("TaskDialogShowing", entry.SourceEvent);
        Assert.True(entry.KnownDialog);
        Assert.Empty(session.AutoActions);
        // The entry is also put into a batch that lists its index.
        Assert.Contains(session.Batches, x => x.BatchId == entry.BatchId && x.EntryIndexes.Contains(entry.Index));
        var line = File.ReadAllLines(SilencerPaths.RuntimeLogFile).Last(x => x.Contains("DialogId=Geometry.Discovery"));
        // The runtime log marks the outcome as listen-only, with no result code.
        Assert.Contains("OverrideResult=listen-only: Discovery mode. | OverrideResultCode=none", line);
        DialogHistoryService.EndSession();
    }

    [Fact]
    public void WithRuleAndModeOnTheDialogIsAnsweredWithTheRuleResult()
    {
        var app = SilencerTestSupport.App("C:/Work/Tower.rvt");
        // The rule is saved while the mode is not yet On, so only the showing below can be
        // auto-answered.
        var rule = SilencerTestSupport.DiscoverAndSaveRule(app, "Geometry.On", GeometryMessage, SilencerDialogAction.Ok, 1);
        SilencerStateStore.SetMode(SilencerMode.On);
        DialogHistoryService.StartNewSession(SilencerMode.On);

        // The same text in another case and spacing still meets the rule.
        var args = app.RaiseDialogBoxShowing(new TaskDialogShowingEventArgs("Geometry.On", "GEOMETRIE přesahuje   větší rozsah (1E9).\r\nKliknutím na tlačítko OK pokračujte."));

        // The rule's result code 1 is returned to Revit.
        Assert.Equal(1, args.OverriddenResult);
        var session = DialogHistoryService.CurrentSession;
        var entry = session.Entries.Single(x => x.DialogId == "Geometry.On");
        Assert.Equal(DialogResolvedBy.Auto, entry.ResolvedBy);
        Assert.Equal("OK", entry.ChosenResult);
        Assert.Equal(rule.Id, entry.MatchedRuleId);
        var action = session.AutoActions.Single();
        Assert.Equal(entry.Index, action.EntryIndex);
        Assert.True(action.Success);
        Assert.Equal(rule.Id, action.MatchedRuleId);
        var stored = SilencerStateStore.GetSnapshot().SavedRules.Single(x => x.Id == rule.Id);
        Assert.Equal(1, stored.TriggeredCount);
        // SeenCount and TriggeredCount are tracked separately: the rule has been seen twice but
        // has answered only once.
        Assert.Equal(2, stored.SeenCount);
        var line = File.ReadAllLines(SilencerPaths.RuntimeLogFile).Last(x => x.Contains("DialogId=Geometry.On"));
        // The log line records both the action the rule implies and the action actually taken.
        Assert.Contains("MatchedSavedRuleId=" + rule.Id + " | ResolvedTheoreticalAction=Ok | WouldOverrideResultCode=1 | ActualAction=Ok | OverrideResult=success | OverrideResultCode=1", line);
        DialogHistoryService.EndSession();
    }

    [Fact]
    public void DecideChecksInItsOrder()
    {
        var service = new SilencerDecisionService();
        var reliable = new SilencerProjectIdentity { ProjectGuidOrHash = "abc" };
        var capture = new DialogCapture();
        var rule = new SavedDialogRule { Id = "r", IsEnabled = true, DefaultAction = SilencerDialogAction.Close };

        // Each line breaks exactly one condition, in the order Decide tests them: master mode,
        // Discovery, reliable project identity, project profile, enabled rule.
        Assert.Equal("Master mode is Off.", service.Decide(SilencerMode.Off, reliable, capture, true, rule).Reason);
        Assert.Equal("Discovery mode.", service.Decide(SilencerMode.Discovery, reliable, capture, true, rule).Reason);
        Assert.Equal("Project identity is not reliable.", service.Decide(SilencerMode.On, new SilencerProjectIdentity(), capture, true, rule).Reason);
        Assert.Equal("Project profile disabled or missing.", service.Decide(SilencerMode.On, reliable, capture, false, rule).Reason);
        // A disabled rule is treated as no rule, even though it has a result code.
        Assert.Equal("No enabled matching project rule.", service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = false, DefaultResultCode = 1 }).Reason);
        // Close with no explicit code resolves to 8, and an explicit DefaultResultCode (1001) is
        // used as is.
        Assert.Equal(8, service.Decide(SilencerMode.On, reliable, capture, true, rule).OverrideResult);
        Assert.Equal(1001, service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = true, DefaultResultCode = 1001 }).OverrideResult);
        // An enabled rule with neither an action nor a code does not resolve the dialog.
        var none = service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = true });
        Assert.False(none.ShouldAutoResolve);
        Assert.Null(none.OverrideResult);
    }

    [Fact]
    public void OpeningDocumentGivesTheProjectUntilItIsOpened()
    {
        var app = SilencerTestSupport.App(null);
        // During opening, the path from the event stands in for the active document.
        SilencerProjectContext.HandleDocumentOpening(new DocumentOpeningEventArgs("C:/Work/Opening.rvt"));

        var opening = SilencerProjectContext.ResolveActiveProject(app);
        SilencerProjectContext.HandleDocumentOpened(new DocumentOpenedEventArgs(new Document("Opening") { PathName = "C:/Work/Opening.rvt" }, RevitAPIEventStatus.Succeeded));
        var afterOpen = SilencerProjectContext.ResolveActiveProject(app);

        // The project key is the path lowercased with backslashes, and the identity is a
        // 64-character lowercase hex hash.
        Assert.Equal(@"c:\work\opening.rvt", opening.ProjectKey);
        Assert.True(opening.IsKnown);
        Assert.True(opening.Identity.IsReliable);
        Assert.Matches("^[0-9a-f]{64}$", opening.Identity.ProjectGuidOrHash);
        // After DocumentOpened the opening path is no longer used, and the test app has no
        // document of its own, so the project becomes unknown.
        Assert.Equal("(unknown project)", afterOpen.DisplayName);
        Assert.False(afterOpen.Identity.IsReliable);
    }
}
