/*
 * Defines the option sets for flow settings: schedule and element sort order, theme mode, and
 * border style for formatted output.
 */
namespace AlnoRex.RibbonButtons.Flow.Settings;

public enum FlowScheduleSortMode
{
    Alphabetical,
    BrowserOrganization
}

public enum FlowElementSortMode
{
    ByElementId,
    ByTableSettings
}

public enum FlowThemeMode
{
    Auto,
    Dark,
    Light
}

public enum FormattedBorderStyle
{
    None,
    ThinSolid,
    MediumSolid,
    ThickSolid,
    Dashed
}
