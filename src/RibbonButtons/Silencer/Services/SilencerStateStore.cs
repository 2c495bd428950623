/*
 * Keeps the silencer's state in four JSON files and serves it through static methods: global
 * settings, project profiles with per-project rule buckets, per-project session overrides, and
 * discovered dialogs with manual-decision tallies. Apart from GetStateFilePath, the public methods
 * do their work under one shared lock. They call EnsureLoadedUnsafe first, change the cached
 * objects in memory, then rewrite only the files whose data they touched. Methods that return
 * stored objects return JSON round-trip copies, so callers cannot change the cache through them.
 * On the first load, an older combined state file is migrated only when none of the four files
 * exist yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerStateStore
    {
        /// <summary>
        /// One lock guards all the static fields below. Every method whose name ends in Unsafe
        /// assumes its caller already holds this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// These options are shared by file writes, file reads and the JSON round-trip clones, so
        /// stored files and copies go through the same converters.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        static SilencerStateStore()
        {
            // System.Text.Json uses the first converter in the list that can handle a type. Adding
            // the SilencerMode converter before the general enum-as-string converter lets it take
            // SilencerMode values.
            JsonOptions.Converters.Add(new SilencerModeJsonConverter());
            JsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        /// <summary>
        /// Set only after all four files have loaded, been normalized and been saved. If loading
        /// throws, the flag stays false and the next call tries again.
        /// </summary>
        private static bool _isLoaded;
        private static SilencerSettingsData _settings;
        private static SilencerProjectsData _projects;
        private static SilencerSessionData _session;
        private static SilencerRulesData _rules;


        /// <summary>
        /// Returns the path of the rules file, after making sure the path holder is initialized.
        /// </summary>
        public static string GetStateFilePath()
        {
            SilencerPaths.EnsureInitialized();
            return SilencerPaths.RulesFile;
        }

        public static SilencerState GetSnapshot()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // The snapshot reports schema 2 and fixed runtime-option values, whatever the
                // settings file holds. SavedRules flattens every project's rule bucket into one
                // list, in bucket order.
                return new SilencerState
                {
                    SchemaVersion = 2,
                    Mode = _settings.Mode,
                    SaveDiscoveredDialogs = true,
                    SaveProcessSessions = true,
                    ShowRevitOverlayAfterHandledProcess = true,
                    DelayAfterCaughtDialogSeconds = 0,
                    ProjectProfiles = CloneList(_projects.ProjectProfiles),
                    SessionProjectOverrides = CloneMap(_session.SessionProjectOverrides),
                    DiscoveredDialogs = CloneList(_rules.DiscoveredDialogs),
                    SavedRules = CloneList(GetAllProjectRulesUnsafe()),
                    ManualDecisions = CloneMap(_rules.ManualDecisions)
                };
            }
        }


        public static SilencerMode GetMode()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                return _settings.Mode;
            }
        }

        public static bool IsProjectProfileEnabled(string projectKey)
        {
            // A blank key is treated as not enabled without taking the lock. A key with no stored
            // profile also returns false.
            if (string.IsNullOrWhiteSpace(projectKey)) return false;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var profile = GetProjectProfileUnsafe(projectKey);
                return profile != null && profile.IsEnabled;
            }
        }

        /// <summary>
        /// Loads the state like the other getters, but the value returned is a constant.
        /// </summary>
        public static bool GetSaveDiscoveredDialogs()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                return true;
            }
        }

        public static bool GetSaveProcessSessions()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                return true;
            }
        }

        public static bool GetShowRevitOverlayAfterHandledProcess()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                return true;
            }
        }

        public static int GetDelayAfterCaughtDialogSeconds()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                return 0;
            }
        }


        public static ManualDecisionStats GetManualDecisionStats(string signature)
        {
            // Returns null for a blank signature or one with no entry. The found entry is
            // round-tripped through JSON, so changing the result does not touch the cached tally.
            if (string.IsNullOrWhiteSpace(signature)) return null;
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                if (!_rules.ManualDecisions.TryGetValue(signature, out var entry)) return null;

                // defensive copy
                var json = JsonSerializer.Serialize(entry, JsonOptions);
                return JsonSerializer.Deserialize<ManualDecisionStats>(json, JsonOptions);
            }
        }

        /// <summary>
        /// Adds one vote for choice under signature. For example, choices OK, OK, Cancel leave
        /// Total 3 and Choices {OK: 2, Cancel: 1}. The Last* fields and meta fields always reflect
        /// the latest call.
        /// </summary>
        public static void RecordManualDecision(
            string signature,
            string choice,
            string dialogId,
            string argsType,
            string rawMessage,
            string normalizedMessage,
            string sessionId,
            DateTime utcNow)
        {
            // Both the signature and the choice are required. Without either, nothing is counted
            // or saved.
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(choice)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                // A stored null entry is handled like a missing one and replaced with a fresh
                // tally.
                if (!_rules.ManualDecisions.TryGetValue(signature, out var entry) || entry == null)
                {
                    entry = new ManualDecisionStats();
                    _rules.ManualDecisions[signature] = entry;
                }

                entry.Total += 1;
                // The key is seeded at zero first, so the increment below does not throw on a new
                // choice.
                if (!entry.Choices.ContainsKey(choice)) entry.Choices[choice] = 0;
                entry.Choices[choice] += 1;

                entry.LastChoice = choice;
                entry.LastTimestampUtc = utcNow;
                // Null inputs are stored as empty strings, so the saved JSON never drops these
                // fields.
                entry.LastSessionId = sessionId ?? string.Empty;

                entry.ArgsType = argsType ?? string.Empty;
                entry.DialogId = dialogId ?? string.Empty;           // optional meta
                entry.RawMessage = rawMessage ?? string.Empty;       // optional meta for debug/snapshot
                entry.NormalizedMessage = normalizedMessage ?? string.Empty; // optional meta

                // Only the rules file is rewritten, because manual decisions live there.
                SaveRulesUnsafe();
            }
        }





        public static void SetMode(SilencerMode mode)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // Skips the settings write when the mode is unchanged.
                if (_settings.Mode == mode) return;

                _settings.Mode = mode;
                SaveSettingsUnsafe();
            }
        }

        public static void SetRuntimeOptions(
            bool saveDiscoveredDialogs,
            bool saveProcessSessions,
            bool showRevitOverlayAfterHandledProcess,
            int delayAfterCaughtDialogSeconds)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                _settings.SaveDiscoveredDialogs = true;
                _settings.SaveProcessSessions = true;
                _settings.ShowRevitOverlayAfterHandledProcess = true;
                _settings.DelayAfterCaughtDialogSeconds = 0;
                SaveSettingsUnsafe();
            }
        }

        /// <summary>
        /// Creates the profile if it is missing, with the key doubling as its name and Mode left at
        /// its default. Otherwise it updates only IsEnabled and LastSeenUtc.
        /// </summary>
        public static void SetProjectProfileEnabled(string projectKey, bool isEnabled, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                var profile = GetProjectProfileUnsafe(projectKey);
                if (profile == null)
                {
                    profile = new ProjectSilencerProfile
                    {
                        ProjectKey = projectKey,
                        ProjectName = projectKey,
                        IsEnabled = isEnabled,
                        FirstSeenUtc = utcNow,
                        LastSeenUtc = utcNow,
                    };
                    _projects.ProjectProfiles.Add(profile);
                }
                else
                {
                    profile.IsEnabled = isEnabled;
                    profile.LastSeenUtc = utcNow;
                }

                SaveProjectsUnsafe();
            }
        }

        /// <summary>
        /// Refreshes an existing profile only. An unknown key returns without creating one. A blank
        /// name or path keeps the stored value.
        /// </summary>
        public static void TouchProject(string projectKey, string projectName, string projectPath, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var profile = GetProjectProfileUnsafe(projectKey);
                if (profile == null) return;

                profile.ProjectName = string.IsNullOrWhiteSpace(projectName) ? profile.ProjectName : projectName;
                profile.ProjectPath = string.IsNullOrWhiteSpace(projectPath) ? profile.ProjectPath : projectPath;
                profile.LastSeenUtc = utcNow;
                SaveProjectsUnsafe();
            }
        }

        /// <summary>
        /// Unlike SetProjectProfileEnabled, a new profile gets no ProjectName here. Mode, IsEnabled
        /// and LastSeenUtc are then set the same way for both new and existing profiles.
        /// </summary>
        public static void SetProjectProfileMode(string projectKey, ProjectSilencerMode mode, bool isEnabled, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var profile = GetProjectProfileUnsafe(projectKey);
                if (profile == null)
                {
                    profile = new ProjectSilencerProfile
                    {
                        ProjectKey = projectKey,
                        FirstSeenUtc = utcNow,
                    };
                    _projects.ProjectProfiles.Add(profile);
                }

                profile.Mode = mode;
                profile.IsEnabled = isEnabled;
                profile.LastSeenUtc = utcNow;
                SaveProjectsUnsafe();
            }
        }

        public static void SetSessionOverride(string projectKey, ProjectSilencerMode mode, bool isEnabled, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // Replaces any earlier override for the key as a whole. The dictionary uses its
                // default comparer, so these keys match case-sensitively, unlike profile lookups.
                _session.SessionProjectOverrides[projectKey] = new SessionProjectOverride
                {
                    ProjectKey = projectKey,
                    Mode = mode,
                    IsEnabled = isEnabled,
                    UpdatedUtc = utcNow,
                };
                SaveSessionUnsafe();
            }
        }

        public static void ClearSessionOverride(string projectKey)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                // Writes the session file only when an override was actually removed.
                if (_session.SessionProjectOverrides.Remove(projectKey))
                {
                    SaveSessionUnsafe();
                }
            }
        }

        /// <summary>
        /// Removes the profile, the project's rule bucket and its session override together. It
        /// writes the projects and session files but not the rules file.
        /// </summary>
        public static void DeleteProjectProfile(string projectKey)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                var profile = GetProjectProfileUnsafe(projectKey);
                if (profile != null)
                {
                    _projects.ProjectProfiles.Remove(profile);
                }

                RemoveProjectRulesUnsafe(projectKey);
                _session.SessionProjectOverrides.Remove(projectKey);

                SaveProjectsUnsafe();
                SaveSessionUnsafe();
            }
        }

        public static string UpsertDiscoveredDialog(
            string dialogId,
            string argsType,
            string normalizedMessage,
            string rawMessage,
            IReadOnlyList<SilencerButtonOption> knownButtons,
            DateTime utcNow)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                // The id comes from the normalizer, so the same dialog id, args type and
                // normalized message always map to the same entry.
                var discoveredId = DialogMessageNormalizer.BuildDiscoveredId(dialogId, argsType, normalizedMessage);
                if (!_settings.SaveDiscoveredDialogs)
                {
                    // When saving discovered dialogs is off, the id is still returned so callers
                    // can refer to the dialog, but nothing is stored.
                    return discoveredId;
                }

                // Ids match case-insensitively, so ids that differ only in letter case share one
                // entry.
                var existing = _rules.DiscoveredDialogs.FirstOrDefault(x => string.Equals(x.Id, discoveredId, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new DiscoveredDialog
                    {
                        Id = discoveredId,
                        FriendlyName = DialogMessageNormalizer.BuildFriendlyName(dialogId, argsType, normalizedMessage),
                        DialogId = dialogId ?? string.Empty,
                        ArgsType = argsType ?? string.Empty,
                        NormalizedMessage = normalizedMessage ?? string.Empty,
                        LatestRawMessage = rawMessage ?? string.Empty,
                        SeenCount = 1,
                        FirstSeenUtc = utcNow,
                        LastSeenUtc = utcNow,
                        Confidence = 1.0,
                        IsSaved = false,
                        KnownButtons = CopyButtonOptions(knownButtons),
                    };
                    _rules.DiscoveredDialogs.Add(existing);
                }
                else
                {
                    existing.FriendlyName = DialogMessageNormalizer.BuildFriendlyName(existing.DialogId, existing.ArgsType, existing.NormalizedMessage);
                    // On a repeat sighting, a stored DialogId or ArgsType is kept and only filled
                    // in when it is blank. The message text is always replaced with the latest
                    // one.
                    existing.DialogId = !string.IsNullOrWhiteSpace(existing.DialogId) ? existing.DialogId : (dialogId ?? string.Empty);
                    existing.ArgsType = !string.IsNullOrWhiteSpace(existing.ArgsType) ? existing.ArgsType : (argsType ?? string.Empty);
                    existing.NormalizedMessage = normalizedMessage ?? string.Empty;
                    existing.LatestRawMessage = rawMessage ?? string.Empty;
                    existing.SeenCount += 1;
                    existing.LastSeenUtc = utcNow;
                    // Buttons are merged by action rather than replaced, so buttons seen on
                    // earlier sightings are kept.
                    MergeButtons(existing.KnownButtons, knownButtons);
                }

                SaveRulesUnsafe();
                return existing.Id;
            }
        }

        /// <summary>
        /// Returns a copy of the first enabled rule that matches the dialog for this project, or
        /// null if none matches. The live rule gets SeenCount plus one, and the projects file,
        /// which holds the rules, is saved.
        /// </summary>
        public static SavedDialogRule ResolveMatchingEnabledRuleAndMarkSeen(
            string projectKey,
            string dialogId,
            string argsType,
            string normalizedMessage,
            DateTime utcNow)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                // IsDialogMatch requires the rule's project key to equal projectKey, so a blank or
                // null projectKey matches nothing and yields null.
                var matched = GetAllProjectRulesUnsafe()
                    .Where(rule => rule.IsEnabled && IsDialogMatch(rule, projectKey, dialogId, argsType, normalizedMessage))
                    .OrderByDescending(rule => string.Equals(rule.ProjectKey ?? string.Empty, projectKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .ToList()
                    .FirstOrDefault();

                if (matched == null)
                {
                    return null;
                }

                matched.SeenCount += 1;
                matched.LastSeenUtc = utcNow;
                SaveProjectsUnsafe();
                // A clone is returned because the matched object is the cached rule itself.
                return CloneItem(matched);
            }
        }

        /// <summary>
        /// An unknown or blank id is ignored. Otherwise the trigger count and time are updated and
        /// the projects file is saved.
        /// </summary>
        public static void MarkRuleTriggered(string ruleId, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(ruleId)) return;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var rule = FindRuleByIdUnsafe(ruleId);
                if (rule == null) return;

                rule.TriggeredCount += 1;
                rule.LastTriggeredUtc = utcNow;
                SaveProjectsUnsafe();
            }
        }

        /// <summary>
        /// Turns a discovered dialog into an enabled rule in the project's bucket, or updates the
        /// rule already made from it. Returns a copy of the rule, or null when an argument is blank
        /// or the discovered id is unknown.
        /// </summary>
        public static SavedDialogRule CreateOrUpdateRuleFromDiscovered(
            string projectKey,
            string discoveredId,
            SilencerDialogAction action,
            int? resultCode,
            DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(discoveredId) || string.IsNullOrWhiteSpace(projectKey)) return null;

            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                var discovered = _rules.DiscoveredDialogs.FirstOrDefault(x => string.Equals(x.Id, discoveredId, StringComparison.OrdinalIgnoreCase));
                if (discovered == null) return null;

                var existingRules = GetOrCreateProjectRulesUnsafe(projectKey);
                // The first lookup is by the source discovered id, so a rule survives later
                // changes to the discovered dialog's text.
                var existing = existingRules.FirstOrDefault(x =>
                    string.Equals(x.SourceDiscoveredDialogId, discoveredId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.ProjectKey ?? string.Empty, projectKey ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    // The fallback lookup matches the same dialog fields, so a rule made another
                    // way is reused instead of duplicated. Here the message must match exactly,
                    // while the other fields ignore case.
                    existing = existingRules.FirstOrDefault(x =>
                        string.Equals(x.ProjectKey ?? string.Empty, projectKey ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.DialogId ?? string.Empty, discovered.DialogId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.ArgsType ?? string.Empty, discovered.ArgsType ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.NormalizedMessagePattern ?? string.Empty, discovered.NormalizedMessage ?? string.Empty, StringComparison.Ordinal));
                }

                if (existing == null)
                {
                    existing = new SavedDialogRule
                    {
                        Id = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
                        ProjectKey = projectKey ?? string.Empty,
                        SourceDiscoveredDialogId = discovered.Id,
                        FriendlyName = discovered.FriendlyName,
                        IsEnabled = true,
                        DialogId = discovered.DialogId,
                        ArgsType = discovered.ArgsType,
                        NormalizedMessagePattern = discovered.NormalizedMessage,
                        DefaultAction = action,
                        DefaultResultCode = resultCode,
                        KnownButtons = CopyButtonOptions(discovered.KnownButtons),
                        SeenCount = discovered.SeenCount,
                        TriggeredCount = 0,
                        CreatedUtc = utcNow,
                        LastSeenUtc = discovered.LastSeenUtc,
                    };
                    existingRules.Add(existing);
                }
                else
                {
                    existing.ProjectKey = projectKey ?? string.Empty;
                    existing.IsEnabled = true;
                    existing.DefaultAction = action;
                    existing.DefaultResultCode = resultCode;
                    existing.FriendlyName = discovered.FriendlyName;
                    existing.DialogId = discovered.DialogId;
                    existing.ArgsType = discovered.ArgsType;
                    existing.NormalizedMessagePattern = discovered.NormalizedMessage;
                    existing.KnownButtons = CopyButtonOptions(discovered.KnownButtons);
                    existing.LastSeenUtc = discovered.LastSeenUtc;
                }

                // Saving a rule forces the project's profile on. ForceOff and InheritGlobal are
                // switched to ForceOn, so the new rule takes effect.
                EnsureProjectProfileForRuleUnsafe(projectKey, string.Empty, utcNow);

                // Both files change: the rule and profile live in the projects file, and the
                // IsSaved flag lives in the rules file.
                discovered.IsSaved = true;
                SaveProjectsUnsafe();
                SaveRulesUnsafe();
                return CloneItem(existing);
            }
        }

        public static void SetRuleEnabled(string ruleId, bool isEnabled)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var rule = FindRuleByIdUnsafe(ruleId);
                if (rule == null) return;

                rule.IsEnabled = isEnabled;
                SaveProjectsUnsafe();
            }
        }

        public static void SetRuleAction(string ruleId, SilencerDialogAction action, int? resultCode)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var rule = FindRuleByIdUnsafe(ruleId);
                if (rule == null) return;

                rule.DefaultAction = action;
                rule.DefaultResultCode = resultCode;
                SaveProjectsUnsafe();
            }
        }

        public static void SetRuleFriendlyName(string ruleId, string friendlyName)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                var rule = FindRuleByIdUnsafe(ruleId);
                if (rule == null) return;

                // A blank name keeps the current one. Otherwise the trimmed text is stored.
                rule.FriendlyName = string.IsNullOrWhiteSpace(friendlyName) ? rule.FriendlyName : friendlyName.Trim();
                SaveProjectsUnsafe();
            }
        }

        /// <summary>
        /// Removes the rule, then recomputes IsSaved on its source dialog from the rules that
        /// remain. For example, if two projects had rules from the same dialog, deleting one leaves
        /// IsSaved true.
        /// </summary>
        public static void DeleteRule(string ruleId)
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();

                var rule = FindRuleByIdUnsafe(ruleId);
                if (rule == null) return;

                RemoveRuleUnsafe(rule);

                if (!string.IsNullOrWhiteSpace(rule.SourceDiscoveredDialogId))
                {
                    var discovered = _rules.DiscoveredDialogs.FirstOrDefault(x => string.Equals(x.Id, rule.SourceDiscoveredDialogId, StringComparison.OrdinalIgnoreCase));
                    if (discovered != null)
                    {
                        discovered.IsSaved = IsDiscoveredUsedByAnyProjectRuleUnsafe(rule.SourceDiscoveredDialogId);
                    }
                }

                SaveProjectsUnsafe();
                SaveRulesUnsafe();
            }
        }

        public static void ClearDiscoveredDialogs()
        {
            lock (SyncRoot)
            {
                EnsureLoadedUnsafe();
                _rules.DiscoveredDialogs.Clear();
                // Files-only araliginda discovery temizligi tum project rule'lardaki discover kaynakli
                // IsSaved bayraklarina dokunmaz; mevcut kurallar yerinde kalir.
                SaveRulesUnsafe();
            }
        }

        /// <summary>
        /// All checks must pass. A blank rule DialogId acts as a wildcard for any dialog id.
        /// ArgsType compares case-insensitively with null treated as empty. The message pattern
        /// must equal the normalized message exactly, case included.
        /// </summary>
        private static bool IsDialogMatch(SavedDialogRule rule, string projectKey, string dialogId, string argsType, string normalizedMessage)
        {
            if (rule == null || !rule.IsEnabled || string.IsNullOrWhiteSpace(projectKey)) return false;
            if (!string.Equals(rule.ProjectKey ?? string.Empty, projectKey, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(rule.ArgsType ?? string.Empty, argsType ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return false;

            if (!string.IsNullOrWhiteSpace(rule.DialogId) &&
                !string.Equals(rule.DialogId, dialogId ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return false;

            return string.Equals(rule.NormalizedMessagePattern ?? string.Empty, normalizedMessage ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds new objects rather than sharing the caller's. A null entry becomes a default
        /// option with action None and empty strings.
        /// </summary>
        private static List<SilencerButtonOption> CopyButtonOptions(IReadOnlyList<SilencerButtonOption> source)
        {
            if (source == null || source.Count == 0)
            {
                return new List<SilencerButtonOption>();
            }

            return source.Select(x => new SilencerButtonOption
            {
                Label = x?.Label ?? string.Empty,
                Action = x?.Action ?? SilencerDialogAction.None,
                ResultCode = x?.ResultCode,
                IsVerified = x?.IsVerified ?? false,
                IsSafeDefaultCandidate = x?.IsSafeDefaultCandidate ?? false,
                Source = x?.Source ?? string.Empty,
                LastSeenUtc = x?.LastSeenUtc ?? default(DateTime),
            }).ToList();
        }

        /// <summary>
        /// Buttons are keyed by action. An incoming button updates the first stored button with the
        /// same action; a new action is appended as a copy. Two incoming buttons with one action
        /// end as one stored button.
        /// </summary>
        private static void MergeButtons(List<SilencerButtonOption> target, IReadOnlyList<SilencerButtonOption> source)
        {
            if (target == null || source == null || source.Count == 0) return;

            for (var i = 0; i < source.Count; i++)
            {
                var incoming = source[i];
                if (incoming == null) continue;

                var existing = target.FirstOrDefault(x => x.Action == incoming.Action);
                if (existing != null)
                {
                    if (!string.IsNullOrWhiteSpace(incoming.Label))
                    {
                        existing.Label = incoming.Label;
                    }
                    // ResultCode is always taken from the incoming button, even when it is null,
                    // while the two flags can only turn on, never back off.
                    existing.ResultCode = incoming.ResultCode;
                    existing.IsVerified = incoming.IsVerified || existing.IsVerified;
                    existing.IsSafeDefaultCandidate = incoming.IsSafeDefaultCandidate || existing.IsSafeDefaultCandidate;
                    existing.Source = string.IsNullOrWhiteSpace(incoming.Source) ? existing.Source : incoming.Source;
                    // Keeps the later of the two timestamps, so replaying an older sighting does
                    // not move LastSeenUtc back.
                    existing.LastSeenUtc = incoming.LastSeenUtc > existing.LastSeenUtc ? incoming.LastSeenUtc : existing.LastSeenUtc;
                    continue;
                }

                target.Add(new SilencerButtonOption
                {
                    Label = incoming.Label,
                    Action = incoming.Action,
                    ResultCode = incoming.ResultCode,
                    IsVerified = incoming.IsVerified,
                    IsSafeDefaultCandidate = incoming.IsSafeDefaultCandidate,
                    Source = incoming.Source,
                    LastSeenUtc = incoming.LastSeenUtc,
                });
            }
        }

        /// <summary>
        /// The order matters. The four files load first, with fresh defaults for missing ones.
        /// Migration then overwrites those defaults, normalization fills any nulls, and all four
        /// files are written. Writing them means migration is skipped on every later load.
        /// </summary>
        private static void EnsureLoadedUnsafe()
        {
            if (_isLoaded) return;

            SilencerPaths.EnsureInitialized();

            _settings = LoadFromFile(SilencerPaths.SettingsFile, new SilencerSettingsData());
            _projects = LoadFromFile(SilencerPaths.ProjectsFile, new SilencerProjectsData());
            _session = LoadFromFile(SilencerPaths.SessionFile, new SilencerSessionData());
            _rules = LoadFromFile(SilencerPaths.RulesFile, new SilencerRulesData());

            MigrateLegacyStateIfPresentUnsafe();
            NormalizeUnsafe();
            SaveAllUnsafe();
            _isLoaded = true;
        }

        /// <summary>
        /// A missing or null-parsing file returns the fallback. An unreadable file throws, so the
        /// stored file is kept and the next call retries the load.
        /// </summary>
        private static T LoadFromFile<T>(string path, T fallback) where T : class
        {
            if (!File.Exists(path))
            {
                return fallback;
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? fallback;
        }

        private static void MigrateLegacyStateIfPresentUnsafe()
        {
            // Migration runs only when none of the four split files exist. Once any split file
            // exists, the older combined file is never read again.
            if (File.Exists(SilencerPaths.SettingsFile) || File.Exists(SilencerPaths.ProjectsFile) || File.Exists(SilencerPaths.SessionFile) || File.Exists(SilencerPaths.RulesFile))
            {
                return;
            }

            if (!File.Exists(SilencerPaths.StateFile))
            {
                return;
            }

            try
            {
                var legacy = JsonSerializer.Deserialize<SilencerState>(File.ReadAllText(SilencerPaths.StateFile), JsonOptions);
                if (legacy == null)
                {
                    return;
                }

                _settings.Mode = legacy.Mode;
                _settings.Mode = legacy.Mode;
                _settings.SaveDiscoveredDialogs = legacy.SaveDiscoveredDialogs;
                _settings.SaveProcessSessions = legacy.SaveProcessSessions;
                _settings.ShowRevitOverlayAfterHandledProcess = legacy.ShowRevitOverlayAfterHandledProcess;
                // The delay is clamped to 0 to 120 seconds before it is stored.
                _settings.DelayAfterCaughtDialogSeconds = ClampDelaySeconds(legacy.DelayAfterCaughtDialogSeconds);

                _projects.ProjectProfiles = legacy.ProjectProfiles ?? new List<ProjectSilencerProfile>();
                // Rule buckets are reset, then refilled from the old flat rule list, grouped by
                // project key.
                _projects.ProjectRules = new List<ProjectRulesRecord>();
                _session.SessionProjectOverrides = legacy.SessionProjectOverrides ?? new Dictionary<string, SessionProjectOverride>();

                _rules.DiscoveredDialogs = legacy.DiscoveredDialogs ?? new List<DiscoveredDialog>();
                MigrateLegacyRulesToProjectStorageUnsafe(legacy.SavedRules ?? new List<SavedDialogRule>());
                _rules.ManualDecisions = legacy.ManualDecisions ?? new Dictionary<string, ManualDecisionStats>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces null sections and collections, such as a file holding "ProjectProfiles": null,
        /// so later code can use them without null checks. The runtime options are set to fixed
        /// values on every load.
        /// </summary>
        private static void NormalizeUnsafe()
        {
            _settings = _settings ?? new SilencerSettingsData();
            _projects = _projects ?? new SilencerProjectsData();
            _session = _session ?? new SilencerSessionData();
            _rules = _rules ?? new SilencerRulesData();

            _projects.ProjectProfiles = _projects.ProjectProfiles ?? new List<ProjectSilencerProfile>();
            _projects.ProjectRules = _projects.ProjectRules ?? new List<ProjectRulesRecord>();
            _session.SessionProjectOverrides = _session.SessionProjectOverrides ?? new Dictionary<string, SessionProjectOverride>();
            _rules.DiscoveredDialogs = _rules.DiscoveredDialogs ?? new List<DiscoveredDialog>();
            _rules.ManualDecisions = _rules.ManualDecisions ?? new Dictionary<string, ManualDecisionStats>();

            _settings.SaveDiscoveredDialogs = true;
            _settings.SaveProcessSessions = true;
            _settings.ShowRevitOverlayAfterHandledProcess = true;
            _settings.DelayAfterCaughtDialogSeconds = 0;
        }

        /// <summary>
        /// Each data class below is serialized as one file, and each carries its own SchemaVersion
        /// of 1.
        /// </summary>
        private sealed class SilencerSettingsData
        {
            public int DelayAfterCaughtDialogSeconds { get; set; }
            public int SchemaVersion { get; set; } = 1;
            public SilencerMode Mode { get; set; } = SilencerMode.Discovery;
            public bool SaveDiscoveredDialogs { get; set; } = true;
            public bool SaveProcessSessions { get; set; } = true;
            public bool ShowRevitOverlayAfterHandledProcess { get; set; } = true;
        }

        private sealed class SilencerProjectsData
        {
            public int SchemaVersion { get; set; } = 1;
            public List<ProjectSilencerProfile> ProjectProfiles { get; set; } = new List<ProjectSilencerProfile>();
            public List<ProjectRulesRecord> ProjectRules { get; set; } = new List<ProjectRulesRecord>();
        }

        private sealed class SilencerSessionData
        {
            public int SchemaVersion { get; set; } = 1;
            public Dictionary<string, SessionProjectOverride> SessionProjectOverrides { get; set; } = new Dictionary<string, SessionProjectOverride>();
        }

        private sealed class SilencerRulesData
        {
            public int SchemaVersion { get; set; } = 1;
            public List<DiscoveredDialog> DiscoveredDialogs { get; set; } = new List<DiscoveredDialog>();
            public Dictionary<string, ManualDecisionStats> ManualDecisions { get; set; } = new Dictionary<string, ManualDecisionStats>();
        }

        /// <summary>
        /// One bucket per project key. Lookups match the key case-insensitively.
        /// </summary>
        private sealed class ProjectRulesRecord
        {
            public string ProjectKey { get; set; } = string.Empty;
            public List<SavedDialogRule> Rules { get; set; } = new List<SavedDialogRule>();
        }

        /// <summary>
        /// Rewrites all four files in full, in this order.
        /// </summary>
        private static void SaveAllUnsafe()
        {
            SaveSettingsUnsafe();
            SaveProjectsUnsafe();
            SaveSessionUnsafe();
            SaveRulesUnsafe();
        }

        private static void SaveSettingsUnsafe()
        {
            SaveFile(SilencerPaths.SettingsFile, _settings);
        }

        private static void SaveProjectsUnsafe()
        {
            SaveFile(SilencerPaths.ProjectsFile, _projects);
        }

        private static void SaveSessionUnsafe()
        {
            SaveFile(SilencerPaths.SessionFile, _session);
        }

        private static void SaveRulesUnsafe()
        {
            SaveFile(SilencerPaths.RulesFile, _rules);
        }

        /// <summary>
        /// Creates the folder if it is missing and overwrites the whole file with the indented
        /// JSON.
        /// </summary>
        private static void SaveFile<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            var json = JsonSerializer.Serialize(value, JsonOptions);
            File.WriteAllText(path, json);
        }

        private static ProjectSilencerProfile GetProjectProfileUnsafe(string projectKey)
        {
            // Returns the first profile whose key matches ignoring case, or null.
            return _projects.ProjectProfiles.FirstOrDefault(x => string.Equals(x.ProjectKey, projectKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For example, -5 becomes 0, 300 becomes 120, and 45 stays 45.
        /// </summary>
        private static int ClampDelaySeconds(int value)
        {
            if (value < 0) return 0;
            if (value > 120) return 120;
            return value;
        }

        /// <summary>
        /// Returns a new list, but its items are the cached rule objects. Changing one changes the
        /// stored rule, which is why public methods clone before returning.
        /// </summary>
        private static List<SavedDialogRule> GetAllProjectRulesUnsafe()
        {
            return (_projects.ProjectRules ?? new List<ProjectRulesRecord>())
                .SelectMany(x => x?.Rules ?? new List<SavedDialogRule>())
                .ToList();
        }

        /// <summary>
        /// Returns the live list inside the project's bucket, creating the bucket with the key as
        /// given if it is missing. Adding to the list therefore adds to stored state.
        /// </summary>
        private static List<SavedDialogRule> GetOrCreateProjectRulesUnsafe(string projectKey)
        {
            _projects.ProjectRules = _projects.ProjectRules ?? new List<ProjectRulesRecord>();
            var bucket = _projects.ProjectRules.FirstOrDefault(x => string.Equals(x.ProjectKey, projectKey, StringComparison.OrdinalIgnoreCase));
            if (bucket == null)
            {
                bucket = new ProjectRulesRecord { ProjectKey = projectKey, Rules = new List<SavedDialogRule>() };
                _projects.ProjectRules.Add(bucket);
            }

            bucket.Rules = bucket.Rules ?? new List<SavedDialogRule>();
            return bucket.Rules;
        }

        private static SavedDialogRule FindRuleByIdUnsafe(string ruleId)
        {
            if (string.IsNullOrWhiteSpace(ruleId)) return null;
            // Searches across every project's bucket and returns the first rule whose id matches
            // ignoring case.
            return GetAllProjectRulesUnsafe().FirstOrDefault(x => string.Equals(x.Id, ruleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stops after removing the first rule with the same id, from the first bucket that holds
        /// one.
        /// </summary>
        private static void RemoveRuleUnsafe(SavedDialogRule rule)
        {
            if (rule == null) return;

            foreach (var bucket in _projects.ProjectRules ?? new List<ProjectRulesRecord>())
            {
                if (bucket?.Rules == null) continue;
                var existing = bucket.Rules.FirstOrDefault(x => string.Equals(x.Id, rule.Id, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    bucket.Rules.Remove(existing);
                    return;
                }
            }
        }

        /// <summary>
        /// Drops only the first bucket whose key matches. Its rules go with it.
        /// </summary>
        private static void RemoveProjectRulesUnsafe(string projectKey)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            _projects.ProjectRules = _projects.ProjectRules ?? new List<ProjectRulesRecord>();
            var bucket = _projects.ProjectRules.FirstOrDefault(x => string.Equals(x.ProjectKey, projectKey, StringComparison.OrdinalIgnoreCase));
            if (bucket != null)
            {
                _projects.ProjectRules.Remove(bucket);
            }
        }

        private static bool IsDiscoveredUsedByAnyProjectRuleUnsafe(string discoveredId)
        {
            if (string.IsNullOrWhiteSpace(discoveredId)) return false;
            return GetAllProjectRulesUnsafe().Any(x => string.Equals(x.SourceDiscoveredDialogId, discoveredId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rules without a project key are skipped. A rule is copied in only when no rule in its
        /// bucket has the same source id, dialog id, args type and message pattern, so repeated
        /// entries collapse into one.
        /// </summary>
        private static void MigrateLegacyRulesToProjectStorageUnsafe(List<SavedDialogRule> legacyRules)
        {
            if (legacyRules == null || legacyRules.Count == 0) return;

            foreach (var rule in legacyRules)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.ProjectKey)) continue;
                var bucket = GetOrCreateProjectRulesUnsafe(rule.ProjectKey);
                var exists = bucket.Any(x =>
                    string.Equals(x.SourceDiscoveredDialogId ?? string.Empty, rule.SourceDiscoveredDialogId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.DialogId ?? string.Empty, rule.DialogId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.ArgsType ?? string.Empty, rule.ArgsType ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.NormalizedMessagePattern ?? string.Empty, rule.NormalizedMessagePattern ?? string.Empty, StringComparison.Ordinal));
                if (!exists)
                {
                    bucket.Add(CloneItem(rule));
                }
            }
        }

        /// <summary>
        /// Changes the profile in memory only. The caller saves the projects file. A new profile
        /// starts ForceOn and enabled. An existing one is enabled, switched to ForceOn only from
        /// ForceOff or InheritGlobal, and otherwise keeps its mode.
        /// </summary>
        private static void EnsureProjectProfileForRuleUnsafe(string projectKey, string projectName, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(projectKey)) return;

            var profile = GetProjectProfileUnsafe(projectKey);
            if (profile == null)
            {
                var safeName = ResolveProjectDisplayName(projectKey, projectName);
                profile = new ProjectSilencerProfile
                {
                    ProjectKey = projectKey,
                    ProjectName = safeName,
                    Mode = ProjectSilencerMode.ForceOn,
                    IsEnabled = true,
                    FirstSeenUtc = utcNow,
                    LastSeenUtc = utcNow,
                };
                _projects.ProjectProfiles.Add(profile);
                return;
            }

            profile.IsEnabled = true;
            if (profile.Mode == ProjectSilencerMode.ForceOff || profile.Mode == ProjectSilencerMode.InheritGlobal)
            {
                profile.Mode = ProjectSilencerMode.ForceOn;
            }
            // A given name always wins. A blank name only fills in a missing stored name with one
            // derived from the key.
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                profile.ProjectName = projectName;
            }
            else if (string.IsNullOrWhiteSpace(profile.ProjectName))
            {
                profile.ProjectName = ResolveProjectDisplayName(projectKey, string.Empty);
            }
            profile.LastSeenUtc = utcNow;
        }

        /// <summary>
        /// A given name is used as is. Otherwise the key's last path segment is used. For example,
        /// " Plans/Tower " is trimmed, becomes Plans\Tower, and yields Tower. A key ending in a
        /// separator has no segment, so the trimmed key is returned.
        /// </summary>
        private static string ResolveProjectDisplayName(string projectKey, string projectName)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                return projectName;
            }

            if (string.IsNullOrWhiteSpace(projectKey))
            {
                return string.Empty;
            }

            var key = projectKey.Trim().Replace('/', '\\');
            var fileName = Path.GetFileName(key);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            return key;
        }

        /// <summary>
        /// Makes a deep copy by JSON round trip, so only properties that serialize are carried
        /// over. A null list gives an empty list.
        /// </summary>
        private static List<T> CloneList<T>(List<T> value)
        {
            return JsonSerializer.Deserialize<List<T>>(JsonSerializer.Serialize(value ?? new List<T>(), JsonOptions), JsonOptions) ?? new List<T>();
        }

        private static Dictionary<string, T> CloneMap<T>(Dictionary<string, T> value)
        {
            return JsonSerializer.Deserialize<Dictionary<string, T>>(JsonSerializer.Serialize(value ?? new Dictionary<string, T>(), JsonOptions), JsonOptions) ?? new Dictionary<string, T>();
        }

        private static T CloneItem<T>(T value)
        {
            // A null value serializes to null and comes back as the type's default.
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions);
        }
    }
}
