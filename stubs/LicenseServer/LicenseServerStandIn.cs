// Stand-in of the EvreNex licence/distribution server (not the real server), on 127.0.0.1 only.
// It always refuses a licence (validate, heartbeat), answers the update checks by comparing the
// client's version with its own LatestVersion setting, stores the feedback it receives and
// answers help lookups from its HelpPages setting.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlnoRex.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _feedbackSync = new();

    public LicenseServerStandIn(LicenseServerSettings settings)
    {
        Settings = settings;
        if (Settings.Port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Settings.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = "http://127.0.0.1:" + Settings.Port;
        _listener.Prefixes.Add(Url + "/");
    }

    public LicenseServerSettings Settings { get; }

    public string Url { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        try
        {
            _listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        var (status, reply) = (request.HttpMethod, path) switch
        {
            ("POST", "/api/license/validate") => Validate(body),
            ("POST", "/api/license/heartbeat") => (200, Refusal("invalid_session", "Relace licence není platná.")),
            ("POST", "/api/license/release") => (200, new JsonObject { ["ok"] = true }),
            ("POST", "/api/feedback") => StoreFeedback(body),
            ("POST", "/api/distribution/check-update-public") => CheckUpdate(body, licensed: false),
            ("POST", "/api/distribution/check-update") => CheckUpdate(body, licensed: true),
            ("GET", "/api/downloads") => (401, new JsonObject { ["detail"] = "Neznámá relace." }),
            ("GET", "/api/kb/resolve") => ResolveHelp(request.QueryString["dialog_id"]),
            _ => (404, new JsonObject { ["message"] = "Not found." })
        };

        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {path} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// A paid product whose licence is missing (no key) or not valid (any key).
    /// </summary>
    private static (int, JsonObject) Validate(string body)
    {
        var hasKey = !string.IsNullOrWhiteSpace(ReadString(ParseObject(body), "license_key"));
        return (200, hasKey
            ? Refusal("license_invalid", "Licenční klíč není platný.")
            : Refusal("license_missing", "Pro tuto verzi je vyžadována placená licence."));
    }

    private static JsonObject Refusal(string blockReason, string message)
    {
        return new JsonObject
        {
            ["ok"] = false,
            ["allowed"] = false,
            ["entitlement_type"] = "PAID",
            ["block_reason"] = blockReason,
            ["message"] = message
        };
    }

    private (int, JsonObject) StoreFeedback(string body)
    {
        var feedback = ParseObject(body);
        if (feedback == null || string.IsNullOrWhiteSpace(ReadString(feedback, "body")))
        {
            return (400, new JsonObject { ["message"] = "Zpětná vazba nemá text." });
        }

        lock (_feedbackSync)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(Settings.FeedbackFile));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.AppendAllText(Settings.FeedbackFile, feedback.ToJsonString() + Environment.NewLine);
        }

        return (200, new JsonObject { ["ok"] = true });
    }

    /// <summary>
    /// The page that HelpPages gives for the dialog id; any other dialog has none.
    /// </summary>
    private (int, JsonObject) ResolveHelp(string? dialogId)
    {
        return dialogId != null && Settings.HelpPages.TryGetValue(dialogId, out var page)
            ? (200, new JsonObject { ["url"] = page })
            : (404, new JsonObject { ["message"] = "Žádná stránka nápovědy." });
    }

    /// <summary>
    /// The public check allows access and says whether LatestVersion is newer than the client's
    /// product_version; the licensed check refuses access, as no licence is valid here.
    /// </summary>
    private (int, JsonObject) CheckUpdate(string body, bool licensed)
    {
        var productVersion = ReadString(ParseObject(body), "product_version");
        var reply = licensed
            ? new JsonObject
            {
                ["access_allowed"] = false,
                ["access_status"] = "license_invalid",
                ["access_message"] = "Licenční klíč není platný."
            }
            : new JsonObject
            {
                ["access_allowed"] = true,
                ["access_status"] = "allowed"
            };
        reply["latest_version"] = Settings.LatestVersion;
        reply["update_available"] = CompareVersions(productVersion, Settings.LatestVersion) < 0;
        reply["download_url"] = Settings.DownloadUrl;
        reply["is_forced"] = false;
        return (200, reply);
    }

    /// <summary>
    /// Numeric comparison part by part ("1.4.0" &lt; "1.4.1" &lt; "1.10"); a missing part is 0.
    /// </summary>
    private static int CompareVersions(string? left, string? right)
    {
        var l = SplitVersion(left);
        var r = SplitVersion(right);
        for (var i = 0; i < Math.Max(l.Length, r.Length); i++)
        {
            var cmp = (i < l.Length ? l[i] : 0).CompareTo(i < r.Length ? r[i] : 0);
            if (cmp != 0)
            {
                return cmp;
            }
        }

        return 0;
    }

    private static int[] SplitVersion(string? version)
    {
        var core = (version ?? string.Empty).Trim().Split('-', '+')[0];
        return core.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out var n) ? n : 0)
            .ToArray();
    }

    private static JsonObject? ParseObject(string body)
    {
        try
        {
            return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonObject? obj, string name)
    {
        return obj != null && obj.TryGetPropertyValue(name, out var node) && node is JsonValue value
               && value.TryGetValue<string>(out var text)
            ? text
            : null;
    }
}
