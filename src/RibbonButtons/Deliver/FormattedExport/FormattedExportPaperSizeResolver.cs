/*
 * Maps a paper format id, after trimming and upper-casing, to a ClosedXML paper size. The target
 * is looked up by enum name, so a name missing from XLPaperSize gives null rather than an error.
 * Ids outside the nine listed, including null or empty, also give null.
 */
using ClosedXML.Excel;
using System;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    public static class FormattedExportPaperSizeResolver
    {
        public static XLPaperSize? ResolvePaperSize(string formatId)
        {
            string normalized = (formatId ?? string.Empty).Trim().ToUpperInvariant();

            switch (normalized)
            {
                case "A0":
                    return TryParsePaperSize("A0Paper");

                case "A1":
                    return TryParsePaperSize("A1Paper");

                case "A2":
                    return TryParsePaperSize("A2Paper");

                case "A3":
                    return TryParsePaperSize("A3Paper");

                case "A4":
                    return TryParsePaperSize("A4Paper");

                case "A5":
                    return TryParsePaperSize("A5Paper");

                case "LETTER":
                    return TryParsePaperSize("LetterPaper");

                case "LEGAL":
                    return TryParsePaperSize("LegalPaper");

                case "TABLOID":
                    return TryParsePaperSize("TabloidPaper");

                default:
                    return null;
            }
        }

        /// <summary>
        /// The match ignores case, so "a4paper" parses the same as "A4Paper".
        /// </summary>
        public static XLPaperSize? TryParsePaperSize(string enumName)
        {
            if (Enum.TryParse(enumName, true, out XLPaperSize paperSize))
                return paperSize;

            return null;
        }
    }
}
