/*
 * Asks the user for a snapshot name, starting from a value the caller supplies. Save sets
 * DialogResult to true, while Cancel and the close button set it to false. The caller checks that
 * result and then reads SnapshotName. Once the window loads, the text box gets focus with its text
 * selected, so typing replaces the initial value.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRSnapshotNameDialog : Window
    {
        /// <summary>
        /// Trimmed on every read, so "  Q1  " gives "Q1". Whitespace-only input gives an empty
        /// string, and the dialog does not reject it.
        /// </summary>
        public string SnapshotName => (NameTextBox.Text ?? string.Empty).Trim();

        public DLVRSnapshotNameDialog(
            Window owner,
            DLVRLocalization localization,
            AlnoRexThemeMode themeMode,
            string title,
            string initialValue)
        {
            InitializeComponent();
            Owner = owner;
            AlnoRexThemeService.Apply(Resources, themeMode, false);
            ArcDialogHelpRouter.Attach(this,
                () => AlnoRexLocaleResolver.ToKbLocale(localization?.LoadedLocale ?? AlnoRexLocale.Czech),
                "deliver.snapshot.name",
                "Deliver/SnapshotNameDialog");

            // A title from the caller takes precedence. Otherwise the localized or English
            // "Snapshot" is used for both the window title and the title bar.
            var dialogTitle = title ?? localization?.T("DLVR_Snapshot", "Snapshot") ?? "Snapshot";
            Title = dialogTitle;
            TitleBarText.Text = dialogTitle;
            NameLabel.Text = localization?.T("DLVR_SnapshotName", "Snapshot name") ?? "Snapshot name";
            CancelButton.Content = localization?.T("settings.btn_cancel", "Cancel") ?? "Cancel";
            SaveButton.Content = localization?.T("settings.btn_save", "Save") ?? "Save";
            NameTextBox.Text = initialValue ?? string.Empty;

            // Focus and selection wait for Loaded because the text box cannot take keyboard focus
            // before the window is shown.
            Loaded += (_, _) =>
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, DialogResult can be set only on a window opened with ShowDialog, so this
            // dialog must be shown that way.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
