/*
 * Runs the update check when a window opens and shows the update prompt only for warn or block
 * decisions. The overloads pass data in one direction: an AlnoRexLocale becomes a FlowLocale,
 * which loads a Flow localization and a file suffix, and all of them reach the overload that
 * performs the check. That overload awaits the check, then drops the result if it is null, the
 * window is hidden, or the decision is anything else. Display is handed to the Flow AboutWindow
 * with up-to-date info turned off.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;

namespace AlnoRex.RibbonButtons.Shared.UI
{
    public static class ArcAutoUpdateUiService
    {
        public static async Task CheckAndPromptOnOpenAsync(
            Window owner,
            FlowLocalization localization,
            string helperLanguageCode,
            CancellationToken cancellationToken)
        {
            // The owner is required, and its visibility is checked after the await.
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            // A null localization falls back to English texts here, unlike the Czech fallback used
            // for manual checks.
            var flowLoc = localization ?? FlowLocalization.Load(FlowLocale.English);
            var lang = string.IsNullOrWhiteSpace(helperLanguageCode)
                ? FlowLocaleResolver.ToFileSuffix(flowLoc.LoadedLocale)
                : helperLanguageCode.Trim().ToLowerInvariant();

            var checker = new ArcFlowAutoUpdateCheckService();
            // Resuming on the UI thread keeps the owner's visibility check and the message boxes
            // on the thread that owns the window.
            var result = await checker.CheckIfDueAsync(lang, cancellationToken).ConfigureAwait(true);
            // Cancellation that arrives after the check finishes still stops the method before any
            // prompt.
            cancellationToken.ThrowIfCancellationRequested();

            if (result == null)
                return;

            // A window that was closed or hidden while the check ran gets no prompt.
            if (!owner.IsVisible)
                return;

            var decision = (result.Decision ?? string.Empty).Trim().ToLowerInvariant();
            if (decision != "warn" && decision != "block")
                return;

            Flow.UI.AboutWindow.ShowUpdateCheckResult(owner, flowLoc, result, false, lang);
        }

        public static Task CheckAndPromptOnOpenAsync(
            Window owner,
            AlnoRexLocale locale,
            CancellationToken cancellationToken)
        {
            var flowLocale = ToFlowLocale(locale);
            // Overload resolution picks the FlowLocale overload, which loads texts and the suffix
            // for the converted locale.
            return CheckAndPromptOnOpenAsync(owner, flowLocale, cancellationToken);
        }

        public static Task CheckAndPromptOnOpenAsync(
            Window owner,
            FlowLocale locale,
            CancellationToken cancellationToken)
        {
            var resolved = locale;
            var loc = FlowLocalization.Load(resolved);
            var lang = FlowLocaleResolver.ToFileSuffix(resolved);
            return CheckAndPromptOnOpenAsync(owner, loc, lang, cancellationToken);
        }

        /// <summary>
        /// Russian and English map directly; Czech and any other value map to Czech.
        /// </summary>
        private static FlowLocale ToFlowLocale(AlnoRexLocale locale)
        {
            switch (locale)
            {
                case AlnoRexLocale.Russian:
                    return FlowLocale.Russian;
                case AlnoRexLocale.English:
                    return FlowLocale.English;
                case AlnoRexLocale.Czech:
                default:
                    return FlowLocale.Czech;
            }
        }
    }
}
