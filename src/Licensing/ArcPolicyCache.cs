using System;

namespace AlnoRex.Licensing;

/// <summary>
/// The last policy the server gave (stored as PolicyCache in license.json). Free use offline is
/// possible only while FreeModeConfirmedByServer is set and LastKnownMode is Free.
/// </summary>
public sealed class ArcPolicyCache
{
    public string? AppCode { get; set; }
    public string? AppVersionSeen { get; set; }
    public ArcOperatingMode LastKnownMode { get; set; }
    public DateTime? LastSuccessfulContactUtc { get; set; }
    public string? EntitlementType { get; set; }
    public string? AccessMode { get; set; }
    public string? BlockReason { get; set; }
    public string? Message { get; set; }
    public string? PolicySource { get; set; }
    public string? MinSupportedVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? PaidRequiredFromVersion { get; set; }
    public bool FreeModeConfirmedByServer { get; set; }

    /// <summary>
    /// A new policy knows no mode and confirms nothing until the server answers.
    /// </summary>
    public static ArcPolicyCache CreateDefault(string appCode, string appVersion)
    {
        return new ArcPolicyCache
        {
            AppCode = appCode,
            AppVersionSeen = appVersion,
            LastKnownMode = ArcOperatingMode.Unknown,
            FreeModeConfirmedByServer = false
        };
    }
}
