/*
 * Opens the Flow window for the active document. Launching needs a valid license. A single
 * modeless window is kept and brought to the front if it is still open. Otherwise the document's
 * schedules are collected and a locale is chosen, with a saved language preference taking priority
 * over the Revit UI language. The localization for that locale is loaded and a FeatureUI is shown,
 * owned by the Revit main window.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.Localization;

using AlnoRex.Utils;
using AlnoRex.Utils.Retrievers;
using AlnoRex.RibbonButtons.Flow.UI;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Settings;

namespace AlnoRex.RibbonButtons.Flow.Main
{
    /// <summary>
    /// Entry point for Flow feature.
    /// Command name: FlowMain
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FlowMain : IExternalCommand
    {
        /// <summary>
        /// This is static, so it outlives a single command run and stops a second window from
        /// opening while the first is still visible.
        /// </summary>
        private static FeatureUI mainUI;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!ArcLicenseRuntime.EnsureLicensedOrShowMessage("AlnoRex Flow"))
                {
                    ArcLogger.Action("Flow launch cancelled: not licensed");
                    return Result.Cancelled;
                }
                // Running the command again while the window is open only focuses it; schedules
                // are not re-read.
                if (mainUI != null && mainUI.IsVisible)
                {
                    mainUI.Focus();
                    return Result.Succeeded;
                }

                Document doc = commandData.Application.ActiveUIDocument.Document;
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;

                var scheduleRetriever = new ScheduleRetriever();
                var schedules = scheduleRetriever.GetSchedules(doc);

                // Diagnostic logging for locale resolution
                var revitLanguage = commandData.Application.Application.Language;
                ArcLogger.Action($"Flow: Revit language = {revitLanguage} (enum name: {revitLanguage.ToString()})");

                var savedLanguage = FlowSettingsStore.GetLanguage();
                // A saved preference wins; the Revit language is used only when no preference is
                // stored.
                var locale = savedLanguage ?? FlowLocaleResolver.FromRevitLanguage(revitLanguage);
                ArcLogger.Action($"Flow: Using locale = {locale} (saved preference: {savedLanguage?.ToString() ?? "none"})");

                var localization = FlowLocalization.Load(locale);

                ArcLogger.Action($"Flow launched: doc='{doc.Title}', schedules={schedules.Count}, locale={locale}");
                mainUI = new FeatureUI(schedules, doc, uiDoc, localization);

                // Setting the Revit main window as owner keeps the window above Revit and tied to
                // its lifetime.
                new System.Windows.Interop.WindowInteropHelper(mainUI).Owner =
    commandData.Application.MainWindowHandle;

                // Show is modeless, so Execute returns Succeeded at once while the window stays
                // open.
                mainUI.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ArcLogger.Error("FlowMain.Execute failed", ex);
                // The exception text is passed back to Revit through message along with Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
