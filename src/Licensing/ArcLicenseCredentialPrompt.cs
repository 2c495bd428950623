using AlnoRex.RibbonButtons.Flow.UI;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Asks the user for licence key and e-mail in the licence credential window. Returns false
    /// (and empty values) when the window is cancelled or closed.
    /// </summary>
    internal static class ArcLicenseCredentialPrompt
    {
        public static bool TryPrompt(
            string title,
            string hint,
            string initialKey,
            string initialEmail,
            string keyLabel,
            string emailLabel,
            string activateText,
            string cancelText,
            out string key,
            out string email)
        {
            var window = new LicenseCredentialWindow(title, hint, initialKey, initialEmail, keyLabel, emailLabel, activateText, cancelText);
            if (window.ShowDialog() == true)
            {
                key = window.LicenseKeyValue;
                email = window.EmailValue;
                return true;
            }

            key = string.Empty;
            email = string.Empty;
            return false;
        }
    }
}
