/*
 * Defines the JSON body of a release call, with the same three keys and the same null rule as the
 * heartbeat request, so machine_id is the only key omitted when null.
 */
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseReleaseRequest
{
    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    [JsonPropertyName("machine_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MachineId { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;
}
