/*
 * Holds the current license decision, and until its fields are set it reads as not allowed: status
 * Unknown, mode Blocked, entitlement free_monthly and access read_only.
 */
namespace AlnoRex.Licensing;

public sealed class ArcLicenseRuntimeState
{
public ArcLicenseStatus Status { get; set; } = ArcLicenseStatus.Unknown;

public string Message { get; set; } = string.Empty;

public bool IsAllowed { get; set; }

public ArcOperatingMode OperatingMode { get; set; } = ArcOperatingMode.Blocked;

public string EntitlementType { get; set; } = "free_monthly";

public string AccessMode { get; set; } = "read_only";

public string BlockReason { get; set; } = string.Empty;
}
