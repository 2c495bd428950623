/*
 * Checks DialogHistoryService and the batch coordinator. RecordDialog gives 1-based indexes within
 * the open session and 0 when none is open. EndSession stamps the end and stores the session in
 * SilencerHistoryRepository, which keeps the newest ten. Dialogs recorded between a command's
 * start and end form one batch, marked completed only after a delay.
 */
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;
using Xunit;

namespace AlnoRex.Tests.Silencer;

[Collection("Silencer")]
public class SilencerHistoryTests
{
    [Fact]
    public void SessionRecordsEntriesAndAutoActions()
    {
        // Without an open session nothing is recorded and 0 is returned.
        Assert.Equal(0, DialogHistoryService.RecordDialog(new DialogHistoryEntry { DialogId = "no session" }));
        DialogHistoryService.StartNewSession(SilencerMode.On);
        var sessionId = DialogHistoryService.CurrentSessionId;

        Assert.Equal(1, DialogHistoryService.RecordDialog(new DialogHistoryEntry { DialogId = "first" }));
        Assert.Equal(2, DialogHistoryService.RecordDialog(new DialogHistoryEntry { DialogId = "second" }));
        DialogHistoryService.UpdateEntry(1, x => x.ResolvedBy = DialogResolvedBy.Auto);
        DialogHistoryService.AddAutoAction(new AutoActionEntry { EntryIndex = 1, Success = true });
        // Taken before EndSession; this object is not updated by it and still shows UtcEnd null.
        var open = DialogHistoryService.GetSessions().Single(x => x.SessionId == sessionId);
        DialogHistoryService.EndSession();

        Assert.Null(open.UtcEnd);
        var session = SilencerHistoryRepository.Snapshot().Sessions.Single(x => x.SessionId == sessionId);
        Assert.NotNull(session.UtcEnd);
        Assert.Equal(SilencerMode.On, session.Mode);
        Assert.Equal(new[] { "first", "second" }, session.Entries.OrderBy(x => x.Index).Select(x => x.DialogId));
        Assert.Equal(DialogResolvedBy.Auto, session.Entries.Single(x => x.Index == 1).ResolvedBy);
        Assert.Equal(1, session.AutoActions.Single().EntryIndex);
        // After EndSession no session id is current.
        Assert.Equal(string.Empty, DialogHistoryService.CurrentSessionId);
    }

    [Fact]
    public void OnlyTheTenNewestSessionsAreKept()
    {
        var ids = new List<string>();
        // Eleven sessions against a limit of ten: the first one must be dropped.
        for (var i = 0; i < 11; i++)
        {
            DialogHistoryService.StartNewSession(SilencerMode.Discovery);
            ids.Add(DialogHistoryService.CurrentSessionId);
            DialogHistoryService.EndSession();
        }

        var kept = SilencerHistoryRepository.Snapshot().Sessions.Select(x => x.SessionId).ToList();

        // The remaining ten keep their start order.
        Assert.Equal(ids.Skip(1), kept);
    }

    [Fact]
    public void DialogsOfACommandFormOneBatch()
    {
        DialogHistoryService.StartNewSession(SilencerMode.Discovery);
        var index = DialogHistoryService.RecordDialog(new DialogHistoryEntry { DialogId = "batched" });
        var project = SilencerProjectContext.ResolveActiveProject(SilencerTestSupport.App("C:/Work/Batch.rvt"));

        // The batch opens on command start and takes the entry recorded after it, with its history
        // index.
        SilencerBatchOverlayCoordinator.OnCommandStarted("DocumentOpening", project);
        SilencerBatchOverlayCoordinator.RecordDialog(project, index, DateTime.Now, "batched", false);
        var batchId = SilencerBatchOverlayCoordinator.CurrentBatchId;
        SilencerBatchOverlayCoordinator.OnCommandEnded("DocumentOpening", project);
        // Read right after the command ends: the batch holds the entry but is not yet completed.
        var open = DialogHistoryService.CurrentSession.Batches.Single(x => x.BatchId == batchId);
        // Completion happens some time after the command ends, so the test waits 1.5 s before
        // reading again.
        Thread.Sleep(1500);
        var session = DialogHistoryService.CurrentSession;
        DialogHistoryService.EndSession();

        Assert.False(string.IsNullOrEmpty(batchId));
        Assert.Equal(batchId, session.Entries.Single(x => x.Index == index).BatchId);
        Assert.Equal(new[] { index }, open.EntryIndexes);
        Assert.Equal(1, open.DiscoveryOnlyCount);
        Assert.True(open.IsCommandBased);
        Assert.False(open.IsCompleted);
        var completed = session.Batches.Single(x => x.BatchId == batchId);
        Assert.True(completed.IsCompleted);
        Assert.NotNull(completed.EndedUtc);
        // A completed batch leaves no current batch id.
        Assert.Equal(string.Empty, SilencerBatchOverlayCoordinator.CurrentBatchId);
    }
}
