/*
 * Mutable record of one paid-license state as stored by ArcLicenseStorage: credentials, machine
 * and session identity, server-reported entitlement, seats, expiry, version thresholds, signature
 * material and contact timestamps. Server dates such as ExpiresAt are kept as strings, while the
 * contact and heartbeat times are DateTime values. CreateDefault gives a denied state tagged only
 * with app code and client version. That default is used whenever no stored state can be read.
 */
using System;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseState
{
    public string? LicenseKey { get; set; }
    public string? Email { get; set; }
    public string? MachineId { get; set; }
    public string? SessionToken { get; set; }
    public string? AppCode { get; set; }
    public string? ClientVersion { get; set; }
    public string? ServerTime { get; set; }
    public string? ExpiresAt { get; set; }
    public string? GraceUntil { get; set; }
    public int? SeatsUsed { get; set; }
    public int? SeatsTotal { get; set; }
    public string? EntitlementType { get; set; }
    public string? AccessMode { get; set; }
    /// <summary>
    /// Defaults to false, so a state deserialized without this field counts as denied.
    /// </summary>
    public bool Allowed { get; set; }
    public string? BlockReason { get; set; }
    public string? PolicySource { get; set; }
    public string? SignaturePublic { get; set; }
    public string? SignedPayload { get; set; }
    public string? RuntimeSigningPublicKey { get; set; }
    public string? RuntimeSigningPublicKeySig { get; set; }
    public string? MinSupportedVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? PaidRequiredFromVersion { get; set; }
    public DateTime? LastSuccessfulContactUtc { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }

    public static ArcLicenseState CreateDefault(string appCode, string clientVersion)
    {
        return new ArcLicenseState
        {
            AppCode = appCode,
            ClientVersion = clientVersion,
            Allowed = false,
            LastSuccessfulContactUtc = null,
            LastHeartbeatUtc = null
        };
    }
}
