/*
 * Tests that the licence check fails closed. Each test builds a config that points either at a
 * closed loopback port or at an in-process server started by LicenceTestServer. Some tests first
 * seed the licence state file through ArcLicenseStorage, before any manager exists, so that
 * InitializeAsync starts from that cached state. The manager is then initialised and read through
 * GetCurrentStatus. The last tests call the heartbeat service, the config loader and the mode
 * resolver directly. The "Licence" collection keeps these tests from running in parallel with the
 * other classes that share the profile's license.config.json.
 */
using AlnoRex.Licensing;
using Xunit;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// The licence check the commands run first: it fails closed when no server answers and when the
/// (stand-in) server refuses.
/// </summary>
[Collection("Licence")]
public class LicenceGateTests
{
    /// <summary>
    /// With nothing listening on the port, no operating mode can be learned, so the status is
    /// Blocked with mode_unknown instead of falling back to allowed. The block callback is a no-op
    /// because only the status is checked.
    /// </summary>
    [Fact]
    public async Task Unreachable_server_blocks()
    {
        var manager = new ArcLicenseManager(LicenceTestServer.Config(LicenceTestServer.ClosedPortUrl()));

        await manager.InitializeAsync(_ => { }, default);

        var status = manager.GetCurrentStatus();
        Assert.False(status.IsAllowed);
        Assert.Equal(ArcLicenseStatus.Blocked, status.Status);
        Assert.Equal("mode_unknown", status.BlockReason);
    }

    [Fact]
    public async Task Server_refusal_blocks_the_paid_mode_and_tells_the_host()
    {
        using var server = LicenceTestServer.Start();
        var manager = new ArcLicenseManager(LicenceTestServer.Config(server.Url));
        var blockMessages = new List<string>();

        // blockMessages.Add is the host's block callback, and Assert.Single below requires exactly
        // one call for this refusal.
        await manager.InitializeAsync(blockMessages.Add, default);

        var status = manager.GetCurrentStatus();
        Assert.False(status.IsAllowed);
        Assert.Equal(ArcLicenseStatus.Blocked, status.Status);
        Assert.Equal(ArcOperatingMode.PaidRequired, status.OperatingMode);
        Assert.Equal("license_missing", status.BlockReason);
        Assert.Single(blockMessages);
    }

    /// <summary>
    /// A cached free mode marked as server-confirmed must not survive a refusal: after
    /// InitializeAsync the file on disk holds PaidRequired and the confirmation flag is cleared.
    /// </summary>
    [Fact]
    public async Task Server_refusal_ends_a_cached_server_confirmed_free_mode()
    {
        using var server = LicenceTestServer.Start();
        var config = LicenceTestServer.Config(server.Url);
        var storage = new ArcLicenseStorage(config.LicenseStatePath);
        var cache = storage.LoadCompositeOrDefault(config.AppCode, config.ClientVersion);
        cache.Policy.LastKnownMode = ArcOperatingMode.Free;
        cache.Policy.FreeModeConfirmedByServer = true;
        // Saved before the manager is constructed, so initialisation reads this policy instead of
        // defaults.
        storage.SaveComposite(cache);

        var manager = new ArcLicenseManager(config);
        await manager.InitializeAsync(_ => { }, default);

        Assert.False(manager.GetCurrentStatus().IsAllowed);
        // Reloading from disk, not from the manager, shows the downgrade was persisted.
        var policy = storage.LoadCompositeOrDefault(config.AppCode, config.ClientVersion).Policy;
        Assert.False(policy.FreeModeConfirmedByServer);
        Assert.Equal(ArcOperatingMode.PaidRequired, policy.LastKnownMode);
    }

    [Fact]
    public async Task Cached_paid_licence_gives_no_offline_grace_without_a_valid_signature()
    {
        var config = LicenceTestServer.Config(LicenceTestServer.ClosedPortUrl());
        var storage = new ArcLicenseStorage(config.LicenseStatePath);
        var cache = storage.LoadCompositeOrDefault(config.AppCode, config.ClientVersion);
        cache.Policy.LastKnownMode = ArcOperatingMode.PaidRequired;
        cache.PaidState.LicenseKey = "K-1";
        cache.PaidState.Email = "a@example.test";
        cache.PaidState.Allowed = true;
        // GraceUntil is a round-trip ("O") timestamp one day ahead, so the grace window itself has
        // not expired when the unreachable server forces the offline path.
        cache.PaidState.GraceUntil = DateTime.UtcNow.AddDays(1).ToString("O");
        storage.SaveComposite(cache);

        var manager = new ArcLicenseManager(config);
        await manager.InitializeAsync(_ => { }, default);

        Assert.False(manager.GetCurrentStatus().IsAllowed);
        // A last successful contact one hour later than the current clock makes the clock invalid
        // for offline use; the reason in the out parameter is discarded.
        Assert.False(new ArcTimeTamperGuard().IsClockValidForOffline(
            new ArcLicenseState { LastSuccessfulContactUtc = DateTime.UtcNow.AddHours(1) }, out _));
    }

    [Fact]
    public async Task Heartbeat_of_a_session_is_refused()
    {
        using var server = LicenceTestServer.Start();
        var config = LicenceTestServer.Config(server.Url);
        var client = new ArcLicenseClient(config);
        var service = new ArcPaidLicenseService(config, client, new ArcGraceVerifier(), new ArcTimeTamperGuard());

        // The session token is not one the server issued; the machine id comes from the real
        // provider.
        var result = await service.HeartbeatAsync(new ArcLicenseState
        {
            SessionToken = "t-1",
            MachineId = new ArcMachineIdProvider().BuildMachineId(),
            LicenseKey = "K-1",
            Email = "a@example.test"
        }, default);

        // IsSuccess means the server answered; IsAllowed false with invalid_session is that
        // answer, not a failed request.
        Assert.True(result.IsSuccess);
        Assert.False(result.IsAllowed);
        Assert.Equal("invalid_session", result.Payload.BlockReason);
    }

    [Fact]
    public void Config_file_cannot_switch_licensing_off()
    {
        // The file tries to turn licensing and signed grace off and gives the URL a trailing
        // slash.
        LicenceTestServer.WriteConfigFile("{\"ServerUrl\": \"http://127.0.0.1:1/\", \"Enabled\": false, \"RequireSignedGrace\": false}");
        try
        {
            var config = ArcLicenseConfig.Load();

            // Load forces both flags back to true whatever the file says, and the URL comes back
            // without its trailing slash.
            Assert.True(config.Enabled);
            Assert.True(config.RequireSignedGrace);
            Assert.Equal("http://127.0.0.1:1", config.ServerUrl);
        }
        finally
        {
            // Null deletes the file so later tests load defaults.
            LicenceTestServer.WriteConfigFile(null);
        }
    }

    [Fact]
    public void Server_replies_map_to_operating_modes()
    {
        // Builds a payload and resolves it for client version 1.2.0, which the version-based cases
        // below depend on.
        static ArcOperatingMode Mode(string type, bool? allowed, string reason = null, string paidFrom = null) =>
            ArcEntitlementResolver.ResolveModeFromPayload(new ArcLicenseServerResponse
            {
                EntitlementType = type, Allowed = allowed, BlockReason = reason, PaidRequiredFromVersion = paidFrom
            }, "1.2.0");

        // No payload at all resolves to Unknown rather than to any usable mode.
        Assert.Equal(ArcOperatingMode.Unknown, ArcEntitlementResolver.ResolveModeFromPayload(null, "1.2.0"));
        // APP_DISABLED disables even an allowed FREE reply, and VERSION_BELOW_MIN disables a PAID
        // one.
        Assert.Equal(ArcOperatingMode.Disabled, Mode("FREE", true, "APP_DISABLED"));
        Assert.Equal(ArcOperatingMode.Disabled, Mode("PAID", false, "VERSION_BELOW_MIN"));
        Assert.Equal(ArcOperatingMode.Free, Mode("FREE", true));
        // A refused FREE reply needs PAID_REQUIRED_VERSION to become PaidRequired; without a
        // reason it is Blocked.
        Assert.Equal(ArcOperatingMode.PaidRequired, Mode("FREE", false, "PAID_REQUIRED_VERSION"));
        Assert.Equal(ArcOperatingMode.Blocked, Mode("FREE", false));
        // A refused PAID reply stays Free while the client is below PaidRequiredFromVersion (1.2.0
        // is below 2.0), and becomes PaidRequired when no such version is given.
        Assert.Equal(ArcOperatingMode.Free, Mode("PAID", false, null, "2.0"));
        Assert.Equal(ArcOperatingMode.PaidRequired, Mode("PAID", false));
        Assert.Equal(ArcOperatingMode.Blocked, Mode("OTHER", false));
        // Ok true does not count as permission when Allowed is false, and a response with nothing
        // set is not allowed either.
        Assert.False(new ArcLicenseServerResponse { Allowed = false, Ok = true }.IsAllowedByServer());
        Assert.False(new ArcLicenseServerResponse().IsAllowedByServer());
    }
}
