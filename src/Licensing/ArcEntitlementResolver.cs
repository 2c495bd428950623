/*
 * Turns the license server's validate answer into an operating mode plus flags that tell a
 * retryable failure from a server refusal. ResolveAsync sends a request without a key, identified
 * by machine id, and hands the payload to ResolveModeFromPayload. That method maps entitlement
 * type and block reason to a mode through ordered rules. A null client result gives every flag
 * false and mode Unknown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Mode is Unknown whenever there is no payload; Payload is passed through unchanged for later
    /// policy caching.
    /// </summary>
    public sealed class ArcEntitlementResolution
    {
        public bool IsSuccess { get; set; }
        public bool IsTransientFailure { get; set; }
        public bool IsAuthoritativeDeny { get; set; }
        public ArcOperatingMode Mode { get; set; }
        public string Message { get; set; }
        public ArcLicenseServerResponse Payload { get; set; }
    }

    public sealed class ArcEntitlementResolver
    {
        private readonly ArcLicenseClient _client;
        private readonly ArcLicenseConfig _config;

        public ArcEntitlementResolver(ArcLicenseClient client, ArcLicenseConfig config)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Seat id reuses the machine id, and license key and email stay null, so only machine,
        /// client version and app code identify the request.
        /// </summary>
        public async Task<ArcEntitlementResolution> ResolveAsync(string machineId, CancellationToken cancellationToken)
        {
            var validateRequest = new ArcLicenseValidateRequest
            {
                LicenseKey = null,
                Email = null,
                MachineId = machineId,
                SeatId = machineId,
                ClientVersion = _config.ClientVersion,
                AppCode = _config.AppCode
            };

            var result = await _client.ValidateAsync(validateRequest, cancellationToken).ConfigureAwait(false);
            var payload = result?.Payload;
            var mode = ResolveModeFromPayload(payload, _config.ClientVersion);
            return new ArcEntitlementResolution
            {
                IsSuccess = result?.IsSuccess ?? false,
                IsTransientFailure = result?.IsTransientFailure ?? false,
                IsAuthoritativeDeny = IsAuthoritativeDeny(result),
                Mode = mode,
                Message = result?.Message,
                Payload = payload
            };
        }

        /// <summary>
        /// Rules are checked in order and the first match wins. Disabling block reasons beat any
        /// entitlement type, so a TRIAL payload with VERSION_BELOW_MIN still gives Disabled. Types
        /// and reasons match case-insensitively after trimming.
        /// </summary>
        public static ArcOperatingMode ResolveModeFromPayload(ArcLicenseServerResponse payload, string clientVersion)
        {
            if (payload == null)
            {
                return ArcOperatingMode.Unknown;
            }

            var entitlementType = NormalizeUpper(payload.EntitlementType);
            var blockReason = NormalizeUpper(payload.BlockReason);
            var accessMode = NormalizeLower(payload.AccessMode);
            var allowed = payload.IsAllowedByServer();

            if (blockReason == "APP_DISABLED" ||
                blockReason == "ENTITLEMENT_DISABLED" ||
                entitlementType == "DISABLED")
            {
                return ArcOperatingMode.Disabled;
            }

            if (blockReason == "CLIENT_VERSION_UNSUPPORTED" ||
                blockReason == "VERSION_BELOW_MIN" ||
                blockReason == "VERSION_ABOVE_MAX")
            {
                return ArcOperatingMode.Disabled;
            }

            // A PAID_REQUIRED_VERSION reason wins even when the server allows. Otherwise, server
            // permission or access mode "free" gives Free, and anything else gives Blocked.
            if (entitlementType == "FREE")
            {
                if (blockReason == "PAID_REQUIRED_VERSION")
                {
                    return ArcOperatingMode.PaidRequired;
                }

                if (allowed || accessMode == "free")
                {
                    return ArcOperatingMode.Free;
                }

                return ArcOperatingMode.Blocked;
            }

            // Falls back to Free only for a client the comparer ranks below a non-blank
            // PaidRequiredFromVersion; without a threshold the result is always PaidRequired.
            if (entitlementType == "PAID")
            {
                var threshold = (payload.PaidRequiredFromVersion ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(threshold) &&
                    ArcVersionComparer.CompareSemverLoose(clientVersion, threshold) < 0)
                {
                    return ArcOperatingMode.Free;
                }

                return ArcOperatingMode.PaidRequired;
            }

            if (entitlementType == "TRIAL")
            {
                return ArcOperatingMode.Trial;
            }

            if (entitlementType == "GRANDFATHERED")
            {
                return ArcOperatingMode.Grandfathered;
            }

            if (entitlementType == "INTERNAL")
            {
                return ArcOperatingMode.Internal;
            }

            // For an unrecognized or empty type, a server refusal gives Blocked and an allowed
            // answer gives Unknown.
            if (!allowed)
            {
                return ArcOperatingMode.Blocked;
            }

            return ArcOperatingMode.Unknown;
        }

        /// <summary>
        /// True when the server answered and refused, or when a non-transient failure carries a 4xx
        /// status. For example, 403 gives true, while 503 or a missing status (read as 0) gives
        /// false. The success test comes before the transient test.
        /// </summary>
        private static bool IsAuthoritativeDeny(ArcLicenseClientResult result)
        {
            if (result == null)
            {
                return false;
            }

            if (result.IsSuccess && !result.IsAllowed)
            {
                return true;
            }

            if (result.IsTransientFailure)
            {
                return false;
            }

            var code = result.StatusCode ?? 0;
            return code >= 400 && code < 500;
        }

        /// <summary>
        /// Null or blank becomes empty, so the comparisons above never see null.
        /// </summary>
        private static string NormalizeUpper(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToUpperInvariant();
        }

        private static string NormalizeLower(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToLowerInvariant();
        }
    }
}
