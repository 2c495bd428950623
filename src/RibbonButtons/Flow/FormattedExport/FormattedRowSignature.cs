/*
 * Builds text keys for comparing table rows and a readable one-line form of a row. A key
 * normalizes each cell and joins the cells with a control character. A null sequence gives an
 * empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    internal static class FormattedRowSignature
    {
        /// <summary>
        /// The ASCII unit separator, so cells such as "A B" and "A" + "B" give different keys
        /// unless a cell itself contains this character.
        /// </summary>
        private const string ColumnSeparator = "\u001F";

        public static string BuildSignature(IEnumerable<string>? cells)
        {
            return string.Join(
                ColumnSeparator,
                (cells ?? Enumerable.Empty<string>()).Select(NormalizeCell));
        }

        /// <summary>
        /// Trims the value, collapses each whitespace run to one space and upper-cases it
        /// invariantly. For example, "  ab\t\t c " becomes "AB C"; null or whitespace-only input
        /// gives "".
        /// </summary>
        public static string NormalizeCell(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var result = new StringBuilder(value.Length);
            var previousWasWhiteSpace = false;

            foreach (var ch in value.Trim())
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!previousWasWhiteSpace)
                        result.Append(' ');

                    previousWasWhiteSpace = true;
                    continue;
                }

                result.Append(char.ToUpperInvariant(ch));
                previousWasWhiteSpace = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Drops carriage returns and shows line feeds as a literal \n, so a row fits on one line
        /// for display.
        /// </summary>
        public static string JoinCellsVisible(IEnumerable<string>? cells)
        {
            return string.Join(
                " | ",
                (cells ?? Enumerable.Empty<string>()).Select(cell =>
                    (cell ?? string.Empty).Replace("\r", string.Empty).Replace("\n", "\\n")));
        }
    }
}
