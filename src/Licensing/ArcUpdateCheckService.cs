/*
 * Checks for updates against a remote distribution server and turns the reply into an
 * ArcUpdateCheckResult with a decision of block, warn or ok and a Czech user-facing message.
 * CheckManualAsync picks a route from the credentials that LoadCredentials gathers. With both
 * license key and email it makes a licensed POST. With only a stored session token it fetches the
 * downloads catalogue by GET. Otherwise it makes an anonymous public POST. All routes share one
 * static HttpClient, a linked timeout token, the same conversion of failures into warnings, and a
 * loose semantic-version comparison against the compiled Version. TryOpenDownloadUrl then passes a
 * chosen http or https link to the operating-system shell.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Holds only readonly references set in the constructor; each check builds its own request,
    /// token source and result.
    /// </summary>
    public sealed class ArcUpdateCheckService
    {
        private readonly ArcLicenseConfig _config;
        private readonly ArcLicenseStorage _storage;
        /// <summary>
        /// Case-insensitive matching lets reply properties bind regardless of letter case; both
        /// parse methods use these options.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// One HttpClient for the whole process, shared by every instance. Per-request limits come
        /// from the linked token sources in the check methods; the client's own default timeout
        /// still applies as an outer bound.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        /// <summary>
        /// Loads configuration through ArcLicenseConfig.Load and delegates to the main constructor.
        /// </summary>
        public ArcUpdateCheckService()
            : this(ArcLicenseConfig.Load())
        {
        }

        /// <summary>
        /// A null config throws ArgumentNullException at once. The storage is bound to the config's
        /// license-state path, which LoadCredentials reads only when config credentials are
        /// incomplete.
        /// </summary>
        public ArcUpdateCheckService(ArcLicenseConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _storage = new ArcLicenseStorage(_config.LicenseStatePath);
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
        }

        /// <summary>
        /// Returns a warning result instead of throwing when the server URL is missing, when the
        /// request times out, fails in transport or gets an unusable reply, and for most error
        /// statuses. On success it evaluates, in this order, access denial, forced update and
        /// optional update.
        /// </summary>
        public async Task<ArcUpdateCheckResult> CheckManualAsync(string languageCode, CancellationToken cancellationToken)
        {
            // A configured value ending in '/' loses it, so appending '/api/...' paths cannot
            // produce a double slash.
            var serverUrl = (_config.ServerUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return ArcUpdateCheckResult.Warn("Chybí adresa EvreNex serveru.");
            }

            // A missing app code falls back to a built-in id; otherwise the code is lower-cased,
            // e.g. an app code 'ABC' is sent as 'abc'.
            var productId = NormalizeProductId(_config.AppCode);
            // The channel is fixed here; the session route also uses it to prefer a matching
            // product entry.
            var channel = "stable";
            var language = NormalizeLanguage(languageCode);
            var (licenseKey, email, sessionToken) = LoadCredentials();

            // The licensed route needs both key and email. With either missing, a stored session
            // token is tried before falling back to the anonymous public check.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(email))
            {
                if (!string.IsNullOrWhiteSpace(sessionToken))
                {
                    return await CheckManualViaSessionTokenAsync(serverUrl, productId, channel, language, sessionToken, cancellationToken)
                        .ConfigureAwait(false);
                }

                return await CheckManualPublicAsync(serverUrl, productId, channel, language, cancellationToken)
                    .ConfigureAwait(false);
            }

            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source cancels on the caller's token or after the configured timeout,
                // floored at 3 seconds: a configured 0 or 1 still waits 3 s, and 20 waits 20 s.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(3, _config.RequestTimeoutSeconds)));
                // The anonymous object is serialized with its member names as written, so these
                // snake_case names are the field names sent to the server.
                var responsePayload = new
                {
                    product_id = productId,
                    product_version = AlnoRexBuildInfo.Version,
                    client_version = _config.ClientVersion,
                    channel = channel,
                    license_key = licenseKey,
                    email = email,
                    language = language
                };

                ArcDistributionCheckResponse? response;
                HttpStatusCode? httpStatus;
                string? transportError;

                try
                {
                    // PostJsonAsync turns HttpRequestException into a null status, so only
                    // cancellation and other exceptions reach the catch blocks below.
                    var postResult = await PostJsonAsync(
                        serverUrl + "/api/distribution/check-update",
                        responsePayload,
                        timeoutCts.Token).ConfigureAwait(false);
                    httpStatus = postResult.httpStatus;
                    response = postResult.response;
                    transportError = postResult.transportError;
                }
                catch (TaskCanceledException)
                {
                    // Raised when the linked token fires, whether from the timeout or from the
                    // caller's token.
                    return ArcUpdateCheckResult.Warn("Kontrola aktualizací vypršela. Zkuste to prosím znovu.");
                }
                catch (Exception ex)
                {
                    // Any other exception surfaces its own message, or a generic unavailable
                    // message when it has none.
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(ex.Message)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : ex.Message);
                }

                // The status is null only after a transport failure. The response is null when the
                // body was empty, so such a reply becomes a warning with the ResolveFallback text;
                // for example, an empty 200 reply warns 'HTTP 200'.
                if (!httpStatus.HasValue || response == null)
                {
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(transportError)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : transportError);
                }

                // Error statuses normally end as warnings. Only a body that explicitly sets
                // AccessAllowed to false turns a 4xx or 5xx reply into a block.
                if ((int)httpStatus.Value >= 400)
                {
                    // Detail preference: the access message first, then the server's detail field,
                    // then the fallback text.
                    var detail = ResolveDetailMessage(response, transportError);
                    if (response.AccessAllowed.HasValue && response.AccessAllowed.Value == false)
                    {
                        return new ArcUpdateCheckResult
                        {
                            Decision = "block",
                            Message = string.IsNullOrWhiteSpace(detail)
                                ? "Aktuální instalace není pro licenci povolena."
                                : detail,
                            AccessAllowed = false,
                            AccessStatus = NormalizeStatus(response.AccessStatus),
                            DownloadUrl = Normalize(response.DownloadUrl),
                            LatestVersion = Normalize(response.LatestVersion),
                            Forced = response.IsForced == true,
                            ReleaseNotes = Normalize(response.ReleaseNotes)
                        };
                    }

                    // With no detail at all the message is just the status, e.g. 'HTTP 404'.
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(detail)
                        ? $"HTTP {(int)httpStatus.Value}"
                        : detail);
                }

                // A missing AccessAllowed counts as allowed, so only an explicit false blocks.
                var accessAllowed = response.AccessAllowed ?? true;
                var accessStatus = NormalizeStatus(response.AccessStatus);
                var latestVersion = Normalize(response.LatestVersion);
                var downloadUrl = Normalize(response.DownloadUrl);
                var forced = response.IsForced == true;
                // An update is available if the server says so or if the latest version is newer
                // than the compiled Version. For example, latest '1.5.0' against '1.4.0' gives
                // true even when the server flag is absent.
                var updateAvailable = ResolveUpdateAvailable(response.UpdateAvailable, latestVersion);
                var accessMessage = Normalize(response.AccessMessage);
                var releaseNotes = Normalize(response.ReleaseNotes);

                // Order matters: access denial wins over a forced update, which wins over an
                // optional update. Reordering these checks changes which decision the user sees.
                if (!accessAllowed)
                {
                    return new ArcUpdateCheckResult
                    {
                        Decision = "block",
                        Message = string.IsNullOrWhiteSpace(accessMessage)
                            ? "Aktuální instalace není pro licenci povolena."
                            : accessMessage,
                        AccessAllowed = false,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = forced,
                        ReleaseNotes = releaseNotes
                    };
                }

                if (forced)
                {
                    // Without a latest version, the message refers generically to a newer version.
                    var forcedTarget = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    return new ArcUpdateCheckResult
                    {
                        Decision = "block",
                        Message = "Je vyžadována povinná aktualizace na verzi " + forcedTarget + ".",
                        AccessAllowed = true,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = true,
                        ReleaseNotes = releaseNotes
                    };
                }

                // An optional update yields warn, so the caller is not blocked.
                if (updateAvailable)
                {
                    var optionalTarget = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    return new ArcUpdateCheckResult
                    {
                        Decision = "warn",
                        Message = "Je dostupná nová verze " + optionalTarget + ".",
                        AccessAllowed = true,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = false,
                        ReleaseNotes = releaseNotes
                    };
                }

                // The up-to-date result carries no download URL.
                return new ArcUpdateCheckResult
                {
                    Decision = "ok",
                    Message = "Používáte aktuální verzi (" + AlnoRexBuildInfo.Version + ").",
                    AccessAllowed = true,
                    AccessStatus = accessStatus,
                    LatestVersion = latestVersion,
                    Forced = false,
                    ReleaseNotes = releaseNotes
                };
            }
        }

        /// <summary>
        /// Session-token route: fetches the downloads catalogue by GET with the token as an escaped
        /// query parameter, picks the product entry, and decides locally from its release fields.
        /// </summary>
        private async Task<ArcUpdateCheckResult> CheckManualViaSessionTokenAsync(
            string serverUrl,
            string productId,
            string channel,
            string language,
            string sessionToken,
            CancellationToken cancellationToken)
        {
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(3, _config.RequestTimeoutSeconds)));
                ArcDownloadsResponse? response;
                HttpStatusCode? httpStatus;
                string? transportError;

                try
                {
                    // EscapeDataString keeps token characters such as '+', '&' or '=' from
                    // breaking the query string.
                    var result = await GetDownloadsAsync(
                        serverUrl + "/api/downloads?session_token=" + Uri.EscapeDataString(sessionToken),
                        timeoutCts.Token).ConfigureAwait(false);
                    httpStatus = result.httpStatus;
                    response = result.response;
                    transportError = result.transportError;
                }
                catch (TaskCanceledException)
                {
                    return ArcUpdateCheckResult.Warn("Kontrola aktualizací vypršela. Zkuste to prosím znovu.");
                }
                catch (Exception ex)
                {
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(ex.Message)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : ex.Message);
                }

                // A body that is empty or not valid JSON leaves the response null, so the warning
                // shows the fallback text, which is the raw body when it is shorter than 300
                // characters.
                if (!httpStatus.HasValue || response == null)
                {
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(transportError)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : transportError);
                }

                // Error replies never block on this route; 401 and 403 get a session-expired hint
                // when no other detail exists.
                if ((int)httpStatus.Value >= 400)
                {
                    var detail = Normalize(transportError);
                    if (httpStatus.Value == HttpStatusCode.Unauthorized || httpStatus.Value == HttpStatusCode.Forbidden)
                    {
                        detail = string.IsNullOrWhiteSpace(detail)
                            ? "Relace licence vypršela. Restartujte prosím AlnoRex."
                            : detail;
                    }

                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(detail)
                        ? $"HTTP {(int)httpStatus.Value}"
                        : detail);
                }

                // Prefers an entry matching both product id and channel, then any entry with the
                // product id.
                var product = SelectDownloadsProduct(response, productId, channel);
                if (product == null)
                {
                    return ArcUpdateCheckResult.Warn("Pro tento produkt nejsou dostupná data releasu.");
                }

                var latestVersion = Normalize(product.LatestRelease);
                var releaseNotes = Normalize(product.ReleaseNotes);
                var minClientVersion = Normalize(product.MinClientVersion);
                var forced = product.Forced == true;
                // The minimum-version check uses the configured client version, while the update
                // check uses the compiled Version. For example, client '1.1.0' against minimum
                // '1.2' blocks even when the build itself is current.
                var belowMinClient = !string.IsNullOrWhiteSpace(minClientVersion)
                                     && CompareSemverLoose(_config.ClientVersion, minClientVersion) < 0;
                // Either a forced release or a client below the minimum version blocks.
                var blocked = forced || belowMinClient;
                var updateAvailable = !string.IsNullOrWhiteSpace(latestVersion)
                                      && CompareSemverLoose(AlnoRexBuildInfo.Version, latestVersion) < 0;
                // Picks the installer matching the requested language, else the first installer,
                // else an empty string.
                var downloadUrl = PickInstallerUrl(product, language);

                if (blocked)
                {
                    var target = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    // When both block conditions hold, the minimum-version message and status are
                    // the ones used.
                    var message = belowMinClient
                        ? "Aktuální klient (" + Normalize(_config.ClientVersion) +
                          ") nesplňuje minimální požadovanou verzi (" + minClientVersion + ")."
                        : "Je vyžadována povinná aktualizace na verzi " + target + ".";
                    // Forced is reported true for both block causes. AccessAllowed stays true,
                    // since blocks on this route concern versions and not access.
                    return new ArcUpdateCheckResult
                    {
                        Decision = "block",
                        Message = message,
                        AccessAllowed = true,
                        AccessStatus = belowMinClient ? "min_client_required" : "allowed",
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = true,
                        ReleaseNotes = releaseNotes
                    };
                }

                if (updateAvailable)
                {
                    var target = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    return new ArcUpdateCheckResult
                    {
                        Decision = "warn",
                        Message = "Je dostupná nová verze " + target + ".",
                        AccessAllowed = true,
                        AccessStatus = "allowed",
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = false,
                        ReleaseNotes = releaseNotes
                    };
                }

                return new ArcUpdateCheckResult
                {
                    Decision = "ok",
                    Message = "Používáte aktuální verzi (" + AlnoRexBuildInfo.Version + ").",
                    AccessAllowed = true,
                    AccessStatus = "allowed",
                    LatestVersion = latestVersion,
                    Forced = false,
                    ReleaseNotes = releaseNotes
                };
            }
        }

        /// <summary>
        /// Anonymous route: same flow and decision order as the licensed route, but it posts
        /// without key or email to the public endpoint.
        /// </summary>
        private async Task<ArcUpdateCheckResult> CheckManualPublicAsync(
            string serverUrl,
            string productId,
            string channel,
            string language,
            CancellationToken cancellationToken)
        {
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(3, _config.RequestTimeoutSeconds)));
                var responsePayload = new
                {
                    product_id = productId,
                    product_version = AlnoRexBuildInfo.Version,
                    client_version = _config.ClientVersion,
                    channel = channel,
                    language = language
                };

                ArcDistributionCheckResponse? response;
                HttpStatusCode? httpStatus;
                string? transportError;

                try
                {
                    var postResult = await PostJsonAsync(
                        serverUrl + "/api/distribution/check-update-public",
                        responsePayload,
                        timeoutCts.Token).ConfigureAwait(false);
                    httpStatus = postResult.httpStatus;
                    response = postResult.response;
                    transportError = postResult.transportError;
                }
                catch (TaskCanceledException)
                {
                    return ArcUpdateCheckResult.Warn("Kontrola aktualizací vypršela. Zkuste to prosím znovu.");
                }
                catch (Exception ex)
                {
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(ex.Message)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : ex.Message);
                }

                if (!httpStatus.HasValue || response == null)
                {
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(transportError)
                        ? "Kontrola aktualizací je dočasně nedostupná."
                        : transportError);
                }

                // Unlike the licensed route, an error body is not checked for AccessAllowed here,
                // so error statuses always give warn.
                if ((int)httpStatus.Value >= 400)
                {
                    var detail = ResolveDetailMessage(response, transportError);
                    return ArcUpdateCheckResult.Warn(string.IsNullOrWhiteSpace(detail)
                        ? $"HTTP {(int)httpStatus.Value}"
                        : detail);
                }

                // A successful body can still deny access, which then blocks just as on the
                // licensed route.
                var accessAllowed = response.AccessAllowed ?? true;
                var accessStatus = NormalizeStatus(response.AccessStatus);
                var latestVersion = Normalize(response.LatestVersion);
                var downloadUrl = Normalize(response.DownloadUrl);
                var forced = response.IsForced == true;
                var updateAvailable = ResolveUpdateAvailable(response.UpdateAvailable, latestVersion);
                var accessMessage = Normalize(response.AccessMessage);
                var releaseNotes = Normalize(response.ReleaseNotes);

                if (!accessAllowed)
                {
                    return new ArcUpdateCheckResult
                    {
                        Decision = "block",
                        Message = string.IsNullOrWhiteSpace(accessMessage)
                            ? "Aktuální instalace není pro licenci povolena."
                            : accessMessage,
                        AccessAllowed = false,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = forced,
                        ReleaseNotes = releaseNotes
                    };
                }

                if (forced)
                {
                    var forcedTarget = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    return new ArcUpdateCheckResult
                    {
                        Decision = "block",
                        Message = "Je vyžadována povinná aktualizace na verzi " + forcedTarget + ".",
                        AccessAllowed = true,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = true,
                        ReleaseNotes = releaseNotes
                    };
                }

                if (updateAvailable)
                {
                    var optionalTarget = string.IsNullOrWhiteSpace(latestVersion) ? "novější verzi" : latestVersion;
                    return new ArcUpdateCheckResult
                    {
                        Decision = "warn",
                        Message = "Je dostupná nová verze " + optionalTarget + ".",
                        AccessAllowed = true,
                        AccessStatus = accessStatus,
                        DownloadUrl = downloadUrl,
                        LatestVersion = latestVersion,
                        Forced = false,
                        ReleaseNotes = releaseNotes
                    };
                }

                return new ArcUpdateCheckResult
                {
                    Decision = "ok",
                    Message = "Používáte aktuální verzi (" + AlnoRexBuildInfo.Version + ").",
                    AccessAllowed = true,
                    AccessStatus = accessStatus,
                    LatestVersion = latestVersion,
                    Forced = false,
                    ReleaseNotes = releaseNotes
                };
            }
        }

        /// <summary>
        /// Returns false with a Czech message for an empty link or for anything that is not an
        /// absolute http or https URI, so other schemes are never started. A launch exception is
        /// reported through errorMessage instead of being thrown.
        /// </summary>
        public static bool TryOpenDownloadUrl(string? url, out string errorMessage)
        {
            errorMessage = string.Empty;
            var normalized = Normalize(url);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                errorMessage = "Chybí odkaz ke stažení.";
                return false;
            }

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var downloadUri)
                || (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp))
            {
                errorMessage = "Odkaz ke stažení není platná webová adresa.";
                return false;
            }

            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = downloadUri.AbsoluteUri,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Config values take precedence. When both key and email come from config, storage is not
        /// read and the session token stays empty, so the session route is reachable only with
        /// incomplete config credentials. Otherwise each missing value is filled from stored state
        /// separately, which can pair a config key with a stored email. The token always comes from
        /// storage, and a null state yields empty strings.
        /// </summary>
        private (string licenseKey, string email, string sessionToken) LoadCredentials()
        {
            var licenseKey = Normalize(_config.LicenseKey);
            var email = Normalize(_config.Email);
            var sessionToken = string.Empty;

            if (!string.IsNullOrWhiteSpace(licenseKey) && !string.IsNullOrWhiteSpace(email))
            {
                return (licenseKey, email, sessionToken);
            }

            var state = _storage.LoadOrDefault(_config.AppCode, _config.ClientVersion);
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                licenseKey = Normalize(state?.LicenseKey);
            }

            if (string.IsNullOrWhiteSpace(email))
            {
                email = Normalize(state?.Email);
            }

            sessionToken = Normalize(state?.SessionToken);
            return (licenseKey, email, sessionToken);
        }

        /// <summary>
        /// Serializes the payload, posts it with app and version headers, and returns the status,
        /// parsed body and fallback text together. Cancellation exceptions propagate to the caller.
        /// </summary>
        private async Task<(HttpStatusCode? httpStatus, ArcDistributionCheckResponse? response, string? transportError)> PostJsonAsync(
            string url,
            object payload,
            CancellationToken cancellationToken)
        {
            string json = JsonSerializer.Serialize(payload);
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // A null app code or client version falls back to built-in values, so these header
                // values are never null.
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? AlnoRexBuildInfo.Version);
                request.Headers.Add("Accept", "application/json");

                try
                {
                    using (var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read for every status, so error replies can carry detail
                        // messages.
                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = ParseResponse(content);
                        // Fallback text is computed for every reply, but callers read it only on
                        // failure paths.
                        var fallback = ResolveFallback(response.StatusCode, content);
                        return (response.StatusCode, parsed, fallback);
                    }
                }
                catch (HttpRequestException ex)
                {
                    // A network-level failure becomes a null status with the exception message,
                    // which callers turn into a warning.
                    return (null, null, ex.Message);
                }
            }
        }

        /// <summary>
        /// An empty body gives null. A body that is not valid JSON is kept as AccessMessage, so
        /// plain-text error pages still reach the user through ResolveDetailMessage. A JSON literal
        /// null also deserializes to null.
        /// </summary>
        private ArcDistributionCheckResponse? ParseResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<ArcDistributionCheckResponse>(content, _jsonOptions);
            }
            catch
            {
                return new ArcDistributionCheckResponse
                {
                    AccessMessage = content
                };
            }
        }

        /// <summary>
        /// GET counterpart of PostJsonAsync for the downloads catalogue, with the same headers,
        /// fallback and exception handling and no request body.
        /// </summary>
        private async Task<(HttpStatusCode? httpStatus, ArcDownloadsResponse? response, string? transportError)> GetDownloadsAsync(
            string url,
            CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? AlnoRexBuildInfo.Version);
                request.Headers.Add("Accept", "application/json");

                try
                {
                    using (var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = ParseDownloadsResponse(content);
                        var fallback = ResolveFallback(response.StatusCode, content);
                        return (response.StatusCode, parsed, fallback);
                    }
                }
                catch (HttpRequestException ex)
                {
                    return (null, null, ex.Message);
                }
            }
        }

        /// <summary>
        /// Unlike ParseResponse, invalid JSON yields null rather than a text-bearing object, so the
        /// caller reports the fallback text.
        /// </summary>
        private ArcDownloadsResponse? ParseDownloadsResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<ArcDownloadsResponse>(content, _jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matching trims and lower-cases both sides. Find returns the first match in list order,
        /// so duplicate entries resolve to the earliest. Null entries compare as empty codes and
        /// never match, since the product id is never empty.
        /// </summary>
        private static ArcDownloadsProduct? SelectDownloadsProduct(ArcDownloadsResponse? response, string productId, string channel)
        {
            if (response?.Products == null || response.Products.Count == 0)
            {
                return null;
            }

            var normalizedCode = Normalize(productId).ToLowerInvariant();
            var normalizedChannel = Normalize(channel).ToLowerInvariant();

            var exact = response.Products.Find(p =>
                Normalize(p?.Code).ToLowerInvariant() == normalizedCode
                && Normalize(p?.Channel).ToLowerInvariant() == normalizedChannel);
            if (exact != null)
            {
                return exact;
            }

            return response.Products.Find(p => Normalize(p?.Code).ToLowerInvariant() == normalizedCode);
        }

        /// <summary>
        /// Language matching is case-insensitive through upper-casing, e.g. a requested 'cz'
        /// matches Lang 'CZ'. With no match the first installer's URL is returned, and an empty
        /// list gives an empty string.
        /// </summary>
        private static string PickInstallerUrl(ArcDownloadsProduct? product, string language)
        {
            if (product?.Installers == null || product.Installers.Count == 0)
            {
                return string.Empty;
            }

            var preferredLanguage = Normalize(language).ToUpperInvariant();
            var matched = product.Installers.Find(i => Normalize(i?.Lang).ToUpperInvariant() == preferredLanguage);
            if (matched != null)
            {
                return Normalize(matched.Url);
            }

            return Normalize(product.Installers[0].Url);
        }

        /// <summary>
        /// Returns a negative, zero or positive number. If either side fails to parse, it compares
        /// the trimmed strings ordinally, ignoring case. Otherwise it compares major, minor and
        /// patch numerically, then ranks a release above a pre-release of the same numbers:
        /// '1.4.0-beta' is less than '1.4.0', and '1.4' equals '1.4.0'. Two pre-release tags
        /// compare as whole text, ignoring case.
        /// </summary>
        private static int CompareSemverLoose(string? left, string? right)
        {
            if (!TryParseSemverLoose(left, out var lv))
            {
                return string.Compare(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
            }

            if (!TryParseSemverLoose(right, out var rv))
            {
                return string.Compare(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
            }

            var cmp = lv.Major.CompareTo(rv.Major);
            if (cmp != 0)
            {
                return cmp;
            }

            cmp = lv.Minor.CompareTo(rv.Minor);
            if (cmp != 0)
            {
                return cmp;
            }

            cmp = lv.Patch.CompareTo(rv.Patch);
            if (cmp != 0)
            {
                return cmp;
            }

            var leftPre = !string.IsNullOrWhiteSpace(lv.PreRelease);
            var rightPre = !string.IsNullOrWhiteSpace(rv.PreRelease);
            if (leftPre && !rightPre)
            {
                return -1;
            }

            if (!leftPre && rightPre)
            {
                return 1;
            }

            if (!leftPre && !rightPre)
            {
                return 0;
            }

            return string.Compare(lv.PreRelease, rv.PreRelease, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A server flag of true wins. A false or missing flag is overridden when the latest
        /// version is newer than the compiled one, and an empty latest version means no update.
        /// </summary>
        private static bool ResolveUpdateAvailable(bool? apiUpdateAvailable, string? latestVersion)
        {
            if (apiUpdateAvailable == true)
            {
                return true;
            }

            var latest = Normalize(latestVersion);
            if (string.IsNullOrWhiteSpace(latest))
            {
                return false;
            }

            return CompareSemverLoose(AlnoRexBuildInfo.Version, latest) < 0;
        }

        /// <summary>
        /// Build metadata after '+' is dropped first. Everything after the first '-' becomes the
        /// pre-release tag, and the rest must be one to three integer parts, with missing parts set
        /// to 0. For example, '2.1-rc1+abc' gives 2.1.0 with tag 'rc1'. Four parts, empty parts or
        /// non-numeric parts such as 'v1' fail.
        /// </summary>
        private static bool TryParseSemverLoose(string? value, out SemverValue semver)
        {
            semver = default;
            var normalized = Normalize(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            var plusIdx = normalized.IndexOf('+');
            if (plusIdx >= 0)
            {
                normalized = normalized.Substring(0, plusIdx);
            }

            var pre = string.Empty;
            var preIdx = normalized.IndexOf('-');
            if (preIdx >= 0)
            {
                pre = normalized.Substring(preIdx + 1);
                normalized = normalized.Substring(0, preIdx);
            }

            var parts = normalized.Split('.');
            if (parts.Length < 1 || parts.Length > 3)
            {
                return false;
            }

            if (!int.TryParse(parts[0], out var major))
            {
                return false;
            }

            var minor = 0;
            var patch = 0;
            if (parts.Length >= 2 && !int.TryParse(parts[1], out minor))
            {
                return false;
            }

            if (parts.Length >= 3 && !int.TryParse(parts[2], out patch))
            {
                return false;
            }

            semver = new SemverValue(major, minor, patch, pre);
            return true;
        }

        /// <summary>
        /// Detail may be a string or an array of objects whose 'msg' values are joined with '; ',
        /// so two entries with msg a and b give 'a; b'. Array items without a 'msg' property are
        /// skipped, and an absent or null detail falls through to the fallback.
        /// </summary>
        private static string ResolveDetailMessage(ArcDistributionCheckResponse response, string? fallback)
        {
            var message = Normalize(response?.AccessMessage);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            // An absent detail leaves the default JsonElement, whose ValueKind is Undefined.
            if (response != null && response.Detail.ValueKind != JsonValueKind.Undefined && response.Detail.ValueKind != JsonValueKind.Null)
            {
                if (response.Detail.ValueKind == JsonValueKind.String)
                {
                    var text = Normalize(response.Detail.GetString());
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
                else if (response.Detail.ValueKind == JsonValueKind.Array)
                {
                    var items = new System.Collections.Generic.List<string>();
                    foreach (var entry in response.Detail.EnumerateArray())
                    {
                        if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("msg", out var msgElement))
                        {
                            var text = Normalize(msgElement.GetString());
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                items.Add(text);
                            }
                        }
                    }

                    if (items.Count > 0)
                    {
                        return string.Join("; ", items);
                    }
                }
            }

            return Normalize(fallback);
        }

        /// <summary>
        /// Statuses 502, 503 and 504 give a fixed retry-later message. Otherwise a non-empty
        /// trimmed body shorter than 300 characters is used as is, while a 404 with a long page
        /// becomes 'HTTP 404'. The result is never empty.
        /// </summary>
        private static string ResolveFallback(HttpStatusCode status, string? raw)
        {
            var code = (int)status;
            if (code == 502 || code == 503 || code == 504)
            {
                return "Služba aktualizací je dočasně nedostupná. Zkuste to prosím za chvíli.";
            }

            var text = Normalize(raw);
            if (!string.IsNullOrWhiteSpace(text) && text.Length < 300)
            {
                return text;
            }

            return "HTTP " + code;
        }

        private static string NormalizeProductId(string? appCode)
        {
            var normalized = Normalize(appCode);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "alnorex";
            }

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Czech codes map to 'cz', and Russian and English variants to 'ru' and 'en'. Anything
        /// else, including empty input, defaults to 'cz'. Input is lower-cased first, so 'CS' also
        /// gives 'cz'.
        /// </summary>
        private static string NormalizeLanguage(string? languageCode)
        {
            var normalized = Normalize(languageCode).ToLowerInvariant();
            if (normalized == "cs" || normalized == "cz" || normalized == "cze" || normalized == "ces")
            {
                return "cz";
            }

            if (normalized == "ru" || normalized == "rus")
            {
                return "ru";
            }

            if (normalized == "en" || normalized == "eng")
            {
                return "en";
            }

            return "cz";
        }

        /// <summary>
        /// An empty status defaults to 'allowed'; other values are trimmed and lower-cased.
        /// </summary>
        private static string NormalizeStatus(string? status)
        {
            var normalized = Normalize(status).ToLowerInvariant();
            return string.IsNullOrWhiteSpace(normalized) ? "allowed" : normalized;
        }

        /// <summary>
        /// Null-safe trim used throughout, so comparisons never see null or surrounding whitespace.
        /// </summary>
        private static string Normalize(string? value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Parsed version parts; PreRelease is never null, and empty means a release version.
        /// </summary>
        private readonly struct SemverValue
        {
            public SemverValue(int major, int minor, int patch, string? preRelease)
            {
                Major = major;
                Minor = minor;
                Patch = patch;
                PreRelease = preRelease ?? string.Empty;
            }

            public int Major { get; }
            public int Minor { get; }
            public int Patch { get; }
            public string PreRelease { get; }
        }
    }
}
