/*
 * Runs the update check at most once at a time per process, and, when a cooldown is configured, at
 * most once per cooldown window. The last attempt time lives in a small JSON file beside the
 * license state file and is written through a temp file. CheckIfDueAsync asks IsDue, records the
 * attempt, then delegates to the manual update check.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    // Throttled startup update check for AlnoRexFlow Revit add-in.
    public sealed class ArcFlowAutoUpdateCheckService
    {
        /// <summary>
        /// With zero hours every call is due and the state file is never read, though attempts are
        /// still recorded.
        /// </summary>
        private const int DefaultCooldownHours = 0;
        /// <summary>
        /// Static, so the guard covers every instance in the process; it holds 1 while a check
        /// runs.
        /// </summary>
        private static int _isRunning;

        private readonly ArcUpdateCheckService _updateService;
        private readonly string _statePath;
        private readonly TimeSpan _cooldown;

        public ArcFlowAutoUpdateCheckService()
            : this(ArcLicenseConfig.Load(), DefaultCooldownHours)
        {
        }

        /// <summary>
        /// Negative hours are clamped to zero.
        /// </summary>
        internal ArcFlowAutoUpdateCheckService(ArcLicenseConfig config, int cooldownHours)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            _updateService = new ArcUpdateCheckService(config);
            _statePath = BuildStatePath(config.LicenseStatePath);
            _cooldown = TimeSpan.FromHours(Math.Max(0, cooldownHours));
        }

        /// <summary>
        /// Returns null both when another check is running and when the check is not yet due. The
        /// attempt is recorded before checking, so a failed or cancelled check still starts the
        /// cooldown.
        /// </summary>
        public async Task<ArcUpdateCheckResult> CheckIfDueAsync(string languageCode, CancellationToken cancellationToken)
        {
            if (Interlocked.Exchange(ref _isRunning, 1) == 1)
            {
                return null;
            }

            try
            {
                if (!IsDue())
                {
                    return null;
                }

                MarkAttemptNow();

                return await _updateService.CheckManualAsync(languageCode, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so an exception cannot leave every later call returning
                // null.
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        private bool IsDue()
        {
            if (_cooldown <= TimeSpan.Zero)
            {
                return true;
            }

            var state = LoadState();
            if (state == null || state.LastCheckUtc == default)
            {
                return true;
            }

            // The stored time is treated as UTC whatever kind the deserializer produced. For
            // example, with a 24-hour cooldown, a call 23 hours after the last attempt is not due.
            var last = DateTime.SpecifyKind(state.LastCheckUtc, DateTimeKind.Utc);
            return DateTime.UtcNow - last >= _cooldown;
        }

        /// <summary>
        /// Writes a temp file, then swaps it in. Replace keeps the previous file as .bak, and Move
        /// is used on the first write because it fails when the target exists. Any error is logged
        /// and ignored, so the next call judges by the old file, if there is one.
        /// </summary>
        private void MarkAttemptNow()
        {
            try
            {
                var dir = Path.GetDirectoryName(_statePath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return;
                }

                Directory.CreateDirectory(dir);
                var tempPath = _statePath + ".tmp";
                var bakPath = _statePath + ".bak";
                var json = JsonSerializer.Serialize(
                    new ArcAutoUpdateState { LastCheckUtc = DateTime.UtcNow },
                    new JsonSerializerOptions { WriteIndented = false });

                File.WriteAllText(tempPath, json);

                if (File.Exists(_statePath))
                {
                    File.Replace(tempPath, _statePath, bakPath, true);
                }
                else
                {
                    File.Move(tempPath, _statePath);
                }
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Auto update state save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or unreadable file gives null, which IsDue treats as due.
        /// </summary>
        private ArcAutoUpdateState LoadState()
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return null;
                }

                var json = File.ReadAllText(_statePath);
                return JsonSerializer.Deserialize<ArcAutoUpdateState>(json);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Auto update state load failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The file goes in the license state's directory, e.g. dir/license.json gives
        /// dir/update_check_state.json. A path with no directory falls back to a fixed folder under
        /// common application data.
        /// </summary>
        private static string BuildStatePath(string licenseStatePath)
        {
            var stateDir = Path.GetDirectoryName((licenseStatePath ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(stateDir))
            {
                stateDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Torvirel",
                    "AlnoRexFlow");
            }

            return Path.Combine(stateDir, "update_check_state.json");
        }

        private sealed class ArcAutoUpdateState
        {
            public DateTime LastCheckUtc { get; set; }
        }
    }
}
