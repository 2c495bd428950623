using System;
using System.IO;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Licensing log: timestamped lines appended to license.log in the EvreNex logs folder.
    /// Thread-safe; never throws.
    /// </summary>
    internal static class ArcLicenseLogger
    {
        private static readonly object SyncRoot = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            try
            {
                var line = AlnoRex.Utils.ArcLogger.FormatLine(level, message, null);
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(ArcLicensePaths.LogsDirectory);
                    File.AppendAllText(Path.Combine(ArcLicensePaths.LogsDirectory, "license.log"), line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
