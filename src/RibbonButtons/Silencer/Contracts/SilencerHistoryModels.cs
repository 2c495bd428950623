using System;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Silencer.Contracts
{
    /// <summary>
    /// One dialog in a history session. Index is 1-based in order of appearance and set by
    /// DialogHistoryService.RecordDialog; zero or below means not recorded.
    /// </summary>
    internal sealed class DialogHistoryEntry
    {
        public int Index { get; set; }
        public string BatchId { get; set; } = string.Empty;
        /// <summary>
        /// A DateTime left unset is DateTime.MinValue, not null; there is no flag for a missing
        /// time.
        /// </summary>
        public DateTime UtcTimestamp { get; set; }
        public string LocalTimestamp { get; set; } = string.Empty;
        public SilencerMode Mode { get; set; }
        public string SourceEvent { get; set; } = string.Empty;
        public string ArgsType { get; set; } = string.Empty;
        public string DialogId { get; set; } = string.Empty;
        public string RawMessage { get; set; } = string.Empty;
        public string NormalizedMessage { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty rather than null, so it can be filled without a null check.
        /// </summary>
        public Dictionary<string, string> PlaceholderMap { get; set; } = new Dictionary<string, string>();
        public List<string> AvailableButtons { get; set; } = new List<string>();
        public string DefaultButton { get; set; } = string.Empty;
        public DialogResolvedBy ResolvedBy { get; set; }
        public string ChosenResult { get; set; } = string.Empty;
        public string MatchedRuleId { get; set; } = string.Empty;
        public string MatchedRuleName { get; set; } = string.Empty;
        public bool KnownDialog { get; set; }
        /// <summary>
        /// Set only for automatic answers; null otherwise.
        /// </summary>
        public bool? AutoActionSuccess { get; set; }
        /// <summary>
        /// Unlike the other strings, this starts null rather than empty.
        /// </summary>
        public string AutoActionException { get; set; }
    }

    /// <summary>
    /// One automatic answer, kept beside the entry it answered.
    /// </summary>
    internal sealed class AutoActionEntry
    {
        public string BatchId { get; set; } = string.Empty;
        public DateTime UtcTimestamp { get; set; }
        public string LocalTimestamp { get; set; } = string.Empty;
        /// <summary>
        /// Index is counted within one session, so EntryIndex names an entry only together with
        /// SessionId.
        /// </summary>
        public int EntryIndex { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public SilencerMode Mode { get; set; }
        public string ArgsType { get; set; } = string.Empty;
        public string DialogId { get; set; } = string.Empty;
        public string RawMessage { get; set; } = string.Empty;
        public string NormalizedMessage { get; set; } = string.Empty;
        public string MatchedRuleId { get; set; } = string.Empty;
        public string MatchedRuleName { get; set; } = string.Empty;
        public string ChosenResult { get; set; } = string.Empty;
        public bool Success { get; set; }
        /// <summary>
        /// Null unless set; the other strings start empty.
        /// </summary>
        public string ExceptionText { get; set; }
    }

    /// <summary>
    /// Dialogs grouped by the command that raised them or by a timed burst.
    /// </summary>
    internal sealed class DialogResolutionBatch
    {
        public string BatchId { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public DateTime LastDialogUtc { get; set; }
        /// <summary>
        /// Nullable, so an open batch can have no end time; IsCompleted is kept separately.
        /// </summary>
        public DateTime? EndedUtc { get; set; }
        public DialogBatchTriggerKind TriggerKind { get; set; }
        public string TriggerCommandName { get; set; } = string.Empty;
        public string ProjectIdentity { get; set; } = string.Empty;
        public string RevitDocumentPath { get; set; } = string.Empty;
        public int AutoResolvedCount { get; set; }
        public int ManualCount { get; set; }
        public int DiscoveryOnlyCount { get; set; }
        public bool IsCommandBased { get; set; }
        public bool IsCompleted { get; set; }
        /// <summary>
        /// Holds DialogHistoryEntry.Index values, which start at 1, not positions in Entries
        /// starting at 0.
        /// </summary>
        public List<int> EntryIndexes { get; set; } = new List<int>();
    }

    /// <summary>
    /// One listener run, from SilencerDialogLogger.EnsureStarted to Stop. UtcEnd null means the
    /// session is still open.
    /// </summary>
    internal sealed class SilencerSessionHistory
    {
        public string SessionId { get; set; } = string.Empty;
        public DateTime UtcStart { get; set; }
        public DateTime? UtcEnd { get; set; }
        public SilencerMode Mode { get; set; }
        public List<DialogHistoryEntry> Entries { get; set; } = new List<DialogHistoryEntry>();
        public List<DialogResolutionBatch> Batches { get; set; } = new List<DialogResolutionBatch>();
        public List<AutoActionEntry> AutoActions { get; set; } = new List<AutoActionEntry>();
    }

    /// <summary>
    /// Content of silencer_history.json.
    /// </summary>
    internal sealed class SilencerHistoryStore
    {
        public List<SilencerSessionHistory> Sessions { get; set; } = new List<SilencerSessionHistory>();
    }
}
