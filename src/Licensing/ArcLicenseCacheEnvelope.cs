/*
 * Groups cached license state, policy cache and paid state with a schema number and the save time.
 */
using System;

namespace AlnoRex.Licensing;

internal sealed class ArcLicenseCacheEnvelope
{
    public int SchemaVersion { get; set; }
    public ArcLicenseState? State { get; set; }
    public ArcPolicyCache? PolicyCache { get; set; }
    public ArcLicenseState? PaidState { get; set; }
    public DateTime SavedAtUtc { get; set; }
}
