/*
 * Keeps the cached policy in step with the latest server resolution and decides from that cache
 * whether free mode may be used offline.
 */
using System;

namespace AlnoRex.Licensing
{
    public sealed class ArcFreeModeService
    {
        /// <summary>
        /// Offline free use needs both the server-confirmed flag and Free as the last known mode; a
        /// null cache gives false.
        /// </summary>
        public bool CanUsePersistedFreeOffline(ArcPolicyCache policy)
        {
            if (policy == null)
            {
                return false;
            }

            return policy.FreeModeConfirmedByServer &&
                   policy.LastKnownMode == ArcOperatingMode.Free;
        }

        /// <summary>
        /// Overwrites the cache from the snapshot, so a null payload clears its fields, while
        /// AppCode is kept once set. The free-mode flag is recomputed each time, so any non-Free
        /// resolution withdraws offline free use.
        /// </summary>
        public void ApplyServerPolicySnapshot(ArcPolicyCache policy, ArcEntitlementResolution resolution, string appCode, string appVersion)
        {
            if (policy == null || resolution == null)
            {
                return;
            }

            var payload = resolution.Payload;
            policy.AppCode = string.IsNullOrWhiteSpace(policy.AppCode) ? appCode : policy.AppCode;
            policy.AppVersionSeen = appVersion;
            policy.LastKnownMode = resolution.Mode;
            policy.LastSuccessfulContactUtc = DateTime.UtcNow;
            policy.EntitlementType = payload?.EntitlementType;
            policy.AccessMode = payload?.AccessMode;
            policy.BlockReason = payload?.BlockReason;
            policy.Message = FirstNonEmpty(payload?.Message, resolution.Message);
            policy.PolicySource = payload?.PolicySource;
            policy.MinSupportedVersion = payload?.MinSupportedVersion;
            policy.LatestVersion = payload?.LatestVersion;
            policy.PaidRequiredFromVersion = payload?.PaidRequiredFromVersion;
            policy.FreeModeConfirmedByServer = resolution.Mode == ArcOperatingMode.Free;
        }

        private static string FirstNonEmpty(string preferred, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }

            return fallback;
        }
    }
}
