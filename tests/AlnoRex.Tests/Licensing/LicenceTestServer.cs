using System.Net;
using System.Net.Sockets;
using AlnoRex.Licensing;
using AlnoRex.Stubs.LicenseServer;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// Starts the licence server stand-in in-process on a free port, and builds configs pointing at it.
/// </summary>
internal static class LicenceTestServer
{
    public static LicenseServerStandIn Start(string latestVersion = "1.4.0")
    {
        var server = new LicenseServerStandIn(new LicenseServerSettings
        {
            Port = 0,
            LatestVersion = latestVersion,
            DownloadUrl = "http://127.0.0.1/AlnoRex-" + latestVersion + ".msi",
            FeedbackFile = Path.Combine(TestProfile.NewFolder("licence-server"), "feedback.jsonl")
        });
        server.Start();
        return server;
    }

    /// <summary>A config with its own licence file.</summary>
    public static ArcLicenseConfig Config(string serverUrl) => new ArcLicenseConfig
    {
        ServerUrl = serverUrl,
        LicenseStatePath = Path.Combine(TestProfile.NewFolder("licence"), "license.json")
    };

    public static string ClosedPortUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>Writes license.config.json in the (temporary) profile; null removes it.</summary>
    public static void WriteConfigFile(string json)
    {
        ArcLicensePaths.EnsureInitialized();
        if (json == null)
            File.Delete(ArcLicensePaths.LicenseConfigFile);
        else
            File.WriteAllText(ArcLicensePaths.LicenseConfigFile, json);
    }
}
