/*
 * Turns a row's cell texts into two strings: a normalized signature for finding duplicate rows,
 * and a readable joined form with newlines escaped.
 */
using System.Linq;
using System.Text;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    /// <summary>
    /// Builds row strings for formatted schedule export.
    /// </summary>
    internal static class FormattedRowSignature
    {
        /// <summary>
        /// Normalized signature (uppercase invariant + single spaces), for duplicate detection.
        /// </summary>
        public static string BuildSignature(System.Collections.Generic.IEnumerable<string> cells)
        {
            // Cells are joined with the U+001F unit separator rather than a space, so ["A","B C"]
            // and ["A B","C"] give different signatures.
            return string.Join(
                "\u001F",
                (cells ?? Enumerable.Empty<string>()).Select(NormalizeCell));
        }

        /// <summary>
        /// Trims the text, collapses each run of whitespace (spaces, tabs, newlines) into one space
        /// and uppercases with the invariant culture. Example: "  ab\t\n c " becomes "AB C". Null
        /// or whitespace-only input gives "".
        /// </summary>
        public static string NormalizeCell(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            bool lastWasWhitespace = false;
            var trimmed = value.Trim();

            for (int i = 0; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];
                if (char.IsWhiteSpace(ch))
                {
                    if (!lastWasWhitespace)
                    {
                        sb.Append(' ');
                    }

                    lastWasWhitespace = true;
                    continue;
                }

                sb.Append(char.ToUpperInvariant(ch));
                lastWasWhitespace = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Join <b>visible</b> cell text without normalization (WYSIWYG, newlines escaped).
        /// </summary>
        public static string JoinCellsVisible(System.Collections.Generic.IEnumerable<string> cells)
        {
            // CR is dropped and LF becomes a literal \n, so a cell "a\r\nb" shows as a\nb and each
            // row stays on one line. Null cells become empty.
            return string.Join(
                " | ",
                (cells ?? Enumerable.Empty<string>()).Select(cell =>
                    (cell ?? string.Empty)
                        .Replace("\r", string.Empty)
                        .Replace("\n", "\\n")));
        }
    }
}
