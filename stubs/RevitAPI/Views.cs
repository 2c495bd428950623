// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    /// <summary>Stand-in constructor (test setup): a view of the given kind.</summary>
    public View(Document document, string name, ViewType viewType) : base(document, name)
    {
        ViewType = viewType;
    }

    public ViewType ViewType { get; }
    public bool IsTemplate { get; set; }
    public bool CanBePrinted { get; } = true;

    internal override bool NameClashesWith(Element other) => other is View;

    /// <summary>
    /// The duplicate option is ignored in this stub. In Revit it decides whether detailing is
    /// copied or a dependent view is made.
    /// </summary>
    public ElementId Duplicate(ViewDuplicateOption duplicateOption)
    {
        Document.EnsureModifiable();
        var n = 1;
        while (Document.Elements.Any(e => e is View && e.Name == Name + " Copy " + n))
            n++;
        return DuplicateCore(Name + " Copy " + n).Id;
    }

    internal virtual View DuplicateCore(string name) => new(Document, name, ViewType);
}

public partial class TableView : View
{
    protected TableView(Document document, string name, ViewType viewType) : base(document, name, viewType) { }

    public TableData GetTableData() => new((ViewSchedule)this);
}

public partial class ViewSheet : View
{
    private ViewSheet(Document document, string name) : base(document, name, ViewType.DrawingSheet) { }

    /// <summary>
    /// The sheet number is fixed empty and read-only in this stub, while Revit's sheet number can
    /// be set.
    /// </summary>
    public string SheetNumber { get; } = "";
}

/// <summary>A schedule whose table text is computed from its definition and the model.</summary>
public partial class ViewSchedule : TableView
{
    /// <summary>Stand-in constructor (test setup): a schedule of one category.</summary>
    public ViewSchedule(Document document, ElementId categoryId, string name) : base(document, name, ViewType.Schedule)
    {
        Definition = new ScheduleDefinition(this, categoryId);
    }

    public ScheduleDefinition Definition { get; }

    public bool IsDataOutOfDate() => false;
    public void RefreshData() { }

    public string GetCellText(SectionType sectionType, int row, int column) =>
        GetTableData().GetSectionData(sectionType).GetCellText(row, column);

    internal override View DuplicateCore(string name)
    {
        var copy = new ViewSchedule(Document, Definition.CategoryId, name);
        copy.Definition.CopyFrom(Definition);
        return copy;
    }

    internal override Action CaptureState()
    {
        var restore = base.CaptureState();
        var saved = new ScheduleDefinition(this, Definition.CategoryId);
        saved.CopyFrom(Definition);
        return () =>
        {
            restore();
            Definition.CopyFrom(saved);
        };
    }
}

public partial class TableData
{
    private readonly ViewSchedule _schedule;
    internal TableData(ViewSchedule schedule) => _schedule = schedule;

    public TableSectionData GetSectionData(SectionType sectionType) => new(_schedule, sectionType);
}

/// <summary>One section of a schedule's table; its text is rendered from the current definition on each read.</summary>
public partial class TableSectionData
{
    private readonly ViewSchedule _schedule;
    private readonly SectionType _section;

    internal TableSectionData(ViewSchedule schedule, SectionType section)
    {
        _schedule = schedule;
        _section = section;
    }

    private ScheduleRenderer.Table Rendered => ScheduleRenderer.Render(_schedule, _section);

    public int NumberOfRows => Rendered.Rows.Count;
    public int NumberOfColumns => Rendered.Columns;
    public int FirstRowNumber => 0;
    public int LastRowNumber => NumberOfRows - 1;
    public int FirstColumnNumber => 0;
    public int LastColumnNumber => NumberOfColumns - 1;

    public bool IsDataOutOfDate() => false;
    public void RefreshData() { }

    public string GetCellText(int nRow, int nCol)
    {
        var table = Rendered;
        if (nRow < 0 || nRow >= table.Rows.Count || nCol < 0 || nCol >= table.Columns)
            throw new ArgumentOutOfRangeException(nameof(nRow), "The cell is outside the section.");
        return table.Rows[nRow][nCol];
    }
}
