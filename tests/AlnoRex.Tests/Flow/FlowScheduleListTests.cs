/*
 * Exercises TablesScheduleResolver on five schedules: three ordinary ones, a template, and one of
 * another category. It checks which schedules are listed, alphabetical and browser-organization
 * order, the browser tree, token search and the active-view restriction. Each schedule gets a
 * Discipline text parameter, whose value becomes its browser folder once an organization by
 * Discipline exists.
 */
using AlnoRex.Tables;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.Flow;

/// <summary>The Flow window's schedule list, through the resolver its controls call.</summary>
public class FlowScheduleListTests
{
    private static readonly ForgeTypeId Text = new("autodesk.spec:spec.string-2.0.0");

    private static ViewSchedule AddSchedule(Document document, string name, ParameterElement discipline, string value)
    {
        var schedule = new ViewSchedule(document, FlowModel.Walls.Id, name);
        schedule.AddParameter(new Parameter(discipline.GetDefinition(), StorageType.String, value));
        return schedule;
    }

    [Fact]
    public void Schedules_are_listed_sorted_grouped_and_filtered()
    {
        var document = new Document("House");
        var discipline = new ParameterElement(document, "Discipline", Text);
        AddSchedule(document, "Beams 01", discipline, "Structure");
        var doors = AddSchedule(document, "Doors 01", discipline, "Architecture");
        AddSchedule(document, "Floors 01", discipline, "Architecture");
        AddSchedule(document, "Template", discipline, "Architecture").IsTemplate = true;
        // Neither the template above nor this schedule of another category appears in the lists
        // below.
        new ViewSchedule(document, new ElementId(-2006070L), "Revisions");

        var resolver = new TablesScheduleResolver();
        var schedules = resolver.GetSchedules(document);
        Assert.Equal(new[] { "Beams 01", "Doors 01", "Floors 01" },
            resolver.ResolveVisibleSchedules(document, null, schedules, false, ScheduleSortMode.Alphabetical).Select(s => s.Name));

        // Without a browser organization the browser order is the name order.
        Assert.False(resolver.SortService.CanUseBrowserOrganization(document, schedules));
        Assert.Equal(new[] { "Beams 01", "Doors 01", "Floors 01" },
            resolver.ResolveVisibleSchedules(document, null, schedules, false, ScheduleSortMode.BrowserOrganization).Select(s => s.Name));

        BrowserOrganization.CreateForSchedules(document, "Discipline", discipline.Id);
        // Invalidate is called after the organization is created and before the resolver is asked
        // again, so the new grouping is seen.
        resolver.Invalidate(document);
        Assert.True(resolver.SortService.CanUseBrowserOrganization(document, schedules));
        var tree = resolver.GroupingService.BuildBrowserTree(document, schedules);
        Assert.Equal(new[] { "Doors 01", "Floors 01" },
            tree.Children.Single(n => n.Name == "Architecture").Schedules.Select(s => s.Name).OrderBy(n => n));
        Assert.Equal("Beams 01", tree.Children.Single(n => n.Name == "Structure").Schedules.Single().Name);
        // Folders come as Architecture then Structure, with schedules by name inside each folder,
        // giving Doors, Floors, Beams.
        Assert.Equal(new[] { "Doors 01", "Floors 01", "Beams 01" },
            resolver.ResolveVisibleSchedules(document, null, schedules, false, ScheduleSortMode.BrowserOrganization).Select(s => s.Name));

        // Search: every token, any case, in the name or (browser mode) a folder.
        Assert.Equal(new[] { "Beams 01" }, resolver.FilterSchedules(document, schedules, "bea 01", ScheduleSortMode.Alphabetical).Select(s => s.Name));
        Assert.Equal(new[] { "Doors 01", "Floors 01" },
            resolver.FilterSchedules(document, schedules, "archi", ScheduleSortMode.BrowserOrganization).Select(s => s.Name).OrderBy(n => n));
        // "archi" appears in no schedule name, and alphabetical mode has no folders to match, so
        // nothing is found.
        Assert.Empty(resolver.FilterSchedules(document, schedules, "archi", ScheduleSortMode.Alphabetical));

        var uiDocument = new UIDocument(document) { ActiveView = doors };
        // With the active-view flag set, only the schedule shown in the active view is listed.
        Assert.Equal(new[] { "Doors 01" },
            resolver.ResolveVisibleSchedules(document, uiDocument, schedules, true, ScheduleSortMode.Alphabetical).Select(s => s.Name));
    }
}
