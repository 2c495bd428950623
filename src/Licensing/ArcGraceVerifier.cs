/*
 * Decides whether a cached license state may be used offline during its grace period.
 * TryValidateCachedState runs ordered checks and stops at the first failure, returning a reason
 * text. When the config requires signed grace, it also verifies an RSA signature over a canonical
 * payload. It then checks that the signed JSON agrees with the stored fields; all times are
 * compared as UTC instants through one parsing helper.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlnoRex.Licensing
{
    public sealed class ArcGraceVerifier
    {
        /// <summary>
        /// reason is set on every path and is "OK" on success. Field checks and the expiry test run
        /// before any signature work, and identity checks run only after the signature has
        /// verified.
        /// </summary>
        public bool TryValidateCachedState(ArcLicenseState state, ArcLicenseConfig config, out string reason)
        {
            reason = string.Empty;
            if (state == null)
            {
                reason = "Chybí lokální licenční stav.";
                return false;
            }

            if (!state.Allowed)
            {
                reason = "Lokální stav není povolený.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(state.MachineId) || string.IsNullOrWhiteSpace(state.AppCode))
            {
                reason = "Lokální stav nemá machine/app identitu.";
                return false;
            }

            if (!string.Equals(state.AppCode, config.AppCode, StringComparison.OrdinalIgnoreCase))
            {
                reason = "Lokální stav je pro jinou aplikaci.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(state.GraceUntil))
            {
                reason = "Lokální stav nemá grace_until.";
                return false;
            }

            // An unparseable grace time gives the same result as an expired one; the time must be
            // strictly in the future.
            if (!TryParseUtc(state.GraceUntil, out var graceUntil) || graceUntil <= DateTime.UtcNow)
            {
                reason = "Offline grace vypršela.";
                return false;
            }

            // Without RequireSignedGrace, no signature or signed-payload check is made.
            if (config.RequireSignedGrace)
            {
                if (string.IsNullOrWhiteSpace(state.SignaturePublic))
                {
                    reason = "Chybí podpis grace payloadu.";
                    return false;
                }

                if (!VerifySignedPayload(state, config.GraceVerificationPublicKey))
                {
                    reason = "Podpis grace payloadu je neplatný.";
                    return false;
                }

                if (!ValidatePayloadIdentity(state, out reason))
                {
                    return false;
                }
            }

            reason = "OK";
            return true;
        }

        /// <summary>
        /// Returns false instead of throwing for a missing or non-base64 signature, a blank key, a
        /// key in neither XML nor PEM form, or any crypto error. Both key forms verify RSA with
        /// SHA-256 and PKCS#1 v1.5 padding over the UTF-8 bytes of the canonical payload.
        /// </summary>
        public bool VerifySignedPayload(ArcLicenseState state, string publicKey)
        {
            var signature = (state.SignaturePublic ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(signature))
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signature);
            }
            catch
            {
                return false;
            }

            var canonicalPayload = BuildCanonicalPayload(state);
            var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);

            if (string.IsNullOrWhiteSpace(publicKey))
            {
                return false;
            }

            var trimmedKey = publicKey.Trim();
            // The XML form is recognized by its opening tag, case-insensitively.
            if (trimmedKey.StartsWith("<RSAKeyValue>", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using (var rsa = RSA.Create())
                    {
                        rsa.FromXmlString(trimmedKey);
                        return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                catch
                {
                    return false;
                }
            }

            // PEM is recognized by its public-key header text; this test is case-sensitive.
            if (trimmedKey.Contains("BEGIN PUBLIC KEY"))
            {
                try
                {
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportFromPem(trimmedKey.AsSpan());
                        return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// When the state holds the server's signed JSON, its trimmed text is used as is, so
        /// verification covers exactly those bytes. Otherwise JSON is rebuilt from the fields, and
        /// its bytes must match what the signer produced. Changing property names or order,
        /// trimming, the date format or the serializer's default escaping would stop existing
        /// signatures from verifying.
        /// </summary>
        public string BuildCanonicalPayload(ArcLicenseState state)
        {
            if (!string.IsNullOrWhiteSpace(state.SignedPayload))
            {
                return state.SignedPayload.Trim();
            }

            // Dates are re-rendered as UTC round-trip text, so the same instant written with
            // another offset yields the same bytes; unparseable dates become empty strings.
            var payload = new
            {
                license_key = (state.LicenseKey ?? string.Empty).Trim(),
                email = (state.Email ?? string.Empty).Trim(),
                machine_id = (state.MachineId ?? string.Empty).Trim(),
                app_code = (state.AppCode ?? string.Empty).Trim(),
                client_version = (state.ClientVersion ?? string.Empty).Trim(),
                allowed = state.Allowed,
                session_token = (state.SessionToken ?? string.Empty).Trim(),
                server_time = CanonicalUtcIso(state.ServerTime),
                grace_until = CanonicalUtcIso(state.GraceUntil),
                entitlement_type = (state.EntitlementType ?? string.Empty).Trim(),
                access_mode = (state.AccessMode ?? string.Empty).Trim(),
                policy_source = (state.PolicySource ?? string.Empty).Trim(),
                block_reason = (state.BlockReason ?? string.Empty).Trim(),
                min_supported_version = (state.MinSupportedVersion ?? string.Empty).Trim(),
                latest_version = (state.LatestVersion ?? string.Empty).Trim(),
                paid_required_from_version = (state.PaidRequiredFromVersion ?? string.Empty).Trim(),
                runtime_signing_public_key = (state.RuntimeSigningPublicKey ?? string.Empty).Trim(),
                runtime_signing_public_key_sig = (state.RuntimeSigningPublicKeySig ?? string.Empty).Trim()
            };

            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Succeeds when there is no signed JSON. Otherwise machine_id, app_code and client_version
        /// are each compared, trimmed and case-insensitively, only when present and non-blank.
        /// grace_until must name the same instant as the state's value, and allowed must be the
        /// JSON literal true.
        /// </summary>
        private bool ValidatePayloadIdentity(ArcLicenseState state, out string reason)
        {
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(state.SignedPayload))
            {
                return true;
            }

            try
            {
                using (var doc = JsonDocument.Parse(state.SignedPayload))
                {
                    var root = doc.RootElement;
                    string machine = root.TryGetProperty("machine_id", out var machineEl) ? machineEl.GetString() : string.Empty;
                    string app = root.TryGetProperty("app_code", out var appEl) ? appEl.GetString() : string.Empty;
                    string version = root.TryGetProperty("client_version", out var versionEl) ? versionEl.GetString() : string.Empty;
                    string graceUntil = root.TryGetProperty("grace_until", out var graceEl) ? graceEl.GetString() : string.Empty;
                    // A missing property or the string "true" counts as not allowed.
                    bool allowed = root.TryGetProperty("allowed", out var allowedEl) && allowedEl.ValueKind == JsonValueKind.True;

                    if (!string.IsNullOrWhiteSpace(machine) &&
                        !string.Equals(machine.Trim(), state.MachineId?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Signed payload neodpovídá machine_id.";
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(app) &&
                        !string.Equals(app.Trim(), state.AppCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Signed payload neodpovídá app_code.";
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(version) &&
                        !string.Equals(version.Trim(), state.ClientVersion?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Signed payload neodpovídá client_version.";
                        return false;
                    }

                    // Compared as instants, so a "+02:00" form and the equivalent "Z" form match;
                    // an unparseable state value fails the check.
                    if (!string.IsNullOrWhiteSpace(graceUntil) &&
                        (!TryParseUtc(graceUntil, out var signedGraceUtc) ||
                         !TryParseUtc(state.GraceUntil, out var stateGraceUtc) ||
                         signedGraceUtc != stateGraceUtc))
                    {
                        reason = "Signed payload neodpovídá grace_until.";
                        return false;
                    }

                    if (!allowed)
                    {
                        reason = "Signed payload neobsahuje allowed=true.";
                        return false;
                    }
                }
            }
            catch
            {
                // Reached on malformed JSON, or on a non-string value where GetString is called.
                reason = "Signed payload má neplatný formát.";
                return false;
            }

            reason = "OK";
            return true;
        }

        /// <summary>
        /// Unparseable input gives empty text; otherwise the "O" format gives seven fractional
        /// digits and a trailing Z, since the value is UTC.
        /// </summary>
        private static string CanonicalUtcIso(string value)
        {
            if (!TryParseUtc(value, out var utc))
            {
                return string.Empty;
            }

            return utc.ToString("O");
        }

        /// <summary>
        /// DateTimeOffset parsing uses the current culture and reads text without an offset as
        /// local time before converting it to UTC.
        /// </summary>
        private static bool TryParseUtc(string value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!DateTimeOffset.TryParse(value, out var parsed))
            {
                return false;
            }

            utc = parsed.UtcDateTime;
            return true;
        }
    }
}
