/*
 * Checks that SilencerStateStore keeps the mode in SettingsFile and the rules in RulesFile across
 * a reload. ReloadStore makes the store read both files again, so the asserts see only what was
 * written. Several tests call GetMode first, so the store's files exist before the test reads or
 * overwrites them directly.
 */
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using Xunit;

namespace AlnoRex.Tests.Silencer;

[Collection("Silencer")]
public class SilencerStoreTests
{
    /// <summary>
    /// The count in this message is what normalisation turns into a numbered placeholder.
    /// </summary>
    private const string NumbersMessage = "Numerical data out of range in 3 elements.";

    [Fact]
    public void RulesAndModeSurviveAStoreRoundTrip()
    {
        var app = SilencerTestSupport.App("C:/Work/RoundTrip.rvt");
        var rule = SilencerTestSupport.DiscoverAndSaveRule(app, "Numbers.RoundTrip", NumbersMessage, SilencerDialogAction.Close, 8);
        SilencerStateStore.SetMode(SilencerMode.On);

        // Reloading drops the in-memory state, so everything below comes from disk.
        SilencerTestSupport.ReloadStore();

        Assert.Equal(SilencerMode.On, SilencerStateStore.GetMode());
        // The mode is written as the string "ON", not as a number.
        Assert.Contains("\"Mode\": \"ON\"", File.ReadAllText(SilencerPaths.SettingsFile));
        var state = SilencerStateStore.GetSnapshot();
        var stored = state.SavedRules.Single(x => x.Id == rule.Id);
        Assert.Equal(@"c:\work\roundtrip.rvt", stored.ProjectKey);
        Assert.Equal(SilencerDialogAction.Close, stored.DefaultAction);
        Assert.Equal(8, stored.DefaultResultCode);
        Assert.True(stored.IsEnabled);
        // The 3 became {n1}, so the same message with any other count matches the rule.
        Assert.Equal("numerical data out of range in {n1} elements.", stored.NormalizedMessagePattern);
        Assert.True(state.DiscoveredDialogs.Single(x => x.Id == rule.SourceDiscoveredDialogId).IsSaved);
        var profile = state.ProjectProfiles.Single(x => x.ProjectKey == stored.ProjectKey);
        Assert.True(profile.IsEnabled);
        // Saving a rule also enables the project's profile and forces it on.
        Assert.Equal(ProjectSilencerMode.ForceOn, profile.Mode);
    }

    /// <summary>
    /// Older spellings and a number still load: AutoClick and 2 become On, DryRun becomes
    /// Discovery, and an unknown value becomes Off.
    /// </summary>
    [Theory]
    [InlineData("\"AutoClick\"", "On")]
    [InlineData("\"DryRun\"", "Discovery")]
    [InlineData("2", "On")]
    [InlineData("\"x\"", "Off")]
    public void StoredModeSpellingsLoadAsModes(string storedMode, string expected)
    {
        SilencerStateStore.GetMode();
        File.WriteAllText(SilencerPaths.SettingsFile, "{ \"Mode\": " + storedMode + " }");

        SilencerTestSupport.ReloadStore();

        Assert.Equal(expected, SilencerStateStore.GetMode().ToString());
    }

    [Fact]
    public void ARulesFileThatCannotBeReadIsKept()
    {
        SilencerStateStore.GetMode();
        string stored = File.ReadAllText(SilencerPaths.RulesFile);
        // Truncated JSON makes GetSnapshot throw, and the store leaves the file as it was instead
        // of replacing it with defaults.
        File.WriteAllText(SilencerPaths.RulesFile, "{ \"Rules\": [");
        SilencerTestSupport.ReloadStore();
        try
        {
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => SilencerStateStore.GetSnapshot());
            Assert.Equal("{ \"Rules\": [", File.ReadAllText(SilencerPaths.RulesFile));
        }
        finally
        {
            // Restores the saved content and reloads, so later tests start from readable rules.
            File.WriteAllText(SilencerPaths.RulesFile, stored);
            SilencerTestSupport.ReloadStore();
        }
    }

    [Fact]
    public void RuleCanBeDisabledChangedAndDeleted()
    {
        var app = SilencerTestSupport.App("C:/Work/Edit.rvt");
        var rule = SilencerTestSupport.DiscoverAndSaveRule(app, "Numbers.Edit", NumbersMessage, SilencerDialogAction.Ok, 1);
        var project = SilencerProjectContext.ResolveActiveProject(app);
        // Returns the id of the enabled rule that matches, or null; each call also marks the rule
        // as seen.
        string Match() => SilencerStateStore.ResolveMatchingEnabledRuleAndMarkSeen(project.ProjectKey, rule.DialogId, rule.ArgsType, rule.NormalizedMessagePattern, DateTime.Now)?.Id;

        // An empty project key creates no rule.
        Assert.Null(SilencerStateStore.CreateOrUpdateRuleFromDiscovered("", rule.SourceDiscoveredDialogId, SilencerDialogAction.Ok, 1, DateTime.Now));
        SilencerStateStore.SetRuleEnabled(rule.Id, false);
        Assert.Null(Match());
        SilencerStateStore.SetRuleEnabled(rule.Id, true);
        // The changed action and code are used at once: the next real showing of the dialog is
        // answered with 8.
        SilencerStateStore.SetRuleAction(rule.Id, SilencerDialogAction.Close, 8);
        Assert.Equal(rule.Id, Match());
        SilencerStateStore.SetMode(SilencerMode.On);
        var answered = app.RaiseDialogBoxShowing(new Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs("Numbers.Edit", NumbersMessage));
        Assert.Equal(8, answered.OverriddenResult);

        SilencerStateStore.DeleteRule(rule.Id);

        var state = SilencerStateStore.GetSnapshot();
        Assert.DoesNotContain(state.SavedRules, x => x.Id == rule.Id);
        // Deleting the rule clears the saved flag on the discovered dialog it came from.
        Assert.False(state.DiscoveredDialogs.Single(x => x.Id == rule.SourceDiscoveredDialogId).IsSaved);
    }

    [Fact]
    public void ManualDecisionsAreCounted()
    {
        // Two OK choices and one Cancel choice under the same dialog id.
        foreach (var choice in new[] { "OK", "OK", "Cancel" })
        {
            SilencerStateStore.RecordManualDecision("manual-stats", choice, "", "", "", "", "session", DateTime.Now);
        }

        var stats = SilencerStateStore.GetManualDecisionStats("manual-stats");

        Assert.Equal(3, stats.Total);
        Assert.Equal(2, stats.Choices["OK"]);
        Assert.Equal(1, stats.Choices["Cancel"]);
        // LastChoice is the most recent decision, not the most frequent one.
        Assert.Equal("Cancel", stats.LastChoice);
    }

    [Fact]
    public void ExceptionsAreLoggedWithTheirContext()
    {
        SilencerDiagnostics.WriteException("SilencerStoreTests.Context", new InvalidOperationException("broken rule file"));

        // The error log gets one line per exception, holding the level, the context and the
        // message.
        var line = File.ReadAllLines(SilencerPaths.ErrorLogFile).Last(x => x.Contains("SilencerStoreTests.Context"));
        Assert.Contains("[ERROR]", line);
        Assert.Contains("broken rule file", line);
    }
}
