/*
 * Asks the user how to continue when a material export selection is mixed, and reports the choice
 * as a MaterialExportMixedSelectionDecision. Callers use the static ShowDialog, which builds the
 * window, shows it modally and returns Result once it closes. The constructor fills every visible
 * text from the optional localization and registers a help topic whose locale follows that
 * localization. Each button handler sets Result before setting DialogResult and closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class MaterialExportMixedSelectionDialog : Window
    {
        /// <summary>
        /// May be null; every text lookup then falls back to the English strings given inline.
        /// </summary>
        private readonly FlowLocalization _loc;

        /// <summary>
        /// Set only by the four click handlers; if the window is closed any other way it keeps its
        /// default value.
        /// </summary>
        public MaterialExportMixedSelectionDecision Result { get; private set; }

        public MaterialExportMixedSelectionDialog(FlowLocalization loc = null)
        {
            InitializeComponent();
            _loc = loc;
            ApplyLocalization();
            // The locale is passed as a lambda, so it is read whenever the router calls it and
            // falls back to Czech when no localization was given.
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                "flow.material_export.mixed_selection",
                "Flow/Export/MaterialExportMixedSelection");
        }

        /// <summary>
        /// Owner is set only when provided, so a null owner leaves the dialog unowned.
        /// </summary>
        public static MaterialExportMixedSelectionDecision ShowDialog(FlowLocalization loc, Window owner = null)
        {
            var dialog = new MaterialExportMixedSelectionDialog(loc);
            if (owner != null) dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Result;
        }

        private void ApplyLocalization()
        {
            // The English default is passed to T and repeated after ??, so a null localization or
            // a null result still yields text.
            Title = _loc?.T("feature.material_export.mixed.title", "Material Export Selection")
                  ?? "Material Export Selection";
            TitleBarText.Text = _loc?.T("feature.material_export.mixed.title", "Material Export Selection")
                  ?? "Material Export Selection";
            MessageText.Text = _loc?.T("feature.material_export.mixed.message",
                  "Material export supports only Material Takeoff schedules. Choose how to continue.")
                  ?? "Material export supports only Material Takeoff schedules. Choose how to continue.";

            SetWrappedButtonContent(ExportWithoutMaterialButton,
                _loc?.T("feature.material_export.mixed.export_without_material",
                    "Export current selection (without Material export)") ??
                "Export current selection (without Material export)");
            SetWrappedButtonContent(ExportMaterialOnlyButton,
                _loc?.T("feature.material_export.mixed.export_material_only",
                    "Export Material Takeoffs only (Material export)") ??
                "Export Material Takeoffs only (Material export)");
            CancelButton.Content = _loc?.T("feature.material_export.mixed.cancel", "Cancel") ?? "Cancel";
        }

        /// <summary>
        /// Wraps the text in a centered TextBlock so long labels wrap inside the button; a null
        /// text becomes empty.
        /// </summary>
        private static void SetWrappedButtonContent(Button button, string text)
        {
            if (button == null) return;
            button.Content = new TextBlock
            {
                Text = text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless title bar drag the window.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close button is treated exactly like Cancel.
            Result = MaterialExportMixedSelectionDecision.Cancel;
            DialogResult = false;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Result = MaterialExportMixedSelectionDecision.Cancel;
            DialogResult = false;
            Close();
        }

        private void OnExportWithoutMaterialClick(object sender, RoutedEventArgs e)
        {
            Result = MaterialExportMixedSelectionDecision.ExportWithoutMaterialMode;
            // Both export choices set DialogResult to true, so callers must read Result to tell
            // them apart.
            DialogResult = true;
            Close();
        }

        private void OnExportMaterialOnlyClick(object sender, RoutedEventArgs e)
        {
            Result = MaterialExportMixedSelectionDecision.ExportMaterialOnly;
            DialogResult = true;
            Close();
        }

        private static string ToKbLocale(FlowLocale locale)
        {
            // Maps the locale to a help locale code; Czech and any unlisted locale give "cs".
            switch (locale)
            {
                case FlowLocale.English: return "en";
                case FlowLocale.Russian: return "ru";
                default: return "cs";
            }
        }
    }
}
