/*
 * Defines license-check status values and application operating modes, each with an explicit
 * number and Unknown as the zero default.
 */
namespace AlnoRex.Licensing
{
    public enum ArcLicenseStatus
    {
        Unknown = 0,
        AllowedOnline = 1,
        AllowedOfflineGrace = 2,
        TransientFailureUsingGrace = 3,
        Blocked = 4,
        FatalConfigurationError = 5
    }

    public enum ArcOperatingMode
    {
        Unknown = 0,
        Free = 1,
        PaidRequired = 2,
        Trial = 3,
        Grandfathered = 4,
        Internal = 5,
        Disabled = 6,
        Blocked = 7
    }
}
