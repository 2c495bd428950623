using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    /// <summary>
    /// Turns dialog texts into the forms used for matching (lower case, no diacritics, single
    /// spaces, numbers as placeholders), for logging and for display.
    /// </summary>
    internal static class DialogMessageNormalizer
    {
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// A standalone number, such as "12" or "3.5"; digits inside words like "1e9" stay.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"(?<![\p{L}\p{N}_])\d+(?:[.,]\d+)*(?![\p{L}\p{N}_])", RegexOptions.Compiled);

        internal sealed class NormalizedDialogData
        {
            public string RawMessage { get; set; } = string.Empty;
            public string NormalizedMessage { get; set; } = string.Empty;
            public Dictionary<string, string> PlaceholderMap { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Numbers are replaced in order of appearance by {n1}, {n2}, ..., so two dialogs that
        /// differ only in counts give the same normalized text; the map keeps the original values.
        /// </summary>
        public static NormalizedDialogData NormalizeWithPlaceholders(string raw)
        {
            var data = new NormalizedDialogData { RawMessage = raw ?? string.Empty };
            var counter = 0;
            data.NormalizedMessage = NumberRegex.Replace(Normalize(raw), match =>
            {
                counter++;
                var placeholder = "{n" + counter.ToString(CultureInfo.InvariantCulture) + "}";
                data.PlaceholderMap[placeholder] = match.Value;
                return placeholder;
            });
            return data;
        }

        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            return NormalizeInline(sb.ToString().Normalize(NormalizationForm.FormC));
        }

        /// <summary>
        /// One line with single spaces; letter case is kept.
        /// </summary>
        public static string NormalizeInline(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return WhitespaceRegex.Replace(text, " ").Trim();
        }

        public static string ToUserFacingMessage(string text)
        {
            return NormalizeInline(text);
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the three parts, stable across runs.
        /// </summary>
        public static string BuildDiscoveredId(string dialogId, string argsType, string normalizedMessage)
        {
            var key = (dialogId ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                      (argsType ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                      (normalizedMessage ?? string.Empty);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The dialog id when there is one, else the start of the message, else the short args type
        /// name.
        /// </summary>
        public static string BuildFriendlyName(string dialogId, string argsType, string normalizedMessage)
        {
            if (!string.IsNullOrWhiteSpace(dialogId))
            {
                return dialogId.Trim();
            }

            var message = NormalizeInline(normalizedMessage);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message.Length <= 60 ? message : message.Substring(0, 60).TrimEnd() + "...";
            }

            if (!string.IsNullOrWhiteSpace(argsType))
            {
                var name = argsType.Trim();
                return name.Substring(name.LastIndexOf('.') + 1);
            }

            return "(unknown dialog)";
        }
    }
}
