using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Xunit;

namespace AlnoRex.Tests.Silencer;

[Collection("Silencer")]
public class SilencerDialogTests
{
    private const string GeometryMessage = "Geometrie přesahuje větší rozsah (1E9). Kliknutím na tlačítko OK pokračujte.";

    public SilencerDialogTests()
    {
        SilencerTestSupport.Prepare();
    }

    [Fact]
    public void DialogInDiscoveryIsRecordedAndNotAnswered()
    {
        SilencerStateStore.SetMode(SilencerMode.Discovery);
        DialogHistoryService.StartNewSession(SilencerMode.Discovery);
        var args = new TaskDialogShowingEventArgs("Geometry.Discovery", GeometryMessage);

        var decision = SilencerTestSupport.Handle(SilencerTestSupport.App("C:/Work/Discovery.rvt"), args, out var index);

        Assert.Null(args.OverriddenResult);
        Assert.Equal("Discovery mode.", decision.Reason);
        var dialog = SilencerStateStore.GetSnapshot().DiscoveredDialogs.Single(x => x.DialogId == "Geometry.Discovery");
        Assert.Equal("geometrie presahuje vetsi rozsah (1e9). kliknutim na tlacitko ok pokracujte.", dialog.NormalizedMessage);
        Assert.Equal(GeometryMessage, dialog.LatestRawMessage);
        Assert.Equal(1, dialog.SeenCount);
        Assert.False(dialog.IsSaved);
        Assert.Equal(new[] { "OK", "Cancel" }, dialog.KnownButtons.Select(x => x.Label));
        var entry = DialogHistoryService.CurrentSession.Entries.Single(x => x.Index == index);
        Assert.Equal(DialogResolvedBy.None, entry.ResolvedBy);
        Assert.Equal("Geometry.Discovery", entry.DialogId);
        DialogHistoryService.EndSession();
    }

    [Fact]
    public void WithRuleAndModeOnTheDialogIsAnsweredWithTheRuleResult()
    {
        var app = SilencerTestSupport.App("C:/Work/Tower.rvt");
        var rule = SilencerTestSupport.DiscoverAndSaveRule(app, "Geometry.On", GeometryMessage, SilencerDialogAction.Ok, 1);
        SilencerStateStore.SetMode(SilencerMode.On);
        DialogHistoryService.StartNewSession(SilencerMode.On);
        // The same text in another case and spacing still meets the rule.
        var args = new TaskDialogShowingEventArgs("Geometry.On", "GEOMETRIE přesahuje   větší rozsah (1E9).\r\nKliknutím na tlačítko OK pokračujte.");

        var decision = SilencerTestSupport.Handle(app, args, out var index);

        Assert.True(decision.ShouldAutoResolve);
        Assert.Equal(1, args.OverriddenResult);
        Assert.Equal(rule.Id, decision.MatchedRule.Id);
        var entry = DialogHistoryService.CurrentSession.Entries.Single(x => x.Index == index);
        Assert.Equal(DialogResolvedBy.Auto, entry.ResolvedBy);
        Assert.Equal("OK", entry.ChosenResult);
        var stored = SilencerStateStore.GetSnapshot().SavedRules.Single(x => x.Id == rule.Id);
        Assert.Equal(1, stored.TriggeredCount);
        Assert.Equal(2, stored.SeenCount);
        DialogHistoryService.EndSession();
    }

    [Fact]
    public void ModeOffAnswersNothing()
    {
        var app = SilencerTestSupport.App("C:/Work/Off.rvt");
        SilencerTestSupport.DiscoverAndSaveRule(app, "Geometry.Off", GeometryMessage, SilencerDialogAction.Ok, 1);
        SilencerStateStore.SetMode(SilencerMode.Off);
        var args = new TaskDialogShowingEventArgs("Geometry.Off", GeometryMessage);

        var decision = SilencerTestSupport.Handle(app, args, out _);

        Assert.Null(args.OverriddenResult);
        Assert.Equal("Master mode is Off.", decision.Reason);
    }

    [Fact]
    public void UnreliableProjectIdentityAnswersNothing()
    {
        SilencerStateStore.SetMode(SilencerMode.On);
        // An unsaved document has no path, so no key and no hash.
        var args = new TaskDialogShowingEventArgs("Geometry.Unsaved", GeometryMessage);

        var decision = SilencerTestSupport.Handle(SilencerTestSupport.App(""), args, out _);

        Assert.Null(args.OverriddenResult);
        Assert.Equal("Project identity is not reliable.", decision.Reason);
    }

    [Fact]
    public void DecideChecksInItsOrder()
    {
        var service = new SilencerDecisionService();
        var reliable = new SilencerProjectIdentity { ProjectGuidOrHash = "abc" };
        var capture = new DialogCapture();
        var rule = new SavedDialogRule { Id = "r", IsEnabled = true, DefaultAction = SilencerDialogAction.Close };

        Assert.Equal("Master mode is Off.", service.Decide(SilencerMode.Off, reliable, capture, true, rule).Reason);
        Assert.Equal("Discovery mode.", service.Decide(SilencerMode.Discovery, reliable, capture, true, rule).Reason);
        Assert.Equal("Project identity is not reliable.", service.Decide(SilencerMode.On, new SilencerProjectIdentity(), capture, true, rule).Reason);
        Assert.Equal("Project profile disabled or missing.", service.Decide(SilencerMode.On, reliable, capture, false, rule).Reason);
        Assert.Equal("No enabled matching project rule.", service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = false, DefaultResultCode = 1 }).Reason);
        Assert.Equal(8, service.Decide(SilencerMode.On, reliable, capture, true, rule).OverrideResult);
        Assert.Equal(1001, service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = true, DefaultResultCode = 1001 }).OverrideResult);
        var none = service.Decide(SilencerMode.On, reliable, capture, true, new SavedDialogRule { IsEnabled = true });
        Assert.False(none.ShouldAutoResolve);
        Assert.Null(none.OverrideResult);
    }

    [Fact]
    public void OpeningDocumentGivesTheProjectUntilItIsOpened()
    {
        var app = SilencerTestSupport.App(null);
        SilencerProjectContext.HandleDocumentOpening(new DocumentOpeningEventArgs("C:/Work/Opening.rvt"));

        var opening = SilencerProjectContext.ResolveActiveProject(app);
        SilencerProjectContext.HandleDocumentOpened(new DocumentOpenedEventArgs(new Document("Opening") { PathName = "C:/Work/Opening.rvt" }, RevitAPIEventStatus.Succeeded));
        var afterOpen = SilencerProjectContext.ResolveActiveProject(app);

        Assert.Equal(@"c:\work\opening.rvt", opening.ProjectKey);
        Assert.True(opening.IsKnown);
        Assert.True(opening.Identity.IsReliable);
        Assert.Matches("^[0-9a-f]{64}$", opening.Identity.ProjectGuidOrHash);
        Assert.Equal("(unknown project)", afterOpen.DisplayName);
        Assert.False(afterOpen.Identity.IsReliable);
    }
}
