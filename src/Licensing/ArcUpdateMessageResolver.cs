/*
 * Turns an update-check response into whether an update is available and which message to show. An
 * explicit true from the service wins; otherwise the versions are compared. The message is the
 * first non-blank text among the access message, the detail string or detail items, and the
 * caller's fallback. ResolveFallback can build that fallback from the HTTP status and raw body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

namespace AlnoRex.Licensing
{
    internal static class ArcUpdateMessageResolver
    {
        public static bool ResolveUpdateAvailable(bool? apiUpdateAvailable, string latestVersion, string currentVersion)
        {
            if (apiUpdateAvailable == true)
            {
                return true;
            }

            // A false flag and a missing flag are treated alike: both fall through to the version
            // comparison.
            string normalizedLatest = ArcUpdateCheckNormalizer.Normalize(latestVersion);
            if (string.IsNullOrWhiteSpace(normalizedLatest))
            {
                return false;
            }

            // True only when the comparer ranks the current version below latest.
            int compare = ArcVersionComparer.CompareSemverLoose(currentVersion, normalizedLatest);
            return compare < 0;
        }

        public static string ResolveDetailMessage(ArcDistributionCheckResponse response, string fallback)
        {
            string accessMessage = ArcUpdateCheckNormalizer.Normalize(response?.AccessMessage);
            if (!string.IsNullOrWhiteSpace(accessMessage))
            {
                return accessMessage;
            }

            if (response != null)
            {
                // Undefined and Null detail are skipped, and a string or array that yields no text
                // falls through to the fallback.
                if (response.Detail.ValueKind != JsonValueKind.Undefined && response.Detail.ValueKind != JsonValueKind.Null)
                {
                    if (response.Detail.ValueKind == JsonValueKind.String)
                    {
                        string detailString = ArcUpdateCheckNormalizer.Normalize(response.Detail.GetString());
                        if (!string.IsNullOrWhiteSpace(detailString))
                        {
                            return detailString;
                        }
                    }
                    else if (response.Detail.ValueKind == JsonValueKind.Array)
                    {
                        // Collects the trimmed msg of each object item and skips anything else:
                        // [{"msg":" a "},{"x":1},{"msg":"b"}] gives "a; b".
                        List<string> parts = new List<string>();
                        foreach (JsonElement item in response.Detail.EnumerateArray())
                        {
                            if (item.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }

                            JsonElement msg;
                            if (!item.TryGetProperty("msg", out msg))
                            {
                                continue;
                            }

                            string text = ArcUpdateCheckNormalizer.Normalize(msg.GetString());
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                parts.Add(text);
                            }
                        }

                        if (parts.Count > 0)
                        {
                            return string.Join("; ", parts);
                        }
                    }
                }
            }

            return ArcUpdateCheckNormalizer.Normalize(fallback);
        }

        public static string ResolveFallback(HttpStatusCode status, string raw)
        {
            int code = (int)status;
            // Gateway errors 502, 503 and 504 get a fixed Czech retry-later message, whatever the
            // body says.
            if (code == 502 || code == 503 || code == 504)
            {
                return "Služba aktualizací je dočasně nedostupná. Zkuste to prosím za chvíli.";
            }

            string cleaned = ArcUpdateCheckNormalizer.Normalize(raw);
            // A body is used only when it is non-blank and under 300 characters after trimming;
            // otherwise the result is like "HTTP 404".
            if (!string.IsNullOrWhiteSpace(cleaned) && cleaned.Length < 300)
            {
                return cleaned;
            }

            return "HTTP " + code;
        }
    }
}
