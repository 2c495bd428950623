using System;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    /// <summary>
    /// Runs a Flow import in the Revit API context, inside one transaction that spans the file
    /// dialog, renames and writes: committed when the import ends, rolled back when the user
    /// cancelled or the import failed, so a cancelled or failed import leaves the model as it was.
    /// </summary>
    public class FlowImportEventHandler : IExternalEventHandler
    {
        private readonly Document _document;
        private readonly Action<FlowOperationProgress> _progressCallback;
        private readonly Func<bool> _isCancellationRequested;

        public FlowImportEventHandler(Document document, Action<FlowOperationProgress> progressCallback, Func<bool> isCancellationRequested)
        {
            _document = document;
            _progressCallback = progressCallback;
            _isCancellationRequested = isCancellationRequested ?? (() => false);
        }

        public string GetName()
        {
            return "Flow import";
        }

        public void Execute(UIApplication app)
        {
            using (Transaction transaction = new Transaction(_document, "AlnoRex Flow - Import"))
            {
                try
                {
                    transaction.Start();
                    // A fresh processor per run, so nothing read by an earlier import is reused.
                    new FeatureImportProcessor(_document, _progressCallback, _isCancellationRequested).Process();
                    if (_isCancellationRequested())
                    {
                        transaction.RollBack();
                        ArcLogger.Action("Flow import cancelled: changes rolled back.");
                        return;
                    }

                    transaction.Commit();
                    ArcLogger.Action("Flow import committed.");
                }
                catch (Exception ex)
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();

                    ArcLogger.Error("Flow import failed: changes rolled back.", ex);
                    TaskDialog.Show("AlnoRex Flow", ex.Message);
                    // A terminal report, so the window enables its controls again.
                    _progressCallback?.Invoke(new FlowOperationProgress(
                        FlowOperationKind.Import,
                        "feature.progress.import.failed",
                        "Import selhal.",
                        detail: ex.Message,
                        isTerminal: true));
                }
            }
        }
    }
}
