/*
 * Loose semantic-version comparison for the licensing namespace. CompareSemverLoose parses both
 * strings with TryParseSemverLoose and compares major, minor, patch and pre-release, falling back
 * to case-insensitive text comparison when either string does not parse.
 */
using System;

namespace AlnoRex.Licensing
{
    internal static class ArcVersionComparer
    {
        /// <summary>
        /// Parts compare as integers, so '1.10' against '1.9' is positive. A release outranks its
        /// own pre-release, so '2.0.0-rc1' is below '2.0.0'.
        /// </summary>
        public static int CompareSemverLoose(string? left, string? right)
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

            // A release ranks above a pre-release with the same numbers; two tags compare as whole
            // text, ignoring case.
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
        /// Null or whitespace-only input gives an empty string; anything else is trimmed.
        /// </summary>
        private static string Normalize(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Immutable parsed version; PreRelease is never null.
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
