/*
 * Exercises what the About, Feedback and Licence windows call against the in-process licence
 * server: update checks, the automatic update check, feedback submission, help URL resolution, and
 * credential changes and logout. Some tests pass a config from LicenceTestServer.Config. Others
 * write license.config.json with WriteConfigFile so the code under test loads its own config, and
 * delete the file again in a finally block for the rest of the collection.
 */
using System.Text.Json;
using AlnoRex.Licensing;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// What the About, Feedback and Licence windows call, against the licence server stand-in.
/// </summary>
[Collection("Licence")]
public class LicenceServicesTests
{
    [Fact]
    public async Task Update_check_compares_the_version_with_the_servers_latest()
    {
        // The server reports 1.4.1 as the latest version, newer than this build.
        using var server = LicenceTestServer.Start("1.4.1");
        var service = new ArcUpdateCheckService(LicenceTestServer.Config(server.Url));

        var newer = await service.CheckManualAsync("cz", default);
        // The second call sees this change, so each check asks the server again.
        server.Settings.LatestVersion = AlnoRexBuildInfo.Version;
        var same = await service.CheckManualAsync("cz", default);

        // A newer server version gives warn, together with that version and a download URL.
        Assert.Equal("warn", newer.Decision);
        Assert.Equal("1.4.1", newer.LatestVersion);
        Assert.False(string.IsNullOrEmpty(newer.DownloadUrl));
        Assert.Equal("ok", same.Decision);
    }

    [Fact]
    public async Task Update_check_with_a_refused_licence_blocks_and_without_server_warns()
    {
        using var server = LicenceTestServer.Start();
        var licensed = LicenceTestServer.Config(server.Url);
        // A key and email make the check go through the licence, which this server refuses.
        licensed.LicenseKey = "K-1";
        licensed.Email = "a@example.test";

        var refused = await new ArcUpdateCheckService(licensed).CheckManualAsync("cz", default);
        // An empty server URL is its own case: a warning with a fixed message, not a block.
        var noServer = await new ArcUpdateCheckService(LicenceTestServer.Config("")).CheckManualAsync("cz", default);

        Assert.Equal("block", refused.Decision);
        Assert.False(refused.AccessAllowed);
        Assert.Equal("warn", noServer.Decision);
        Assert.Equal("Chybí adresa EvreNex serveru.", noServer.Message);
    }

    [Fact]
    public async Task Update_check_on_opening_a_window_records_its_attempt()
    {
        using var server = LicenceTestServer.Start();
        LicenceTestServer.WriteConfigFile("{\"ServerUrl\": \"" + server.Url + "\"}");
        try
        {
            // No config is passed here: CheckIfDueAsync reads the license.config.json written
            // above.
            var result = await new ArcFlowAutoUpdateCheckService().CheckIfDueAsync("cz", default);

            Assert.Equal("ok", result.Decision);
            // A completed check leaves its state file in the profile.
            Assert.True(File.Exists(ArcLicensePaths.UpdateCheckStateFile));
        }
        finally
        {
            LicenceTestServer.WriteConfigFile(null);
        }
    }

    [Fact]
    public async Task Feedback_reaches_the_server_and_fails_when_it_is_gone()
    {
        // Not in a using block because the test disposes it halfway through to make the second
        // submission fail.
        var server = LicenceTestServer.Start();
        LicenceTestServer.WriteConfigFile("{\"ServerUrl\": \"" + server.Url + "\"}");
        // The runtime must be initialised before SubmitFeedbackAsync; Shutdown in the finally
        // block undoes this for other tests.
        ArcLicenseRuntime.Initialize(new UIControlledApplication());
        try
        {
            // Sent with the dump flag set, which the server records as has_dump.
            var sent = await ArcLicenseRuntime.SubmitFeedbackAsync("S", "bug", "Body text", true, "dump");
            server.Dispose();
            var notSent = await ArcLicenseRuntime.SubmitFeedbackAsync("S", "bug", "Body text", false, null);

            // Success comes back as (true, null). The server appends each accepted submission as
            // one JSON line, so Single also shows the second call never arrived.
            Assert.Equal((true, (string)null), sent);
            var stored = JsonDocument.Parse(File.ReadAllLines(server.Settings.FeedbackFile).Single()).RootElement;
            Assert.Equal("ALNOREX", stored.GetProperty("app").GetString());
            Assert.Equal("1.2.0", stored.GetProperty("version").GetString());
            Assert.Equal("Body text", stored.GetProperty("body").GetString());
            Assert.True(stored.GetProperty("has_dump").GetBoolean());
            Assert.NotEmpty(stored.GetProperty("session_id").GetString());
            Assert.NotEmpty(stored.GetProperty("client_hash").GetString());
            // With the server gone the failure is returned as false plus a non-empty error
            // message, not thrown.
            Assert.False(notSent.success);
            Assert.False(string.IsNullOrWhiteSpace(notSent.error));
        }
        finally
        {
            ArcLicenseRuntime.Shutdown();
            LicenceTestServer.WriteConfigFile(null);
        }
    }

    [Fact]
    public async Task Help_key_opens_the_servers_page_for_the_dialog_else_the_main_page()
    {
        using var server = LicenceTestServer.Start();
        // The registered page already carries a query, so the language must be appended with '&'.
        server.Settings.HelpPages["AboutWindow"] = "https://help.example.test/about.html?part=2";
        LicenceTestServer.WriteConfigFile("{\"ServerUrl\": \"" + server.Url + "\"}");
        try
        {
            // As the F1 handler: the client over license.config.json, then the lang query.
            var client = new ArcKbResolverClient(ArcLicenseConfig.Load(), null);
            // Resolves the page for the dialog key and then appends the language, giving
            // "...about.html?part=2&lang=en".
            var page = ArcDialogHelpRouter.AppendLangQuery(
                await client.ResolveHelpUrlAsync("AboutWindow", "AboutWindow", "en", default), "en");
            // An unregistered key falls back to the main help page, which gets "?lang=en" because
            // it has no query yet.
            var unknown = ArcDialogHelpRouter.AppendLangQuery(
                await client.ResolveHelpUrlAsync("NoSuchWindow", "NoSuchWindow", "en", default), "en");

            Assert.Equal("https://help.example.test/about.html?part=2&lang=en", page);
            Assert.Equal(ArcDialogHelpRouter.BuildMainFallbackUrl("en"), unknown);
            Assert.EndsWith("?lang=en", unknown);
        }
        finally
        {
            LicenceTestServer.WriteConfigFile(null);
        }
    }

    [Fact]
    public async Task Dashboard_credential_change_is_refused_and_logout_clears_the_key()
    {
        using var server = LicenceTestServer.Start();
        var config = LicenceTestServer.Config(server.Url);
        var manager = new ArcLicenseManager(config);
        await manager.InitializeAsync(_ => { }, default);

        // The server refuses the activation, yet the key is still written to the state file, as
        // the read that follows shows.
        var (activated, activationError) = await manager.UpdateLicenseCredentialsAsync("K-1", "a@example.test");
        var storedKey = new ArcLicenseStorage(config.LicenseStatePath).LoadOrDefault(config.AppCode, config.ClientVersion).LicenseKey;
        // Logout succeeds locally and clears the key, leaving the dashboard blocked with
        // license_logout.
        var (loggedOut, logoutError) = await manager.LogoutSessionAsync(true);
        var dashboard = manager.GetDashboardStatus();

        Assert.False(activated);
        Assert.False(string.IsNullOrWhiteSpace(activationError));
        Assert.Equal("K-1", storedKey);
        Assert.True(loggedOut);
        Assert.Null(logoutError);
        Assert.False(dashboard.IsAllowed);
        Assert.Equal("license_logout", dashboard.BlockReason);
        Assert.True(string.IsNullOrEmpty(dashboard.LicenseKey));
    }
}
