/*
 * Keeps one shared settings object, read from the JSON file on first access under a lock and
 * cached for the rest of the process. Each property is nullable, so a key absent from the file
 * stays null and callers supply their own defaults. Save writes the whole object back; both
 * loading and saving log their failures and swallow them.
 */
using System;
using System.IO;
using System.Text.Json;
using AlnoRex.RibbonButtons.Flow.Settings;

namespace AlnoRex.Utils
{
    /// <summary>
    /// Flow's per-user settings, stored as JSON in FlowPaths.SettingsFile. Loaded once; a missing or
    /// unreadable file leaves every value null, so FlowSettingsStore's defaults apply.
    /// </summary>
    public sealed class FlowSettings
    {
        private static readonly object SyncRoot = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private static FlowSettings _instance;

        public static FlowSettings Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    // Only the first access reads the file; later changes to the file are not seen
                    // until the process restarts.
                    return _instance ??= Load();
                }
            }
        }

        public string Language { get; set; }
        public string ElementSortMode { get; set; }
        public string ScheduleSortMode { get; set; }
        public string ThemeMode { get; set; }
        public string DefaultSaveDirectory { get; set; }
        public string LastUsedFolder { get; set; }
        public int? MinCommentRowsForFlush { get; set; }
        public bool? UseExperimentalTypeExportPipeline { get; set; }
        public bool? UseExperimentalDirectInstanceExport { get; set; }
        public FormattedExportStyleSettings FormattedExportStyleSettings { get; set; }

        public void Save()
        {
            // Shares the lock with Instance, so two Save calls never write the file at once;
            // property setters are not locked.
            lock (SyncRoot)
            {
                try
                {
                    FlowPaths.EnsureInitialized();
                    Directory.CreateDirectory(FlowPaths.RootDirectory);
                    // Serializes every public property and replaces the whole file.
                    File.WriteAllText(FlowPaths.SettingsFile, JsonSerializer.Serialize(this, JsonOptions));
                }
                catch (Exception ex)
                {
                    // The caller is not told; the in-memory values stay as they were.
                    ArcLogger.Error("Flow settings save failed.", ex);
                }
            }
        }

        private static FlowSettings Load()
        {
            try
            {
                FlowPaths.EnsureInitialized();
                if (File.Exists(FlowPaths.SettingsFile))
                {
                    // A file holding the JSON literal null deserializes to null, hence the
                    // fallback; malformed JSON throws and is caught below.
                    return JsonSerializer.Deserialize<FlowSettings>(File.ReadAllText(FlowPaths.SettingsFile), JsonOptions)
                           ?? new FlowSettings();
                }
            }
            catch (Exception ex)
            {
                // The cached object then holds only nulls, and a later Save writes those over the
                // unreadable file.
                ArcLogger.Error("Flow settings load failed. Using defaults.", ex);
            }

            // A missing file gives defaults without logging anything.
            return new FlowSettings();
        }
    }
}
