/*
 * Watches Revit dialog events for a silencer feature. Once started, it attaches handlers to the UI
 * application's dialog event and to the application's document opening and opened events, and
 * detaches them on stop. Each dialog that passes a filter is read defensively, normalized, matched
 * against saved rules and guessed buttons, and recorded in the dialog history. When the decision
 * service allows auto-resolution and supplies a rule and a result code, the dialog result is
 * overridden. Each tracked dialog adds one line to a session log, and document open events bracket
 * a batch in the overlay coordinator; start and stop state lives in static fields guarded by one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerDialogLogger
    {
        /// <summary>
        /// Guards _isStarted, _subscribedApp and _logFilePath, and serializes every file append in
        /// WriteLine. The lock is re-entrant on the same thread, so EnsureStarted and Stop can call
        /// WriteLine while they already hold it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// One shared decision instance is used for every dialog event of every session.
        /// </summary>
        private static readonly SilencerDecisionService DecisionService = new SilencerDecisionService();

        private static bool _isStarted;
        /// <summary>
        /// Kept so Stop detaches the handlers from the same application they were attached to, and
        /// so the handlers can resolve the active project from it.
        /// </summary>
        private static UIApplication _subscribedApp;
        /// <summary>
        /// Stop leaves this set, so a later EnsureStarted call in Off mode still reports the last
        /// session's path.
        /// </summary>
        private static string _logFilePath;

        public static bool IsStarted
        {
            get
            {
                lock (SyncRoot)
                {
                    return _isStarted;
                }
            }
        }

        /// <summary>
        /// Starts a session only if the global mode is not Off and no session is running. The
        /// returned flag is true only when a session was already active; both the Off case and a
        /// fresh start return false. A null application throws before the lock is taken.
        /// </summary>
        public static StartResult EnsureStarted(UIApplication uiApplication)
        {
            if (uiApplication == null)
            {
                throw new ArgumentNullException(nameof(uiApplication));
            }

            lock (SyncRoot)
            {
                if (SilencerStateStore.GetMode() == SilencerMode.Off)
                {
                    return new StartResult(false, _logFilePath);
                }

                if (_isStarted)
                {
                    return new StartResult(true, _logFilePath);
                }

                // The path must be set before any WriteLine call, because WriteLine silently drops
                // lines while the path is blank.
                _logFilePath = BuildSessionLogPath();
                SilencerStateStore.GetSnapshot();
                DialogHistoryService.StartNewSession(SilencerStateStore.GetMode());
                // The coordinator is initialized before any handler is attached, so no dialog
                // event can reach RecordDialog before Initialize has run.
                SilencerBatchOverlayCoordinator.Initialize(uiApplication);

                _subscribedApp = uiApplication;
                _subscribedApp.DialogBoxShowing += OnDialogBoxShowing;
                _subscribedApp.Application.DocumentOpening += OnDocumentOpening;
                _subscribedApp.Application.DocumentOpened += OnDocumentOpened;
                // The flag is set only after all three subscriptions succeed; if one throws, the
                // session is not marked as started.
                _isStarted = true;

                // These header lines are written while the lock is still held; the nested lock in
                // WriteLine is taken again by the same thread.
                WriteLine("=== Silencer Session Started ===");
                WriteLine("Start=" + LocalNowString(DateTime.Now));
                WriteLine("StateFile=" + SilencerStateStore.GetStateFilePath());
                WriteLine("HistoryFile=" + SilencerHistoryRepository.GetHistoryFilePath());
                return new StartResult(false, _logFilePath);
            }
        }

        /// <summary>
        /// Syncs the running state with the stored mode. Off stops any session; any other mode
        /// starts one, but only when an application is given. A null application with the mode on
        /// does nothing.
        /// </summary>
        public static void ApplyGlobalMode(UIApplication uiApplication)
        {
            if (SilencerStateStore.GetMode() == SilencerMode.Off)
            {
                Stop();
                return;
            }

            if (uiApplication != null)
            {
                EnsureStarted(uiApplication);
            }
        }

        /// <summary>
        /// Does nothing unless a session is running. Detach failures are swallowed so the history
        /// session and the overlay coordinator are still closed and the flag is still cleared.
        /// </summary>
        public static void Stop()
        {
            lock (SyncRoot)
            {
                if (!_isStarted)
                {
                    return;
                }

                try
                {
                    if (_subscribedApp != null)
                    {
                        _subscribedApp.DialogBoxShowing -= OnDialogBoxShowing;
                        _subscribedApp.Application.DocumentOpening -= OnDocumentOpening;
                        _subscribedApp.Application.DocumentOpened -= OnDocumentOpened;
                    }
                }
                catch
                {
                    // Revit attached model may already be disposed.
                }

                // Written before the flags are cleared; the path is never cleared, so this line
                // always reaches the same file as the start lines.
                WriteLine("=== Silencer Session Ended ===");
                DialogHistoryService.EndSession();
                SilencerBatchOverlayCoordinator.Shutdown();
                _subscribedApp = null;
                _isStarted = false;
            }
        }

        /// <summary>
        /// Handles one Revit dialog. It reads the dialog, filters it, records it in history,
        /// optionally overrides its result, logs one line and reports it to the batch coordinator,
        /// in that order. The history index returned by RecordDialog ties the later updates and the
        /// auto-action entry to the same history row.
        /// </summary>
        private static void OnDialogBoxShowing(
            object sender,
            DialogBoxShowingEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            // Holds local clock time from DateTime.Now. The same value is reused for rule
            // matching, discovery, history and batch timestamps so they agree for this event.
            DateTime utcNow = DateTime.Now;
            try
            {
                string dialogId = SafeGetDialogId(args);
                string argsType = args.GetType().FullName ?? args.GetType().Name;
                DialogMessageNormalizer.NormalizedDialogData normalizedDialog =
                    DialogMessageNormalizer.NormalizeWithPlaceholders(SafeGetMessage(args));
                string rawMessage = normalizedDialog.RawMessage;
                string normalizedMessage = normalizedDialog.NormalizedMessage;
                List<SilencerButtonOption> knownButtons = DetectKnownButtons(args, rawMessage, normalizedMessage, utcNow);
                ActiveProjectInfo activeProject = SilencerProjectContext.ResolveActiveProject(_subscribedApp);
                // Besides returning the matching enabled rule for the active project, this call
                // also stamps the rule as seen at this time.
                SavedDialogRule matchedRule = SilencerStateStore.ResolveMatchingEnabledRuleAndMarkSeen(
                    activeProject.ProjectKey,
                    dialogId,
                    argsType,
                    normalizedMessage,
                    utcNow);

                // Skips dialogs that are not task dialogs and that have no matched rule, no
                // message text and no detected buttons. Such dialogs leave no discovery entry, no
                // history row and no log line.
                if (!ShouldTrackDialog(args, dialogId, rawMessage, normalizedMessage, knownButtons, matchedRule) &&
                    matchedRule == null)
                {
                    return;
                }

                // A blank returned id marks the history row as not a known dialog.
                string discoveredId = SilencerStateStore.UpsertDiscoveredDialog(
                    dialogId,
                    argsType,
                    normalizedMessage,
                    rawMessage,
                    knownButtons,
                    utcNow);

                SilencerMode mode = SilencerStateStore.GetMode();
                bool isProjectEnabled = SilencerStateStore.IsProjectProfileEnabled(activeProject.ProjectKey);
                SilencerDecision decision = DecisionService.Decide(
                    mode,
                    activeProject.Identity,
                    new DialogCapture
                    {
                        DialogId = dialogId ?? string.Empty,
                        ArgsType = argsType,
                        RawMessage = rawMessage ?? string.Empty,
                        NormalizedMessage = normalizedMessage ?? string.Empty
                    },
                    isProjectEnabled,
                    matchedRule);

                SilencerDialogAction resolvedAction = decision.MatchedRule?.DefaultAction ?? SilencerDialogAction.None;
                string sourceEvent = args is TaskDialogShowingEventArgs ? "TaskDialogShowing" : "DialogBoxShowing";
                // The history row is written first with ResolvedBy None. Only the auto-resolve
                // branch below rewrites it through UpdateEntry using the returned index.
                int historyIndex = DialogHistoryService.RecordDialog(new DialogHistoryEntry
                {
                    UtcTimestamp = utcNow,
                    LocalTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                    Mode = mode,
                    SourceEvent = sourceEvent,
                    ArgsType = argsType,
                    DialogId = dialogId ?? string.Empty,
                    RawMessage = rawMessage ?? string.Empty,
                    NormalizedMessage = normalizedMessage ?? string.Empty,
                    PlaceholderMap = normalizedDialog.PlaceholderMap,
                    AvailableButtons = knownButtons
                        .Select(x => x?.Label ?? string.Empty)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToList(),
                    DefaultButton = knownButtons.FirstOrDefault()?.Label ?? string.Empty,
                    ResolvedBy = DialogResolvedBy.None,
                    MatchedRuleId = matchedRule?.Id ?? string.Empty,
                    MatchedRuleName = matchedRule?.FriendlyName ?? string.Empty,
                    KnownDialog = !string.IsNullOrWhiteSpace(discoveredId)
                });

                SilencerDialogAction wouldAction = decision.MatchedRule?.DefaultAction ?? SilencerDialogAction.None;
                int? overrideResultCode = decision.OverrideResult;
                string overrideResultStatus;
                int? overrideResultCodeValue = null;
                SilencerDialogAction actualAction = SilencerDialogAction.None;
                bool actualActionSuccess = false;

                // Three outcomes follow. If the decision does not auto-resolve, the status is
                // listen-only with its reason and the would-be code is cleared from the log. If it
                // does auto-resolve with a rule and a result, the dialog is overridden. If it
                // auto-resolves but lacks either, the status is listen-only without touching the
                // dialog.
                if (!decision.ShouldAutoResolve)
                {
                    overrideResultStatus = "listen-only: " + decision.Reason;
                    actualAction = SilencerDialogAction.None;
                    overrideResultCode = null;
                }
                else
                {
                    // If the decision has no result this falls back to 0, but that value is used
                    // only inside the HasValue branch, where it equals the real result.
                    int resultCode = decision.OverrideResult ?? 0;
                    if (decision.MatchedRule != null)
                    {
                        if (decision.OverrideResult.HasValue)
                        {
                            try
                            {
                                // Example: a rule with DefaultAction Ok and OverrideResult 1 calls
                                // OverrideResult(1). The log then shows OverrideResult=success
                                // with OverrideResultCode=1, and the rule's trigger time is
                                // stamped.
                                args.OverrideResult(resultCode);
                                actualAction = resolvedAction;
                                overrideResultCodeValue = resultCode;
                                overrideResultStatus = "success";
                                actualActionSuccess = true;
                                SilencerStateStore.MarkRuleTriggered(decision.MatchedRule.Id, utcNow);
                                DialogHistoryService.UpdateEntry(historyIndex, x =>
                                {
                                    x.ResolvedBy = DialogResolvedBy.Auto;
                                    x.ChosenResult = SilencerActionMapper.ToDisplayLabel(resolvedAction);
                                    x.AutoActionSuccess = true;
                                });
                                DialogHistoryService.AddAutoAction(new AutoActionEntry
                                {
                                    BatchId = SilencerBatchOverlayCoordinator.CurrentBatchId,
                                    UtcTimestamp = utcNow,
                                    LocalTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                                    EntryIndex = historyIndex,
                                    SessionId = DialogHistoryService.CurrentSessionId,
                                    Mode = mode,
                                    ArgsType = argsType,
                                    DialogId = dialogId ?? string.Empty,
                                    RawMessage = rawMessage ?? string.Empty,
                                    NormalizedMessage = normalizedMessage ?? string.Empty,
                                    MatchedRuleId = decision.MatchedRule?.Id ?? string.Empty,
                                    MatchedRuleName = decision.MatchedRule?.FriendlyName ?? string.Empty,
                                    ChosenResult = SilencerActionMapper.ToDisplayLabel(resolvedAction),
                                    Success = true
                                });
                            }
                            catch (Exception autoEx)
                            {
                                // A failed override keeps actualAction as None and the code value
                                // null. Both the history row and the auto-action list still record
                                // the attempt as an auto resolution, with the exception text.
                                overrideResultStatus = "failure";
                                DialogHistoryService.UpdateEntry(historyIndex, x =>
                                {
                                    x.ResolvedBy = DialogResolvedBy.Auto;
                                    x.ChosenResult = SilencerActionMapper.ToDisplayLabel(resolvedAction);
                                    x.AutoActionSuccess = false;
                                    x.AutoActionException = autoEx.ToString();
                                });
                                DialogHistoryService.AddAutoAction(new AutoActionEntry
                                {
                                    BatchId = SilencerBatchOverlayCoordinator.CurrentBatchId,
                                    UtcTimestamp = utcNow,
                                    LocalTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                                    EntryIndex = historyIndex,
                                    SessionId = DialogHistoryService.CurrentSessionId,
                                    Mode = mode,
                                    ArgsType = argsType,
                                    DialogId = dialogId ?? string.Empty,
                                    RawMessage = rawMessage ?? string.Empty,
                                    NormalizedMessage = normalizedMessage ?? string.Empty,
                                    MatchedRuleId = decision.MatchedRule?.Id ?? string.Empty,
                                    MatchedRuleName = decision.MatchedRule?.FriendlyName ?? string.Empty,
                                    ChosenResult = SilencerActionMapper.ToDisplayLabel(resolvedAction),
                                    Success = false,
                                    ExceptionText = autoEx.ToString()
                                });
                            }
                        }
                        else
                        {
                            overrideResultStatus = "listen-only: no valid override result";
                        }
                    }
                    else
                    {
                        overrideResultStatus = "listen-only: no valid override result";
                    }
                }

                // One line is logged for every tracked dialog, whatever branch ran. For
                // listen-only outcomes the would-be code and the actual code are both none.
                WriteEventRecord(new SilencerDialogEventRecord(
                    mode,
                    dialogId,
                    argsType,
                    rawMessage,
                    normalizedMessage,
                    discoveredId,
                    decision.MatchedRule?.Id,
                    wouldAction,
                    overrideResultCode,
                    actualAction,
                    overrideResultStatus,
                    overrideResultCodeValue,
                    knownButtons));

                // Success is true only when OverrideResult returned without throwing.
                SilencerBatchOverlayCoordinator.RecordDialog(
                    activeProject,
                    historyIndex,
                    utcNow,
                    dialogId,
                    actualActionSuccess);
            }
            catch (Exception ex)
            {
                // Any failure in the pipeline is reduced to one log line and never propagates into
                // Revit's event. If it happens after the override call, that override has already
                // been applied.
                WriteLine("[" + LocalNowString(utcNow) + "] Silencer logger error=" + ex.GetType().Name + ": " + DialogMessageNormalizer.NormalizeInline(ex.Message));
            }
        }

        /// <summary>
        /// Lets the project context see the opening first, then opens a coordinator batch for the
        /// project as resolved at that moment.
        /// </summary>
        private static void OnDocumentOpening(
            object sender,
            DocumentOpeningEventArgs args)
        {
            SilencerProjectContext.HandleDocumentOpening(args);
            ActiveProjectInfo activeProject = SilencerProjectContext.ResolveActiveProject(_subscribedApp);
            SilencerBatchOverlayCoordinator.OnCommandStarted("DocumentOpening", activeProject);
        }

        private static void OnDocumentOpened(
            object sender,
            DocumentOpenedEventArgs args)
        {
            SilencerProjectContext.HandleDocumentOpened(args);
            ActiveProjectInfo activeProject = SilencerProjectContext.ResolveActiveProject(_subscribedApp);
            // Passes the same command name as OnDocumentOpening, so this end call pairs with the
            // start call made there.
            SilencerBatchOverlayCoordinator.OnCommandEnded("DocumentOpening", activeProject);
        }

        /// <summary>
        /// Returns true if any single signal is present: task dialog arguments, a matched rule,
        /// non-blank raw or normalized text, or at least one button. Only a dialog with none of
        /// these is rejected.
        /// </summary>
        private static bool ShouldTrackDialog(
            DialogBoxShowingEventArgs args,
            string dialogId,
            string rawMessage,
            string normalizedMessage,
            IReadOnlyList<SilencerButtonOption> knownButtons,
            SavedDialogRule matchedRule)
        {
            if (args is TaskDialogShowingEventArgs)
            {
                return true;
            }

            if (matchedRule != null)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(rawMessage) || !string.IsNullOrWhiteSpace(normalizedMessage))
            {
                return true;
            }

            if (knownButtons != null && knownButtons.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one pipe-separated line. Blank text fields print "(none)", while missing rule
        /// ids, actions and codes print "none" or "None". DialogId and RawMessage pass through
        /// NormalizeInline, but NormalizedMessage is written as is.
        /// </summary>
        private static void WriteEventRecord(SilencerDialogEventRecord record)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            sb.Append(LocalNowString(DateTime.Now));
            sb.Append("] ");
            sb.Append("Mode=");
            sb.Append(record.Mode);
            sb.Append(" | DialogId=");
            sb.Append(string.IsNullOrWhiteSpace(record.DialogId) ? "(none)" : DialogMessageNormalizer.NormalizeInline(record.DialogId));
            sb.Append(" | ArgsType=");
            sb.Append(string.IsNullOrWhiteSpace(record.ArgsType) ? "(none)" : record.ArgsType);
            sb.Append(" | RawMessage=");
            sb.Append(string.IsNullOrWhiteSpace(record.RawMessage) ? "(none)" : DialogMessageNormalizer.NormalizeInline(record.RawMessage));
            sb.Append(" | NormalizedMessage=");
            sb.Append(string.IsNullOrWhiteSpace(record.NormalizedMessage) ? "(none)" : record.NormalizedMessage);
            sb.Append(" | DiscoveredId=");
            sb.Append(string.IsNullOrWhiteSpace(record.DiscoveredId) ? "(none)" : record.DiscoveredId);
            sb.Append(" | MatchedSavedRuleId=");
            sb.Append(string.IsNullOrWhiteSpace(record.MatchedSavedRuleId) ? "none" : record.MatchedSavedRuleId);
            sb.Append(" | ResolvedTheoreticalAction=");
            sb.Append(record.ResolvedTheoreticalAction == SilencerDialogAction.None ? "none" : record.ResolvedTheoreticalAction.ToString());
            sb.Append(" | WouldOverrideResultCode=");
            sb.Append(record.WouldOverrideResultCode.HasValue
                ? record.WouldOverrideResultCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "none");
            sb.Append(" | ActualAction=");
            sb.Append(record.ActualAction == SilencerDialogAction.None ? "None" : record.ActualAction.ToString());
            sb.Append(" | OverrideResult=");
            sb.Append(record.OverrideResultStatus);
            sb.Append(" | OverrideResultCode=");
            sb.Append(record.OverrideResultCode.HasValue ? record.OverrideResultCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none");
            sb.Append(" | KnownButtons=");
            sb.Append(FormatKnownButtons(record.KnownButtons));

            WriteLine(sb.ToString());
        }

        /// <summary>
        /// Message rules take priority. The CommonButtons property is consulted only when no
        /// message rule added a button, so the two sources never mix in one list.
        /// </summary>
        private static List<SilencerButtonOption> DetectKnownButtons(
            DialogBoxShowingEventArgs args,
            string rawMessage,
            string normalizedMessage,
            DateTime utcNow)
        {
            List<SilencerButtonOption> buttons = new List<SilencerButtonOption>();
            AddFromMessageRules(buttons, rawMessage, normalizedMessage, utcNow);
            if (buttons.Count == 0)
            {
                AddFromCommonButtonsProperty(buttons, args, utcNow);
            }

            return buttons;
        }

        /// <summary>
        /// Checks the stringified property value for each probe in the order Ok, Cancel, Close,
        /// Yes, No. Containment is by substring after normalization, so the list order follows this
        /// check order, not the dialog's button order.
        /// </summary>
        private static void AddFromCommonButtonsProperty(
            List<SilencerButtonOption> buttons,
            DialogBoxShowingEventArgs args,
            DateTime utcNow)
        {
            string rawValue = SafeGetPropertyValue(args, "CommonButtons");
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            string normalized = DialogMessageNormalizer.Normalize(rawValue);
            AddActionIfContains(buttons, SilencerDialogAction.Ok, normalized, "ok", "CommonButtonsProperty", utcNow);
            AddActionIfContains(buttons, SilencerDialogAction.Cancel, normalized, "cancel", "CommonButtonsProperty", utcNow);
            AddActionIfContains(buttons, SilencerDialogAction.Close, normalized, "close", "CommonButtonsProperty", utcNow);
            AddActionIfContains(buttons, SilencerDialogAction.Yes, normalized, "yes", "CommonButtonsProperty", utcNow);
            AddActionIfContains(buttons, SilencerDialogAction.No, normalized, "no", "CommonButtonsProperty", utcNow);
        }

        /// <summary>
        /// Falls back to normalizing the raw message when the normalized text is blank. Only the
        /// first matching phrase group adds buttons. Example: text containing "geometry exceeds"
        /// yields Ok then Cancel; text containing "mimo rozsah" yields only Close.
        /// </summary>
        private static void AddFromMessageRules(
            List<SilencerButtonOption> buttons,
            string rawMessage,
            string normalizedMessage,
            DateTime utcNow)
        {
            string source = string.IsNullOrWhiteSpace(normalizedMessage)
                ? DialogMessageNormalizer.Normalize(rawMessage)
                : normalizedMessage;

            if (ContainsAny(source, "1e9", "vetsi rozsah", "geometry exceeds", "kliknutim na tlacitko ok"))
            {
                AddAction(buttons, SilencerDialogAction.Ok, "DiscoveryRule", utcNow);
                AddAction(buttons, SilencerDialogAction.Cancel, "DiscoveryRule", utcNow);
                return;
            }

            if (ContainsAny(source, "numerical data out of range", "ciselne udaje", "mimo rozsah"))
            {
                AddAction(buttons, SilencerDialogAction.Close, "DiscoveryRule", utcNow);
                return;
            }

            // As the last group it needs no early return. It adds Close only when neither earlier
            // group matched.
            if (ContainsAny(source, "entities were lost", "entity byly", "ztraceny", "nektere entity"))
            {
                AddAction(buttons, SilencerDialogAction.Close, "DiscoveryRule", utcNow);
            }
        }

        /// <summary>
        /// Each probe goes through the same normalizer as the source before an ordinal substring
        /// test, so both sides are compared in one form. Blank input, no probes or probes that
        /// normalize to blank give false.
        /// </summary>
        private static bool ContainsAny(string source, params string[] probes)
        {
            if (string.IsNullOrWhiteSpace(source) || probes == null || probes.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < probes.Length; i++)
            {
                string normalizedProbe = DialogMessageNormalizer.Normalize(probes[i]);
                if (!string.IsNullOrWhiteSpace(normalizedProbe) &&
                    source.IndexOf(normalizedProbe, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A single-probe form of ContainsAny. It adds the action only when the normalized probe
        /// occurs in the already normalized source.
        /// </summary>
        private static void AddActionIfContains(
            List<SilencerButtonOption> buttons,
            SilencerDialogAction action,
            string normalizedSource,
            string probe,
            string sourceTag,
            DateTime utcNow)
        {
            string normalizedProbe = DialogMessageNormalizer.Normalize(probe);
            if (string.IsNullOrWhiteSpace(normalizedProbe) ||
                string.IsNullOrWhiteSpace(normalizedSource) ||
                normalizedSource.IndexOf(normalizedProbe, StringComparison.Ordinal) < 0)
            {
                return;
            }

            AddAction(buttons, action, sourceTag, utcNow);
        }

        /// <summary>
        /// Adds at most one option per action; a second call with the same action is ignored. The
        /// result code is filled only when the mapper confirms it, and Ok, Cancel and Close are
        /// flagged as safe default candidates.
        /// </summary>
        private static void AddAction(
            List<SilencerButtonOption> buttons,
            SilencerDialogAction action,
            string sourceTag,
            DateTime utcNow)
        {
            if (buttons.Any(x => x.Action == action))
            {
                return;
            }

            bool isVerified = SilencerActionMapper.TryMapActionToResultCode(action, out int resultCode);
            buttons.Add(new SilencerButtonOption
            {
                Label = SilencerActionMapper.ToDisplayLabel(action),
                Action = action,
                ResultCode = isVerified ? resultCode : (int?)null,
                IsVerified = isVerified,
                IsSafeDefaultCandidate = action == SilencerDialogAction.Ok
                                         || action == SilencerDialogAction.Cancel
                                         || action == SilencerDialogAction.Close,
                Source = sourceTag ?? string.Empty,
                LastSeenUtc = utcNow
            });
        }

        /// <summary>
        /// Joins the buttons with "; " as label:code[verified-or-unverified:source]. A missing code
        /// prints "?", a blank source prints "unknown", and an empty or null list prints "(none)".
        /// </summary>
        private static string FormatKnownButtons(IReadOnlyList<SilencerButtonOption> buttons)
        {
            if (buttons == null || buttons.Count == 0)
            {
                return "(none)";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < buttons.Count; i++)
            {
                SilencerButtonOption value = buttons[i];
                if (i > 0)
                {
                    sb.Append("; ");
                }

                sb.Append(value.Label);
                sb.Append(":");
                sb.Append(value.ResultCode.HasValue ? value.ResultCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?");
                sb.Append("[");
                sb.Append(value.IsVerified ? "verified" : "unverified");
                sb.Append(":");
                sb.Append(string.IsNullOrWhiteSpace(value.Source) ? "unknown" : value.Source);
                sb.Append("]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reading the id can throw. Any exception, and a null id, both become an empty string, so
        /// later steps never receive null from here.
        /// </summary>
        private static string SafeGetDialogId(DialogBoxShowingEventArgs args)
        {
            try
            {
                return args.DialogId ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads "Message" and then "DialogMessage" by reflection on the runtime type. This works
        /// for any argument subtype that exposes either property, without a cast, and returns empty
        /// when neither has text.
        /// </summary>
        private static string SafeGetMessage(DialogBoxShowingEventArgs args)
        {
            if (args == null)
            {
                return string.Empty;
            }

            string message = SafeGetPropertyValue(args, "Message");
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            string fallback = SafeGetPropertyValue(args, "DialogMessage");
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up a public instance property by name on the runtime type. Indexers and write-only
        /// properties are rejected. The value is returned through ToString, and any lookup or
        /// getter exception yields an empty string.
        /// </summary>
        private static string SafeGetPropertyValue(object instance, string propertyName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return string.Empty;
            }

            try
            {
                PropertyInfo property = instance.GetType().GetProperty(
                    propertyName,
                    BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    return string.Empty;
                }

                object value = property.GetValue(instance, null);
                return value?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string BuildSessionLogPath()
        {
            SilencerPaths.EnsureInitialized();
            return SilencerPaths.RuntimeLogFile;
        }

        /// <summary>
        /// Formats the given value as is, with no time-zone conversion, at millisecond precision
        /// using the invariant culture; for example 2-digit months and 24-hour time.
        /// </summary>
        private static string LocalNowString(DateTime utcNow)
        {
            return utcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each call opens, appends one UTF-8 line and closes the file. The lock keeps lines from
        /// concurrent callers whole, and a blank path or any I/O exception makes the call a no-op.
        /// </summary>
        private static void WriteLine(string line)
        {
            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(_logFilePath))
                {
                    return;
                }

                try
                {
                    System.IO.File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Logging must never break the Revit command.
                }
            }
        }

        /// <summary>
        /// Carries what EnsureStarted reports. The path is never null: a null path becomes an empty
        /// string.
        /// </summary>
        internal readonly struct StartResult
        {
            public StartResult(bool wasAlreadyRunning, string logFilePath)
            {
                WasAlreadyRunning = wasAlreadyRunning;
                LogFilePath = logFilePath ?? string.Empty;
            }

            public bool WasAlreadyRunning { get; }
            public string LogFilePath { get; }
        }
    }
}
