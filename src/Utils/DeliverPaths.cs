/*
 * Builds the folder paths for the Deliver area under the user's roaming application data folder,
 * with subfolders for logs, snapshots and two kinds of debug dumps, and creates them on demand.
 * Each property recomputes its path on every read. EnsureInitialized creates every folder under a
 * lock and marks success in a static flag, so later calls do nothing.
 */
using System;
using System.IO;

namespace AlnoRex.Utils
{
    internal static class DeliverPaths
    {
        /// <summary>
        /// Lock object that keeps concurrent first calls from racing on _initialized.
        /// </summary>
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
                    "Deliver");
            }
        }

        public static string LogsDirectory
        {
            get { return Path.Combine(RootDirectory, "Logs"); }
        }

        public static string SnapshotsDirectory
        {
            get { return Path.Combine(RootDirectory, "Snapshots"); }
        }

        public static string DebugDumpsDirectory
        {
            get { return Path.Combine(RootDirectory, "DebugDumps"); }
        }

        public static string SnapshotOperationDumpsDirectory
        {
            // Nested one level below DebugDumpsDirectory, giving ...\Deliver\DebugDumps\Snapshots.
            get { return Path.Combine(DebugDumpsDirectory, "Snapshots"); }
        }

        public static string ComparisonDebugDumpsDirectory
        {
            get { return Path.Combine(DebugDumpsDirectory, "Comparisons"); }
        }

        public static void EnsureInitialized()
        {
            // If any CreateDirectory call throws, _initialized stays false and the next call
            // retries the whole sequence.
            lock (SyncRoot)
            {
                if (_initialized)
                    return;

                // Parents come before children here, though CreateDirectory also creates any
                // missing parent folders itself.
                Directory.CreateDirectory(RootDirectory);
                Directory.CreateDirectory(LogsDirectory);
                Directory.CreateDirectory(SnapshotsDirectory);
                Directory.CreateDirectory(DebugDumpsDirectory);
                Directory.CreateDirectory(SnapshotOperationDumpsDirectory);
                Directory.CreateDirectory(ComparisonDebugDumpsDirectory);
                _initialized = true;
            }
        }
    }
}
