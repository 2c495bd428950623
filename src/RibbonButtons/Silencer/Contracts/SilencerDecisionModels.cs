using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Silencer.Contracts
{
    /// <summary>
    /// Who the active project is. Only an identity with a hash is reliable enough for an
    /// automatic answer.
    /// </summary>
    internal sealed class SilencerProjectIdentity
    {
        public string DisplayName { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string CentralModelPath { get; set; } = string.Empty;
        public string DocumentTitle { get; set; } = string.Empty;
        public string ProjectGuidOrHash { get; set; } = string.Empty;

        /// <summary>
        /// A hash of only spaces counts as none, so such an identity is never reliable.
        /// </summary>
        public bool IsReliable => !string.IsNullOrWhiteSpace(ProjectGuidOrHash);
    }

    internal sealed class DialogCapture
    {
        public string DialogId { get; set; } = string.Empty;
        public string ArgsType { get; set; } = string.Empty;
        public string RawMessage { get; set; } = string.Empty;
        public string NormalizedMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of SilencerDecisionService.Decide. Only AutoResolve carries a rule and a result code.
    /// </summary>
    internal sealed class SilencerDecision
    {
        private SilencerDecision(bool shouldAutoResolve, string reason, SavedDialogRule matchedRule, int? overrideResult)
        {
            ShouldAutoResolve = shouldAutoResolve;
            // Reason is never null, so it can be logged or shown without a check.
            Reason = reason ?? string.Empty;
            MatchedRule = matchedRule;
            OverrideResult = overrideResult;
        }

        public bool ShouldAutoResolve { get; }
        public string Reason { get; }
        public SavedDialogRule MatchedRule { get; }
        public int? OverrideResult { get; }

        public static SilencerDecision Ignore(string reason)
        {
            return new SilencerDecision(false, reason, null, null);
        }

        /// <summary>
        /// Builds the same values as Ignore; only the reason text tells the two apart.
        /// </summary>
        public static SilencerDecision ListenOnly(string reason)
        {
            return new SilencerDecision(false, reason, null, null);
        }

        public static SilencerDecision AutoResolve(SavedDialogRule rule, int resultCode)
        {
            // The reason text is fixed. The rule and code are stored as given, with no null check
            // on the rule and no check of the code against SilencerActionMapper.
            return new SilencerDecision(true, "Matched enabled project rule.", rule, resultCode);
        }
    }

    /// <summary>
    /// One line of silencer.log.
    /// </summary>
    internal sealed record SilencerDialogEventRecord(
        SilencerMode Mode,
        string DialogId,
        string ArgsType,
        string RawMessage,
        string NormalizedMessage,
        string DiscoveredId,
        string MatchedSavedRuleId,
        SilencerDialogAction ResolvedTheoreticalAction,
        int? WouldOverrideResultCode,
        SilencerDialogAction ActualAction,
        string OverrideResultStatus,
        int? OverrideResultCode,
        IReadOnlyList<SilencerButtonOption> KnownButtons);
}
