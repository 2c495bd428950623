/*
 * Collects a license key and an e-mail address from the user. The caller reads LicenseKeyValue and
 * EmailValue after the window closes. Each label and button shows the passed text trimmed, or a
 * built-in Czech default when the text is null or whitespace. Activate sets DialogResult to true;
 * Cancel and the close button set it to false.
 */
using System.Windows;
using System.Windows.Input;
using AlnoRex.Licensing;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class LicenseCredentialWindow : Window
    {
        /// <summary>
        /// Values are trimmed on every read, and an empty field yields an empty string rather than
        /// null.
        /// </summary>
        public string LicenseKeyValue => (LicenseKeyTextBox.Text ?? string.Empty).Trim();
        public string EmailValue => (EmailTextBox.Text ?? string.Empty).Trim();

        public LicenseCredentialWindow(
            string title,
            string hint,
            string initialKey,
            string initialEmail,
            string keyLabel,
            string emailLabel,
            string activateText,
            string cancelText)
        {
            InitializeComponent();

            Title = string.IsNullOrWhiteSpace(title) ? "Licence AlnoRex" : title.Trim();
            TitleBarText.Text = Title;
            HintText.Text = string.IsNullOrWhiteSpace(hint) ? "Pro pokračování zadejte licenční klíč a e-mail." : hint.Trim();
            LicenseKeyLabel.Text = string.IsNullOrWhiteSpace(keyLabel) ? "Licenční klíč:" : keyLabel.Trim();
            EmailLabel.Text = string.IsNullOrWhiteSpace(emailLabel) ? "E-mail:" : emailLabel.Trim();
            ActivateButton.Content = string.IsNullOrWhiteSpace(activateText) ? "Aktivovat" : activateText.Trim();
            CancelButton.Content = string.IsNullOrWhiteSpace(cancelText) ? "Storno" : cancelText.Trim();

            // Initial values are shown untrimmed, but they are trimmed when read back through the
            // properties.
            LicenseKeyTextBox.Text = initialKey ?? string.Empty;
            EmailTextBox.Text = initialEmail ?? string.Empty;

            // Help routing always gets "cs", whatever language the passed texts are in.
            ArcDialogHelpRouter.Attach(this, () => "cs", null, null);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting the prefilled key means typing replaces it instead of appending to it.
            LicenseKeyTextBox.Focus();
            LicenseKeyTextBox.SelectAll();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is validated here, so empty fields still produce a true result.
            DialogResult = true;
            Close();
        }
    }
}
