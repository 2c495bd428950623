namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves a schedule cell through the Revit 2025 verification path:
    /// TableSectionData body-section cell text (physically visual-row keyed),
    /// falling back to the legacy TableView.GetCellText row/column coordinates
    /// when the section-data path is unavailable.
    /// Returns false on any API failure so the caller can record a diagnostic.
    /// </summary>
    public sealed class ScheduleFallbackCellResolver
    {
        /// <summary>
        /// fieldIndex counts two leading positions before the data columns. For example, fieldIndex
        /// 2 is body column 0, and any value below 2 fails.
        /// </summary>
        public bool TryResolve(ViewSchedule schedule, int visualRowIndex, int fieldIndex, out string value)
        {
            value = string.Empty;

            if (schedule == null || visualRowIndex < 0 || fieldIndex < 2)
            {
                return false;
            }

            int dataColumnIndex = fieldIndex - 2;

            try
            {
                TableSectionData bodySection = schedule.GetTableData()?.GetSectionData(SectionType.Body);
                if (bodySection == null)
                {
                    return false;
                }

                // Indices outside the body section return false instead of throwing.
                if (visualRowIndex >= bodySection.NumberOfRows ||
                    dataColumnIndex >= bodySection.NumberOfColumns)
                {
                    return false;
                }

                try
                {
                    // A null cell text is stored as the empty string.
                    value = bodySection.GetCellText(visualRowIndex, dataColumnIndex) ?? string.Empty;
                }
                catch
                {
                    // Some Revit 2025 hosts throw on TableSectionData.GetCellText even when the
                    // loose TableView.GetCellText(SectionType, row, column) overload works. Keep
                    // the modern table-data route for normal hosts, but retain the proven-old API
                    // as a safety fallback before invalidating the schedule route.
                    value = schedule.GetCellText(SectionType.Body, visualRowIndex, dataColumnIndex) ?? string.Empty;
                }
                // The outer catch means that any failure in the old API also returns false, with
                // value possibly still empty.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
