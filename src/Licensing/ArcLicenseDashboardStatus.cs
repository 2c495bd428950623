/*
 * Holds the license values a status display reads, and until they are set it describes a blocked
 * free state: status Unknown, mode Blocked, IsAllowed false, entitlement "free_monthly" and access
 * "read_only".
 */
using System;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseDashboardStatus
{
    public ArcLicenseStatus RuntimeStatus { get; set; } = ArcLicenseStatus.Unknown;
    public ArcOperatingMode OperatingMode { get; set; } = ArcOperatingMode.Blocked;
    public bool IsAllowed { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string EntitlementType { get; set; } = "free_monthly";
    public string AccessMode { get; set; } = "read_only";
    public string BlockReason { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string ExpiresAt { get; set; } = string.Empty;
    public string GraceUntil { get; set; } = string.Empty;
    /// <summary>
    /// Seat counts and contact times are nullable, so having no data stays distinct from a count of
    /// zero or a real timestamp.
    /// </summary>
    public int? SeatsUsed { get; set; }
    public int? SeatsTotal { get; set; }
    public DateTime? LastSuccessfulContactUtc { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public bool FreeModeConfirmedByServer { get; set; }

    public string PaidRequiredFromVersion { get; set; } = string.Empty;
    public string MinSupportedVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
}
