/*
 * Each public call names an endpoint and passes its request object to one generic PostAsync.
 * PostAsync serializes the body as UTF-8 JSON, adds the app, version and Accept headers, and sends
 * it through the static client under a per-call linked timeout. The reply is then mapped onto
 * ArcLicenseClientResult. A missing server address is a non-transient failure, and no request is
 * sent. An HttpRequestException becomes a transient network_error. Otherwise the status code and
 * the parsed payload decide success, transience, ErrorType and message. ParsePayload turns an
 * empty or unparseable body into null, and that null is what makes a 2xx reply without JSON count
 * as a failure.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Talks to the EvreNex licence server: validate, heartbeat, release and feedback, each a JSON
    /// POST to ServerUrl. A 2xx reply with JSON is a success whose IsAllowed comes from the server;
    /// a 4xx is an authoritative failure; a 5xx or no reply is transient (offline grace may apply).
    /// A timeout surfaces as an exception, which the callers catch.
    /// </summary>
    public sealed class ArcLicenseClient
    {
        /// <summary>
        /// One client for every instance; timeouts come from linked tokens per call.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// The config is read again on every call, so a changed ServerUrl or timeout applies to the
        /// next request.
        /// </summary>
        private readonly ArcLicenseConfig _config;

        public ArcLicenseClient(ArcLicenseConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public Task<ArcLicenseClientResult> ValidateAsync(ArcLicenseValidateRequest request, CancellationToken cancellationToken)
        {
            return PostAsync("/api/license/validate", request, cancellationToken);
        }

        public Task<ArcLicenseClientResult> HeartbeatAsync(ArcLicenseHeartbeatRequest request, CancellationToken cancellationToken)
        {
            return PostAsync("/api/license/heartbeat", request, cancellationToken);
        }

        public Task<ArcLicenseClientResult> ReleaseAsync(ArcLicenseReleaseRequest request, CancellationToken cancellationToken)
        {
            return PostAsync("/api/license/release", request, cancellationToken);
        }

        public Task<ArcLicenseClientResult> SubmitFeedbackAsync(ArcFeedbackRequest request, CancellationToken cancellationToken)
        {
            return PostAsync("/api/feedback", request, cancellationToken);
        }

        private async Task<ArcLicenseClientResult> PostAsync<TRequest>(string path, TRequest body, CancellationToken cancellationToken)
        {
            // The same normalization as the ServerUrl setter, repeated here so the path join
            // always yields a single slash.
            var serverUrl = (_config.ServerUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                // Returned before any request is built. It is marked non-transient because
                // retrying cannot help until an address is configured.
                return new ArcLicenseClientResult
                {
                    IsSuccess = false,
                    IsTransientFailure = false,
                    ErrorType = "server_url_missing",
                    Message = "Chybí adresa EvreNex serveru."
                };
            }

            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + path))
            {
                // At least one second. The linked token also governs the body read below.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _config.RequestTimeoutSeconds)));
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? AlnoRexBuildInfo.Version);
                request.Headers.Add("Accept", "application/json");

                HttpResponseMessage response;
                try
                {
                    // Only HttpRequestException is caught. A timeout or caller cancellation
                    // surfaces as an OperationCanceledException, which propagates.
                    response = await SharedHttpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    return new ArcLicenseClientResult
                    {
                        IsSuccess = false,
                        IsTransientFailure = true,
                        ErrorType = "network_error",
                        Message = string.IsNullOrWhiteSpace(ex.Message) ? "Licenční server není dostupný." : ex.Message
                    };
                }

                // Ensures the response is disposed on every return path below.
                using (response)
                {
                    // The body is read even for error statuses, so the server's message and block
                    // reason can be reported with a 4xx or 5xx.
                    var content = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                    var payload = ParsePayload(content);
                    var statusCode = (int)response.StatusCode;

                    // IsSuccess means the server answered, not that use is allowed. A 200 reply
                    // whose payload denies access still has IsSuccess true, with IsAllowed false
                    // and the block reason in ErrorType.
                    if (response.IsSuccessStatusCode && payload != null)
                    {
                        return new ArcLicenseClientResult
                        {
                            IsSuccess = true,
                            IsAllowed = payload.IsAllowedByServer(),
                            IsTransientFailure = false,
                            StatusCode = statusCode,
                            ErrorType = payload.BlockReason ?? string.Empty,
                            Message = payload.Message ?? string.Empty,
                            Payload = payload
                        };
                    }

                    // A 2xx without a JSON body is no answer at all, so it counts as transient
                    // like a 5xx.
                    var transient = statusCode >= 500 || response.IsSuccessStatusCode;
                    // Message precedence: the server's trimmed message first, then a fixed text
                    // for a 2xx reply without JSON, then a text naming the status code.
                    var message = (payload?.Message ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = response.IsSuccessStatusCode
                            ? "Licenční server vrátil neplatnou odpověď."
                            : "Licenční server odpověděl chybou HTTP " + statusCode + ".";
                    }

                    // Example: a 404 with no block reason gives ErrorType "http_404" and is not
                    // transient. A 503 gives "http_503" and is transient. A 200 with an empty body
                    // gives "http_200" and is transient.
                    return new ArcLicenseClientResult
                    {
                        IsSuccess = false,
                        IsAllowed = false,
                        IsTransientFailure = transient,
                        StatusCode = statusCode,
                        ErrorType = string.IsNullOrWhiteSpace(payload?.BlockReason) ? "http_" + statusCode : payload.BlockReason,
                        Message = message,
                        Payload = payload
                    };
                }
            }
        }

        private static ArcLicenseServerResponse? ParsePayload(string content)
        {
            // A blank body skips the parser and gives null at once.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                // A body of literal null deserializes to null. Malformed JSON or mismatched types
                // throw, and the catch turns that into null as well.
                return JsonSerializer.Deserialize<ArcLicenseServerResponse>(content);
            }
            catch
            {
                return null;
            }
        }
    }
}
