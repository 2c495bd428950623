/*
 * Defines the JSON body of a license validation call. license_key, email and seat_id are omitted
 * when null, so a request may carry a key, an email, both or neither. machine_id, client_version
 * and app_code are written even when empty.
 */
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseValidateRequest
{
    [JsonPropertyName("license_key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LicenseKey { get; set; }

    [JsonPropertyName("email")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; set; }

    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = string.Empty;

    [JsonPropertyName("seat_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SeatId { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("app_code")]
    public string AppCode { get; set; } = string.Empty;
}
