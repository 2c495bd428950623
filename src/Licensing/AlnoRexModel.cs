/*
 * Sends update-check and downloads requests to a distribution server, turns the replies into typed
 * responses, and builds the messages shown to the user about licences. ArcDistributionUpdateClient
 * posts or fetches through one shared HttpClient and adds app and version headers from the config.
 * It returns the status code, the parsed body and a fallback text from ArcUpdateMessageResolver,
 * and reports a transport failure as a null status with the exception message.
 * ArcDownloadsResponseParser deserializes the downloads list, then narrows it to one product and
 * one installer URL, matching case-insensitively after normalization. ArcLicenseMessageBuilder
 * returns the first non-blank message in a fixed priority order and otherwise falls back to fixed
 * Czech texts.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoRex.Licensing
{
    internal sealed class ArcDistributionUpdateClient
    {
        /// <summary>
        /// One static HttpClient serves every instance, so connections are reused across calls.
        /// Because the client is shared, headers are set on each HttpRequestMessage and not on the
        /// client's defaults.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        private readonly ArcLicenseConfig _config;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly ArcDownloadsResponseParser _downloadsParser;

        public ArcDistributionUpdateClient(ArcLicenseConfig config, JsonSerializerOptions jsonOptions)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _jsonOptions = jsonOptions ?? throw new ArgumentNullException(nameof(jsonOptions));
            // The parser gets the same serializer options, so both response types are read with
            // the same naming and conversion rules.
            _downloadsParser = new ArcDownloadsResponseParser(_jsonOptions);
        }

        /// <summary>
        /// HTTP error statuses do not throw. Any reply, including 4xx or 5xx, yields its status,
        /// the parsed body (possibly null) and a fallback message. Only HttpRequestException is
        /// caught, so cancellation and other exceptions reach the caller.
        /// </summary>
        public async Task<(HttpStatusCode? HttpStatusCode, ArcDistributionCheckResponse Response, string MessageFallback)> PostDistributionCheckAsync(string url, object payload, CancellationToken cancellationToken)
        {
            // The payload is serialized with the default serializer options, not _jsonOptions, so
            // its property names follow the default rules.
            var payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                // When the config leaves the app code or client version null, fixed strings are
                // used, so both headers are always sent.
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? "1.6.2");
                request.Headers.Add("Accept", "application/json");

                try
                {
                    using (var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read whatever the status is, so an error reply can still
                        // supply a parsed message and the fallback text.
                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = ParseResponse(content);
                        var fallback = ArcUpdateMessageResolver.ResolveFallback(response.StatusCode, content);
                        return (response.StatusCode, parsed, fallback);
                    }
                }
                catch (HttpRequestException ex)
                {
                    // A null status and a null response mean no HTTP reply was received; the third
                    // item carries the exception text.
                    return (null, null, ex.Message);
                }
            }
        }

        /// <summary>
        /// Has the same contract as PostDistributionCheckAsync but sends a GET with no body.
        /// Parsing goes to the downloads parser, which returns null for unparseable JSON instead of
        /// wrapping the text.
        /// </summary>
        public async Task<(HttpStatusCode? HttpStatusCode, ArcDownloadsResponse Response, string MessageFallback)> GetDownloadsAsync(string url, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add("X-Torvirel-App", _config.AppCode ?? "ALNOREX");
                request.Headers.Add("X-Torvirel-Version", _config.ClientVersion ?? "1.6.2");
                request.Headers.Add("Accept", "application/json");

                try
                {
                    using (var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = _downloadsParser.ParseDownloadsResponse(content);
                        var fallback = ArcUpdateMessageResolver.ResolveFallback(response.StatusCode, content);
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
        /// Blank content yields null. Content that fails to deserialize is kept: it is wrapped as
        /// AccessMessage so a plain-text reply can still be shown. Example: a body of "Service
        /// unavailable" becomes a response whose AccessMessage is "Service unavailable".
        /// </summary>
        private ArcDistributionCheckResponse ParseResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<ArcDistributionCheckResponse>(content, _jsonOptions);
            }
            catch
            {
                return new ArcDistributionCheckResponse
                {
                    AccessMessage = content
                };
            }
        }
    }

    internal sealed class ArcDownloadsResponseParser
    {
        private readonly JsonSerializerOptions _jsonOptions;

        public ArcDownloadsResponseParser(JsonSerializerOptions jsonOptions)
        {
            _jsonOptions = jsonOptions;
        }

        /// <summary>
        /// Blank content and invalid JSON both give null, so only the status code tells an empty
        /// reply from a malformed one.
        /// </summary>
        public ArcDownloadsResponse ParseDownloadsResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<ArcDownloadsResponse>(content, _jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks first for a product matching both code and channel, then for one matching the code
        /// alone. Both sides go through Normalize and ToLowerInvariant. Example: productId "Abc"
        /// with channel "beta", and one product {code "abc", channel "stable"}: there is no exact
        /// match, so the stable entry is returned. Returns null when the list is null or empty, or
        /// when no code matches.
        /// </summary>
        public ArcDownloadsProduct SelectDownloadsProduct(ArcDownloadsResponse response, string productId, string channel)
        {
            if (response?.Products == null || response.Products.Count == 0)
            {
                return null;
            }

            var normalizedCode = ArcUpdateCheckNormalizer.Normalize(productId).ToLowerInvariant();
            var normalizedChannel = ArcUpdateCheckNormalizer.Normalize(channel).ToLowerInvariant();

            // Find returns the first match, so when entries share a code and channel the earliest
            // one in the list wins.
            var exact = response.Products.Find(p =>
                ArcUpdateCheckNormalizer.Normalize(p?.Code).ToLowerInvariant() == normalizedCode &&
                ArcUpdateCheckNormalizer.Normalize(p?.Channel).ToLowerInvariant() == normalizedChannel);

            if (exact != null)
            {
                return exact;
            }

            return response.Products.Find(p =>
                ArcUpdateCheckNormalizer.Normalize(p?.Code).ToLowerInvariant() == normalizedCode);
        }

        /// <summary>
        /// Returns the URL of the installer whose language matches, compared in upper case after
        /// normalization, and otherwise the first installer's URL. Returns an empty string, not
        /// null, when there are no installers. Example: language "cs" with installers [EN, CS]
        /// becomes "CS" and picks the second entry.
        /// </summary>
        public string PickInstallerUrl(ArcDownloadsProduct product, string language)
        {
            if (product?.Installers == null || product.Installers.Count == 0)
            {
                return string.Empty;
            }

            var preferredLanguage = ArcUpdateCheckNormalizer.Normalize(language).ToUpperInvariant();
            var preferred = product.Installers.Find(i =>
                ArcUpdateCheckNormalizer.Normalize(i?.Lang).ToUpperInvariant() == preferredLanguage);

            if (preferred != null)
            {
                return ArcUpdateCheckNormalizer.Normalize(preferred.Url);
            }

            // With no language match, the order of the list decides the default installer.
            return ArcUpdateCheckNormalizer.Normalize(product.Installers[0].Url);
        }
    }

    internal static class ArcLicenseMessageBuilder
    {
        /// <summary>
        /// A whitespace-only preferred value counts as empty, so "  " returns the fallback.
        /// </summary>
        public static string FirstNonEmpty(string preferred, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }

            return fallback;
        }

        /// <summary>
        /// A PAID_REQUIRED_VERSION block reason, trimmed and compared case-insensitively, overrides
        /// everything with a fixed Czech text that asks for a paid licence key and e-mail. After
        /// that come the result's message, the payload message and finally the caller's fallback. A
        /// null result or payload counts as blank at each step.
        /// </summary>
        public static string BuildServerDenyMessage(ArcLicenseClientResult result, string fallbackMessage)
        {
            var blockReason = (result?.Payload?.BlockReason ?? string.Empty).Trim().ToUpperInvariant();
            if (blockReason == "PAID_REQUIRED_VERSION")
            {
                return "Tato verze AlnoRex vyžaduje placenou licenci. Otevřete dialog Licence a zadejte licenční klíč a e-mail.";
            }

            var serverMessage = (result?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                return serverMessage;
            }

            var payloadMessage = (result?.Payload?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(payloadMessage))
            {
                return payloadMessage;
            }

            return fallbackMessage;
        }

        /// <summary>
        /// The order differs from BuildServerDenyMessage: here the payload message wins over the
        /// resolution's own message. Each value is trimmed before it is tested.
        /// </summary>
        public static string BuildBlockedPolicyMessage(ArcEntitlementResolution resolution, string fallback)
        {
            var payloadMessage = (resolution?.Payload?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(payloadMessage))
            {
                return payloadMessage;
            }

            var resolutionMessage = (resolution?.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(resolutionMessage))
            {
                return resolutionMessage;
            }

            return fallback;
        }

        /// <summary>
        /// Trial, Internal and Grandfathered each map to their own fixed Czech prompt for key and
        /// e-mail. Any other mode falls through to the paid-licence text.
        /// </summary>
        public static string BuildMissingCredentialsMessage(ArcOperatingMode mode)
        {
            if (mode == ArcOperatingMode.Trial)
            {
                return "Pro režim TRIAL je vyžadována aktivace licence (klíč + e-mail).";
            }

            if (mode == ArcOperatingMode.Internal)
            {
                return "Pro interní režim je vyžadována platná interní licence (klíč + e-mail).";
            }

            if (mode == ArcOperatingMode.Grandfathered)
            {
                return "Pro tento režim je vyžadována platná licence (klíč + e-mail).";
            }

            return "Tato verze AlnoRex vyžaduje placenou licenci (klíč + e-mail).";
        }
    }
}
