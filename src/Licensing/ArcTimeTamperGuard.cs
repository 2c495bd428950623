/*
 * Decides whether the local clock can be trusted for offline license use, and records the server
 * facts that decision rests on. UpdateFromServer writes server time and contact time into
 * ArcLicenseState and stores a snapshot through ArcTamperStateGuard that includes a SHA-256 hash
 * of the state's license fields. IsClockValidForOffline later requires UTC now to be no more than
 * five minutes behind either stored time, then hands a freshly computed hash to that guard's
 * strict check. Both paths use BuildPayloadHash.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.UI;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Brání manipulaci se systémovým časem na místě klienta.
    /// Serverový čas je autoritativní; UTC z PC je jen doplňková kontrola.
    /// </summary>
    public sealed class ArcTimeTamperGuard
    {
        // Tolerance pro běžný drift hodin / clock skew.
        private readonly TimeSpan _rollbackTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Shared by the store path, the validate path and ClearAll, so all three act on the same
        /// snapshot store.
        /// </summary>
        private readonly ArcTamperStateGuard _stateGuard = new ArcTamperStateGuard();

        public bool IsClockValidForOffline(ArcLicenseState state, out string reason)
        {
            reason = string.Empty;

            if (state == null)
            {
                reason = "Chybí stav.";
                return false;
            }

            var nowUtc = DateTime.UtcNow;

            // 1) Systémový čas nesmí jít příliš nazpět proti poslednímu úspěšnému
            //    kontaktu se serverem.
            if (TryParseUtc(state.LastSuccessfulContactUtc, out var lastSuccessfulContactUtc))
            {
                // Worked example: last contact 12:00 and now 11:56 gives 12:01, which is not
                // earlier, so it passes; now 11:54 gives 11:59, earlier than 12:00, so the clock
                // is rejected.
                if (nowUtc + _rollbackTolerance < lastSuccessfulContactUtc)
                {
                    reason = "Detekován rollback systémového času proti poslednímu kontaktu se serverem.";
                    return false;
                }
            }

            // 2) Pokud máme server_time, porovnáváme s ním.
            if (TryParseUtc(state.ServerTime, out var candidateUtc))
            {
                if (nowUtc + _rollbackTolerance < candidateUtc)
                {
                    reason = "Detekován rollback systémového času proti server_time.";
                    return false;
                }
            }

            var payloadHash = BuildPayloadHash(state);
            if (!_stateGuard.ValidateStrict(state.MachineId, payloadHash, out var tamperReason))
            {
                reason = tamperReason;
                return false;
            }

            reason = "OK";
            return true;
        }

        /// <summary>
        /// An unparsable or empty serverTimeIso leaves the previous ServerTime in place, and the
        /// snapshot then uses that older value.
        /// </summary>
        public void UpdateFromServer(ArcLicenseState state, string serverTimeIso)
        {
            if (state == null) return;

            if (TryParseUtc(serverTimeIso, out var serverUtc))
                state.ServerTime = serverUtc.ToString("O");

            state.LastSuccessfulContactUtc = DateTime.UtcNow;

            // Persistuj strict snapshot.
            if (!TryParseUtc(state.ServerTime, out var effectiveServerUtc))
                effectiveServerUtc = DateTime.UtcNow;

            // When no ServerTime is known at all, the current local UTC time is stored as the
            // server time, so the next check compares against this moment.
            _stateGuard.StoreAll(new ArcTamperSnapshot
            {
                MachineId = state.MachineId,
                LastSeenUtc = DateTime.UtcNow.ToString("O"),
                LastServerUtc = effectiveServerUtc.ToString("O"),
                PayloadHash = BuildPayloadHash(state)
            });
        }

        public void ClearAll()
        {
            _stateGuard.ClearAll();
        }

        /// <summary>
        /// SpecifyKind only relabels the value as UTC without shifting it, so a value held in local
        /// time is read as if it were already UTC.
        /// </summary>
        private static bool TryParseUtc(DateTime? value, out DateTime utc)
        {
            utc = default;
            if (!value.HasValue) return false;
            utc = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Strings carrying an offset are converted to UTC; strings without one are taken in the
        /// machine's local offset by DateTimeOffset.TryParse.
        /// </summary>
        private static bool TryParseUtc(string value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (!DateTimeOffset.TryParse(value, out var dto)) return false;
            utc = dto.UtcDateTime;
            return true;
        }

        private static string BuildPayloadHash(ArcLicenseState state)
        {
            if (state == null) return string.Empty;

            // Field order and the separator are part of the hash, and null, empty and blank fields
            // all become empty, so they hash alike.
            var material = string.Join("|",
                Normalize(state.AppCode),
                Normalize(state.ClientVersion),
                Normalize(state.MachineId),
                Normalize(state.GraceUntil),
                Normalize(state.SignedPayload),
                Normalize(state.SignaturePublic),
                Normalize(state.RuntimeSigningPublicKey),
                Normalize(state.RuntimeSigningPublicKeySig),
                Normalize(state.EntitlementType),
                Normalize(state.AccessMode));

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(material);
                return Convert.ToBase64String(sha256.ComputeHash(bytes));
            }
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
