using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlnoRex.Utils
{
    /// <summary>
    /// Flow's log: timestamped lines appended to a daily file in FlowPaths.LogsDirectory, the latest
    /// entries kept in memory for the feedback report. Thread-safe; never throws.
    /// </summary>
    public static class ArcLogger
    {
        private const int MaxBufferedEntries = 1000;
        private static readonly object SyncRoot = new object();
        private static readonly Queue<string> RecentEntries = new Queue<string>();

        public static void Action(string message) => Write("ACTION", message, null);

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warn(string message) => Write("WARN", message, null);

        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        public static string GetLogFilePath()
        {
            return Path.Combine(FlowPaths.LogsDirectory, "flow_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        }

        /// <summary>
        /// The last <paramref name="lastEntries"/> lines written in this session, oldest first.
        /// </summary>
        public static string GetDump(int lastEntries)
        {
            lock (SyncRoot)
            {
                var skip = Math.Max(0, RecentEntries.Count - Math.Max(0, lastEntries));
                var lines = new List<string>(RecentEntries);
                return string.Join(Environment.NewLine, lines.GetRange(skip, lines.Count - skip));
            }
        }

        /// <summary>A log line as both logs write it: timestamp, level, message and the exception.</summary>
        internal static string FormatLine(string level, string message, Exception ex)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + (message ?? string.Empty);
            return ex != null ? line + Environment.NewLine + ex : line;
        }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                var line = FormatLine(level, message, ex);
                lock (SyncRoot)
                {
                    RecentEntries.Enqueue(line);
                    while (RecentEntries.Count > MaxBufferedEntries)
                        RecentEntries.Dequeue();

                    var path = GetLogFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
