/*
 * Reports the license outcome at startup; IsAllowed is derived from Status and is true only for
 * AllowedOnline, AllowedOfflineGrace and TransientFailureUsingGrace.
 */
using AlnoRex.Licensing;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseStartupResult
{
public ArcLicenseStatus Status { get; set; }

public string Message { get; set; } = string.Empty;

public bool IsAllowed => Status == ArcLicenseStatus.AllowedOnline
                      || Status == ArcLicenseStatus.AllowedOfflineGrace
                      || Status == ArcLicenseStatus.TransientFailureUsingGrace;
}
