/*
 * Routes F1 presses in WPF windows to a help page opened in the default browser. Attach creates
 * one WindowHelpBinding per window and keeps it in a weak table. The binding listens for F1 in two
 * ways: through PreviewKeyDown, and through a Win32 message hook added once the window has a
 * handle. A press asks the resolver client for a URL built from the dialog id, UI path and locale,
 * then forces a lang query parameter onto it. If resolving or launching fails, the main help page
 * is tried next, and then a warning box is shown; the public URL helpers work without any window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace AlnoRex.Licensing
{
    internal static class ArcDialogHelpRouter
    {
        /// <summary>
        /// Win32 message ids inspected by WndProc; only F1 key messages and WM_HELP are acted on.
        /// </summary>
        private const int WmHelp = 0x0053;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        private const string AlnoRexMainKbUrl = "https://kb.alnorex.example/alnorex-main-f1.html";

        /// <summary>
        /// Virtual-key code of F1, compared against the wParam of key messages.
        /// </summary>
        private static readonly nint VkF1 = new nint(0x70);
        /// <summary>
        /// Maps each window to its binding, held weakly so an entry does not keep a window alive;
        /// it also makes Attach run once per window.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, WindowHelpBinding> Bindings =
            new ConditionalWeakTable<Window, WindowHelpBinding>();

        /// <summary>
        /// Null windows are ignored, and a second call for the same window returns early, so its
        /// locale provider, dialog id and path are never replaced. The message hook is added only
        /// if this runs before the window raises SourceInitialized; PreviewKeyDown handling works
        /// either way.
        /// </summary>
        public static void Attach(Window window, Func<string> localeProvider, string dialogId = null, string uiPath = null)
        {
            if (window == null)
            {
                return;
            }

            if (Bindings.TryGetValue(window, out _))
            {
                return;
            }

            var binding = new WindowHelpBinding(window, localeProvider, dialogId, uiPath);
            Bindings.Add(window, binding);
            binding.Attach();
        }

        /// <summary>
        /// Never throws on a bad URL: blank input or any failure while rewriting gives the main
        /// help page. For example, a null URL with locale "EN" yields the main page with lang=en.
        /// </summary>
        public static string AppendLangQuery(string url, string locale)
        {
            var normalized = NormalizeLocale(locale);
            if (string.IsNullOrWhiteSpace(url))
            {
                return BuildMainFallbackUrl(normalized);
            }

            try
            {
                return AppendLangQueryCore(url, normalized);
            }
            catch
            {
                return BuildMainFallbackUrl(normalized);
            }
        }

        /// <summary>
        /// The locale is normalized again inside the core helper, so raw input is accepted.
        /// </summary>
        public static string BuildMainFallbackUrl(string locale)
        {
            return AppendLangQueryCore(AlnoRexMainKbUrl, locale);
        }

        /// <summary>
        /// A relative or malformed url makes the Uri constructor throw; the catch then builds the
        /// main page plus lang by plain concatenation, so this path cannot fail a second time.
        /// </summary>
        private static string AppendLangQueryCore(string url, string locale)
        {
            var normalizedLocale = NormalizeLocale(locale);
            try
            {
                var uri = new Uri(url, UriKind.Absolute);
                var query = UpsertQueryParameter(uri.Query, "lang", normalizedLocale);

                var builder = new UriBuilder(uri)
                {
                    Query = query
                };
                return builder.Uri.ToString();
            }
            catch
            {
                return "https://kb.alnorex.example/alnorex-main-f1.html?lang=" + normalizedLocale;
            }
        }

        /// <summary>
        /// Rebuilds the query with key set exactly once, at the end. Existing pairs are decoded,
        /// every pair whose key matches case-insensitively is dropped, and the rest are re-escaped
        /// in their original order; a bare name gets an empty value. Example:
        /// "?a=1&amp;LANG=ru&amp;b" with lang=cs becomes "a=1&amp;b=&amp;lang=cs".
        /// </summary>
        private static string UpsertQueryParameter(string query, string key, string value)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            var trimmed = (query ?? string.Empty).Trim();
            if (trimmed.StartsWith("?", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(1);
            }

            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                foreach (var raw in trimmed.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var separator = raw.IndexOf('=');
                    var k = separator >= 0 ? raw.Substring(0, separator) : raw;
                    var v = separator >= 0 ? raw.Substring(separator + 1) : string.Empty;
                    var decodedKey = Uri.UnescapeDataString(k ?? string.Empty);
                    if (!string.Equals(decodedKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        pairs.Add(new KeyValuePair<string, string>(decodedKey, Uri.UnescapeDataString(v ?? string.Empty)));
                    }
                }
            }

            pairs.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
            return string.Join("&", pairs.Select(p =>
                Uri.EscapeDataString(p.Key ?? string.Empty) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        /// <summary>
        /// Restricts the result to ru, en or cs. The given value wins if, trimmed and lowercased,
        /// it is one of these; otherwise the thread's UI culture language is used, otherwise cs.
        /// Example: " Ru " gives ru, while "de" under a German UI gives cs.
        /// </summary>
        private static string NormalizeLocale(string locale)
        {
            var normalized = (locale ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "ru" || normalized == "en" || normalized == "cs")
            {
                return normalized;
            }

            var uiLocale = (Thread.CurrentThread.CurrentUICulture?.TwoLetterISOLanguageName ?? string.Empty).ToLowerInvariant();
            if (uiLocale == "ru" || uiLocale == "en" || uiLocale == "cs")
            {
                return uiLocale;
            }

            return "cs";
        }

        /// <summary>
        /// Per-window state: the event handlers, the native hook and a guard against overlapping
        /// lookups.
        /// </summary>
        private sealed class WindowHelpBinding
        {
            private readonly Window _window;
            private readonly Func<string> _localeProvider;
            private readonly string _dialogId;
            private readonly string _uiPath;
            private readonly ArcKbResolverClient _resolverClient;
            /// <summary>
            /// Set when the window gets a handle and cleared on close, so the hook is removed once.
            /// </summary>
            private HwndSource _hwndSource;
            /// <summary>
            /// True from the press that starts a lookup until its task has finished; read and
            /// written on the dispatcher thread.
            /// </summary>
            private bool _inFlight;

            /// <summary>
            /// A blank dialog id falls back to the window's type name, and a blank UI path to the
            /// owner chain. The config is loaded once here and reused for every press.
            /// </summary>
            public WindowHelpBinding(Window window, Func<string> localeProvider, string dialogId, string uiPath)
            {
                _window = window;
                _localeProvider = localeProvider;
                _dialogId = string.IsNullOrWhiteSpace(dialogId) ? window.GetType().Name : dialogId.Trim();
                _uiPath = string.IsNullOrWhiteSpace(uiPath) ? BuildUiPath(window) : uiPath.Trim();
                _resolverClient = new ArcKbResolverClient(ArcLicenseConfig.Load(), default);
            }

            public void Attach()
            {
                _window.SourceInitialized += OnSourceInitialized;
                _window.PreviewKeyDown += OnPreviewKeyDown;
                _window.Closed += OnClosed;
            }

            /// <summary>
            /// A source that is not an HwndSource leaves _hwndSource null, and then only key events
            /// serve F1.
            /// </summary>
            private void OnSourceInitialized(object sender, EventArgs e)
            {
                _hwndSource = PresentationSource.FromVisual(_window) as HwndSource;
                _hwndSource?.AddHook(WndProc);
            }

            /// <summary>
            /// Marking F1 handled stops WPF routing here before the lookup starts.
            /// </summary>
            private void OnPreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.F1)
                {
                    return;
                }

                e.Handled = true;
                TriggerHelp();
            }

            /// <summary>
            /// Undoes what Attach and OnSourceInitialized set up, so the closed window's events no
            /// longer reach this binding.
            /// </summary>
            private void OnClosed(object sender, EventArgs e)
            {
                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(WndProc);
                    _hwndSource = null;
                }

                _window.SourceInitialized -= OnSourceInitialized;
                _window.PreviewKeyDown -= OnPreviewKeyDown;
                _window.Closed -= OnClosed;
            }

            /// <summary>
            /// Catches F1 at the Win32 level, including as a system key (for example with Alt
            /// held). Key-down starts help, while key-up and WM_HELP are only swallowed. Returning
            /// 1 with handled set ends processing of that message; all other messages pass with
            /// handled untouched.
            /// </summary>
            private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
            {
                if ((msg == WmKeyDown || msg == WmSysKeyDown) && wParam == VkF1)
                {
                    handled = true;
                    TriggerHelp();
                    return new IntPtr(1);
                }

                if ((msg == WmKeyUp || msg == WmSysKeyUp) && wParam == VkF1)
                {
                    handled = true;
                    return new IntPtr(1);
                }

                if (msg == WmHelp)
                {
                    handled = true;
                    return new IntPtr(1);
                }

                return IntPtr.Zero;
            }

            /// <summary>
            /// At most one lookup runs at a time. If the hook and the key event both see one press,
            /// the flag set synchronously here keeps it to a single lookup.
            /// </summary>
            private void TriggerHelp()
            {
                if (_inFlight)
                {
                    return;
                }

                _inFlight = true;
                // ContinueWith runs whether the task succeeds, faults or is cancelled, and posts
                // the reset to the dispatcher so the flag is cleared on the thread that reads it.
                _ = OpenHelpAsync().ContinueWith(_ =>
                {
                    _window.Dispatcher.BeginInvoke(new Action(() => { _inFlight = false; }));
                });
            }

            /// <summary>
            /// The resolved URL with lang is the target, or the main page if resolving throws. If
            /// launching the target fails, the main page is tried once unless it was already the
            /// target. The warning appears only when a different target and then the main page both
            /// fail; a failed main-page target returns silently.
            /// </summary>
            private async Task OpenHelpAsync()
            {
                var locale = NormalizeLocale(_localeProvider?.Invoke());
                string target;
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the message box
                    // owned by the window is shown on the UI thread.
                    var resolved = await _resolverClient.ResolveHelpUrlAsync(_dialogId, _uiPath, locale, CancellationToken.None)
                        .ConfigureAwait(true);
                    target = AppendLangQuery(resolved, locale);
                }
                catch
                {
                    target = BuildMainFallbackUrl(locale);
                }

                if (TryOpen(target))
                {
                    return;
                }

                var main = BuildMainFallbackUrl(locale);
                if (!string.Equals(target, main, StringComparison.OrdinalIgnoreCase))
                {
                    if (TryOpen(main))
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                MessageBox.Show(_window,
                    "Nepodařilo se otevřít nápovědu: " + target,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            /// <summary>
            /// The shell opens the URL with its registered handler; any exception becomes false so
            /// the caller can fall back.
            /// </summary>
            private static bool TryOpen(string url)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Names run from the outermost owner down to this window, e.g. DialogB owned by
            /// DialogA owned by MainWindow gives "MainWindow/DialogA/DialogB".
            /// </summary>
            private static string BuildUiPath(Window window)
            {
                if (window == null)
                {
                    return string.Empty;
                }

                var segments = new List<string>();
                Window current = window;
                while (current != null)
                {
                    segments.Insert(0, current.GetType().Name);
                    current = current.Owner;
                }

                return string.Join("/", segments);
            }
        }
    }
}
