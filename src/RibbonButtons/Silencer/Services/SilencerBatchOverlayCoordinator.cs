/*
 * Groups captured dialogs into batches, saves each batch to DialogHistoryService, and shows a
 * summary overlay window over Revit. A batch opens when a command starts (command-based) or when a
 * dialog is recorded while no batch is open (timed burst). A one-shot timer closes it after the
 * configured quiet delay. When a completed batch has auto-resolved dialogs and the overlay
 * setting, On mode and an enabled project profile allow it, the batch is merged into a pending
 * overlay batch. That pending batch is posted to the WPF dispatcher at once, or on a later Revit
 * Idling event. All static state is guarded by SyncRoot, and every method ending in Unsafe is
 * called only while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.UI;
using AlnoRex.RibbonButtons.Shared.Localization;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerBatchOverlayCoordinator
    {
        /// <summary>
        /// One lock for all static fields below, including from the timer callback on a thread-pool
        /// thread.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Lower bound for the completion delay: a setting of 0.2 s gives 500 ms, and a setting of
        /// 3 s stays 3 s.
        /// </summary>
        private static readonly TimeSpan MinCommandDebounceDelay = TimeSpan.FromMilliseconds(500d);

        /// <summary>
        /// Set by Initialize and cleared by Shutdown; flushing pending overlays does nothing while
        /// this is null.
        /// </summary>
        private static UIApplication _uiApplication;
        /// <summary>
        /// Dispatcher of the thread that called Initialize; overlay window work is posted to it.
        /// </summary>
        private static System.Windows.Threading.Dispatcher _uiDispatcher;
        /// <summary>
        /// Batch that is still collecting dialogs; null between batches.
        /// </summary>
        private static DialogResolutionBatch _activeBatch;
        /// <summary>
        /// Completed batches waiting to be shown, merged per project identity until a flush takes
        /// them.
        /// </summary>
        private static DialogResolutionBatch _pendingOverlayBatch;
        /// <summary>
        /// BatchId shown by the overlay, read at click time to open the history window.
        /// </summary>
        private static string _activeOverlayBatchId = string.Empty;
        /// <summary>
        /// History session id, refreshed after every batch upsert.
        /// </summary>
        private static string _activeSessionId = string.Empty;
        private static SilencerActiveHistoryOverlayWindow _activeOverlayWindow;
        /// <summary>
        /// Accumulated batch the overlay displays, built by merging incoming snapshots.
        /// </summary>
        private static DialogResolutionBatch _activeOverlayDisplayBatch;
        /// <summary>
        /// Previous incoming snapshot, used by MergeBatchesForOverlay to add only the growth of a
        /// repeated batch.
        /// </summary>
        private static DialogResolutionBatch _lastOverlayIncomingBatch;
        /// <summary>
        /// One-shot timer that completes the active batch; it is replaced on every arm.
        /// </summary>
        private static System.Threading.Timer _completionTimer;
        /// <summary>
        /// Prevents a second Idling subscription when Initialize runs more than once.
        /// </summary>
        private static bool _idlingSubscribed;

        public static void Initialize(UIApplication uiApplication)
        {
            lock (SyncRoot)
            {
                _uiApplication = uiApplication;
                // CurrentDispatcher returns the calling thread's dispatcher and creates one if
                // that thread has none, so overlays land on whichever thread called Initialize.
                _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                _activeSessionId = DialogHistoryService.CurrentSessionId;
                EnsureIdlingSubscribedUnsafe();
            }
        }

        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                // A callback that has already fired waits on the lock and then finds _activeBatch
                // null, so it does nothing.
                _completionTimer?.Dispose();
                _completionTimer = null;
                // The open batch is dropped without being marked completed or saved.
                _activeBatch = null;
                _pendingOverlayBatch = null;
                _activeOverlayDisplayBatch = null;
                // Closing is posted before _uiDispatcher is cleared; the posted action keeps its
                // own dispatcher and window references.
                CloseActiveOverlayUnsafe();
                UnsubscribeIdlingUnsafe();
                _uiApplication = null;
                _uiDispatcher = null;
            }
        }

        public static void OnCommandStarted(string commandName, ActiveProjectInfo project)
        {
            lock (SyncRoot)
            {
                // Any open batch, command-based or timed burst, is finished first, so each command
                // starts a fresh batch.
                CompleteBatchUnsafe(showOverlay: true);
                _activeBatch = CreateBatch(project, DialogBatchTriggerKind.CommandBased, commandName, DateTime.Now);
                // The new batch is saved at once, so history has it even if no dialog follows.
                UpsertBatchUnsafe();
            }
        }

        public static void OnCommandEnded(string commandName, ActiveProjectInfo project)
        {
            lock (SyncRoot)
            {
                // Only command-based batches react to command end; timed bursts close through
                // their own timer.
                if (_activeBatch == null || !_activeBatch.IsCommandBased)
                    return;

                // The name from command start is kept unless command end supplies a non-blank one.
                if (!string.IsNullOrWhiteSpace(commandName))
                    _activeBatch.TriggerCommandName = commandName;

                // The batch stays open for the delay after command end. Dialogs in that window
                // still join it but do not extend it, because RecordDialog re-arms only for timed
                // bursts.
                ArmCompletionTimerUnsafe(GetPostCatchDelayUnsafe());
            }
        }

        public static void RecordDialog(ActiveProjectInfo project, int entryIndex, DateTime utcTimestamp, string dialogId, bool wasAutoResolved)
        {
            // Indexes of 0 or below are ignored before the lock is taken, and no batch is created.
            if (entryIndex <= 0)
                return;

            lock (SyncRoot)
            {
                // A dialog with no open batch starts a timed burst stamped with the dialog's own
                // timestamp.
                if (_activeBatch == null)
                    _activeBatch = CreateBatch(project, DialogBatchTriggerKind.TimedBurst, string.Empty, utcTimestamp);

                _activeBatch.LastDialogUtc = utcTimestamp;
                // A repeated index is not added twice, but the counts below are still incremented
                // for it.
                if (!_activeBatch.EntryIndexes.Contains(entryIndex))
                    _activeBatch.EntryIndexes.Add(entryIndex);

                if (wasAutoResolved)
                    _activeBatch.AutoResolvedCount += 1;
                else
                    _activeBatch.DiscoveryOnlyCount += 1;

                DialogHistoryService.AttachBatchToEntry(entryIndex, _activeBatch);
                // After saving, an auto-resolved dialog also sends a copy to the overlay, because
                // the posted action runs later while _activeBatch keeps changing. Live snapshots
                // carrying counts 1, then 2, then a completion copy of 2 display as 1, 2 and 2.
                UpsertBatchUnsafe();

                // Keep Revit overlay in sync live when a burst is auto-resolved.
                if (wasAutoResolved && ShouldShowOverlayForProjectUnsafe(project))
                    ShowOrUpdateOverlayUnsafe(CloneBatch(_activeBatch), project);

                // Timed bursts (no command prefix): each new dialog
                // extends the quiet window so the batch stays open until no more
                // dialogs fire for delayAfterCaughtDialogSeconds.
                if (!_activeBatch.IsCommandBased)
                    ArmCompletionTimerUnsafe(GetPostCatchDelayUnsafe());
            }
        }

        /// <summary>
        /// Empty string when no batch is open.
        /// </summary>
        public static string CurrentBatchId
        {
            get
            {
                lock (SyncRoot)
                {
                    return _activeBatch?.BatchId ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// A null project gives an empty identity and path. The timestamp becomes both the start
        /// and the last-dialog time, and the id is a 32-digit hex Guid with no hyphens.
        /// </summary>
        private static DialogResolutionBatch CreateBatch(ActiveProjectInfo project, DialogBatchTriggerKind kind, string commandName, DateTime utcNow)
        {
            return new DialogResolutionBatch
            {
                BatchId = Guid.NewGuid().ToString("N"),
                StartedUtc = utcNow,
                LastDialogUtc = utcNow,
                TriggerKind = kind,
                TriggerCommandName = commandName ?? string.Empty,
                ProjectIdentity = project?.Identity?.ProjectGuidOrHash ?? string.Empty,
                RevitDocumentPath = project?.Path ?? string.Empty,
                IsCommandBased = kind == DialogBatchTriggerKind.CommandBased,
                IsCompleted = false
            };
        }

        /// <summary>
        /// Disposing the previous timer restarts the countdown on every arm, and the infinite
        /// period makes it fire once. With a 2 s delay and dialogs at 0 s and 1.5 s, the batch
        /// completes at 3.5 s.
        /// </summary>
        private static void ArmCompletionTimerUnsafe(TimeSpan delay)
        {
            _completionTimer?.Dispose();
            _completionTimer = new System.Threading.Timer(_ =>
            {
                // The callback runs on a thread-pool thread and takes the lock inside
                // CompleteBatchFromTimer.
                CompleteBatchFromTimer();
            }, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
        }

        private static TimeSpan GetPostCatchDelayUnsafe()
        {
            // The setting is read in seconds on every call, so a changed setting applies to the
            // next arm.
            TimeSpan settings = TimeSpan.FromSeconds(SilencerStateStore.GetDelayAfterCaughtDialogSeconds());
            if (settings < MinCommandDebounceDelay)
                return MinCommandDebounceDelay;
            return settings;
        }

        private static void CompleteBatchFromTimer()
        {
            lock (SyncRoot)
            {
                CompleteBatchUnsafe(showOverlay: true);
            }
        }

        private static void CompleteBatchUnsafe(bool showOverlay)
        {
            // Without this, a timer armed for the previous batch could later complete the batch
            // that OnCommandStarted is about to create.
            _completionTimer?.Dispose();
            _completionTimer = null;

            if (_activeBatch == null)
                return;

            // The end is stamped with local DateTime.Now, then saved as completed before the field
            // is cleared.
            _activeBatch.EndedUtc = DateTime.Now;
            _activeBatch.IsCompleted = true;
            UpsertBatchUnsafe();

            DialogResolutionBatch completedBatch = _activeBatch;
            // Clearing the field makes the next recorded dialog open a new timed burst.
            _activeBatch = null;

            if (!showOverlay)
                return;

            // A batch with no auto-resolved dialogs is saved but never shown in the overlay.
            if (completedBatch.AutoResolvedCount <= 0)
                return;

            if (!SilencerStateStore.GetShowRevitOverlayAfterHandledProcess())
                return;

            if (SilencerStateStore.GetMode() != SilencerMode.On)
                return;

            // These checks use the project Revit has active now, not the project stored in the
            // batch.
            ActiveProjectInfo activeProject = SilencerProjectContext.ResolveActiveProject(_uiApplication);
            if (activeProject?.Identity == null || !activeProject.Identity.IsReliable)
                return;

            if (!SilencerStateStore.IsProjectProfileEnabled(activeProject.ProjectKey))
                return;

            // If the flush cannot happen yet, the batch stays pending and OnRevitIdling retries
            // it.
            EnqueuePendingOverlayUnsafe(completedBatch);
            TryFlushPendingOverlayUnsafe();
        }

        /// <summary>
        /// Pending batches of the same project are summed. Pending 2 auto with entries {3,4}, plus
        /// completed 1 auto with {4,7}, gives 3 auto and {3,4,7}, and the first BatchId is kept. A
        /// batch of another project replaces the pending one, and the older summary is dropped.
        /// </summary>
        private static void EnqueuePendingOverlayUnsafe(DialogResolutionBatch completed)
        {
            if (completed == null)
                return;

            if (_pendingOverlayBatch == null)
            {
                _pendingOverlayBatch = CloneBatch(completed);
                return;
            }

            // Null identities count as empty, so two batches without an identity merge.
            if (!string.Equals(_pendingOverlayBatch.ProjectIdentity ?? string.Empty, completed.ProjectIdentity ?? string.Empty, StringComparison.Ordinal))
            {
                _pendingOverlayBatch = CloneBatch(completed);
                return;
            }

            // Last dialog and end take the later of the two values; a missing end counts as
            // MinValue.
            _pendingOverlayBatch.LastDialogUtc = completed.LastDialogUtc > _pendingOverlayBatch.LastDialogUtc ? completed.LastDialogUtc : _pendingOverlayBatch.LastDialogUtc;
            DateTime pendingEnd = _pendingOverlayBatch.EndedUtc ?? DateTime.MinValue;
            DateTime completedEnd = completed.EndedUtc ?? DateTime.MinValue;
            _pendingOverlayBatch.EndedUtc = completedEnd > pendingEnd ? completed.EndedUtc : _pendingOverlayBatch.EndedUtc;
            _pendingOverlayBatch.AutoResolvedCount += completed.AutoResolvedCount;
            _pendingOverlayBatch.ManualCount += completed.ManualCount;
            _pendingOverlayBatch.DiscoveryOnlyCount += completed.DiscoveryOnlyCount;
            _pendingOverlayBatch.EntryIndexes = (_pendingOverlayBatch.EntryIndexes ?? new List<int>())
                .Concat(completed.EntryIndexes ?? new List<int>())
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            _pendingOverlayBatch.IsCompleted = true;
        }

        /// <summary>
        /// Needs a pending batch, a Revit application and a reliable active project; otherwise the
        /// batch waits for the next Idling.
        /// </summary>
        private static void TryFlushPendingOverlayUnsafe()
        {
            if (_pendingOverlayBatch == null)
                return;

            if (_uiApplication == null)
                return;

            ActiveProjectInfo activeProject = SilencerProjectContext.ResolveActiveProject(_uiApplication);
            if (activeProject?.Identity == null || !activeProject.Identity.IsReliable)
                return;

            DialogResolutionBatch batchToOverlay = _pendingOverlayBatch;
            // Cleared before showing, so a later Idling cannot show the same batch twice.
            _pendingOverlayBatch = null;
            ShowOrUpdateOverlayUnsafe(batchToOverlay, activeProject);
        }

        /// <summary>
        /// The source must not be null. The copy gets its own distinct, sorted EntryIndexes list.
        /// </summary>
        private static DialogResolutionBatch CloneBatch(DialogResolutionBatch source)
        {
            return new DialogResolutionBatch
            {
                BatchId = source.BatchId,
                StartedUtc = source.StartedUtc,
                LastDialogUtc = source.LastDialogUtc,
                EndedUtc = source.EndedUtc,
                TriggerKind = source.TriggerKind,
                TriggerCommandName = source.TriggerCommandName,
                ProjectIdentity = source.ProjectIdentity,
                RevitDocumentPath = source.RevitDocumentPath,
                AutoResolvedCount = source.AutoResolvedCount,
                ManualCount = source.ManualCount,
                DiscoveryOnlyCount = source.DiscoveryOnlyCount,
                IsCommandBased = source.IsCommandBased,
                IsCompleted = source.IsCompleted,
                EntryIndexes = (source.EntryIndexes ?? new List<int>()).Distinct().OrderBy(x => x).ToList()
            };
        }

        private static void EnsureIdlingSubscribedUnsafe()
        {
            if (_uiApplication == null || _idlingSubscribed)
                return;

            // Each Revit Idling event from here on may flush a pending overlay.
            _uiApplication.Idling += OnRevitIdling;
            _idlingSubscribed = true;
        }

        private static void UnsubscribeIdlingUnsafe()
        {
            if (_uiApplication == null || !_idlingSubscribed)
                return;

            _uiApplication.Idling -= OnRevitIdling;
            _idlingSubscribed = false;
        }

        /// <summary>
        /// Cheap when nothing is pending: TryFlushPendingOverlayUnsafe returns at its first check.
        /// </summary>
        private static void OnRevitIdling(object sender, IdlingEventArgs e)
        {
            lock (SyncRoot)
            {
                TryFlushPendingOverlayUnsafe();
            }
        }

        private static void ShowOrUpdateOverlayUnsafe(DialogResolutionBatch batch, ActiveProjectInfo activeProject)
        {
            // Falls back to the current WPF application's dispatcher; with neither available,
            // nothing is shown.
            System.Windows.Threading.Dispatcher dispatcher = _uiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            // Locale and strings are loaded on the calling thread before the work is posted.
            AlnoRexLocale locale = SilencerUiSettings.ResolveLocale(AlnoRexLocale.Czech);
            AlnoRexLocalization loc = AlnoRexLocalization.Load(locale, "silencer");

            // Everything inside runs later on the dispatcher thread at Background priority, after
            // the caller has released the lock.
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_activeOverlayWindow == null)
                    {
                        // The window is created once and reused. Its callback reads the session
                        // and batch ids under the lock at click time, so the history window opens
                        // on the latest overlay batch, and a null focus token becomes empty.
                        _activeOverlayWindow = new SilencerActiveHistoryOverlayWindow(loc, batch, activeProject, focusToken =>
                        {
                            string sessionId;
                            string batchId;
                            lock (SyncRoot)
                            {
                                sessionId = _activeSessionId;
                                batchId = _activeOverlayBatchId;
                            }

                            new SilencerHistoryWindow(sessionId, batchId, true, focusToken ?? string.Empty).Show();
                        });

                        // Closing resets all overlay state, so the next batch creates a new window
                        // and starts a fresh display total.
                        _activeOverlayWindow.Closed += (_, __) =>
                        {
                            lock (SyncRoot)
                            {
                                _activeOverlayWindow = null;
                                _activeOverlayDisplayBatch = null;
                                _lastOverlayIncomingBatch = null;
                                _activeOverlayBatchId = string.Empty;
                            }
                        };
                    }

                    // Snapshots of the same project are merged, and MergeBatchesForOverlay then
                    // tells repeats of one batch apart by BatchId; a different project replaces
                    // the display.
                    bool sameDisplayBatch = _activeOverlayDisplayBatch != null
                                            && string.Equals(_activeOverlayDisplayBatch.ProjectIdentity ?? string.Empty, batch.ProjectIdentity ?? string.Empty, StringComparison.Ordinal);

                    if (_activeOverlayDisplayBatch == null)
                        _activeOverlayDisplayBatch = CloneBatch(batch);
                    else if (sameDisplayBatch)
                        _activeOverlayDisplayBatch = MergeBatchesForOverlay(_activeOverlayDisplayBatch, batch);
                    else
                        _activeOverlayDisplayBatch = CloneBatch(batch);

                    // Stored after merging, so the next snapshot of this batch is compared with
                    // this one.
                    _lastOverlayIncomingBatch = CloneBatch(batch);
                    _activeOverlayBatchId = _activeOverlayDisplayBatch.BatchId;
                    _activeOverlayWindow.UpdateBatch(_activeOverlayDisplayBatch, activeProject, true);

                    // The owner is set only once, keeping the overlay tied to the Revit main
                    // window; without a handle the window has no owner.
                    IntPtr ownerHandle = _uiApplication?.MainWindowHandle ?? IntPtr.Zero;
                    if (ownerHandle != IntPtr.Zero)
                    {
                        System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(_activeOverlayWindow);
                        if (helper.Owner == IntPtr.Zero)
                            helper.Owner = ownerHandle;
                    }

                    if (!_activeOverlayWindow.IsVisible)
                        _activeOverlayWindow.Show();

                    // The window is repositioned on every update, not only when first shown.
                    _activeOverlayWindow.PositionToOwnerBottomRight(ownerHandle);
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static bool ShouldShowOverlayForProjectUnsafe(ActiveProjectInfo activeProject)
        {
            if (!SilencerStateStore.GetShowRevitOverlayAfterHandledProcess())
                return false;

            if (SilencerStateStore.GetMode() != SilencerMode.On)
                return false;

            if (activeProject?.Identity == null || !activeProject.Identity.IsReliable)
                return false;

            return SilencerStateStore.IsProjectProfileEnabled(activeProject.ProjectKey);
        }

        private static void CloseActiveOverlayUnsafe()
        {
            System.Windows.Threading.Dispatcher dispatcher = _uiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || _activeOverlayWindow == null)
                return;

            SilencerActiveHistoryOverlayWindow overlay = _activeOverlayWindow;
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (overlay.IsVisible)
                        overlay.Close();
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static void UpsertBatchUnsafe()
        {
            if (_activeBatch == null)
                return;

            DialogHistoryService.UpsertBatch(_activeBatch);
            _activeSessionId = DialogHistoryService.CurrentSessionId;
        }

        /// <summary>
        /// Either side being null returns a copy of the other.
        /// </summary>
        private static DialogResolutionBatch MergeBatchesForOverlay(DialogResolutionBatch currentDisplay, DialogResolutionBatch incoming)
        {
            if (currentDisplay == null)
                return CloneBatch(incoming);

            if (incoming == null)
                return CloneBatch(currentDisplay);

            DateTime currentLastDialogUtc = currentDisplay.LastDialogUtc;
            DateTime incomingLastDialogUtc = incoming.LastDialogUtc;

            // If the batch ids match but no earlier snapshot is stored, the displayed count is the
            // baseline: display 2 and incoming 5 give 2 + (5 − 2) = 5.
            bool sameBatch = string.Equals(currentDisplay.BatchId ?? string.Empty, incoming.BatchId ?? string.Empty, StringComparison.Ordinal);
            // Snapshots of the same batch each carry the full running count, so only the growth
            // since the previous snapshot is added. Different batches are added. For example, 3 and
            // 5 give 5 for the same batch and 8 for different batches. Negative values count as 0.
            DialogResolutionBatch previous = sameBatch ? _lastOverlayIncomingBatch : null;
            int mergedAutoResolved = sameBatch ? Math.Max(0, currentDisplay.AutoResolvedCount) + Math.Max(0, Math.Max(0, incoming.AutoResolvedCount) - Math.Max(0, previous?.AutoResolvedCount ?? currentDisplay.AutoResolvedCount)) : Math.Max(0, currentDisplay.AutoResolvedCount) + Math.Max(0, incoming.AutoResolvedCount);
            int mergedManual = sameBatch ? Math.Max(0, currentDisplay.ManualCount) + Math.Max(0, Math.Max(0, incoming.ManualCount) - Math.Max(0, previous?.ManualCount ?? currentDisplay.ManualCount)) : Math.Max(0, currentDisplay.ManualCount) + Math.Max(0, incoming.ManualCount);
            int mergedDiscoveryOnly = sameBatch ? Math.Max(0, currentDisplay.DiscoveryOnlyCount) + Math.Max(0, Math.Max(0, incoming.DiscoveryOnlyCount) - Math.Max(0, previous?.DiscoveryOnlyCount ?? currentDisplay.DiscoveryOnlyCount)) : Math.Max(0, currentDisplay.DiscoveryOnlyCount) + Math.Max(0, incoming.DiscoveryOnlyCount);

            // The result takes the incoming id, trigger and completion flag, the earlier start,
            // the later last dialog, and the union of entry indexes. Project and path fall back to
            // the display's values when the incoming ones are blank, and the batch is
            // command-based if either side is.
            return new DialogResolutionBatch
            {
                BatchId = incoming.BatchId,
                StartedUtc = currentDisplay.StartedUtc <= incoming.StartedUtc ? currentDisplay.StartedUtc : incoming.StartedUtc,
                LastDialogUtc = incomingLastDialogUtc > currentLastDialogUtc ? incomingLastDialogUtc : currentLastDialogUtc,
                EndedUtc = incoming.EndedUtc ?? currentDisplay.EndedUtc,
                TriggerKind = incoming.TriggerKind,
                TriggerCommandName = incoming.TriggerCommandName,
                ProjectIdentity = string.IsNullOrWhiteSpace(incoming.ProjectIdentity) ? currentDisplay.ProjectIdentity : incoming.ProjectIdentity,
                RevitDocumentPath = string.IsNullOrWhiteSpace(incoming.RevitDocumentPath) ? currentDisplay.RevitDocumentPath : incoming.RevitDocumentPath,
                AutoResolvedCount = mergedAutoResolved,
                ManualCount = mergedManual,
                DiscoveryOnlyCount = mergedDiscoveryOnly,
                IsCommandBased = currentDisplay.IsCommandBased || incoming.IsCommandBased,
                IsCompleted = incoming.IsCompleted,
                EntryIndexes = (currentDisplay.EntryIndexes ?? new List<int>()).Concat(incoming.EntryIndexes ?? new List<int>())
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList()
            };
        }
    }
}
