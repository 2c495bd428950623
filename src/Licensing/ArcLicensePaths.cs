/*
 * Resolves where licensing data lives on disk and moves it out of two older folder layouts. Every
 * path is rebuilt from Environment.GetFolderPath on each call. The current root is under roaming
 * app data, and the legacy roots come back in a fixed order. EnsureInitialized creates the root
 * and logs folders once per process. It then migrates license state, config, update-check state
 * and license.log* files from the legacy roots, and only afterwards deletes the legacy copies that
 * remain. Migration never replaces an existing target, and each failed move or delete is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoRex.Licensing
{
    internal static class ArcLicensePaths
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set only after both folders exist and migration and cleanup have run. If CreateDirectory
        /// throws, the flag stays false and the next call tries again.
        /// </summary>
        private static bool _initialized;

        public static string RootDirectory
        {
            get
            {
                // Nothing is cached. If the lookup returns an empty string, Path.Combine yields a
                // relative path starting at Torvirel.
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(roaming, "Torvirel", "AlnoRex", "EvreNex");
            }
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
                {
                    return;
                }

                // The logs folder must exist before migrated log files land in it. Cleanup must
                // follow migration, so a legacy file is deleted only after it has had its chance
                // to move.
                Directory.CreateDirectory(RootDirectory);
                Directory.CreateDirectory(LogsDirectory);
                TryMigrateLegacyLicenseArtifacts();
                TryCleanupLegacyLicenseArtifacts();
                _initialized = true;
            }
        }

        /// <summary>
        /// Resolves to a .sys subfolder of the same folder as RootDirectory, built directly from
        /// the roaming path. Nothing is created here.
        /// </summary>
        public static string GetAppDataTamperPath()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(roaming, "Torvirel", "AlnoRex", "EvreNex", ".sys", "n0.bin");
        }

        /// <summary>
        /// Same layout as the roaming variant, but under local app data and with n1.bin.
        /// </summary>
        public static string GetLocalAppDataTamperPath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Torvirel", "AlnoRex", "EvreNex", ".sys", "n1.bin");
        }

        public static string GetRuntimeFallbackRoot()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // GetFolderPath returns an empty string when the special folder is unavailable, so
            // local app data is used instead.
            if (string.IsNullOrWhiteSpace(documents))
            {
                documents = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            return Path.Combine(documents, "Torvirel", "AlnoRex", "EvreNex", "runtime");
        }

        public static string[] GetLegacyLicenseRoots()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Order matters for migration. For each file the first legacy root that has it wins.
            // The same file in the second root is then skipped because the target exists, and
            // cleanup deletes it.
            return new[]
            {
                Path.Combine(roaming, "Torvirel", "AlnoRex", "Flow"),
                Path.Combine(roaming, "Torvirel", "AlnoRexFlow")
            };
        }

        /// <summary>
        /// EnsureInitialized neither migrates nor deletes these paths, nor those of the two methods
        /// below.
        /// </summary>
        public static string[] GetLegacyAppDataTamperPaths()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return new[]
            {
                Path.Combine(roaming, "Torvirel", "AlnoRex", "Flow", ".sys", "n0.bin"),
                Path.Combine(roaming, "Torvirel", "AlnoRexFlow", ".sys", "n0.bin")
            };
        }

        public static string[] GetLegacyLocalAppDataTamperPaths()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[]
            {
                Path.Combine(local, "Torvirel", "AlnoRex", "Flow", ".sys", "n1.bin"),
                Path.Combine(local, "Torvirel", "AlnoRexFlow", ".sys", "n1.bin")
            };
        }

        public static string[] GetLegacyRuntimeFallbackRoots()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(documents))
            {
                documents = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            return new[]
            {
                Path.Combine(documents, "Torvirel", "AlnoRex", "Flow", "runtime"),
                Path.Combine(documents, "Torvirel", "AlnoRexFlow", "runtime")
            };
        }

        private static void TryMigrateLegacyLicenseArtifacts()
        {
            string[] legacyRoots = GetLegacyLicenseRoots();
            for (int i = 0; i < legacyRoots.Length; i++)
            {
                string legacyRoot = legacyRoots[i];
                TryMoveFile(Path.Combine(legacyRoot, "license.json"), LicenseStateFile);
                TryMoveFile(Path.Combine(legacyRoot, "license.config.json"), LicenseConfigFile);
                TryMoveFile(Path.Combine(legacyRoot, "update_check_state.json"), UpdateCheckStateFile);

                string legacyLogs = Path.Combine(legacyRoot, "logs");
                if (!Directory.Exists(legacyLogs))
                {
                    continue;
                }

                // Each file keeps its name in LogsDirectory, and a name already present there is
                // skipped. For example, legacy license.log.1 stays behind if logs already holds
                // license.log.1.
                foreach (string path in SafeEnumerateFiles(legacyLogs, "license.log*"))
                {
                    string target = Path.Combine(LogsDirectory, Path.GetFileName(path));
                    TryMoveFile(path, target);
                }
            }
        }

        private static void TryCleanupLegacyLicenseArtifacts()
        {
            string[] legacyRoots = GetLegacyLicenseRoots();
            for (int i = 0; i < legacyRoots.Length; i++)
            {
                string legacyRoot = legacyRoots[i];
                // Anything still here was not moved, because the current file already existed or
                // the move failed, and it is discarded either way.
                TryDeleteFile(Path.Combine(legacyRoot, "license.json"));
                TryDeleteFile(Path.Combine(legacyRoot, "license.config.json"));
                TryDeleteFile(Path.Combine(legacyRoot, "update_check_state.json"));

                string legacyLogsPath = Path.Combine(legacyRoot, "logs");
                foreach (string file in SafeEnumerateFiles(legacyLogsPath, "license.log*"))
                {
                    TryDeleteFile(file);
                }

                // Only the legacy logs folder is removed, and only when it has no files or
                // subfolders left. The legacy root itself is kept.
                TryDeleteEmptyDirectory(legacyLogsPath);
            }
        }

        /// <summary>
        /// Deferred iterator: the existence check and the listing run when enumeration starts.
        /// Files are read into an array first because C# forbids yield return inside a try block
        /// that has a catch clause. The snapshot also lets callers move or delete files while
        /// iterating. A missing folder or a listing error yields nothing.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string directoryPath, string searchPattern)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                yield break;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(directoryPath, searchPattern, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                yield break;
            }

            for (int i = 0; i < files.Length; i++)
            {
                yield return files[i];
            }
        }

        /// <summary>
        /// Does nothing for blank paths, a missing source or an existing target.
        /// </summary>
        private static void TryMoveFile(string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetPath))
            {
                return;
            }

            if (!File.Exists(sourcePath) || File.Exists(targetPath))
            {
                return;
            }

            try
            {
                string targetDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                File.Move(sourcePath, targetPath);
            }
            catch
            {
                // Copy then delete is tried when File.Move fails. Copy does not overwrite, so a
                // target created in the meantime makes it fail and leaves the source. If the copy
                // succeeds but the delete fails, both files remain and cleanup tries the delete
                // again.
                try
                {
                    string targetDirectory = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(targetDirectory))
                    {
                        Directory.CreateDirectory(targetDirectory);
                    }

                    File.Copy(sourcePath, targetPath, false);
                    File.Delete(sourcePath);
                }
                catch
                {
                    // ignore migration failures
                }
            }
        }

        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
                // ignore cleanup failures
            }
        }

        private static void TryDeleteEmptyDirectory(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath) &&
                    Directory.GetFiles(directoryPath).Length == 0 &&
                    Directory.GetDirectories(directoryPath).Length == 0)
                {
                    Directory.Delete(directoryPath, false);
                }
            }
            catch
            {
                // ignore cleanup failures
            }
        }
    }
}
