using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Paid licence calls for the manager: online validation with key and e-mail, heartbeat of the
    /// session, seat release, and the offline grace check (signed cached state plus clock guard).
    /// </summary>
    internal sealed class ArcPaidLicenseService
    {
        private readonly ArcLicenseConfig _config;
        private readonly ArcLicenseClient _client;
        private readonly ArcGraceVerifier _graceVerifier;
        private readonly ArcTimeTamperGuard _tamperGuard;

        public ArcPaidLicenseService(
            ArcLicenseConfig config,
            ArcLicenseClient client,
            ArcGraceVerifier graceVerifier,
            ArcTimeTamperGuard tamperGuard)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _graceVerifier = graceVerifier ?? throw new ArgumentNullException(nameof(graceVerifier));
            _tamperGuard = tamperGuard ?? throw new ArgumentNullException(nameof(tamperGuard));
        }

        public bool RequiresCredentials(ArcLicenseState? state)
        {
            return state == null
                   || string.IsNullOrWhiteSpace(state.LicenseKey)
                   || string.IsNullOrWhiteSpace(state.Email);
        }

        public Task<ArcLicenseClientResult> ValidateOnlineAsync(ArcLicenseState state, CancellationToken cancellationToken)
        {
            var machineId = (state?.MachineId ?? string.Empty).Trim();
            return _client.ValidateAsync(new ArcLicenseValidateRequest
            {
                LicenseKey = (state?.LicenseKey ?? string.Empty).Trim(),
                Email = (state?.Email ?? string.Empty).Trim(),
                MachineId = machineId,
                SeatId = machineId,
                ClientVersion = _config.ClientVersion,
                AppCode = _config.AppCode
            }, cancellationToken);
        }

        /// <summary>
        /// Without a session token (new credentials, released seat) the licence is validated again,
        /// which is how a new session is opened.
        /// </summary>
        public Task<ArcLicenseClientResult> HeartbeatAsync(ArcLicenseState state, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(state?.SessionToken))
            {
                return ValidateOnlineAsync(state, cancellationToken);
            }

            return _client.HeartbeatAsync(new ArcLicenseHeartbeatRequest
            {
                SessionToken = state.SessionToken.Trim(),
                MachineId = state.MachineId,
                ClientVersion = _config.ClientVersion
            }, cancellationToken);
        }

        /// <summary>
        /// Frees the seat held by the session token; nothing to do without one.
        /// </summary>
        public async Task ReleaseAsync(ArcLicenseState? state)
        {
            if (string.IsNullOrWhiteSpace(state?.SessionToken))
            {
                return;
            }

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _config.RequestTimeoutSeconds))))
            {
                await _client.ReleaseAsync(new ArcLicenseReleaseRequest
                {
                    SessionToken = state.SessionToken.Trim(),
                    MachineId = state.MachineId,
                    ClientVersion = _config.ClientVersion
                }, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the server's reply into the paid state (the session token only when one came),
        /// then records the server time for the clock guard.
        /// </summary>
        public void ApplyServerSnapshot(ArcLicenseState? state, ArcLicenseServerResponse? payload)
        {
            if (state == null || payload == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(payload.SessionToken))
            {
                state.SessionToken = payload.SessionToken;
            }

            state.ExpiresAt = payload.ExpiresAt;
            state.GraceUntil = payload.GraceUntil;
            state.SeatsUsed = payload.SeatsUsed;
            state.SeatsTotal = payload.SeatsTotal;
            state.EntitlementType = payload.EntitlementType;
            state.AccessMode = payload.AccessMode;
            state.BlockReason = payload.BlockReason;
            state.PolicySource = payload.PolicySource;
            state.SignaturePublic = payload.SignaturePublic;
            state.SignedPayload = payload.SignedPayload;
            state.RuntimeSigningPublicKey = payload.RuntimeSigningPublicKey;
            state.RuntimeSigningPublicKeySig = payload.RuntimeSigningPublicKeySig;
            state.MinSupportedVersion = payload.MinSupportedVersion;
            state.LatestVersion = payload.LatestVersion;
            state.PaidRequiredFromVersion = payload.PaidRequiredFromVersion;
            state.Allowed = payload.IsAllowedByServer();
            state.LastHeartbeatUtc = DateTime.UtcNow;

            // Sets ServerTime and LastSuccessfulContactUtc and stores the tamper snapshot.
            _tamperGuard.UpdateFromServer(state, payload.ServerTime);
        }

        /// <summary>
        /// Grace needs a key, a valid signed cached state and a clock that has not gone back.
        /// </summary>
        public bool IsValidOfflineGrace(ArcLicenseState? state, out string reason)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                reason = "Chybí licenční klíč.";
                return false;
            }

            if (!_graceVerifier.TryValidateCachedState(state, _config, out reason))
            {
                return false;
            }

            return _tamperGuard.IsClockValidForOffline(state, out reason);
        }

        public void ClearLocalTamperState()
        {
            _tamperGuard.ClearAll();
        }
    }
}
