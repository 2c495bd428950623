// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>Computes the text of a schedule's sections from its definition and the model.</summary>
internal static class ScheduleRenderer
{
    internal sealed record Table(int Columns, List<string[]> Rows);

    /// <summary>
    /// Elements are picked by category alone in this stub, with no phase applied, whereas a Revit
    /// schedule shows only the elements that its phase settings let through.
    /// </summary>
    internal static IEnumerable<Element> CategoryElements(ScheduleDefinition definition) =>
        definition.Document.Elements.Where(e => e is not ElementType && e.Category?.Id == definition.CategoryId);

    /// <summary>The elements a schedule shows: its category, passing all its filters.</summary>
    internal static IEnumerable<Element> ShownElements(ViewSchedule schedule)
    {
        var definition = schedule.Definition;
        return CategoryElements(definition).Where(e => definition.Filters.All(f =>
        {
            var field = definition.FindField(f.FieldId);
            return field is null || Comparison.Passes(f.FilterType, FieldParameter(e, field), f.Value, 1e-9);
        }));
    }

    internal static Table Render(ViewSchedule schedule, SectionType section)
    {
        var definition = schedule.Definition;
        var visible = definition.Fields.Where(f => !f.IsHidden).ToList();
        var columns = visible.Count;
        var rows = new List<string[]>();
        string[] Row(string first = "")
        {
            var row = Enumerable.Repeat("", columns).ToArray();
            if (columns > 0)
                row[0] = first;
            return row;
        }

        if (section == SectionType.Header)
        {
            if (definition.ShowTitle)
                rows.Add(columns > 0 ? Row(schedule.Name) : new[] { schedule.Name });
            return new Table(Math.Max(columns, rows.Count), rows);
        }
        if (section != SectionType.Body)
            return new Table(columns, rows);

        if (definition.ShowHeaders)
            rows.Add(visible.Select(f => f.ColumnHeading).ToArray());

        var levels = definition.SortGroupFields
            .Select(s => (Sort: s, Field: definition.FindField(s.FieldId)!))
            .Where(level => level.Field is not null)
            .ToList();

        IEnumerable<Element> ordered = ShownElements(schedule).ToList();
        IOrderedEnumerable<Element>? sorted = null;
        foreach (var (sort, field) in levels)
        {
            Func<Element, string> key = e => CellText(e, field);
            var descending = sort.SortOrder == ScheduleSortOrder.Descending;
            sorted = sorted is null
                ? (descending ? ordered.OrderByDescending(key, TextComparer.Instance) : ordered.OrderBy(key, TextComparer.Instance))
                : (descending ? sorted.ThenByDescending(key, TextComparer.Instance) : sorted.ThenBy(key, TextComparer.Instance));
        }
        var elements = (sorted ?? ordered).ToList();

        string GroupKey(Element e, int depth) =>
            string.Join("\u001f", levels.Take(depth + 1).Select(l => CellText(e, l.Field)));

        var items = new List<List<Element>>();
        if (definition.IsItemized)
            items.AddRange(elements.Select(e => new List<Element> { e }));
        else
            foreach (var e in elements)
            {
                if (items.Count > 0 && GroupKey(items[^1][0], levels.Count - 1) == GroupKey(e, levels.Count - 1))
                    items[^1].Add(e);
                else
                    items.Add(new List<Element> { e });
            }

        var counts = new int[levels.Count];
        void Open(int depth, Element sample)
        {
            if (levels[depth].Sort.ShowHeader)
                rows.Add(Row(CellText(sample, levels[depth].Field)));
        }
        void Close(int depth, Element sample)
        {
            var sort = levels[depth].Sort;
            if (sort.ShowFooter)
            {
                var title = sort.ShowFooterTitle ? CellText(sample, levels[depth].Field) : "";
                var count = sort.ShowFooterCount ? counts[depth].ToString(CultureInfo.InvariantCulture) : "";
                // Footer and grand-total rows hold only a caption in the first cell here, and
                // fields are never totaled. Revit can also show totals of numeric fields in these
                // rows.
                rows.Add(Row(Caption(title, count)));
            }
            if (sort.ShowBlankLine)
                rows.Add(Row());
            counts[depth] = 0;
        }

        List<Element>? previous = null;
        foreach (var item in items)
        {
            var changed = previous is null ? 0 : levels.Count;
            for (var d = 0; previous is not null && d < levels.Count; d++)
                if (GroupKey(previous[0], d) != GroupKey(item[0], d))
                {
                    changed = d;
                    break;
                }
            for (var d = levels.Count - 1; previous is not null && d >= changed; d--)
                Close(d, previous[0]);
            for (var d = changed; d < levels.Count; d++)
                Open(d, item[0]);
            rows.Add(visible.Select(f => ItemText(item, f)).ToArray());
            for (var d = 0; d < levels.Count; d++)
                counts[d] += item.Count;
            previous = item;
        }
        for (var d = levels.Count - 1; previous is not null && d >= 0; d--)
            Close(d, previous[0]);

        if (definition.ShowGrandTotal)
        {
            var title = definition.ShowGrandTotalTitle ? definition.GrandTotalTitle : "";
            var count = definition.ShowGrandTotalCount ? elements.Count.ToString(CultureInfo.InvariantCulture) : "";
            rows.Add(Row(Caption(title, count)));
        }
        return new Table(columns, rows);
    }

    /// <summary>A footer or grand-total caption: "title: count", or whichever of the two is shown.</summary>
    private static string Caption(string title, string count) =>
        title.Length > 0 && count.Length > 0 ? title + ": " + count : title + count;

    private static string ItemText(List<Element> item, ScheduleField field)
    {
        if (field.FieldType == ScheduleFieldType.Count)
            return item.Count.ToString(CultureInfo.InvariantCulture);
        var values = item.Select(e => CellText(e, field)).Distinct().ToList();
        return values.Count == 1 ? values[0] : "";
    }

    internal static string CellText(Element element, ScheduleField field)
    {
        if (field.FieldType == ScheduleFieldType.Count)
            return "1";
        var p = FieldParameter(element, field);
        return p is null ? "" : p.AsValueString() ?? p.AsString() ?? "";
    }

    /// <summary>The parameter a field reads for an element (its own, its type's, the project's or its room's).</summary>
    internal static Parameter? FieldParameter(Element element, ScheduleField field)
    {
        var id = field.ParameterId;
        var type = element.TypeElement;
        return field.FieldType switch
        {
            ScheduleFieldType.ElementType => type?.FindParameter(id) ?? element.FindParameter(id),
            ScheduleFieldType.ProjectInfo => element.Document.ProjectInformation.FindParameter(id),
            ScheduleFieldType.Room => (element as FamilyInstance)?.Room?.FindParameter(id),
            ScheduleFieldType.FromRoom => (element as FamilyInstance)?.FromRoom?.FindParameter(id),
            ScheduleFieldType.ToRoom => (element as FamilyInstance)?.ToRoom?.FindParameter(id),
            _ => element.FindParameter(id) ?? type?.FindParameter(id),
        };
    }

    /// <summary>Orders numbers as numbers and other text case-insensitively.</summary>
    private sealed class TextComparer : IComparer<string>
    {
        internal static readonly TextComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                return a.CompareTo(b);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>Evaluates one comparison of a parameter against a value (schedule filters and filter rules).</summary>
internal static class Comparison
{
    internal static bool Passes(ScheduleFilterType op, Parameter? p, object? value, double epsilon)
    {
        if (op == ScheduleFilterType.HasParameter)
            return p is not null;
        if (p is null)
            return false;
        switch (op)
        {
            case ScheduleFilterType.HasValue: return p.HasValue;
            case ScheduleFilterType.HasNoValue: return !p.HasValue;
            // Global-parameter association is not modelled here: this stub always reports a
            // parameter as not associated, while Revit checks whether a global parameter actually
            // drives it.
            case ScheduleFilterType.IsAssociatedWithGlobalParameter: return false;
            case ScheduleFilterType.IsNotAssociatedWithGlobalParameter: return true;
        }
        var text = p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        var s = value switch { string v => v, ElementId id => id.ToString(), null => "", _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" };
        const StringComparison ic = StringComparison.OrdinalIgnoreCase;
        switch (op)
        {
            case ScheduleFilterType.Contains: return text.Contains(s, ic);
            case ScheduleFilterType.NotContains: return !text.Contains(s, ic);
            case ScheduleFilterType.BeginsWith: return text.StartsWith(s, ic);
            case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(s, ic);
            case ScheduleFilterType.EndsWith: return text.EndsWith(s, ic);
            case ScheduleFilterType.NotEndsWith: return !text.EndsWith(s, ic);
        }
        int c;
        switch (value)
        {
            case string v: c = string.Compare(text, v, ic); break;
            case int i: c = (p.StorageType == StorageType.Double ? p.AsDouble() : p.AsInteger()).CompareTo(i); break;
            case double d:
                var diff = (p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsDouble()) - d;
                c = Math.Abs(diff) <= epsilon ? 0 : Math.Sign(diff);
                break;
            case ElementId id: c = p.AsElementId().Value.CompareTo(id.Value); break;
            default: return false;
        }
        return op switch
        {
            ScheduleFilterType.Equal => c == 0,
            ScheduleFilterType.NotEqual => c != 0,
            ScheduleFilterType.GreaterThan => c > 0,
            ScheduleFilterType.GreaterThanOrEqual => c >= 0,
            ScheduleFilterType.LessThan => c < 0,
            ScheduleFilterType.LessThanOrEqual => c <= 0,
            _ => false,
        };
    }
}
