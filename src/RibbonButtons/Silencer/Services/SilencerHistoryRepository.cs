/*
 * Keeps a history of up to ten process sessions in a JSON file and serves deep copies of it. All
 * access to the single in-memory store goes through SyncRoot. The store is loaded lazily from disk
 * on first use, and a missing file is created empty. Each upsert replaces or adds a session by id,
 * trims the list and rewrites the whole file. Mode values are written through the custom
 * converter, so the file stays readable by SilencerModeJsonConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.UI;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerHistoryRepository
    {
        /// <summary>
        /// Guards _store and _loaded; every method with the Unsafe suffix is only called while this
        /// lock is held.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The custom converter is listed ahead of the generic string enum converter, so it handles
        /// SilencerMode and the generic one handles every other enum.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new SilencerModeJsonConverter(),
                new System.Text.Json.Serialization.JsonStringEnumConverter()
            }
        };

        private static SilencerHistoryStore _store;
        /// <summary>
        /// Set once the file has been read or created, so later calls skip the disk.
        /// </summary>
        private static bool _loaded;

        public static string GetHistoryFilePath()
        {
            // Initialising the paths first copies in any history file from the older location
            // before it is read here.
            SilencerPaths.EnsureInitialized();
            return SilencerPaths.HistoryFile;
        }

        public static SilencerHistoryStore Snapshot()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // The store is copied by a serialize and deserialize round trip, so callers get
                // their own objects and can't change the cached store or its list outside the
                // lock.
                var json = System.Text.Json.JsonSerializer.Serialize(_store, JsonOptions);
                return System.Text.Json.JsonSerializer.Deserialize<SilencerHistoryStore>(json, JsonOptions) ?? new SilencerHistoryStore();
            }
        }

        public static void UpsertCurrentSession(SilencerSessionHistory session)
        {
            // Sessions without an id are ignored, because the id is the only key used to match
            // existing entries.
            if (session == null || string.IsNullOrWhiteSpace(session.SessionId))
            {
                return;
            }

            // When saving process sessions is turned off, nothing is loaded or written.
            if (!SilencerStateStore.GetSaveProcessSessions())
            {
                return;
            }

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // Ids match by exact, case-sensitive comparison.
                var existingIndex = _store.Sessions.FindIndex(x => string.Equals(x.SessionId, session.SessionId, StringComparison.Ordinal));
                if (existingIndex >= 0)
                {
                    _store.Sessions[existingIndex] = session;
                }
                else
                {
                    _store.Sessions.Add(session);
                }

                // Keeps the ten newest sessions by UtcStart and stores them oldest first. With ten
                // stored and a newer eleventh added, the oldest is dropped. A new session older
                // than all ten kept ones is dropped at once.
                _store.Sessions = _store.Sessions
                    .OrderByDescending(x => x.UtcStart)
                    .Take(10)
                    .OrderBy(x => x.UtcStart)
                    .ToList();

                SaveUnsafe();
            }
        }

        private static void EnsureLoadedUnsafe()
        {
            if (_loaded && _store != null)
            {
                return;
            }

            var path = GetHistoryFilePath();
            // Creates the folder before the first read or write, in case initialisation left it
            // absent.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);

            if (!File.Exists(path))
            {
                _store = new SilencerHistoryStore();
                _loaded = true;
                // Writes the empty store right away, so the file exists after the first load.
                SaveUnsafe();
                return;
            }

            try
            {
                var json = File.ReadAllText(path);
                _store = System.Text.Json.JsonSerializer.Deserialize<SilencerHistoryStore>(json, JsonOptions) ?? new SilencerHistoryStore();
                // A file whose JSON has no sessions list gets an empty list, so FindIndex and Add
                // can run.
                _store.Sessions = _store.Sessions ?? new List<SilencerSessionHistory>();
            }
            catch
            {
                // Unreadable or malformed JSON yields an empty store in memory. The file on disk
                // stays as it was until the next save overwrites it.
                _store = new SilencerHistoryStore();
            }

            _loaded = true;
        }

        private static void SaveUnsafe()
        {
            var path = GetHistoryFilePath();
            // The full JSON is written to a side file first, then moved over the real path, so a
            // failed write leaves the old file in place.
            var tempPath = path + ".tmp";
            var json = System.Text.Json.JsonSerializer.Serialize(_store, JsonOptions);
            File.WriteAllText(tempPath, json);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tempPath, path);
        }
    }
}
