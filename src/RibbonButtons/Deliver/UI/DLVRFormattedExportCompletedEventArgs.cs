using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using System;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    /// <summary>
    /// Carries the result of one formatted export back to the Deliver window.
    /// </summary>
    public sealed class DLVRFormattedExportCompletedEventArgs : EventArgs
    {
        public DLVRFormattedExportCompletedEventArgs(FormattedExportResult result)
        {
            Result = result;
        }

        public FormattedExportResult Result { get; }
    }
}
