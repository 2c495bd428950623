/*
 * Holds two helpers. FlowPaths resolves the Flow data folder and its settings, license,
 * update-check and log paths; on its first initialization it moves or merges an older legacy
 * folder into that folder. Migration happens only inside EnsureInitialized, so paths read before
 * that call may name files that have not yet been moved. TokenizedSearchMatcher splits a query on
 * whitespace and accepts a set of values only when each token occurs, ignoring case, somewhere
 * among them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoRex.Utils
{
    internal static class FlowPaths
    {
        private static readonly object SyncRoot = new object();
        private static bool _initialized;

        public static string RootDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Torvirel",
                    "AlnoRex",
                    "Flow");
            }
        }

        public static string LegacyRootDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Torvirel",
                    "AlnoRexFlow");
            }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(RootDirectory, "flow_settings.json"); }
        }

        public static string LogsDirectory
        {
            get { return Path.Combine(RootDirectory, "logs"); }
        }

        public static string LicenseStateFile
        {
            get { return Path.Combine(RootDirectory, "license.json"); }
        }

        public static string LicenseConfigFile
        {
            get { return Path.Combine(RootDirectory, "license.config.json"); }
        }

        public static string UpdateCheckStateFile
        {
            get { return Path.Combine(RootDirectory, "update_check_state.json"); }
        }

        public static void EnsureInitialized()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                    return;

                Directory.CreateDirectory(RootDirectory);
                // The root is created before migration runs.
                TryMigrateLegacyRoot();
                // Set even when migration failed silently, so it is not retried in this process.
                _initialized = true;
            }
        }

        private static void TryMigrateLegacyRoot()
        {
            // No legacy folder means nothing to migrate.
            if (!Directory.Exists(LegacyRootDirectory))
                return;

            // Keeps a folder from being moved or copied onto itself.
            if (string.Equals(LegacyRootDirectory, RootDirectory, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                // With no new root, the whole legacy tree moves in one step. Otherwise its files
                // are merged in by copying.
                if (!Directory.Exists(RootDirectory))
                {
                    Directory.Move(LegacyRootDirectory, RootDirectory);
                    return;
                }

                CopyDirectoryContents(LegacyRootDirectory, RootDirectory);
            }
            catch
            {
                // Best effort migration.
            }
        }

        /// <summary>
        /// Copies only files, so empty subfolders are not recreated. Files already at the
        /// destination are kept and never overwritten. The source is left in place.
        /// </summary>
        private static void CopyDirectoryContents(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and leading separators, e.g.
                // C:\A\AlnoRexFlow\logs\x.log becomes logs\x.log.
                var relative = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var dest = Path.Combine(destinationDir, relative);
                var dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                if (!File.Exists(dest))
                    File.Copy(file, dest);
            }
        }
    }

    public static class TokenizedSearchMatcher
    {
        public static IReadOnlyList<string> Tokenize(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return Array.Empty<string>();

            // A null separator array splits on any whitespace, so "  red  Box " gives ["red",
            // "Box"].
            return query
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToArray();
        }

        public static bool MatchesAllTokens(string query, params string[] searchableValues)
        {
            return MatchesAllTokens(Tokenize(query), searchableValues);
        }

        /// <summary>
        /// Each token may match a different value, so tokens ["red", "box"] match values ["Red
        /// car", "Toolbox"].
        /// </summary>
        public static bool MatchesAllTokens(IReadOnlyList<string> tokens, IEnumerable<string> searchableValues)
        {
            // An empty query matches everything.
            if (tokens == null || tokens.Count == 0)
                return true;

            // Null and blank values are dropped. With no values left, any real token fails.
            var values = (searchableValues ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();

            if (values.Length == 0)
                return false;

            foreach (var token in tokens)
            {
                // Substring test ignoring case. The first token that matches no value ends the
                // loop with false.
                var matched = values.Any(value => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!matched)
                    return false;
            }

            return true;
        }
    }
}
