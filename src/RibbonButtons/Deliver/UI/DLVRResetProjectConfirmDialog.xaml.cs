/*
 * Confirmation dialog for resetting Deliver project data; the Reset button is enabled only when
 * the typed text matches the expected file name. The constructor applies the theme, localization
 * and help routing and fills every label. The TextChanged handler compares the trimmed input with
 * the trimmed expected name. The buttons set DialogResult to true or false and close the window.
 */
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;
using System;
using System.Windows;
using System.Windows.Input;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRResetProjectConfirmDialog : Window
    {
        private readonly AlnoRexLocalization _loc;
        private readonly string _expectedFileName;

        public DLVRResetProjectConfirmDialog(
            Window? owner,
            AlnoRexLocalization? localization,
            AlnoRexThemeMode themeMode,
            string rvtFileNameWithoutExtension)
        {
            InitializeComponent();

            Owner = owner;
            AlnoRexThemeService.Apply(Resources, themeMode);
            // Without a supplied localization, English text is loaded. The help locale falls back
            // to Czech only when LoadedLocale is null.
            _loc = localization ?? AlnoRexLocalization.Load(AlnoRexLocale.English, appId: "dlvr");
            ArcDialogHelpRouter.Attach(
                this,
                () => AlnoRexLocaleResolver.ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech),
                "deliver.reset-project.confirm",
                "Deliver/Settings/ResetProjectConfirm");

            // A null name becomes an empty string, and surrounding whitespace is removed. With an
            // empty expected name, a blank entry also matches.
            _expectedFileName = (rvtFileNameWithoutExtension ?? string.Empty).Trim();

            var title = _loc.T("DLVR_ResetDialog_Title", "Reset Project Data");
            Title = title;
            TitleBarText.Text = title;
            WarningText.Text = _loc.T(
                "DLVR_ResetDialog_Warning",
                "This will permanently remove all saved snapshots and all Deliver formatting settings from this Revit file. This action cannot be undone.");
            ConfirmLabel.Text = string.IsNullOrWhiteSpace(_expectedFileName)
                ? _loc.T("DLVR_ResetDialog_ConfirmNoName", "Type the file name (without extension) below to confirm:")
                : string.Format(
                    _loc.T("DLVR_ResetDialog_ConfirmWithName", "To confirm, type the file name below: {0}"),
                    _expectedFileName);
            CancelButton.Content = _loc.T("DLVR_ResetDialog_Cancel", "Cancel");
            ConfirmButton.Content = _loc.T("DLVR_ResetDialog_Confirm", "Reset");

            Loaded += (_, _) => ConfirmTextBox.Focus();
        }

        private void ConfirmTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string typed = (ConfirmTextBox.Text ?? string.Empty).Trim();
            // Ordinal comparison is case-sensitive: "Tower-A" does not match "tower-a". Spaces
            // around the typed text are ignored.
            ConfirmButton.IsEnabled = string.Equals(typed, _expectedFileName, StringComparison.Ordinal);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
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
            // Closing from the title bar counts as a cancel, the same as the Cancel button.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is held. This lets the custom title
            // bar move the window.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
