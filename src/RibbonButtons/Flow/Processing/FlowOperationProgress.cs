/*
 * Immutable snapshot of one progress step for an export or import, passed to UI listeners. It
 * carries a localization key with fallback text, counters, a detail string, and flags for
 * indeterminate and final states.
 */
namespace AlnoRex.RibbonButtons.Flow.Processing
{
    public sealed class FlowOperationProgress
    {
        public FlowOperationProgress(
            FlowOperationKind operation,
            string messageKey,
            string fallbackMessage,
            int current = 0,
            int total = 0,
            string detail = null,
            bool isIndeterminate = false,
            bool isTerminal = false)
        {
            Operation = operation;
            MessageKey = messageKey;
            FallbackMessage = fallbackMessage;
            Current = current;
            Total = total;
            Detail = detail;
            IsIndeterminate = isIndeterminate;
            IsTerminal = isTerminal;
        }

        public FlowOperationKind Operation { get; }
        /// <summary>
        /// Callers' fallback texts use {0}, {1} and {2} as placeholders for Current, Total and
        /// Detail.
        /// </summary>
        public string MessageKey { get; }
        public string FallbackMessage { get; }
        public int Current { get; }
        public int Total { get; }
        public string Detail { get; }
        public bool IsIndeterminate { get; }
        /// <summary>
        /// True on the last report of a run (completed, failed, cancelled or no data).
        /// </summary>
        public bool IsTerminal { get; }
    }
}
