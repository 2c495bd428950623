/*
 * Defines the JSON body of a heartbeat call; machine_id is dropped from the output when null,
 * while session_token and client_version are written even when empty.
 */
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseHeartbeatRequest
{
    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    [JsonPropertyName("machine_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MachineId { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;
}
