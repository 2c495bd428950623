/*
 * Holds one process-wide license manager behind a static facade for a Revit add-in. Initialize
 * loads the config and creates the manager without initializing it. The manager's async
 * initialization runs later, either synchronously on the first command click in
 * EnsureLicensedOrShowMessage or through the gated EnsureManagerReadyAsync used by dashboard
 * actions. Shared fields are guarded by the Sync lock, and awaited manager calls run outside it.
 * Registered ribbon buttons are re-enabled on each Idling event, and user warnings pass through a
 * five-second duplicate filter. Shutdown stops and releases the manager and unsubscribes from
 * Idling, so Initialize can run again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.Licensing;

public static class ArcLicenseRuntime
{
    /// <summary>
    /// Guards every mutable static field below and the ProtectedButtons list. It is held only for
    /// short reads and writes, because C# does not allow an await inside a lock.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<PushButton> ProtectedButtons = new();
    /// <summary>
    /// Serializes the lazy initialization in EnsureManagerReadyAsync. A SemaphoreSlim is used
    /// because a lock cannot span the awaited InitializeAsync.
    /// </summary>
    private static readonly SemaphoreSlim ManagerInitGate = new(1, 1);
    /// <summary>
    /// Starts in Czech and is replaced from Revit's UI language by TryRefreshLocalization during
    /// Initialize.
    /// </summary>
    private static FlowLocalization _loc = FlowLocalization.Load(FlowLocale.Czech);
    private static ArcLicenseManager? _manager;
    private static ArcLicenseConfig? _config;
    /// <summary>
    /// Becomes true only after InitializeAsync has completed. A manager can exist while this is
    /// false, between Initialize and the first command click or dashboard action.
    /// </summary>
    private static bool _managerInitialized;
    private static UIControlledApplication? _application;
    /// <summary>
    /// Prevents a second Idling subscription. Shutdown clears it after unsubscribing.
    /// </summary>
    private static bool _idlingSubscribed;
    /// <summary>
    /// Together with _lastUserWarningMessage, lets ShowUserWarningDeduped drop a repeat of the same
    /// text within five seconds.
    /// </summary>
    private static DateTime _lastUserWarningUtc = DateTime.MinValue;
    private static string? _lastUserWarningMessage;
    /// <summary>
    /// Generated once per process, so every feedback request sent during one Revit session carries
    /// the same SessionId.
    /// </summary>
    private static readonly string FeedbackSessionId = Guid.NewGuid().ToString("N");

    public static event Action<ArcLicenseDashboardStatus>? RuntimeBlocked;

    /// <summary>
    /// On the first call this returns Unknown, because the manager is created here but not yet
    /// initialized. A repeat call while a manager exists only stores the new application. It then
    /// reports the current status if initialization has finished since, or Unknown otherwise.
    /// </summary>
    public static ArcLicenseStartupResult Initialize(UIControlledApplication application)
    {
        lock (Sync)
        {
            _application = application;
            if (_manager is not null)
            {
                return _managerInitialized
                    ? ToStartupResult(_manager.GetCurrentStatus())
                    : new ArcLicenseStartupResult { Status = ArcLicenseStatus.Unknown, Message = string.Empty };
            }

            _config = ArcLicenseConfig.Load();
            _manager = new ArcLicenseManager(_config);
            _managerInitialized = false;
            TryRefreshLocalization(application);
            // Subscribing inside the lock means two concurrent Initialize calls cannot both attach
            // the Idling handler.
            SubscribeIdlingIfNeeded();
        }

        return new ArcLicenseStartupResult { Status = ArcLicenseStatus.Unknown, Message = string.Empty };
    }

    /// <summary>
    /// Null buttons are ignored. Entries are never removed one by one: the list is cleared only by
    /// Shutdown, so registering the same button twice keeps two entries.
    /// </summary>
    public static void RegisterProtectedButton(PushButton? button)
    {
        if (button is null)
        {
            return;
        }

        lock (Sync)
        {
            ProtectedButtons.Add(button);
        }

        // Sets Enabled at once instead of waiting for the next Idling tick. This runs outside the
        // lock.
        ApplyButtonState(button, enabled: true);
    }

    /// <summary>
    /// Unlike OnIdling, this iterates the live list, so ApplyButtonState runs while Sync is held.
    /// </summary>
    private static void UpdateProtectedButtons()
    {
        lock (Sync)
        {
            foreach (var btn in ProtectedButtons)
            {
                ApplyButtonState(btn, enabled: true);
            }
        }
    }

    /// <summary>
    /// Returns false before Initialize or after Shutdown, when no manager exists.
    /// </summary>
    public static bool IsFeatureAccessAllowed()
    {
        lock (Sync)
        {
            return _manager?.IsFeatureAccessAllowed() ?? false;
        }
    }

    /// <summary>
    /// Gate called on each command click: it returns true when the feature may run, and otherwise
    /// shows a dialog and returns false. The order is: lazy init on first use, a policy refresh, a
    /// status read, a forced recheck for the listed modes, and finally an activation prompt when
    /// the block looks like missing credentials. Every async step is waited on synchronously, so
    /// the calling UI thread blocks until each call completes.
    /// </summary>
    public static bool EnsureLicensedOrShowMessage(string featureLabel)
    {
        ArcLicenseRuntimeState? state;
        ArcLicenseManager? manager;
        lock (Sync)
        {
            manager = _manager;
            // Status is read only once the manager is initialized. Until then state stays null and
            // is filled by the lazy init below.
            state = _managerInitialized ? _manager?.GetCurrentStatus() : null;
        }

        if (manager is null)
        {
            TaskDialog.Show("AlnoRex", T("license_runtime_not_initialized", "Licencování nebylo inicializováno."));
            return false;
        }

        // Lazy init path for the first click after Initialize. A failure is logged, shown to the
        // user and blocks the command; it never falls through to the checks below.
        if (!_managerInitialized)
        {
            try
            {
                _ = manager.InitializeAsync(OnRuntimeBlocked, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                lock (Sync)
                {
                    _managerInitialized = true;
                    state = _manager?.GetCurrentStatus();
                }
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Lazy license init failed: " + ex.Message);
                TaskDialog.Show(
                    "AlnoRex",
                    T("license_runtime_init_failed_prefix", "Inicializace licencování selhala.") + "\n\n" + ex.Message);
                return false;
            }
        }

        try
        {
            // Refresh failures are only logged. The status read afterwards is then whatever the
            // manager already held.
            _ = manager.RefreshDashboardStatusAsync(CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            ArcLicenseLogger.Warn("Policy refresh on command click failed: " + ex.Message);
        }

        lock (Sync)
        {
            state = _manager?.GetCurrentStatus();
        }

        if (state?.IsAllowed == true)
        {
            return true;
        }

        // Dynamic rollout guard: at command-click time force a lightweight
        // recheck so app becomes allowed immediately after server rollout
        // without waiting for the background check-in cadence.
        if (state is not null && manager is not null)
        {
            // Modes not listed here skip the recheck and keep the state just read.
            var shouldRetry = state.OperatingMode is ArcOperatingMode.PaidRequired
                              or ArcOperatingMode.Trial
                              or ArcOperatingMode.Grandfathered
                              or ArcOperatingMode.Internal
                              or ArcOperatingMode.Unknown;
            if (shouldRetry)
            {
                try
                {
                    manager.RecheckLicenseAsync().GetAwaiter().GetResult();
                    // Buttons are re-enabled right after the recheck so the ribbon matches the new
                    // state without waiting for Idling.
                    UpdateProtectedButtons();
                }
                catch (Exception ex)
                {
                    ArcLicenseLogger.Warn("License recheck failed in EnsureLicensedOrShowMessage: " + ex.Message);
                }

                lock (Sync)
                {
                    // Keeps the previous state if Shutdown cleared the manager during the recheck.
                    state = _manager?.GetCurrentStatus() ?? state;
                }
            }
        }

        if (state?.IsAllowed == true)
        {
            return true;
        }

        // Reached when no status could be read at all, for example when Shutdown cleared the
        // manager while the calls above were running.
        if (state is null)
        {
            TaskDialog.Show("AlnoRex", T("license_runtime_state_unavailable", "Licenční stav není dostupný."));
            return false;
        }

        if (state.IsAllowed)
        {
            return true;
        }

        var message = string.IsNullOrWhiteSpace(state.Message)
            ? "Přístup byl zablokován licenčním serverem."
            : state.Message;
        var feature = string.IsNullOrWhiteSpace(featureLabel) ? "Tato funkce" : featureLabel;

        // For missing/invalid credentials, prompt immediately on command click instead of only showing
        // a generic blocked message on startup/dashboard.
        var missingCredentials = message.IndexOf("klíč", StringComparison.OrdinalIgnoreCase) >= 0
                                 || message.IndexOf("e-mail", StringComparison.OrdinalIgnoreCase) >= 0
                                 || message.IndexOf("licenc", StringComparison.OrdinalIgnoreCase) >= 0
                                 || string.Equals(state.BlockReason, "license_missing", StringComparison.OrdinalIgnoreCase);
        if (missingCredentials && TryPromptForCredentialsAndActivate())
        {
            return true;
        }

        // Because the warning is deduplicated, repeated clicks that produce the same message
        // within five seconds show only one dialog.
        ShowUserWarningDeduped(
            feature + " není dostupná.\n\n" +
            message);
        return false;
    }

    /// <summary>
    /// The manager is detached under the lock first, so concurrent callers already see none. Its
    /// heartbeat is then stopped and it is released outside the lock. Each step ignores its own
    /// failure, so release still runs if stopping the heartbeat throws. _config and _loc are kept,
    /// which lets a later EnsureManagerReadyAsync reuse the loaded config. Buttons must be
    /// registered again after a new Initialize.
    /// </summary>
    public static void Shutdown()
    {
        ArcLicenseManager? manager;

        lock (Sync)
        {
            manager = _manager;
            _manager = null;
            _managerInitialized = false;
        }

        if (manager is null)
        {
            return;
        }

        try
        {
            manager.StopHeartbeatAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }

        try
        {
            manager.ReleaseAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }

        lock (Sync)
        {
            if (_idlingSubscribed && _application is not null)
            {
                _application.Idling -= OnIdling;
            }

            _idlingSubscribed = false;
            _application = null;
            ProtectedButtons.Clear();
        }
    }

    /// <summary>
    /// Callback handed to InitializeAsync. It logs the message, rebuilds the dashboard status and
    /// raises RuntimeBlocked. Exceptions from the status read or from subscribers are swallowed, so
    /// they do not return into the manager.
    /// </summary>
    private static void OnRuntimeBlocked(string message)
    {
        ArcLicenseLogger.Warn("Runtime block notification: " + (message ?? string.Empty));
        try
        {
            var status = GetDashboardStatus();
            RuntimeBlocked?.Invoke(status);
        }
        catch
        {
            // no-op
        }
    }

    /// <summary>
    /// The caller must hold Sync. Only Initialize calls this, and it does so inside its lock.
    /// </summary>
    private static void SubscribeIdlingIfNeeded()
    {
        if (_application is null || _idlingSubscribed)
        {
            return;
        }

        _application.Idling += OnIdling;
        _idlingSubscribed = true;
    }

    /// <summary>
    /// Copies the list under the lock and sets Enabled outside it, so Sync is not held while ribbon
    /// items are touched.
    /// </summary>
    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        List<PushButton> protectedButtons;
        lock (Sync)
        {
            protectedButtons = new List<PushButton>(ProtectedButtons);
        }

        for (var i = 0; i < protectedButtons.Count; i++)
        {
            ApplyButtonState(protectedButtons[i], enabled: true);
        }
    }

    /// <summary>
    /// An exception while setting Enabled is swallowed, so one failing button does not stop a loop
    /// over the rest.
    /// </summary>
    private static void ApplyButtonState(PushButton? button, bool enabled)
    {
        if (button is null)
        {
            return;
        }

        try
        {
            ((RibbonItem)button).Enabled = enabled;
        }
        catch
        {
            // no-op
        }
    }

    /// <summary>
    /// Works without an initialized manager: it uses the cached config, or loads one, and builds
    /// the request itself. A blank subject or type becomes null. Dump and screenshots are sent only
    /// when requested and non-empty. The send is capped at ten seconds. Returns (true, null) on
    /// success; otherwise it returns false with the server message, or with the exception text when
    /// the send throws.
    /// </summary>
    public static async Task<(bool success, string? error)> SubmitFeedbackAsync(
        string? subject,
        string? feedbackType,
        string body,
        bool includeDump,
        string? dump,
        IReadOnlyList<string>? screenshots = null)
    {
        ArcLicenseConfig? cfg;
        lock (Sync)
        {
            cfg = _config;
        }

        cfg ??= ArcLicenseConfig.Load();

        string machineId;
        try
        {
            // If the machine id cannot be built, a random id is sent instead, and it differs on
            // every such failure.
            machineId = new ArcMachineIdProvider().BuildMachineId();
        }
        catch
        {
            machineId = Guid.NewGuid().ToString("N");
        }

        var request = new ArcFeedbackRequest
        {
            App = cfg.AppCode,
            Version = cfg.ClientVersion,
            Language = "CZE",
            Type = string.IsNullOrWhiteSpace(feedbackType) ? null : feedbackType.Trim(),
            Subject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim(),
            Body = body.Trim(),
            HasDump = includeDump && !string.IsNullOrWhiteSpace(dump),
            Dump = includeDump && !string.IsNullOrWhiteSpace(dump) ? dump.Trim() : null,
            HasScreenshots = screenshots is not null && screenshots.Count > 0,
            Screenshots = screenshots is not null && screenshots.Count > 0 ? screenshots.ToList() : null,
            SessionId = FeedbackSessionId,
            ClientHash = machineId,
            CreatedAtUtc = DateTime.UtcNow.ToString("o")
        };

        try
        {
            var client = new ArcLicenseClient(cfg);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var result = await client.SubmitFeedbackAsync(request, cts.Token);
            return result.IsSuccess ? (true, null) : (false, result.Message ?? "Odeslání selhalo.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// When a manager exists, even one not yet initialized, this delegates to it. Otherwise it
    /// reads the on-disk cache and builds a snapshot with IsAllowed false. Where the policy cache
    /// and the paid state both hold a value, the policy cache wins. FreeModeConfirmedByServer is
    /// true only when the cache explicitly says so.
    /// </summary>
    public static ArcLicenseDashboardStatus GetDashboardStatus()
    {
        lock (Sync)
        {
            if (_manager is not null)
            {
                return _manager.GetDashboardStatus();
            }
        }

        var cfg = ArcLicenseConfig.Load();
        var storage = new ArcLicenseStorage(cfg.LicenseStatePath);
        var cache = storage.LoadCompositeOrDefault(cfg.AppCode, cfg.ClientVersion);
        var paidState = cache?.PaidState;
        var policyCache = cache?.Policy;

        return new ArcLicenseDashboardStatus
        {
            RuntimeStatus = ArcLicenseStatus.Unknown,
            OperatingMode = policyCache?.LastKnownMode ?? ArcOperatingMode.Unknown,
            IsAllowed = false,
            StatusMessage = "Licencování není inicializováno.",
            EntitlementType = policyCache?.EntitlementType ?? paidState?.EntitlementType,
            AccessMode = policyCache?.AccessMode ?? paidState?.AccessMode,
            BlockReason = paidState?.BlockReason,
            LicenseKey = paidState?.LicenseKey,
            Email = paidState?.Email,
            ExpiresAt = paidState?.ExpiresAt,
            GraceUntil = paidState?.GraceUntil,
            SeatsUsed = paidState?.SeatsUsed,
            SeatsTotal = paidState?.SeatsTotal,
            LastSuccessfulContactUtc = policyCache?.LastSuccessfulContactUtc ?? paidState?.LastSuccessfulContactUtc,
            LastHeartbeatUtc = paidState?.LastHeartbeatUtc,
            FreeModeConfirmedByServer = policyCache?.FreeModeConfirmedByServer == true,
            PaidRequiredFromVersion = policyCache?.PaidRequiredFromVersion ?? paidState?.PaidRequiredFromVersion,
            MinSupportedVersion = policyCache?.MinSupportedVersion ?? paidState?.MinSupportedVersion,
            LatestVersion = policyCache?.LatestVersion ?? paidState?.LatestVersion
        };
    }

    /// <summary>
    /// This and the two wrappers below ensure an initialized manager first, creating one even if
    /// Initialize never ran. When that fails they return the init error, or a generic message,
    /// instead of calling the manager.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> RefreshDashboardStatusAsync()
    {
        var initResult = await EnsureManagerReadyAsync().ConfigureAwait(false);
        var isReady = initResult.ready;
        var error = initResult.error;
        var manager = initResult.manager;
        if (!isReady || manager is null)
        {
            return (false, string.IsNullOrWhiteSpace(error) ? "Licencování není inicializováno." : error);
        }

        return await manager.RefreshDashboardStatusAsync(CancellationToken.None).ConfigureAwait(false);
    }

    public static async Task<(bool Success, string? ErrorMessage)> UpdateLicenseCredentialsAsync(string? licenseKey, string? email)
    {
        var initResult = await EnsureManagerReadyAsync().ConfigureAwait(false);
        var isReady = initResult.ready;
        var error = initResult.error;
        var manager = initResult.manager;
        if (!isReady || manager is null)
        {
            return (false, string.IsNullOrWhiteSpace(error) ? "Licencování není inicializováno." : error);
        }

        return await manager.UpdateLicenseCredentialsAsync(licenseKey, email, CancellationToken.None).ConfigureAwait(false);
    }

    public static async Task<(bool Success, string? ErrorMessage)> LogoutSessionAsync(bool includeLicenseDeactivation)
    {
        var initResult = await EnsureManagerReadyAsync().ConfigureAwait(false);
        var ok = initResult.ready;
        var error = initResult.error;
        var manager = initResult.manager;
        if (!ok || manager is null)
        {
            return (false, string.IsNullOrWhiteSpace(error) ? "Licencování není inicializováno." : error);
        }

        return await manager.LogoutSessionAsync(includeLicenseDeactivation, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Failures are only logged, and the caller receives no result.
    /// </summary>
    public static async Task StartUsageSessionAsync()
    {
        var init = await EnsureManagerReadyAsync().ConfigureAwait(false);
        if (!init.ready || init.manager is null)
        {
            if (!string.IsNullOrWhiteSpace(init.error))
            {
                ArcLicenseLogger.Warn("StartUsageSessionAsync: " + init.error);
            }

            return;
        }

        try
        {
            await init.manager.ResumeUsageSessionAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ArcLicenseLogger.Warn("StartUsageSessionAsync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike StartUsageSessionAsync, this never triggers initialization. With no initialized
    /// manager there is no session to pause, so it returns silently.
    /// </summary>
    public static async Task StopUsageSessionAsync()
    {
        ArcLicenseManager? manager;
        bool ready;
        lock (Sync)
        {
            manager = _manager;
            ready = _managerInitialized;
        }

        if (!ready || manager is null)
        {
            return;
        }

        try
        {
            await manager.PauseUsageSessionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ArcLicenseLogger.Warn("StopUsageSessionAsync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Double-checked lazy init. A fast path under Sync returns when init is already done.
    /// Otherwise the semaphore admits one caller at a time. That caller rechecks the flag, since
    /// another caller may have finished meanwhile, and recreates the manager if Shutdown cleared
    /// it. It then awaits InitializeAsync outside the lock. On failure the flag stays false, so the
    /// next call retries, and the manager is returned with ready set to false.
    /// </summary>
    private static async Task<(bool ready, string? error, ArcLicenseManager? manager)> EnsureManagerReadyAsync()
    {
        ArcLicenseManager? manager;

        lock (Sync)
        {
            if (_manager is null)
            {
                _config ??= ArcLicenseConfig.Load();
                _manager = new ArcLicenseManager(_config);
            }

            manager = _manager;
            if (_managerInitialized)
            {
                return (true, null, manager);
            }
        }

        await ManagerInitGate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (Sync)
            {
                manager = _manager;
                if (manager is null)
                {
                    _config ??= ArcLicenseConfig.Load();
                    _manager = new ArcLicenseManager(_config);
                    manager = _manager;
                }

                if (_managerInitialized)
                {
                    return (true, null, manager);
                }
            }

            await manager.InitializeAsync(OnRuntimeBlocked, CancellationToken.None).ConfigureAwait(false);

            lock (Sync)
            {
                _managerInitialized = true;
            }

            return (true, null, manager);
        }
        catch (Exception ex)
        {
            ArcLicenseLogger.Warn("Lazy runtime init for dashboard action failed: " + ex.Message);
            return (false, ex.Message, manager);
        }
        finally
        {
            // Released in finally, so a failed init does not leave later callers waiting on the
            // gate.
            ManagerInitGate.Release();
        }
    }

    /// <summary>
    /// A null state yields Unknown with a generic message; otherwise status and message are copied
    /// through unchanged.
    /// </summary>
    private static ArcLicenseStartupResult ToStartupResult(ArcLicenseRuntimeState state)
    {
        if (state is null)
        {
            return new ArcLicenseStartupResult
            {
                Status = ArcLicenseStatus.Unknown,
                Message = "Licencování není dostupné."
            };
        }

        return new ArcLicenseStartupResult
        {
            Status = state.Status,
            Message = state.Message
        };
    }

    /// <summary>
    /// Shows the credential dialog with empty fields. It returns false on cancel, on a blank key or
    /// email (each with its own warning), or when activation fails or leaves access denied.
    /// Activation goes through UpdateLicenseCredentialsAsync, waited on synchronously on the
    /// calling thread.
    /// </summary>
    private static bool TryPromptForCredentialsAndActivate()
    {
        if (!ArcLicenseCredentialPrompt.TryPrompt(
                T("license_runtime_prompt_title", "Aktivace licence AlnoRex"),
                T("license_runtime_prompt_hint", "Pro tuto verzi je vyžadována placená licence. Zadejte klíč a e-mail."),
                string.Empty,
                string.Empty,
                T("license_prompt_key_label", "Licenční klíč:"),
                T("license_prompt_email_label", "E-mail:"),
                T("license_prompt_activate_button", "Aktivovat"),
                T("license_prompt_cancel_button", "Storno"),
                out var key,
                out var email))
        {
            return false;
        }

        var normalizedKey = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            ShowUserWarningDeduped(T("license_runtime_key_empty", "Licenční klíč je prázdný."));
            return false;
        }

        var normalizedEmail = (email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedEmail))
        {
            ShowUserWarningDeduped(T("license_runtime_email_required", "E-mail je povinný."));
            return false;
        }

        try
        {
            var (success, error) = UpdateLicenseCredentialsAsync(normalizedKey, normalizedEmail).GetAwaiter().GetResult();
            // A successful credential update is not enough on its own: access is read again, and
            // if it is still denied the method shows a warning and returns false.
            if (success && IsFeatureAccessAllowed())
            {
                return true;
            }

            ShowUserWarningDeduped(string.IsNullOrWhiteSpace(error) ? "Aktivace licence selhala." : error);
            return false;
        }
        catch (Exception ex)
        {
            ShowUserWarningDeduped(T("license_runtime_activation_failed", "Aktivace licence selhala.") + "\n\n" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Blank input shows a generic localized message. For example, the same text shown at t=0 s and
    /// again at t=3 s is suppressed. At t=6 s, or with any different text, it is shown and the
    /// timer restarts.
    /// </summary>
    private static void ShowUserWarningDeduped(string? message)
    {
        var normalized = string.IsNullOrWhiteSpace(message)
            ? T("license_warning_unknown", "Neznámá chyba licencování.")
            : message!.Trim();

        var now = DateTime.UtcNow;
        lock (Sync)
        {
            var sameMessage = string.Equals(_lastUserWarningMessage, normalized, StringComparison.Ordinal);
            if (sameMessage && (now - _lastUserWarningUtc).TotalSeconds < 5)
            {
                return;
            }

            _lastUserWarningMessage = normalized;
            _lastUserWarningUtc = now;
        }

        // Shown outside the lock because TaskDialog.Show blocks until the user dismisses it.
        TaskDialog.Show("AlnoRex", normalized);
    }

    /// <summary>
    /// If _loc is null, a fresh Czech table is loaded on each call.
    /// </summary>
    private static string T(string key, string fallback) => (_loc ?? FlowLocalization.Load(FlowLocale.Czech)).T(key, fallback);

    /// <summary>
    /// A null application, or any failure while resolving Revit's language, leaves the texts in
    /// Czech.
    /// </summary>
    private static void TryRefreshLocalization(UIControlledApplication application)
    {
        try
        {
            var lang = application?.ControlledApplication?.Language ?? Autodesk.Revit.ApplicationServices.LanguageType.Czech;
            _loc = FlowLocalization.Load(FlowLocaleResolver.FromRevitLanguage(lang));
        }
        catch
        {
            _loc = FlowLocalization.Load(FlowLocale.Czech);
        }
    }
}
