using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.Tests.Flow;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.FlowWindow;

/// <summary>
/// The Flow window's import event. Every run of FeatureImportProcessor passes ExcelImporter's file
/// dialog (WPF), so here a run ends before the workbook is read and never reaches the commit; the
/// workbook's reading and writing are FlowImportTests'. The cancellation probe, which the
/// processor calls while the import's transaction is open, writes as the import would.
/// </summary>
public class FlowImportEventHandlerTests
{
    [Theory]
    [InlineData(false, "feature.progress.import.cancelled")]
    [InlineData(true, "feature.progress.import.failed")]
    public void Import_writes_inside_its_transaction_and_a_cancelled_or_failed_run_leaves_the_model_as_it_was(bool fail, string terminalKey)
    {
        var model = new FlowModel();
        _ = new UIApplication(model.Document);
        var comments = model.First.LookupParameter("Comments");
        var progress = new List<FlowOperationProgress>();
        var written = false;
        var handler = new FlowImportEventHandler(model.Document, progress.Add, () =>
        {
            written |= comments.Set("imported");
            if (fail)
                throw new InvalidOperationException("workbook unreadable");
            return true;
        });

        ExternalEvent.Create(handler).Raise();

        Assert.True(written);
        Assert.Equal("first", comments.AsString());
        var last = progress.Last();
        Assert.True(last.IsTerminal);
        Assert.Equal(terminalKey, last.MessageKey);
        if (fail)
            Assert.Contains("AlnoRex Flow: workbook unreadable", TaskDialog.Shown);
        using var next = new Transaction(model.Document, "next");
        Assert.Equal(TransactionStatus.Started, next.Start());
    }
}
