/*
 * Asks the user whether several selected schedules should be exported to a single file or to
 * multiple files. Each button stores its choice in Result, then closes the window. DialogResult is
 * true only for the two export choices, and the close and cancel buttons both record Cancel.
 * Localized captions are applied only when a localization is passed. The window has its own title
 * bar, which can be dragged to move it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public enum ExportModeChoice
    {
        SingleFile,
        MultipleFiles,
        Cancel
    }

    /// <summary>
    /// Dialog for selecting export mode when multiple schedules are selected
    /// </summary>
    public partial class ExportModeSelectionDialog : Window
    {
        private readonly FlowLocalization _loc;

        /// <summary>
        /// Until a button handler runs, this holds SingleFile, the enum's zero value.
        /// </summary>
        public ExportModeChoice Result { get; private set; }

        public ExportModeSelectionDialog(FlowLocalization loc = null)
        {
            InitializeComponent();
            _loc = loc;
            // With no localization, the captions defined in the window markup stay unchanged.
            if (_loc != null)
            {
                UpdateTextWithLocalization();
            }

            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                "flow.export.mode.selection.legacy", "Flow/Export/LegacyMultiScheduleMode");
        }

        private void UpdateTextWithLocalization()
        {
            Title = _loc.T("feature.multi_export_title", "Export Mode");
            // Shares the key used for Title, so a found translation makes both texts identical.
            // Only the fallbacks differ.
            TitleBarText.Text = _loc.T("feature.multi_export_title", "Flow - AlnoRex – Export Mode");
            MessageText.Text = _loc.T("feature.multi_export_prompt", "You selected multiple schedules. How do you want to export?");
            CancelButton.Content = _loc.T("feature.multi_export_cancel", "Cancel");
            SingleFileButton.Content = _loc.T("feature.multi_export_single_file", "Single File");
            MultipleFilesButton.Content = _loc.T("feature.multi_export_multiple_files", "Multiple Files");
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a window drag only while the mouse button is down, which lets the borderless
            // title bar move the window.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ExportModeChoice.Cancel;
            DialogResult = false;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Result = ExportModeChoice.Cancel;
            DialogResult = false;
            Close();
        }

        private void OnSingleFileClick(object sender, RoutedEventArgs e)
        {
            Result = ExportModeChoice.SingleFile;
            DialogResult = true;
            Close();
        }

        private void OnMultipleFilesClick(object sender, RoutedEventArgs e)
        {
            Result = ExportModeChoice.MultipleFiles;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Uses the same mapping as the color picker: English becomes "en", Russian becomes "ru",
        /// and any other locale becomes "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.English: return "en";
                case FlowLocale.Russian: return "ru";
                default: return "cs";
            }
        }
    }
}
