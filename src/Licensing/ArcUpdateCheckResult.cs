/*
 * Carries the outcome of an update and access check; the Ok, Warn and Block factories set Decision
 * and Message, and the remaining fields stay at their defaults for the caller to fill.
 */
using System.Windows.Forms;

namespace AlnoRex.Licensing
{
    public sealed class ArcUpdateCheckResult
    {
        /// <summary>
        /// Hodnota rozhodnutí: "ok" / "warn" / "block".
        /// </summary>
        public string Decision { get; set; }

        public string Message { get; set; }
        public string DownloadUrl { get; set; }
        public string LatestVersion { get; set; }
        public bool Forced { get; set; }

        /// <summary>
        /// Explicitní access signal ze serveru.
        /// </summary>
        public bool AccessAllowed { get; set; }

        public string AccessStatus { get; set; }

        /// <summary>
        /// Release-notes text z distribution-check response.
        /// </summary>
        public string ReleaseNotes { get; set; }

        public static ArcUpdateCheckResult Ok(string message)
        {
            // Ok is the only factory that grants access and sets AccessStatus.
            return new ArcUpdateCheckResult { Decision = "ok", Message = message, AccessAllowed = true, AccessStatus = "allowed" };
        }

        public static ArcUpdateCheckResult Warn(string message)
        {
            // Warn, like Block, sets AccessAllowed to false and leaves AccessStatus null, so only
            // Decision tells the two apart.
            return new ArcUpdateCheckResult { Decision = "warn", Message = message, AccessAllowed = false };
        }

        public static ArcUpdateCheckResult Block(string message)
        {
            return new ArcUpdateCheckResult { Decision = "block", Message = message, AccessAllowed = false };
        }
    }
}
