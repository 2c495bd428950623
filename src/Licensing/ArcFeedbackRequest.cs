/*
 * Defines the JSON body of a feedback submission, mapping each property to a snake_case key;
 * members marked WhenWritingNull are left out when null, while the string members start as empty
 * text and so serialize as "" rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlnoRex.Licensing;

public sealed class ArcFeedbackRequest
{
    [JsonPropertyName("app")]
    public string App { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; set; }

    [JsonPropertyName("subject")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Subject { get; set; }

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// HasDump is written as its own flag even when Dump is null and omitted, so nothing here keeps
    /// the flag and the payload in step; the caller must set both together.
    /// </summary>
    [JsonPropertyName("has_dump")]
    public bool HasDump { get; set; }

    [JsonPropertyName("dump")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Dump { get; set; }

    [JsonPropertyName("has_screenshots")]
    public bool HasScreenshots { get; set; }

    [JsonPropertyName("screenshots")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Screenshots { get; set; }

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonPropertyName("client_hash")]
    public string ClientHash { get; set; } = string.Empty;

    [JsonPropertyName("created_at_utc")]
    public string CreatedAtUtc { get; set; } = string.Empty;
}
