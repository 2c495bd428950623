/*
 * Decides at startup, and keeps deciding while the program runs, whether the application may be
 * used. It combines a server entitlement lookup, a locally persisted cache of policy and
 * paid-licence state, and offline grace rules. InitializeAsync must run first: it loads and
 * normalises the cache, picks an operating mode online or from the cache, enters that mode, and
 * starts a background heartbeat only if access was granted. The heartbeat, recheck, refresh,
 * pause, resume, credential update and logout paths all share _cache and _operatingMode, and each
 * publishes its outcome through UpdateRuntimeState or BlockRuntime under _sync. Free mode polls
 * the entitlement resolver, while the four paid-governed modes validate or heartbeat a paid
 * session and fall back to offline grace on transient failures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    public sealed class ArcLicenseManager
    {
        private readonly ArcLicenseConfig _config;
        private readonly ArcLicenseStorage _storage;
        private readonly ArcMachineIdProvider _machineIdProvider;
        private readonly ArcLicenseClient _client;
        private readonly ArcEntitlementResolver _resolver;
        private readonly ArcFreeModeService _freeModeService;
        private readonly ArcPaidLicenseService _paidService;

        /// <summary>
        /// Guards _operatingMode, _runtimeState and the heartbeat fields; network calls, storage
        /// writes and the block callback run outside it, so readers get consistent snapshots
        /// without waiting on I/O.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Token source and task of the currently running heartbeat loop. StopHeartbeatAsync nulls
        /// both together, and a task that has not completed makes StartHeartbeat a no-op.
        /// </summary>
        private CancellationTokenSource? _heartbeatCts;
        private Task? _heartbeatTask;
        /// <summary>
        /// Assigned by InitializeAsync; BlockRuntime invokes it with the block message each time
        /// access is revoked.
        /// </summary>
        private Action<string>? _runtimeBlockCallback;

        /// <summary>
        /// Null until InitializeAsync gets past the licensing-enabled check; many members
        /// dereference it with the null-forgiving operator and so depend on that load having
        /// happened.
        /// </summary>
        private ArcLicenseLocalCache? _cache;
        /// <summary>
        /// The published view of access. Its OperatingMode is a copy of _operatingMode taken at
        /// each update, so the two can differ between a mode change and the next UpdateRuntimeState
        /// or BlockRuntime call.
        /// </summary>
        private ArcLicenseRuntimeState _runtimeState;
        /// <summary>
        /// The mode that decides which checks run and whether the heartbeat talks to the paid
        /// service, as opposed to the copy shown to callers.
        /// </summary>
        private ArcOperatingMode _operatingMode;

        public ArcLicenseManager(ArcLicenseConfig config)
        {
            // Every collaborator is built from this one config, so storage, resolver and paid
            // service share the same settings for the manager's lifetime.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _storage = new ArcLicenseStorage(_config.LicenseStatePath);
            _machineIdProvider = new ArcMachineIdProvider();
            _client = new ArcLicenseClient(_config);
            _resolver = new ArcEntitlementResolver(_client, _config);
            _freeModeService = new ArcFreeModeService();
            _paidService = new ArcPaidLicenseService(_config, _client, new ArcGraceVerifier(), new ArcTimeTamperGuard());

            // Starts denied with Unknown status, so any feature check made before InitializeAsync
            // finishes reports no access.
            _runtimeState = new ArcLicenseRuntimeState
            {
                Status = ArcLicenseStatus.Unknown,
                IsAllowed = false,
                Message = "Licence není inicializována.",
                OperatingMode = ArcOperatingMode.Unknown
            };

            _operatingMode = ArcOperatingMode.Unknown;
        }

        public async Task<ArcLicenseStartupResult> InitializeAsync(Action<string> runtimeBlockCallback, CancellationToken cancellationToken)
        {
            _runtimeBlockCallback = runtimeBlockCallback;

            // With licensing switched off, the manager is treated as Free and allowed, but it
            // returns before the cache is loaded and before a heartbeat starts, so _cache stays
            // null.
            if (!_config.Enabled)
            {
                _operatingMode = ArcOperatingMode.Free;
                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Licencování je vypnuto konfigurací.");
                return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
            }

            string machineId;
            // A failed machine-id build is not fatal; an empty id is stored and later passed to
            // the resolver and paid service.
            try
            {
                machineId = _machineIdProvider.BuildMachineId();
            }
            catch
            {
                machineId = string.Empty;
            }

            // EnsureCacheDefaults must follow, because the load may yield null or a cache missing
            // Policy or PaidState, and later code dereferences both without checks.
            _cache = _storage.LoadCompositeOrDefault(_config.AppCode, _config.ClientVersion);
            EnsureCacheDefaults(machineId);

            // Limited to three seconds; the helper never throws and turns any failure into an
            // unsuccessful, transient resolution.
            ArcEntitlementResolution resolution = await TryResolveEntitlementWithTimeout(cancellationToken).ConfigureAwait(false);

            // On success the server's mode is authoritative and the refreshed policy is persisted
            // at once; on failure the mode is rebuilt from what the cache remembers.
            if (resolution.IsSuccess)
            {
                _freeModeService.ApplyServerPolicySnapshot(_cache.Policy, resolution, _config.AppCode, _config.ClientVersion);
                _operatingMode = resolution.Mode;
                _storage.SaveComposite(_cache);
            }
            else
            {
                _operatingMode = ResolveStartupModeFromCache(resolution);
            }

            // Entering the mode sets _runtimeState and may still change _operatingMode, for
            // example Unknown can become Free or PaidRequired through the offline fallbacks.
            ArcLicenseStartupResult startupResult = await EnterModeAtStartupAsync(_operatingMode, resolution, cancellationToken).ConfigureAwait(false);

            // A blocked start leaves no heartbeat running; access can then only come back through
            // RecheckLicenseAsync, called directly or via refresh or credential update.
            if (_runtimeState.IsAllowed)
            {
                StartHeartbeat();
            }

            return startupResult;
        }

        public ArcLicenseRuntimeState GetCurrentStatus()
        {
            lock (_sync)
            {
                // A field-by-field copy taken under the lock, so callers hold a snapshot that
                // later updates do not change.
                return new ArcLicenseRuntimeState
                {
                    Status = _runtimeState.Status,
                    IsAllowed = _runtimeState.IsAllowed,
                    Message = _runtimeState.Message,
                    OperatingMode = _runtimeState.OperatingMode,
                    EntitlementType = _runtimeState.EntitlementType,
                    AccessMode = _runtimeState.AccessMode,
                    BlockReason = _runtimeState.BlockReason
                };
            }
        }

        public bool IsFeatureAccessAllowed()
        {
            lock (_sync)
            {
                return _runtimeState.IsAllowed;
            }
        }

        public ArcLicenseDashboardStatus GetDashboardStatus()
        {
            // Each shared field prefers the policy cache and falls back to the paid state. With no
            // cache loaded, the cache-derived fields are null and FreeModeConfirmedByServer is
            // false.
            lock (_sync)
            {
                var policy = _cache?.Policy;
                var paid = _cache?.PaidState;

                return new ArcLicenseDashboardStatus
                {
                    RuntimeStatus = _runtimeState.Status,
                    OperatingMode = _runtimeState.OperatingMode,
                    IsAllowed = _runtimeState.IsAllowed,
                    StatusMessage = _runtimeState.Message,
                    EntitlementType = FirstNonEmpty(policy?.EntitlementType, paid?.EntitlementType),
                    AccessMode = FirstNonEmpty(policy?.AccessMode, paid?.AccessMode),
                    BlockReason = _runtimeState.BlockReason,
                    LicenseKey = paid?.LicenseKey,
                    Email = paid?.Email,
                    ExpiresAt = paid?.ExpiresAt,
                    GraceUntil = paid?.GraceUntil,
                    SeatsUsed = paid?.SeatsUsed,
                    SeatsTotal = paid?.SeatsTotal,
                    LastSuccessfulContactUtc = policy?.LastSuccessfulContactUtc ?? paid?.LastSuccessfulContactUtc,
                    LastHeartbeatUtc = paid?.LastHeartbeatUtc,
                    FreeModeConfirmedByServer = policy?.FreeModeConfirmedByServer ?? false,
                    PaidRequiredFromVersion = FirstNonEmpty(policy?.PaidRequiredFromVersion, paid?.PaidRequiredFromVersion),
                    MinSupportedVersion = FirstNonEmpty(policy?.MinSupportedVersion, paid?.MinSupportedVersion),
                    LatestVersion = FirstNonEmpty(policy?.LatestVersion, paid?.LatestVersion)
                };
            }
        }

        /// <summary>
        /// Returns true for every mode other than Free, including Unknown, Blocked and the
        /// paid-governed modes; it reads _operatingMode, not the published runtime state.
        /// </summary>
        public bool ShouldBlockFreeEntitlementOffline()
        {
            lock (_sync)
            {
                return _operatingMode != ArcOperatingMode.Free;
            }
        }

        /// <summary>
        /// Re-evaluates access on demand and returns whether the application may run. Unlike a
        /// heartbeat tick it also runs while access is denied, which makes it the way back out of a
        /// paid-mode block.
        /// </summary>
        public async Task<bool> RecheckLicenseAsync(CancellationToken cancellationToken = default)
        {
            ArcOperatingMode currentMode;
            lock (_sync)
            {
                currentMode = _operatingMode;
            }

            // Free mode is accepted without any network call, and the result is true in every
            // case.
            if (currentMode == ArcOperatingMode.Free)
            {
                if (!IsFeatureAccessAllowed())
                {
                    // Pokud by se stav nastavil nesprávně jako blokovaný, vrátíme jej zpět na FREE
                    UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "AlnoRex běží ve FREE režimu.");
                }
                return true;
            }

            // Non-Free modes first ask the resolver again, so a server-side switch to Free,
            // Disabled or Blocked takes effect before any paid heartbeat is attempted.
            ArcEntitlementResolution resolution = await TryResolveEntitlementWithTimeout(cancellationToken).ConfigureAwait(false);

            if (resolution.IsSuccess)
            {
                _freeModeService.ApplyServerPolicySnapshot(_cache!.Policy, resolution, _config.AppCode, _config.ClientVersion);
                lock (_sync)
                {
                    _operatingMode = resolution.Mode;
                    currentMode = _operatingMode;
                }

                _storage.SaveComposite(_cache);

                if (currentMode == ArcOperatingMode.Free)
                {
                    UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Server potvrdil FREE režim.");
                    return true;
                }

                // A policy denial blocks immediately and skips the paid heartbeat; BlockRuntime
                // leaves _operatingMode at Disabled or Blocked.
                if (currentMode == ArcOperatingMode.Disabled || currentMode == ArcOperatingMode.Blocked)
                {
                    BlockRuntime(BuildBlockedPolicyMessage(resolution, "Přístup byl zamítnut pravidly oprávnění."), 
                                 FirstNonEmpty(resolution.Payload?.BlockReason, "access_blocked"));
                    return false;
                }
            }

            // Reached after a failed resolution, or after a successful one with a non-paid mode
            // such as Unknown; no heartbeat is sent and the current published permission is
            // returned unchanged.
            if (!IsPaidGovernedMode(currentMode))
            {
                return IsFeatureAccessAllowed();
            }

            var paidState = _cache?.PaidState;
            // A missing key or e-mail blocks without contacting the server.
            if (_paidService.RequiresCredentials(paidState))
            {
                BlockRuntime("Pro tuto verzi je vyžadována placená licence (klíč + e-mail).", "license_missing");
                return false;
            }

            ArcLicenseClientResult heartbeatResult;
            try
            {
                // The heartbeat gets four seconds and is cancelled earlier if the caller's token
                // fires; only the linked token is passed on.
                using var shortCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shortCts.Token);
                heartbeatResult = await _paidService.HeartbeatAsync(paidState!, linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Recheck exception: " + ex.Message);
                heartbeatResult = new ArcLicenseClientResult
                {
                    IsSuccess = false,
                    IsAllowed = false,
                    IsTransientFailure = true,
                    ErrorType = "recheck_exception",
                    Message = ex.Message
                };
            }

            if (heartbeatResult.IsSuccess && heartbeatResult.IsAllowed)
            {
                // An allowed heartbeat refreshes and saves both the paid snapshot and the policy
                // cache. The mode implied by the payload is written only to the policy's
                // LastKnownMode; _operatingMode is left as is, unlike in the heartbeat loop.
                _paidService.ApplyServerSnapshot(paidState, heartbeatResult.Payload);
                UpdatePolicyFromPaidPayload(heartbeatResult.Payload);
                _storage.SaveComposite(_cache!);

                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Licence ověřena online.");
                return true;
            }

            // Only transient failures may fall back to grace; an explicit server denial blocks
            // even while grace is still valid.
            if (heartbeatResult.IsTransientFailure && _paidService.IsValidOfflineGrace(paidState, out _))
            {
                UpdateRuntimeState(ArcLicenseStatus.TransientFailureUsingGrace, true, "Dočasný výpadek licenčního serveru, běží offline grace.");
                return true;
            }

            // The block reason prefers the payload's reason and otherwise the client error type,
            // such as "recheck_exception" after a caught exception.
            BlockRuntime(BuildServerDenyMessage(heartbeatResult, "Přístup byl licenčním serverem zamítnut."),
                         FirstNonEmpty(heartbeatResult.Payload?.BlockReason, heartbeatResult.ErrorType));
            return false;
        }

        /// <summary>
        /// Starts the background loop unless one is still running. immediateCheck applies only to a
        /// newly started loop, so a call while a loop is active triggers no extra check.
        /// </summary>
        public void StartHeartbeat(bool immediateCheck = false)
        {
            lock (_sync)
            {
                if (_heartbeatTask != null && !_heartbeatTask.IsCompleted)
                {
                    return;
                }

                _heartbeatCts = new CancellationTokenSource();
                // The loop runs on the thread pool and ends when StopHeartbeatAsync cancels this
                // source.
                _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(_heartbeatCts.Token, immediateCheck));
            }
        }

        /// <summary>
        /// Resumes after a pause and does nothing while access is denied or the mode is neither
        /// Free nor paid-governed. Free restarts the heartbeat with an immediate check, while paid
        /// modes must first pass RecheckLicenseAsync.
        /// </summary>
        public async Task ResumeUsageSessionAsync(CancellationToken cancellationToken = default)
        {
            ArcOperatingMode currentMode;
            bool isAllowed;

            lock (_sync)
            {
                currentMode = _operatingMode;
                isAllowed = _runtimeState.IsAllowed;
            }

            if (!isAllowed)
            {
                return;
            }

            if (currentMode == ArcOperatingMode.Free)
            {
                StartHeartbeat(immediateCheck: true);
                return;
            }

            if (!IsPaidGovernedMode(currentMode))
            {
                return;
            }

            // If the recheck fails, the heartbeat stays stopped.
            bool sessionValid = await RecheckLicenseAsync(cancellationToken).ConfigureAwait(false);
            if (!sessionValid)
            {
                return;
            }

            StartHeartbeat(immediateCheck: true);
        }

        public async Task PauseUsageSessionAsync()
        {
            // The heartbeat is stopped first, so no tick uses or refreshes the session while it is
            // being released.
            await StopHeartbeatAsync().ConfigureAwait(false);

            ArcLicenseState? stateForRelease = null;
            bool cacheChanged = false;

            // The session token and machine id are copied into a separate state and cleared from
            // the cache under the lock. The release call can then run outside the lock, and the
            // local session is dropped even if the release fails.
            lock (_sync)
            {
                if (IsPaidGovernedMode(_operatingMode))
                {
                    if (_cache?.PaidState != null && 
                        !string.IsNullOrWhiteSpace(_cache.PaidState.SessionToken) && 
                        !string.IsNullOrWhiteSpace(_cache.PaidState.MachineId))
                    {
                        stateForRelease = new ArcLicenseState
                        {
                            SessionToken = _cache.PaidState.SessionToken,
                            MachineId = _cache.PaidState.MachineId
                        };
                        
                        _cache.PaidState.SessionToken = null;
                        _cache.PaidState.LastHeartbeatUtc = null;
                        cacheChanged = true;
                    }
                }
            }

            if (stateForRelease != null)
            {
                try
                {
                    await _paidService.ReleaseAsync(stateForRelease).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ArcLicenseLogger.Warn("PauseUsageSessionAsync release failed: " + ex.Message);
                }
            }

            // Saved only when a session was actually cleared; a pause in Free mode or without a
            // session writes nothing.
            if (cacheChanged)
            {
                _storage.SaveComposite(_cache!);
            }
        }

        /// <summary>
        /// Detaches the current loop under the lock, then cancels and awaits it outside the lock.
        /// Cancellation and loop exceptions are swallowed, so when this returns the detached loop
        /// has finished.
        /// </summary>
        public async Task StopHeartbeatAsync()
        {
            CancellationTokenSource? cts;
            Task? task;

            lock (_sync)
            {
                cts = _heartbeatCts;
                task = _heartbeatTask;
                _heartbeatCts = null;
                _heartbeatTask = null;
            }

            if (cts != null)
            {
                try
                {
                    cts.Cancel();
                }
                catch
                {
                }

                cts.Dispose();
            }

            if (task != null)
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Releases the paid session only for paid-governed modes. Unlike PauseUsageSessionAsync it
        /// neither clears the cached session token nor saves; LogoutSessionAsync does that itself
        /// afterwards.
        /// </summary>
        public async Task ReleaseAsync()
        {
            ArcOperatingMode currentMode;
            ArcLicenseState? paid;

            lock (_sync)
            {
                currentMode = _operatingMode;
                paid = _cache?.PaidState;
            }

            if (!IsPaidGovernedMode(currentMode))
            {
                return;
            }

            try
            {
                await _paidService.ReleaseAsync(paid).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("License release exception: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when GraceUntil parses as a UTC timestamp later than now; a blank value or one
        /// that TryParseUtc rejects counts as outside the window.
        /// </summary>
        public bool IsWithinGraceWindow()
        {
            var paid = _cache?.PaidState;
            if (string.IsNullOrWhiteSpace(paid?.GraceUntil))
            {
                return false;
            }

            if (!TryParseUtc(paid.GraceUntil, out DateTime graceUntil))
            {
                return false;
            }

            return graceUntil > DateTime.UtcNow;
        }

        /// <summary>
        /// Free mode re-resolves policy and applies any mode transition, while other modes go
        /// through RecheckLicenseAsync. A successful recheck returns a null message, and any
        /// exception returns false with the exception text, leaving runtime state untouched.
        /// </summary>
        public async Task<(bool ok, string? message)> RefreshDashboardStatusAsync(CancellationToken cancellationToken = default)
        {
            ArcOperatingMode currentMode;
            lock (_sync)
            {
                currentMode = _operatingMode;
            }

            try
            {
                if (currentMode == ArcOperatingMode.Free)
                {
                    ArcEntitlementResolution resolution = await TryResolveEntitlementWithTimeout(cancellationToken).ConfigureAwait(false);
                    // A failed lookup in Free mode changes nothing, so the returned state is the
                    // previous one.
                    if (resolution.IsSuccess)
                    {
                        _freeModeService.ApplyServerPolicySnapshot(_cache!.Policy, resolution, _config.AppCode, _config.ClientVersion);
                        _storage.SaveComposite(_cache);
                        await HandleModeTransitionAsync(resolution.Mode, resolution, cancellationToken).ConfigureAwait(false);
                    }

                    var runtime = GetCurrentStatus();
                    return (runtime.IsAllowed, runtime.Message);
                }

                bool ok = await RecheckLicenseAsync(cancellationToken).ConfigureAwait(false);
                if (ok)
                {
                    return (true, null);
                }

                var state = GetCurrentStatus();
                return (state.IsAllowed, state.Message);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("RefreshDashboardStatusAsync failed: " + ex.Message);
                return (false, ex.Message);
            }
        }

        public async Task<(bool ok, string? message)> UpdateLicenseCredentialsAsync(string licenseKey, string email, CancellationToken cancellationToken = default)
        {
            // Both inputs are trimmed, and a blank key or e-mail is rejected before anything is
            // written.
            string normalizedKey = (licenseKey ?? string.Empty).Trim();
            string normalizedEmail = (email ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                return (false, "Licenční klíč je prázdný.");
            }

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                return (false, "E-mail je povinný.");
            }

            // Clearing the session token, Allowed and the block reason means no session or
            // allowance from the previous key carries over to the new one.
            lock (_sync)
            {
                _cache!.PaidState.LicenseKey = normalizedKey;
                _cache.PaidState.Email = normalizedEmail;
                _cache.PaidState.SessionToken = null;
                _cache.PaidState.Allowed = false;
                _cache.PaidState.BlockReason = null;
            }

            _storage.SaveComposite(_cache!);

            ArcOperatingMode currentMode;
            lock (_sync)
            {
                currentMode = _operatingMode;
            }

            // Outside paid-governed modes the credentials are only stored, and success is reported
            // without contacting the server.
            if (!IsPaidGovernedMode(currentMode))
            {
                return (true, null);
            }

            // On success the heartbeat is started, which is a no-op if one is already running. On
            // failure the published message is returned, or a generic failure text when that
            // message is blank.
            bool ok = await RecheckLicenseAsync(cancellationToken).ConfigureAwait(false);
            if (ok)
            {
                StartHeartbeat();
                return (true, null);
            }

            var runtime = GetCurrentStatus();
            return (false, string.IsNullOrWhiteSpace(runtime.Message) ? "Ověření licence selhalo." : runtime.Message);
        }

        /// <summary>
        /// Ends the session: stops the heartbeat, releases the session where the mode requires it,
        /// then clears it locally. With clearLicenseCredentials it also wipes key, e-mail, expiry,
        /// grace, seats and signing material and resets the tamper guard. The method always returns
        /// (true, null); release failures are only logged.
        /// </summary>
        public async Task<(bool ok, string? message)> LogoutSessionAsync(bool clearLicenseCredentials, CancellationToken cancellationToken = default)
        {
            await StopHeartbeatAsync().ConfigureAwait(false);

            try
            {
                await ReleaseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("LogoutSessionAsync release call failed: " + ex.Message);
            }

            lock (_sync)
            {
                _cache!.PaidState.SessionToken = null;
                _cache.PaidState.Allowed = false;
                _cache.PaidState.LastHeartbeatUtc = null;
                _cache.PaidState.BlockReason = clearLicenseCredentials ? "license_logout" : "session_logout";

                if (clearLicenseCredentials)
                {
                    _cache.PaidState.LicenseKey = string.Empty;
                    _cache.PaidState.Email = string.Empty;
                    _cache.PaidState.ServerTime = null;
                    _cache.PaidState.ExpiresAt = null;
                    _cache.PaidState.GraceUntil = null;
                    _cache.PaidState.SeatsUsed = null;
                    _cache.PaidState.SeatsTotal = null;
                    _cache.PaidState.SignaturePublic = null;
                    _cache.PaidState.SignedPayload = null;
                    _cache.PaidState.RuntimeSigningPublicKey = null;
                    _cache.PaidState.RuntimeSigningPublicKeySig = null;
                }
            }

            if (clearLicenseCredentials)
            {
                _paidService.ClearLocalTamperState();
            }

            _storage.SaveComposite(_cache!);

            ArcOperatingMode currentMode;
            lock (_sync)
            {
                currentMode = _operatingMode;
            }

            // In Free mode access stays allowed and the heartbeat restarts. Any other mode is set
            // to Blocked through UpdateRuntimeState, so unlike BlockRuntime the block callback is
            // not invoked and _operatingMode stays unchanged.
            if (currentMode == ArcOperatingMode.Free)
            {
                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "AlnoRex běží ve FREE režimu.");
                StartHeartbeat();
            }
            else
            {
                UpdateRuntimeState(
                    ArcLicenseStatus.Blocked,
                    false,
                    clearLicenseCredentials
                        ? "Licence byla odhlášena."
                        : "Relace byla odhlášena.",
                    clearLicenseCredentials ? "license_logout" : "session_logout");
            }

            return (true, null);
        }

        /// <summary>
        /// Maps the chosen mode to an initial runtime state; every branch publishes a state and
        /// returns its status and message as the startup result.
        /// </summary>
        private async Task<ArcLicenseStartupResult> EnterModeAtStartupAsync(
            ArcOperatingMode mode,
            ArcEntitlementResolution resolution,
            CancellationToken cancellationToken)
        {
            switch (mode)
            {
                case ArcOperatingMode.Free:
                    UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "AlnoRex běží ve FREE režimu.");
                    return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };

                // The four paid-governed modes share one validation path.
                case ArcOperatingMode.PaidRequired:
                case ArcOperatingMode.Trial:
                case ArcOperatingMode.Grandfathered:
                case ArcOperatingMode.Internal:
                    return await EnterPaidGovernedStartupAsync(mode, resolution, cancellationToken).ConfigureAwait(false);

                case ArcOperatingMode.Disabled:
                    BlockRuntime(BuildBlockedPolicyMessage(resolution, "Aplikace je dočasně zakázána nebo nepodporovaná pro tuto verzi."), FirstNonEmpty(resolution?.Payload?.BlockReason, "policy_disabled"));
                    return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };

                case ArcOperatingMode.Blocked:
                    BlockRuntime(BuildBlockedPolicyMessage(resolution, "Přístup byl zamítnut pravidly oprávnění."), FirstNonEmpty(resolution?.Payload?.BlockReason, "access_blocked"));
                    return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };

                // Covers Unknown and any other mode: try the persisted free policy, then valid
                // paid offline grace, and only then block with "mode_unknown". _operatingMode is
                // set before UpdateRuntimeState because the published state copies the mode at
                // that moment.
                default:
                    if (_freeModeService.CanUsePersistedFreeOffline(_cache?.Policy))
                    {
                        _operatingMode = ArcOperatingMode.Free;
                        UpdateRuntimeState(ArcLicenseStatus.AllowedOfflineGrace, true, "Server není dostupný, pokračuji ve FREE režimu podle poslední politiky.");
                        return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
                    }

                    if (_paidService.IsValidOfflineGrace(_cache?.PaidState, out _))
                    {
                        _operatingMode = ArcOperatingMode.PaidRequired;
                        UpdateRuntimeState(ArcLicenseStatus.AllowedOfflineGrace, true, "Server není dostupný, pokračuji v placeném režimu přes offline grace.");
                        return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
                    }

                    BlockRuntime("Nepodařilo se určit režim oprávnění. Připojte se k licenčnímu serveru.", "mode_unknown");
                    return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
            }
        }

        /// <summary>
        /// Validates the paid licence online and publishes the outcome. HandleModeTransitionAsync
        /// also calls it for a live switch into a paid-governed mode.
        /// </summary>
        private async Task<ArcLicenseStartupResult> EnterPaidGovernedStartupAsync(
            ArcOperatingMode mode,
            ArcEntitlementResolution resolution,
            CancellationToken cancellationToken)
        {
            // The mode is set first so any block below records the paid-governed mode, since
            // BlockRuntime only rewrites Free.
            _operatingMode = mode;

            if (_paidService.RequiresCredentials(_cache!.PaidState))
            {
                BlockRuntime(BuildMissingCredentialsMessage(mode), "license_missing");
                return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
            }

            ArcLicenseClientResult validateResult;
            try
            {
                // Five seconds, linked to the caller's token; exceptions become a transient
                // failure.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);
                validateResult = await _paidService.ValidateOnlineAsync(_cache.PaidState, linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Startup paid validate exception: " + ex.Message);
                validateResult = new ArcLicenseClientResult
                {
                    IsSuccess = false,
                    IsAllowed = false,
                    IsTransientFailure = true,
                    ErrorType = "startup_validate_exception",
                    Message = ex.Message
                };
            }

            if (validateResult.IsSuccess && validateResult.IsAllowed)
            {
                // The validation payload can itself say the app is Free for this client version;
                // the policy cache records whatever mode it implies before the branch below.
                ArcOperatingMode paidResolvedMode = ArcEntitlementResolver.ResolveModeFromPayload(validateResult.Payload, _config.ClientVersion);
                UpdatePolicyFromPayload(paidResolvedMode, validateResult.Payload, validateResult.Message);

                // A switch to Free persists the policy but does not apply the paid snapshot.
                if (paidResolvedMode == ArcOperatingMode.Free)
                {
                    _operatingMode = ArcOperatingMode.Free;
                    _storage.SaveComposite(_cache);
                    UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Server potvrdil FREE režim.");
                    return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
                }

                _paidService.ApplyServerSnapshot(_cache.PaidState, validateResult.Payload);
                _storage.SaveComposite(_cache);

                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Licence ověřena online.");
                return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
            }

            // As in the recheck path, grace is used only for transient failures.
            if (validateResult.IsTransientFailure && _paidService.IsValidOfflineGrace(_cache.PaidState, out _))
            {
                UpdateRuntimeState(ArcLicenseStatus.AllowedOfflineGrace, true, "Server není dostupný, používám offline grace pro placený režim.");
                return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
            }

            // The credential text is the fallback when neither the result nor its payload has a
            // message; for example, a Trial denial with empty messages shows the trial activation
            // text.
            BlockRuntime(
                BuildServerDenyMessage(validateResult, BuildMissingCredentialsMessage(mode)),
                FirstNonEmpty(validateResult.Payload?.BlockReason, validateResult.ErrorType));
            return new ArcLicenseStartupResult { Status = _runtimeState.Status, Message = _runtimeState.Message };
        }

        /// <summary>
        /// Chooses a mode when the server could not be reached, in fixed priority: persisted free
        /// policy, then the last paid-governed mode the policy recorded, then PaidRequired if paid
        /// offline grace is still valid, then Blocked for an authoritative denial, else Unknown.
        /// </summary>
        private ArcOperatingMode ResolveStartupModeFromCache(ArcEntitlementResolution resolution)
        {
            if (_freeModeService.CanUsePersistedFreeOffline(_cache?.Policy))
            {
                return ArcOperatingMode.Free;
            }

            // A null LastKnownMode becomes the enum's default through GetValueOrDefault and is
            // returned only if that value counts as paid-governed.
            var cachedLastModeValue = _cache?.Policy?.LastKnownMode;
            if (IsPaidGovernedMode(cachedLastModeValue.GetValueOrDefault()))
            {
                return cachedLastModeValue.GetValueOrDefault();
            }

            if (_paidService.IsValidOfflineGrace(_cache?.PaidState, out _))
            {
                return ArcOperatingMode.PaidRequired;
            }

            if (resolution != null && resolution.IsAuthoritativeDeny)
            {
                return ArcOperatingMode.Blocked;
            }

            return ArcOperatingMode.Unknown;
        }

        /// <summary>
        /// Never throws. The resolver gets three seconds, or less if the caller's token fires
        /// first, and any exception, including that timeout, becomes an unsuccessful transient
        /// resolution with Unknown mode and the exception message.
        /// </summary>
        private async Task<ArcEntitlementResolution> TryResolveEntitlementWithTimeout(CancellationToken cancellationToken)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);

                // The machine id comes from the cached paid state, so before EnsureCacheDefaults
                // has run this passes null.
                return await _resolver.ResolveAsync(_cache?.PaidState?.MachineId, linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Entitlement resolve failed: " + ex.Message);
                return new ArcEntitlementResolution { IsSuccess = false, IsTransientFailure = true, Mode = ArcOperatingMode.Unknown, Message = ex.Message };
            }
        }

        /// <summary>
        /// Runs ticks spaced by HeartbeatIntervalSeconds until cancelled; with immediateCheck the
        /// first tick comes before the first delay. Cancellation during the delay ends the loop at
        /// once, while cancellation during a tick is noticed at the loop condition.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken cancellationToken, bool immediateCheck)
        {
            ArcLicenseLogger.Info("Heartbeat loop started.");

            if (immediateCheck)
            {
                await PerformHeartbeatCheckAsync(cancellationToken).ConfigureAwait(false);
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(_config.HeartbeatIntervalSeconds), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                await PerformHeartbeatCheckAsync(cancellationToken).ConfigureAwait(false);
            }

            ArcLicenseLogger.Info("Heartbeat loop stopped.");
        }

        private async Task PerformHeartbeatCheckAsync(CancellationToken cancellationToken)
        {
            ArcOperatingMode currentMode;
            bool isAllowed;

            lock (_sync)
            {
                currentMode = _operatingMode;
                isAllowed = _runtimeState.IsAllowed;
            }

            // A tick is skipped while access is denied, so a blocked manager stays blocked until
            // something else rechecks.
            if (!isAllowed)
            {
                return;
            }

            if (currentMode == ArcOperatingMode.Free)
            {
                // Proactive transition check while staying in FREE
                ArcEntitlementResolution resolution = await TryResolveEntitlementWithTimeout(cancellationToken).ConfigureAwait(false);
                // A failed lookup leaves Free in place; a successful one may move into a
                // paid-governed, Disabled or Blocked mode through HandleModeTransitionAsync.
                if (resolution.IsSuccess)
                {
                    _freeModeService.ApplyServerPolicySnapshot(_cache!.Policy, resolution, _config.AppCode, _config.ClientVersion);
                    _storage.SaveComposite(_cache);
                    await HandleModeTransitionAsync(resolution.Mode, resolution, cancellationToken).ConfigureAwait(false);
                }
                return;
            }

            // Unknown, Disabled and Blocked modes do nothing on a tick.
            if (!IsPaidGovernedMode(currentMode))
            {
                return;
            }

            ArcLicenseClientResult heartbeat;
            try
            {
                // No timeout beyond the loop's cancellation token, unlike the four-second limit in
                // RecheckLicenseAsync.
                heartbeat = await _paidService.HeartbeatAsync(_cache!.PaidState, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                heartbeat = new ArcLicenseClientResult
                {
                    IsSuccess = false,
                    IsAllowed = false,
                    IsTransientFailure = true,
                    ErrorType = "heartbeat_exception",
                    Message = ex.Message
                };
            }

            if (heartbeat.IsSuccess && heartbeat.IsAllowed)
            {
                ArcOperatingMode heartbeatResolvedMode = ArcEntitlementResolver.ResolveModeFromPayload(heartbeat.Payload, _config.ClientVersion);
                UpdatePolicyFromPayload(heartbeatResolvedMode, heartbeat.Payload, heartbeat.Message);

                // As in startup validation, the payload can move the app to Free; that switch
                // saves the policy and skips the paid snapshot.
                if (heartbeatResolvedMode == ArcOperatingMode.Free)
                {
                    _operatingMode = ArcOperatingMode.Free;
                    _storage.SaveComposite(_cache);
                    UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Server přepnul aplikaci do FREE režimu.");
                    return;
                }

                _paidService.ApplyServerSnapshot(_cache.PaidState, heartbeat.Payload);
                _storage.SaveComposite(_cache);

                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "Licence je aktivní online.");
                return;
            }

            // A transient failure within grace keeps access with TransientFailureUsingGrace
            // status; anything else blocks.
            if (heartbeat.IsTransientFailure && _paidService.IsValidOfflineGrace(_cache!.PaidState, out _))
            {
                UpdateRuntimeState(ArcLicenseStatus.TransientFailureUsingGrace, true, "Dočasný výpadek spojení, pokračuje offline grace.");
                return;
            }

            BlockRuntime(
                BuildServerDenyMessage(heartbeat, "Offline grace vypršela nebo je neplatná. Připojte se k licenčnímu serveru."),
                FirstNonEmpty(heartbeat.Payload?.BlockReason, heartbeat.ErrorType));
        }

        /// <summary>
        /// Applies a mode reported by the resolver. A target equal to the current mode does
        /// nothing, and Unknown or any unhandled mode is ignored, so it never revokes access.
        /// </summary>
        private async Task HandleModeTransitionAsync(ArcOperatingMode targetMode, ArcEntitlementResolution resolution, CancellationToken cancellationToken)
        {
            ArcOperatingMode currentMode;
            lock (_sync)
            {
                currentMode = _operatingMode;
            }

            if (targetMode == currentMode)
            {
                return;
            }

            if (IsPaidGovernedMode(targetMode))
            {
                // Entering a paid-governed mode runs full online validation, which can itself end
                // in Free, grace or a block; only the resulting status is logged.
                var paidStartup = await EnterPaidGovernedStartupAsync(targetMode, resolution, cancellationToken).ConfigureAwait(false);
                ArcLicenseLogger.Info("Mode transition to paid-governed completed with status " + paidStartup.Status.ToString());
            }
            else if (targetMode == ArcOperatingMode.Free)
            {
                lock (_sync)
                {
                    _operatingMode = ArcOperatingMode.Free;
                }
                UpdateRuntimeState(ArcLicenseStatus.AllowedOnline, true, "AlnoRex běží ve FREE režimu.");
            }
            else if (targetMode == ArcOperatingMode.Disabled || targetMode == ArcOperatingMode.Blocked)
            {
                BlockRuntime(BuildBlockedPolicyMessage(resolution, "Přístup byl zablokován změnou politiky EvreNex."), FirstNonEmpty(resolution?.Payload?.BlockReason, "access_blocked"));
            }
        }

        /// <summary>
        /// Fills any missing part of the loaded cache with defaults and restamps app code and
        /// version on every start. The machine id is always overwritten, even with an empty one. A
        /// non-blank config key or e-mail wins over the cached value, while a blank config key
        /// keeps the cached key.
        /// </summary>
        private void EnsureCacheDefaults(string machineId)
        {
            if (_cache == null)
            {
                _cache = new ArcLicenseLocalCache
                {
                    Policy = ArcPolicyCache.CreateDefault(_config.AppCode, _config.ClientVersion),
                    PaidState = ArcLicenseState.CreateDefault(_config.AppCode, _config.ClientVersion)
                };
            }

            if (_cache.Policy == null)
            {
                _cache.Policy = ArcPolicyCache.CreateDefault(_config.AppCode, _config.ClientVersion);
            }

            if (_cache.PaidState == null)
            {
                _cache.PaidState = ArcLicenseState.CreateDefault(_config.AppCode, _config.ClientVersion);
            }

            _cache.Policy.AppCode = _config.AppCode;
            _cache.Policy.AppVersionSeen = _config.ClientVersion;

            _cache.PaidState.AppCode = _config.AppCode;
            _cache.PaidState.ClientVersion = _config.ClientVersion;
            _cache.PaidState.MachineId = machineId;
            _cache.PaidState.LicenseKey = FirstNonEmpty(_config.LicenseKey, _cache.PaidState.LicenseKey);
            _cache.PaidState.Email = FirstNonEmpty(_config.Email, _cache.PaidState.Email);
        }

        /// <summary>
        /// A null payload leaves the policy untouched; otherwise the mode is derived from the
        /// payload before updating.
        /// </summary>
        private void UpdatePolicyFromPaidPayload(ArcLicenseServerResponse? payload)
        {
            if (payload == null)
            {
                return;
            }

            ArcOperatingMode mode = ArcEntitlementResolver.ResolveModeFromPayload(payload, _config.ClientVersion);
            UpdatePolicyFromPayload(mode, payload, payload.Message);
        }

        /// <summary>
        /// Overwrites every server-sourced policy field, so a field absent from the payload becomes
        /// null instead of keeping an older value. The contact time is stamped now, and
        /// FreeModeConfirmedByServer is true only for Free.
        /// </summary>
        private void UpdatePolicyFromPayload(ArcOperatingMode mode, ArcLicenseServerResponse? payload, string message)
        {
            _cache!.Policy.LastKnownMode = mode;
            _cache.Policy.LastSuccessfulContactUtc = DateTime.UtcNow;
            _cache.Policy.EntitlementType = payload?.EntitlementType;
            _cache.Policy.AccessMode = payload?.AccessMode;
            _cache.Policy.BlockReason = payload?.BlockReason;
            _cache.Policy.Message = FirstNonEmpty(payload?.Message, message);
            _cache.Policy.PolicySource = payload?.PolicySource;
            _cache.Policy.MinSupportedVersion = payload?.MinSupportedVersion;
            _cache.Policy.LatestVersion = payload?.LatestVersion;
            _cache.Policy.PaidRequiredFromVersion = payload?.PaidRequiredFromVersion;
            _cache.Policy.FreeModeConfirmedByServer = mode == ArcOperatingMode.Free;
        }

        /// <summary>
        /// Central deny path: publishes Blocked and not allowed, marks the paid state as disallowed
        /// with the reason, persists, logs and notifies the callback. Paid-governed modes keep
        /// their mode, so later rechecks still go through the paid heartbeat.
        /// </summary>
        private void BlockRuntime(string message, string? blockReason)
        {
            lock (_sync)
            {
                // Without this rewrite, RecheckLicenseAsync would see Free and restore access
                // straight away.
                if (_operatingMode == ArcOperatingMode.Free)
                {
                    _operatingMode = ArcOperatingMode.Blocked;
                }

                _runtimeState.Status = ArcLicenseStatus.Blocked;
                _runtimeState.IsAllowed = false;
                _runtimeState.Message = message;
                _runtimeState.BlockReason = blockReason;
                _runtimeState.OperatingMode = _operatingMode;
                _runtimeState.EntitlementType = FirstNonEmpty(_cache?.Policy?.EntitlementType, _cache?.PaidState?.EntitlementType);
                _runtimeState.AccessMode = FirstNonEmpty(_cache?.Policy?.AccessMode, _cache?.PaidState?.AccessMode);

                if (_cache?.PaidState != null)
                {
                    _cache.PaidState.Allowed = false;
                    _cache.PaidState.BlockReason = blockReason;
                }
            }

            _storage.SaveComposite(_cache);

            ArcLicenseLogger.Error("Runtime block triggered: " + message + " | reason=" + blockReason);

            // The callback runs after the lock is released and its exceptions are swallowed, so a
            // failing handler cannot undo or interrupt the block.
            Action<string>? callback = _runtimeBlockCallback;
            if (callback != null)
            {
                try
                {
                    callback(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Publishes a state under the lock without touching _operatingMode; because it copies the
        /// current mode, callers that switch modes must set _operatingMode first. The block reason
        /// resets to null unless one is given.
        /// </summary>
        private void UpdateRuntimeState(ArcLicenseStatus status, bool allowed, string message, string? blockReason = null)
        {
            lock (_sync)
            {
                _runtimeState.Status = status;
                _runtimeState.IsAllowed = allowed;
                _runtimeState.Message = message;
                _runtimeState.BlockReason = blockReason;
                _runtimeState.OperatingMode = _operatingMode;
                _runtimeState.EntitlementType = FirstNonEmpty(_cache?.Policy?.EntitlementType, _cache?.PaidState?.EntitlementType);
                _runtimeState.AccessMode = FirstNonEmpty(_cache?.Policy?.AccessMode, _cache?.PaidState?.AccessMode);
            }
        }

        /// <summary>
        /// Exactly these four modes need a paid licence check; every other mode, such as Free or
        /// Unknown, does not.
        /// </summary>
        private static bool IsPaidGovernedMode(ArcOperatingMode mode)
        {
            return mode == ArcOperatingMode.PaidRequired ||
                   mode == ArcOperatingMode.Trial ||
                   mode == ArcOperatingMode.Grandfathered ||
                   mode == ArcOperatingMode.Internal;
        }

        /// <summary>
        /// Accepts only text that round-trips to a UTC DateTime, such as ISO 8601 text ending in Z.
        /// Text with an explicit offset is converted to local time, and text without a zone stays
        /// unspecified; both are rejected.
        /// </summary>
        private static bool TryParseUtc(string? value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out utc)
                   && utc.Kind == DateTimeKind.Utc;
        }

        /// <summary>
        /// Returns preferred when it has non-whitespace content, otherwise fallback as given, which
        /// may itself be null or blank.
        /// </summary>
        private static string FirstNonEmpty(string? preferred, string? fallback)
        {
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred!;
            }

            return fallback!;
        }

        /// <summary>
        /// Chooses the denial text in order: a fixed paid-required message when the block reason
        /// equals PAID_REQUIRED_VERSION after trimming and upper-casing (so "
        /// paid_required_version" also matches), then the client message, then the payload message,
        /// then the fallback.
        /// </summary>
        private static string BuildServerDenyMessage(ArcLicenseClientResult result, string fallbackMessage)
        {
            string blockReason = (result?.Payload?.BlockReason ?? string.Empty).Trim().ToUpperInvariant();

            if (blockReason == "PAID_REQUIRED_VERSION")
            {
                return "Tato verze AlnoRex vyžaduje placenou licenci. Otevřete dialog Licence a zadejte licenční klíč a e-mail.";
            }

            string clientMessage = (result?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(clientMessage))
            {
                return clientMessage;
            }

            string payloadMessage = (result?.Payload?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(payloadMessage))
            {
                return payloadMessage;
            }

            return fallbackMessage;
        }

        /// <summary>
        /// Prefers the payload message, then the resolution's own message, then the fallback; for a
        /// failed lookup the resolution message is the exception text set by
        /// TryResolveEntitlementWithTimeout.
        /// </summary>
        private static string BuildBlockedPolicyMessage(ArcEntitlementResolution resolution, string fallback)
        {
            string payloadMessage = (resolution?.Payload?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(payloadMessage))
            {
                return payloadMessage;
            }

            string resolutionMessage = (resolution?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(resolutionMessage))
            {
                return resolutionMessage;
            }

            return fallback;
        }

        /// <summary>
        /// Trial, Internal and Grandfathered each get their own text; PaidRequired and any other
        /// mode share the generic paid-licence text.
        /// </summary>
        private static string BuildMissingCredentialsMessage(ArcOperatingMode mode)
        {
            if (mode == ArcOperatingMode.Trial)
            {
                return "Pro režim TRIAL je vyžadována aktivace licence (klíč + e-mail).";
            }

            if (mode == ArcOperatingMode.Internal)
            {
                return "Pro interní režim je vyžadována platná interní licence (klíč + e-mail).";
            }
            
            if (mode == ArcOperatingMode.Grandfathered)
            {
                return "Pro tento režim je vyžadována platná licence (klíč + e-mail).";
            }

            return "Tato verze AlnoRex vyžaduje placenou licenci (klíč + e-mail).";
        }
    }
}
