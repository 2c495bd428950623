/*
 * Sends a GET to the server's knowledge-base resolve endpoint with the dialog id, UI path and
 * locale, and returns the trimmed "url" string from the JSON reply. Any reply that is not an
 * answer gives an empty string rather than an error: no server address, a non-2xx status, or a
 * body that is not a JSON object with a string url. Timeouts, cancellation and transport errors
 * from SendAsync are not caught here and reach the caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Asks the EvreNex server for the help page of a dialog (F1). Returns an empty string when no
    /// server is set or none is known; the router then opens the main help page.
    /// </summary>
    internal sealed class ArcKbResolverClient
    {
        /// <summary>
        /// Used only when the constructor receives no client of its own.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        private readonly ArcLicenseConfig _config;
        private readonly HttpClient _httpClient;

        public ArcKbResolverClient(ArcLicenseConfig config, HttpClient? httpClient)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _httpClient = httpClient ?? SharedHttpClient;
        }

        public async Task<string> ResolveHelpUrlAsync(string dialogId, string uiPath, string locale, CancellationToken cancellationToken)
        {
            // Trimming and dropping trailing slashes leaves the base without a final '/', so the
            // appended path starts with exactly one slash.
            var serverUrl = (_config.ServerUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return string.Empty;
            }

            // Each value is percent-escaped and null becomes an empty parameter, so characters
            // such as '&' or spaces cannot split the query. For example, ui_path "A & B" is sent
            // as A%20%26%20B.
            var url = serverUrl + "/api/kb/resolve?dialog_id=" + Uri.EscapeDataString(dialogId ?? string.Empty)
                      + "&ui_path=" + Uri.EscapeDataString(uiPath ?? string.Empty)
                      + "&locale=" + Uri.EscapeDataString(locale ?? string.Empty);

            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The linked source cancels when the caller cancels or when the timeout elapses.
                // Math.Max keeps the timeout at one second or more, so a configured 0 or negative
                // value still gives the request one second.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _config.RequestTimeoutSeconds)));
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? AlnoRexBuildInfo.Version);
                request.Headers.Add("Accept", "application/json");

                using (var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return string.Empty;
                    }

                    // The body is read with the same token, so one timeout covers both the send
                    // and the read.
                    var content = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                    try
                    {
                        using (var doc = JsonDocument.Parse(content))
                        {
                            // Only an object root with a string "url" counts. Replies such as
                            // {"url": null} or {"url": 5} fall through to the empty string.
                            if (doc.RootElement.ValueKind == JsonValueKind.Object
                                && doc.RootElement.TryGetProperty("url", out var urlElement)
                                && urlElement.ValueKind == JsonValueKind.String)
                            {
                                return (urlElement.GetString() ?? string.Empty).Trim();
                            }
                        }
                    }
                    catch
                    {
                        // not JSON: no page known
                    }

                    return string.Empty;
                }
            }
        }
    }
}
