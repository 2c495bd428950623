/*
 * Enums describing a formatted schedule export: its mode, its result status and the kind of each
 * schedule row.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public enum FormattedExportMode
    {
        SingleSchedule = 0,
        MultiSheet = 1,
        MultiFile = 2
    }

    public enum FormattedExportStatus
    {
        Success = 0,
        Cancelled = 1,
        ValidationError = 2,
        IoRetryableFailure = 3,
        FatalFailure = 4
    }

    public enum FormattedScheduleRowKind
    {
        Unknown = 0,
        Title = 1,
        TableHeader = 2,
        /// <summary>
        /// Values are explicit, so this one is 8 though listed between 2 and 3.
        /// </summary>
        SectionNonDataRow = 8,
        GroupHeader = 3,
        Data = 4,
        GroupFooter = 5,
        TableFooter = 6,
        Empty = 7
    }
}
