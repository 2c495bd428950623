/*
 * Checks that ScheduleElementFilterService narrows candidate elements by the schedule's own
 * filters, including a has-value filter. It also checks that a filter of type Invalid throws
 * rather than being passed over.
 */
using AlnoRex.RibbonButtons.Flow.Services;
using Autodesk.Revit.DB;
using Xunit;

namespace AlnoRex.Tests.Flow;

public class FlowScheduleFilterTests
{
    [Fact]
    public void Schedule_filters_narrow_the_candidates_and_an_unconvertible_one_stops()
    {
        var model = new FlowModel();
        var definition = model.Schedule.Definition;
        var comments = definition.GetFieldId(0);
        var offset = definition.GetFieldId(2);
        // Both comments, "first" and "second", contain s, so this filter keeps both walls. The
        // offset filter then keeps Second (2.0 > 1.5) and drops First (1.0).
        definition.AddFilter(new ScheduleFilter(comments, ScheduleFilterType.Contains, "s"));
        definition.AddFilter(new ScheduleFilter(offset, ScheduleFilterType.GreaterThan, 1.5));

        var service = new ScheduleElementFilterService();
        var candidates = new Element[] { model.First, model.Second };
        Assert.Equal(new[] { model.Second.Id }, service.ApplyScheduleFilters(model.Document, model.Schedule, candidates).Select(e => e.Id));

        // A numeric filter with no element filter behind it is reported, not skipped.
        definition.AddFilter(new ScheduleFilter(offset, ScheduleFilterType.Invalid, 0.0));
        var error = Assert.Throws<InvalidOperationException>(() => service.ApplyScheduleFilters(model.Document, model.Schedule, candidates));
        Assert.Contains("Invalid", error.Message);
    }

    [Fact]
    public void Has_value_filter_keeps_only_elements_whose_parameter_has_a_value()
    {
        var model = new FlowModel();
        var definition = model.Schedule.Definition;
        // A third wall that has no Offset parameter at all: the schedule leaves it out.
        var bare = new FamilyInstance(model.Document, FlowModel.Walls, model.WallType);
        // Field 2 is Offset, the third field the model's schedule adds.
        definition.AddFilter(new ScheduleFilter(definition.GetFieldId(2), ScheduleFilterType.HasValue));

        var kept = new ScheduleElementFilterService()
            .ApplyScheduleFilters(model.Document, model.Schedule, new Element[] { model.First, model.Second, bare });

        // Only the two walls that carry Offset remain, in candidate order.
        Assert.Equal(new[] { model.First.Id, model.Second.Id }, kept.Select(e => e.Id));
    }
}
