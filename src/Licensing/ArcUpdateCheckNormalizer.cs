/*
 * Trims and canonicalizes the product id, language and status used by the update check; each goes
 * through Normalize, so null becomes an empty string before any comparison.
 */
namespace AlnoRex.Licensing
{
    internal static class ArcUpdateCheckNormalizer
    {
        /// <summary>
        /// A blank or null code maps to "alnorex". Any other value is trimmed and lowercased, for
        /// example " ArcX " becomes "arcx".
        /// </summary>
        public static string NormalizeProductId(string appCode)
        {
            string normalized = Normalize(appCode);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "alnorex";
            }

            return normalized.ToLowerInvariant();
        }

        public static string NormalizeLanguage(string languageCode)
        {
            string normalized = Normalize(languageCode).ToLowerInvariant();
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

            // Recognized Czech, Russian and English codes map to cz, ru and en. Anything else,
            // including blank or null, falls back to cz: "DE" gives "cz", while " ENG " gives
            // "en".
            return "cz";
        }

        public static string NormalizeStatus(string status)
        {
            string normalized = Normalize(status).ToLowerInvariant();
            // A blank status counts as "allowed"; other values are trimmed and lowercased, so "
            // Blocked " becomes "blocked".
            return string.IsNullOrWhiteSpace(normalized) ? "allowed" : normalized;
        }

        public static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }
    }
}
