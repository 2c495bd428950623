// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public partial class ElementParameterFilter : ElementFilter
{
    private readonly FilterRule _rule;
    private readonly bool _inverted;

    public ElementParameterFilter(FilterRule rule) : this(rule, false) { }

    public ElementParameterFilter(FilterRule rule, bool inverted)
    {
        _rule = rule;
        _inverted = inverted;
    }

    internal override bool Passes(Element element) => _rule.Passes(element) != _inverted;
}

public partial class LogicalAndFilter : ElementFilter
{
    private readonly List<ElementFilter> _filters;

    public LogicalAndFilter(IList<ElementFilter> filters) => _filters = filters.ToList();

    internal override bool Passes(Element element) => _filters.All(f => f.Passes(element));
}

public abstract partial class FilterRule
{
    internal abstract bool Passes(Element element);
}

/// <summary>A rule made by ParameterFilterRuleFactory: the element's parameter compared with a value.</summary>
internal sealed class ParameterValueRule : FilterRule
{
    private readonly ElementId _parameterId;
    private readonly ScheduleFilterType _op;
    private readonly object? _value;
    private readonly double _epsilon;

    internal ParameterValueRule(ElementId parameterId, ScheduleFilterType op, object? value, double epsilon = 0)
    {
        _parameterId = parameterId;
        _op = op;
        _value = value;
        _epsilon = epsilon;
    }

    internal override bool Passes(Element element) =>
        Comparison.Passes(_op, element.FindParameter(_parameterId) ?? element.TypeElement?.FindParameter(_parameterId), _value, _epsilon);
}

public partial class SharedParameterApplicableRule : FilterRule
{
    public SharedParameterApplicableRule(string parameterName) => ParameterName = parameterName;

    public string ParameterName { get; }

    internal override bool Passes(Element element) =>
        element.ParameterList.Any(p => p.Definition.Name == ParameterName && p.Definition is InternalDefinition { SharedGuid: not null });
}

public static partial class ParameterFilterRuleFactory
{
    private static FilterRule Rule(ElementId id, ScheduleFilterType op, object? value, double epsilon = 0) =>
        new ParameterValueRule(id, op, value, epsilon);

    public static FilterRule CreateHasValueParameterRule(ElementId parameter) => Rule(parameter, ScheduleFilterType.HasValue, null);
    public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => Rule(parameter, ScheduleFilterType.HasNoValue, null);

    public static FilterRule CreateEqualsRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.Equal, value);
    public static FilterRule CreateEqualsRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.Equal, value);
    public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.Equal, value, epsilon);
    public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.Equal, value);

    public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.NotEqual, value);
    public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.NotEqual, value);
    public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.NotEqual, value, epsilon);
    public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.NotEqual, value);

    public static FilterRule CreateGreaterRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.GreaterThan, value);
    public static FilterRule CreateGreaterRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.GreaterThan, value);
    public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.GreaterThan, value, epsilon);
    public static FilterRule CreateGreaterRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.GreaterThan, value);

    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.GreaterThanOrEqual, value);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.GreaterThanOrEqual, value);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.GreaterThanOrEqual, value, epsilon);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.GreaterThanOrEqual, value);

    public static FilterRule CreateLessRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.LessThan, value);
    public static FilterRule CreateLessRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.LessThan, value);
    public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.LessThan, value, epsilon);
    public static FilterRule CreateLessRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.LessThan, value);

    public static FilterRule CreateLessOrEqualRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.LessThanOrEqual, value);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, int value) => Rule(parameter, ScheduleFilterType.LessThanOrEqual, value);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => Rule(parameter, ScheduleFilterType.LessThanOrEqual, value, epsilon);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, ElementId value) => Rule(parameter, ScheduleFilterType.LessThanOrEqual, value);

    public static FilterRule CreateContainsRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.Contains, value);
    public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.NotContains, value);
    public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.BeginsWith, value);
    public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.NotBeginsWith, value);
    public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.EndsWith, value);
    public static FilterRule CreateNotEndsWithRule(ElementId parameter, string value) => Rule(parameter, ScheduleFilterType.NotEndsWith, value);

    public static FilterRule CreateIsAssociatedWithGlobalParameterRule(ElementId parameter, ElementId globalParameter) =>
        Rule(parameter, ScheduleFilterType.IsAssociatedWithGlobalParameter, globalParameter);
    public static FilterRule CreateIsNotAssociatedWithGlobalParameterRule(ElementId parameter, ElementId globalParameter) =>
        Rule(parameter, ScheduleFilterType.IsNotAssociatedWithGlobalParameter, globalParameter);
}
