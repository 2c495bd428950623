/*
 * Shows a modal warning that an import would override type or family names, and reports whether
 * the user chose to apply the change, reject it or cancel. The static ShowDialog builds the window
 * and localizes its texts through FlowLocalization, with English fallbacks. It then blocks until
 * the window closes and returns the decision recorded by whichever button handler ran.
 */
using System;
using System.Windows;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public enum TypeRenameImportDecision
    {
        Cancel = 0,
        Apply = 1,
        Reject = 2
    }

    public partial class TypeRenameImportWarningDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so closing the window by any route that skips the button handlers
        /// still reports Cancel.
        /// </summary>
        private TypeRenameImportDecision _decision = TypeRenameImportDecision.Cancel;

        private TypeRenameImportWarningDialog(FlowLocalization loc, string changesSummary)
        {
            InitializeComponent();
            // The locale lambda falls back to Czech when loc is null, which ToKbLocale maps to
            // "cs".
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(loc?.LoadedLocale ?? FlowLocale.Czech),
                "flow.import.type_material_rename_warning",
                "Flow/Import/TypeMaterialRenameWarning");

            string dialogTitle = loc?.T("import.type_rename.dialog_title", "Type/Family Name Override Warning")
                                  ?? "Type/Family Name Override Warning";
            Title = dialogTitle;
            TitleBarText.Text = dialogTitle;
            HeaderText.Text = loc?.T("import.type_rename.header", "WARNING") ?? "WARNING";
            MessageText.Text = loc?.T("import.type_rename.message", "Name override is detected. Apply them only if you did it on purpose, otherwise reject that change.") ?? string.Empty;
            DetailsText.Text = changesSummary ?? string.Empty;

            ApplyButton.Content = loc?.T("import.type_rename.apply", "Apply") ?? "Apply";
            RejectButton.Content = loc?.T("import.type_rename.reject", "Reject") ?? "Reject";
            CancelButton.Content = loc?.T("import.type_rename.cancel", "Cancel") ?? "Cancel";
        }

        public static TypeRenameImportDecision ShowDialog(FlowLocalization loc, string changesSummary)
        {
            var dialog = new TypeRenameImportWarningDialog(loc, changesSummary);
            dialog.ShowDialog();
            // The caller gets _decision, not the bool DialogResult, because Apply and Reject both
            // set DialogResult to true.
            return dialog._decision;
        }

        /// <summary>
        /// Maps English to "en" and Russian to "ru"; Czech and every other locale give "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.English:
                    return "en";
                case FlowLocale.Russian:
                    return "ru";
                default:
                    return "cs";
            }
        }

        /// <summary>
        /// The window draws its own title bar, so dragging is started here while the button is
        /// held.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close button counts as Cancel, the same as the Cancel button.
            _decision = TypeRenameImportDecision.Cancel;
            DialogResult = false;
            Close();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            _decision = TypeRenameImportDecision.Apply;
            DialogResult = true;
            Close();
        }

        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            _decision = TypeRenameImportDecision.Reject;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _decision = TypeRenameImportDecision.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
