namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    /// <summary>
    /// Invariant value names written to and read from the workbook.
    /// </summary>
    public static class FlowParameterValues
    {
        /// <summary>
        /// The three IFC export states in the order of their integer codes 0, 1, 2.
        /// </summary>
        public enum IfcToggleOption
        {
            Default,
            Yes,
            No
        }
    }
}
