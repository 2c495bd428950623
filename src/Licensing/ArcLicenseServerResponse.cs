/*
 * Maps the license server's JSON reply, covering session, expiry, seat, signing, entitlement and
 * version fields. Every member is nullable, so a key missing from the reply stays distinct from
 * false, zero or empty text. Keys that match no property are kept in AdditionalFields rather than
 * discarded.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseServerResponse
{
    [JsonPropertyName("ok")]
    public bool? Ok { get; set; }

    [JsonPropertyName("allowed")]
    public bool? Allowed { get; set; }

    [JsonPropertyName("session_token")]
    public string? SessionToken { get; set; }

    [JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("grace_until")]
    public string? GraceUntil { get; set; }

    [JsonPropertyName("seats_used")]
    public int? SeatsUsed { get; set; }

    [JsonPropertyName("seats_total")]
    public int? SeatsTotal { get; set; }

    [JsonPropertyName("sig_public")]
    public string? SignaturePublic { get; set; }

    [JsonPropertyName("signed_payload")]
    public string? SignedPayload { get; set; }

    [JsonPropertyName("runtime_signing_public_key")]
    public string? RuntimeSigningPublicKey { get; set; }

    [JsonPropertyName("runtime_signing_public_key_sig")]
    public string? RuntimeSigningPublicKeySig { get; set; }

    [JsonPropertyName("entitlement_type")]
    public string? EntitlementType { get; set; }

    [JsonPropertyName("access_mode")]
    public string? AccessMode { get; set; }

    [JsonPropertyName("block_reason")]
    public string? BlockReason { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("min_supported_version")]
    public string? MinSupportedVersion { get; set; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("paid_required_from_version")]
    public string? PaidRequiredFromVersion { get; set; }

    [JsonPropertyName("policy_source")]
    public string? PolicySource { get; set; }

    /// <summary>
    /// JsonExtensionData collects each key that matches no property above and keeps its value as a
    /// raw JsonElement.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; set; }

    /// <summary>
    /// Decides access by precedence: an explicit allowed value wins, otherwise ok is used, and a
    /// reply carrying neither gives false. For example, {"ok": true, "allowed": false} gives false,
    /// {"ok": true} gives true, and {} gives false, so a missing flag never grants access.
    /// </summary>
    public bool IsAllowedByServer()
    {
        if (Allowed.HasValue)
        {
            return Allowed.Value;
        }

        if (Ok.HasValue)
        {
            return Ok.Value;
        }

        return false;
    }
}
