// Stand-in of the EvreNex licence/distribution server (not the real server): its settings.
// None of them grants a licence.
using System.Text.Json;

namespace AlnoRex.Stubs.LicenseServer;

public sealed class LicenseServerSettings
{
    /// <summary>Port on 127.0.0.1; 0 picks a free one.</summary>
    public int Port { get; set; } = 5080;

    /// <summary>The version the update endpoints call the latest release.</summary>
    public string LatestVersion { get; set; } = "1.4.0";

    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>Where received feedback is appended, one JSON object a line.</summary>
    public string FeedbackFile { get; set; } = "feedback.jsonl";

    /// <summary>F1 help pages: dialog id -> page URL; other dialogs have none.</summary>
    public Dictionary<string, string> HelpPages { get; set; } = new();

    public static LicenseServerSettings Load(string path)
    {
        var settings = JsonSerializer.Deserialize<LicenseServerSettings>(
            File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new LicenseServerSettings();
        if (!Path.IsPathRooted(settings.FeedbackFile))
        {
            settings.FeedbackFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, settings.FeedbackFile);
        }

        return settings;
    }
}
