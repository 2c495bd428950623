using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    /// <summary>
    /// Holds the open history session of the running listener and writes it through
    /// SilencerHistoryRepository after every change. One lock guards all members, because batches
    /// also arrive from the coordinator's timer thread.
    /// </summary>
    internal static class DialogHistoryService
    {
        private static readonly object SyncRoot = new object();
        private static SilencerSessionHistory _current;

        public static string CurrentSessionId
        {
            get
            {
                lock (SyncRoot)
                {
                    return _current?.SessionId ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// A copy of the open session, or null when the listener is not running.
        /// </summary>
        public static SilencerSessionHistory CurrentSession
        {
            get
            {
                lock (SyncRoot)
                {
                    return _current == null ? null : Clone(_current);
                }
            }
        }

        public static void StartNewSession(SilencerMode mode)
        {
            lock (SyncRoot)
            {
                _current = new SilencerSessionHistory
                {
                    SessionId = Guid.NewGuid().ToString("N"),
                    UtcStart = DateTime.Now,
                    Mode = mode
                };
                PersistUnsafe();
            }
        }

        public static void EndSession()
        {
            lock (SyncRoot)
            {
                if (_current == null)
                {
                    return;
                }

                _current.UtcEnd = DateTime.Now;
                PersistUnsafe();
                _current = null;
            }
        }

        /// <summary>
        /// Appends the entry with the next index and returns that index; 0 when no session is open.
        /// </summary>
        public static int RecordDialog(DialogHistoryEntry entry)
        {
            lock (SyncRoot)
            {
                if (_current == null || entry == null)
                {
                    return 0;
                }

                entry.Index = _current.Entries.Count + 1;
                _current.Entries.Add(entry);
                PersistUnsafe();
                return entry.Index;
            }
        }

        public static void UpdateEntry(int index, Action<DialogHistoryEntry> update)
        {
            lock (SyncRoot)
            {
                var entry = _current?.Entries.FirstOrDefault(x => x.Index == index);
                if (entry == null || update == null)
                {
                    return;
                }

                update(entry);
                PersistUnsafe();
            }
        }

        public static void AddAutoAction(AutoActionEntry entry)
        {
            lock (SyncRoot)
            {
                if (_current == null || entry == null)
                {
                    return;
                }

                _current.AutoActions.Add(entry);
                PersistUnsafe();
            }
        }

        public static void AttachBatchToEntry(int index, DialogResolutionBatch batch)
        {
            lock (SyncRoot)
            {
                var entry = _current?.Entries.FirstOrDefault(x => x.Index == index);
                if (entry == null || batch == null)
                {
                    return;
                }

                entry.BatchId = batch.BatchId ?? string.Empty;
                PersistUnsafe();
            }
        }

        /// <summary>
        /// Stores a copy, because the coordinator keeps changing its live batch.
        /// </summary>
        public static void UpsertBatch(DialogResolutionBatch batch)
        {
            lock (SyncRoot)
            {
                if (_current == null || batch == null)
                {
                    return;
                }

                var copy = Clone(batch);
                var existingIndex = _current.Batches.FindIndex(x => string.Equals(x.BatchId, batch.BatchId, StringComparison.Ordinal));
                if (existingIndex >= 0)
                {
                    _current.Batches[existingIndex] = copy;
                }
                else
                {
                    _current.Batches.Add(copy);
                }

                PersistUnsafe();
            }
        }

        /// <summary>
        /// Every change is persisted, so the stored sessions include the open one.
        /// </summary>
        public static IEnumerable<SilencerSessionHistory> GetSessions()
        {
            return SilencerHistoryRepository.Snapshot().Sessions;
        }

        /// <summary>
        /// The repository keeps the object it is given, so it gets a copy of the live session.
        /// </summary>
        private static void PersistUnsafe()
        {
            SilencerHistoryRepository.UpsertCurrentSession(Clone(_current));
        }

        private static T Clone<T>(T value)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }
    }
}
