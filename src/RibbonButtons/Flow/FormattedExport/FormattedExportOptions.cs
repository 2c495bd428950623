/*
 * Holds two export switches, for empty rows and column auto-fit, and both start enabled.
 */
namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class FormattedExportOptions
    {
        public bool ExportEmptyRows { get; set; } = true;

        public bool AutoFitColumns { get; set; } = true;
    }
}
