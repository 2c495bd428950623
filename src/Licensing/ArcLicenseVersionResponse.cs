/*
 * Maps the server's version reply; each field starts as empty text, so a key absent from the JSON
 * leaves an empty string rather than null.
 */
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseVersionResponse
{
    [JsonPropertyName("server_version")]
    public string ServerVersion { get; set; } = string.Empty;

    [JsonPropertyName("min_client_version")]
    public string MinClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("latest_client_version")]
    public string LatestClientVersion { get; set; } = string.Empty;
}
