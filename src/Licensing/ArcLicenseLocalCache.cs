namespace AlnoRex.Licensing;

/// <summary>
/// What license.json holds in memory: the last server policy and the paid licence state.
/// </summary>
public sealed class ArcLicenseLocalCache
{
    public ArcPolicyCache Policy { get; set; }

    public ArcLicenseState PaidState { get; set; }
}
