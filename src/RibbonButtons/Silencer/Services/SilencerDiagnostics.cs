/*
 * Appends timestamped diagnostic lines to the Silencer error log and hooks process-wide exception
 * events, so unhandled, unobserved and selected first-chance exceptions are recorded. Each public
 * writer and event handler wraps logging in try/catch, so a failed write does not propagate.
 * WriteLine formats each line and appends it to the file under SyncRoot. A flag turns repeated
 * InstallGlobalHooksOnce calls into no-ops.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerDiagnostics
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set only after every handler is attached; if attaching throws, the flag stays false and
        /// a later call tries again.
        /// </summary>
        private static bool _hooksInstalled;

        /// <summary>
        /// Lightweight trace line written to the same log file as errors.
        /// </summary>
        public static void WriteInfo(string context, string message)
        {
            try
            {
                WriteLine("INFO", context, message ?? string.Empty);
            }
            catch
            {
                // Never break host button actions because of diagnostics.
            }
        }

        public static void InstallGlobalHooksOnce()
        {
            lock (SyncRoot)
            {
                if (_hooksInstalled)
                    return;

                try
                {
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
                    TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                    // Application.Current is null when the process has no WPF Application. The
                    // dispatcher hook is then skipped and, because the flag is still set, never
                    // added later.
                    Application app = Application.Current;
                    if (app != null)
                        app.DispatcherUnhandledException += Current_DispatcherUnhandledException;

                    _hooksInstalled = true;
                    WriteLine("INFO", "SilencerDiagnostics.InstallGlobalHooksOnce", "Global exception hooks installed.");
                }
                catch (Exception ex)
                {
                    // WriteException swallows its own write failures, so nothing escapes this
                    // catch.
                    WriteException("SilencerDiagnostics.InstallGlobalHooksOnce", ex);
                }
            }
        }

        public static void WriteException(string context, Exception ex)
        {
            if (ex == null)
                return;

            try
            {
                WriteLine("ERROR", context, ex.ToString());
            }
            catch
            {
                // Never break host button actions because of diagnostics failures.
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject may be something other than an Exception; its ToString is used
                // then, and "(null)" when it is missing.
                string payload = e?.ExceptionObject as Exception != null
                    ? ((Exception)e.ExceptionObject).ToString()
                    : e?.ExceptionObject?.ToString() ?? "(null)";

                WriteLine("FATAL", "AppDomain.UnhandledException", payload + " | IsTerminating=" + (e?.IsTerminating ?? false));
            }
            catch
            {
                // no-op
            }
        }

        private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            try
            {
                Exception ex = e?.Exception;
                if (ex == null)
                    return;

                string stack = ex.StackTrace ?? string.Empty;
                string typeName = ex.GetType().FullName ?? string.Empty;
                // First-chance events fire for every thrown exception, even ones caught later.
                // Only exceptions with a Silencer frame in the stack, or a type name containing
                // either of these substrings, are written.
                bool relevant = stack.IndexOf("AlnoRex.RibbonButtons.Silencer", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("XamlParseException", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("NullReferenceException", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!relevant)
                    return;

                WriteLine("FIRST", "AppDomain.FirstChanceException", ex.ToString());
            }
            catch
            {
                // no-op
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (e?.Exception != null)
                    WriteLine("ERROR", "TaskScheduler.UnobservedTaskException", e.Exception.ToString());
            }
            catch
            {
                // no-op
            }
        }

        private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                if (e?.Exception != null)
                    WriteLine("FATAL", "Application.DispatcherUnhandledException", e.Exception.ToString());
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Throws on path or I/O failure, so each caller wraps it in try/catch.
        /// </summary>
        private static void WriteLine(string level, string context, string payload)
        {
            SilencerPaths.EnsureInitialized();

            string path = SilencerPaths.ErrorLogFile;
            // Produces lines such as "[timestamp] [ERROR] [PID:1234] Ctx: message". A blank level
            // becomes INFO and a blank context becomes unknown-context.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "[{0}] [{1}] [PID:{2}] {3}: {4}{5}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(level) ? "INFO" : level,
                Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(context) ? "unknown-context" : context,
                payload ?? string.Empty,
                Environment.NewLine);

            // Serializes appends from different threads. The lock is re-entrant, so the call from
            // inside InstallGlobalHooksOnce, which already holds it, does not block.
            lock (SyncRoot)
            {
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
    }
}
