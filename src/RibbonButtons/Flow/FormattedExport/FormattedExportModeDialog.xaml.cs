/*
 * Modal WPF window that asks how several selected schedules should be exported: as one workbook
 * with multiple sheets or as separate files. Each choice button sets SelectedMode and sets
 * DialogResult to true. Setting DialogResult closes a window shown with ShowDialog. Cancel and
 * Close leave SelectedMode null, so the caller checks it after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public partial class FormattedExportModeDialog : Window
    {
        public FormattedExportMode? SelectedMode { get; private set; }

        public FormattedExportModeDialog(int scheduleCount)
        {
            InitializeComponent();
            // The Czech text says how many schedules are selected and asks the user to choose an
            // export method.
            MessageText.Text = $"Vybráno {scheduleCount} výkazů. Zvolte způsob exportu:";
        }

        private void MultiSheetButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = FormattedExportMode.MultiSheet;
            DialogResult = true;
        }

        private void SeparateFilesButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = FormattedExportMode.MultiFile;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = null;
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = null;
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
