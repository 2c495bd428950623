/*
 * Defines where Silencer keeps its files, under one folder in the roaming application data
 * directory. On first use it creates that folder and copies state, history and log files from the
 * older local application data location. The copy log is appended to the runtime log. Other
 * services call EnsureInitialized before touching a file; the history repository does this for its
 * file.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerPaths
    {
        private static readonly object SyncRoot = new object();
        private static bool _initialized;

        /// <summary>
        /// The path is rebuilt on each access, and every file path below derives from it.
        /// </summary>
        public static string RootDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Torvirel",
            "AlnoRex",
            "Silencer");

        public static string StateFile => Path.Combine(RootDirectory, "silencer_state.json");
        public static string SettingsFile => Path.Combine(RootDirectory, "silencer_settings.json");
        public static string ProjectsFile => Path.Combine(RootDirectory, "silencer_projects.json");
        public static string SessionFile => Path.Combine(RootDirectory, "silencer_session.json");
        public static string RulesFile => Path.Combine(RootDirectory, "silencer_rules.json");
        public static string UiSettingsFile => Path.Combine(RootDirectory, "silencer_ui_settings.json");
        public static string HistoryFile => Path.Combine(RootDirectory, "silencer_history.json");
        public static string RuntimeLogFile => Path.Combine(RootDirectory, "silencer.log");
        public static string ErrorLogFile => Path.Combine(RootDirectory, "silencer_errors.log");

        public static void EnsureInitialized()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                // If folder creation or migration throws, _initialized stays false, so the next
                // call tries again.
                Directory.CreateDirectory(RootDirectory);
                var migrationLog = MigrateIfNeeded();
                TryAppendMigrationLog(migrationLog);
                _initialized = true;
            }
        }

        private static string MigrateIfNeeded()
        {
            var sb = new StringBuilder();
            // Only four files are migrated from this older base: state, history, runtime log and
            // the error log, which there sits in a logs subfolder.
            var oldBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoRex", "Silencer");
            TryMigrateFile(Path.Combine(oldBase, "silencer_state.json"), StateFile, sb);
            TryMigrateFile(Path.Combine(oldBase, "silencer_history.json"), HistoryFile, sb);
            TryMigrateFile(Path.Combine(oldBase, "silencer.log"), RuntimeLogFile, sb);
            TryMigrateFile(Path.Combine(oldBase, "logs", "silencer_errors.log"), ErrorLogFile, sb);
            return sb.ToString();
        }

        private static void TryMigrateFile(string oldPath, string newPath, StringBuilder sb)
        {
            try
            {
                // A missing old file is skipped silently and adds nothing to the log.
                if (!File.Exists(oldPath))
                {
                    return;
                }

                if (!File.Exists(newPath))
                {
                    // When the new file does not exist yet, the old one is copied. The old file is
                    // left in place.
                    File.Copy(oldPath, newPath, overwrite: false);
                    sb.AppendLine("migrate copy: " + oldPath + " => " + newPath);
                    return;
                }

                var oldTime = File.GetLastWriteTimeUtc(oldPath);
                var newTime = File.GetLastWriteTimeUtc(newPath);
                // When both exist, the old copy wins only if its last write time is later. Old
                // written 10:05 UTC and new at 10:00 means replace; equal times mean keep the new
                // one.
                if (oldTime > newTime)
                {
                    File.Copy(oldPath, newPath, overwrite: true);
                    sb.AppendLine("migrate replace(newer old): " + oldPath + " => " + newPath);
                }
            }
            catch
            {
                // A failure on one file is logged, and the remaining files are still tried.
                sb.AppendLine("migrate failed: " + oldPath + " => " + newPath);
            }
        }

        private static void TryAppendMigrationLog(string migrationLog)
        {
            try
            {
                // An empty log means nothing was migrated, so no header line is written.
                if (string.IsNullOrWhiteSpace(migrationLog))
                {
                    return;
                }

                // The timestamp uses local time in the invariant culture, for example 2000-01-01
                // 13:45:07.123.
                File.AppendAllText(RuntimeLogFile,
                    "[Paths] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + Environment.NewLine +
                    migrationLog + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
