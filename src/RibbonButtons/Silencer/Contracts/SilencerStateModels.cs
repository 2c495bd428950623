using System;
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Silencer.Contracts
{
    /// <summary>
    /// One button seen on a dialog. ResultCode is null when the action has no mapped result.
    /// </summary>
    internal sealed class SilencerButtonOption
    {
        public string Label { get; set; } = string.Empty;
        public SilencerDialogAction Action { get; set; }
        /// <summary>
        /// SilencerActionMapper gives 1, 2, 5, 6, 7 and 8 for Ok, Cancel, Ignore, Yes, No and
        /// Close; any other action has no code.
        /// </summary>
        public int? ResultCode { get; set; }
        public bool IsVerified { get; set; }
        public bool IsSafeDefaultCandidate { get; set; }
        public string Source { get; set; } = string.Empty;
        public DateTime LastSeenUtc { get; set; }
    }

    /// <summary>
    /// A distinct dialog recorded while listening; Id comes from DialogMessageNormalizer.BuildDiscoveredId.
    /// </summary>
    internal sealed class DiscoveredDialog
    {
        public string Id { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string DialogId { get; set; } = string.Empty;
        public string ArgsType { get; set; } = string.Empty;
        public string NormalizedMessage { get; set; } = string.Empty;
        public string LatestRawMessage { get; set; } = string.Empty;
        public int SeenCount { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public double Confidence { get; set; }
        public bool IsSaved { get; set; }
        public List<SilencerButtonOption> KnownButtons { get; set; } = new List<SilencerButtonOption>();
    }

    /// <summary>
    /// A project-scoped rule; it matches a dialog by args type, dialog id (blank matches any) and
    /// the exact normalized message.
    /// </summary>
    internal sealed class SavedDialogRule
    {
        public string Id { get; set; } = string.Empty;
        public string ProjectKey { get; set; } = string.Empty;
        public string SourceDiscoveredDialogId { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        /// <summary>
        /// A new rule starts disabled, as bool defaults to false; Decide's AutoResolve reason
        /// speaks only of enabled rules.
        /// </summary>
        public bool IsEnabled { get; set; }
        public string DialogId { get; set; } = string.Empty;
        public string ArgsType { get; set; } = string.Empty;
        public string NormalizedMessagePattern { get; set; } = string.Empty;
        public SilencerDialogAction DefaultAction { get; set; }
        /// <summary>
        /// Null when the default action has no result code.
        /// </summary>
        public int? DefaultResultCode { get; set; }
        public List<SilencerButtonOption> KnownButtons { get; set; } = new List<SilencerButtonOption>();
        public int SeenCount { get; set; }
        public int TriggeredCount { get; set; }
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Null until the rule's dialog has been seen.
        /// </summary>
        public DateTime? LastSeenUtc { get; set; }
        /// <summary>
        /// Null until the rule has fired at least once.
        /// </summary>
        public DateTime? LastTriggeredUtc { get; set; }
    }

    /// <summary>
    /// Counts of the choices the user made by hand for one discovered dialog.
    /// </summary>
    internal sealed class ManualDecisionStats
    {
        public int Total { get; set; }
        /// <summary>
        /// Total is stored, not summed from Choices, so the two must be updated together.
        /// </summary>
        public Dictionary<string, int> Choices { get; set; } = new Dictionary<string, int>();
        public string LastChoice { get; set; } = string.Empty;
        public DateTime LastTimestampUtc { get; set; }
        public string LastSessionId { get; set; } = string.Empty;
        public string ArgsType { get; set; } = string.Empty;
        public string DialogId { get; set; } = string.Empty;
        public string RawMessage { get; set; } = string.Empty;
        public string NormalizedMessage { get; set; } = string.Empty;
    }

    internal sealed class ProjectSilencerProfile
    {
        public string ProjectKey { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectPath { get; set; } = string.Empty;
        /// <summary>
        /// A new profile starts disabled.
        /// </summary>
        public bool IsEnabled { get; set; }
        /// <summary>
        /// ProjectSilencerMode is a separate enum from the global SilencerMode.
        /// </summary>
        public ProjectSilencerMode Mode { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    internal sealed class SessionProjectOverride
    {
        public string ProjectKey { get; set; } = string.Empty;
        public ProjectSilencerMode Mode { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    /// <summary>
    /// The whole state in one object: the snapshot handed to the windows, and the shape of the
    /// legacy single-file silencer_state.json. Defaults follow the split settings file.
    /// </summary>
    internal sealed class SilencerState
    {
        /// <summary>
        /// Starts at 1 for an object built in code; a loaded file sets its own value.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public SilencerMode Mode { get; set; } = SilencerMode.Discovery;
        public bool SaveDiscoveredDialogs { get; set; } = true;
        public bool SaveProcessSessions { get; set; } = true;
        public bool ShowRevitOverlayAfterHandledProcess { get; set; } = true;
        /// <summary>
        /// Zero by default, meaning no delay.
        /// </summary>
        public int DelayAfterCaughtDialogSeconds { get; set; }
        public List<ProjectSilencerProfile> ProjectProfiles { get; set; } = new List<ProjectSilencerProfile>();
        public Dictionary<string, SessionProjectOverride> SessionProjectOverrides { get; set; } = new Dictionary<string, SessionProjectOverride>();
        public List<DiscoveredDialog> DiscoveredDialogs { get; set; } = new List<DiscoveredDialog>();
        public List<SavedDialogRule> SavedRules { get; set; } = new List<SavedDialogRule>();
        public Dictionary<string, ManualDecisionStats> ManualDecisions { get; set; } = new Dictionary<string, ManualDecisionStats>();
    }
}
