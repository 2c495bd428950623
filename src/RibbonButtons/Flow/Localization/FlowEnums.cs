/*
 * Declares enums for the flow features across several namespaces. They cover interface locale,
 * where a table parameter comes from and what kind of value it holds, schedule and export
 * aggregation modes, export or import operations, and how formatted schedule exports split output
 * and classify rows.
 */
namespace AlnoRex.RibbonButtons.Flow.Localization
{
    public enum FlowLocale
    {
        Czech,
        English,
        Russian
    }
}

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public enum FlowParameterSource
    {
        Element,
        Type,
        Material,
        PairComputed
    }

    public enum FlowParameterValueKind
    {
        Unknown,
        Text,
        Integer,
        Double,
        YesNo,
        MaterialReference,
        LevelReference,
        PhaseReference,
        WorksetReference,
        FunctionEnum,
        ElementReference
    }

    public enum FlowScheduleMode
    {
        NormalSchedule,
        MaterialTakeoff
    }

    public enum FlowExportAggregationMode
    {
        Itemized,
        TypeAggregated,
        MaterialAggregated
    }
}

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    public enum FlowOperationKind
    {
        /// <summary>
        /// Numbering starts at 1, so Import is 2 and the default value 0 matches no named member.
        /// </summary>
        Export = 1,
        Import
    }

    public enum MultiScheduleExportMode
    {
        /// <summary>
        /// Numbering starts at 1, so SingleWorkbook is 2 and the default value 0 matches no named
        /// member.
        /// </summary>
        SeparateFiles = 1,
        SingleWorkbook
    }
}

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public enum FormattedExportMode
    {
        SingleSchedule,
        MultiSheet,
        MultiFile
    }

    public enum FormattedScheduleRowKind
    {
        Unknown,
        Title,
        TableHeader,
        GroupHeader,
        Data,
        GroupFooter,
        TableFooter,
        Empty
    }
}
