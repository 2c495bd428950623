/*
 * Handles the Deliver ribbon command. After a license check, it either focuses the window that is
 * already visible or opens a new modeless main window owned by Revit's main window. For a new
 * window it first gathers the active document's schedules, the local settings and a locale. The
 * window, its API event handler and its ExternalEvent sit in static fields, so they outlive a
 * single call; the handler and event are made once and handed to every new window. Exceptions are
 * logged and returned to Revit as Failed with their message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.UI;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.Tables;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Deliver.Main
{
    [Transaction(TransactionMode.Manual)]
    public class DLVRMain : IExternalCommand
    {
        /// <summary>
        /// Static so a later click can find the open window; once that window is no longer visible,
        /// the next launch replaces it with a new instance.
        /// </summary>
        private static DLVRMainWindow? mainWindow;
        private static DLVRUiApiEventHandler? apiEventHandler;
        private static ExternalEvent? apiEvent;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Checked first, so an unlicensed user never reaches document or settings access;
                // the helper shows its own message.
                if (!ArcLicenseRuntime.EnsureLicensedOrShowMessage("AlnoRex Deliver"))
                {
                    DLVRLogService.Info("Deliver launch cancelled: not licensed.");
                    return Result.Cancelled;
                }

                if (mainWindow != null && mainWindow.IsVisible)
                {
                    mainWindow.Focus();
                    return Result.Succeeded;
                }

                Document doc = commandData.Application.ActiveUIDocument.Document;
                var uiDoc = commandData.Application.ActiveUIDocument;
                TablesScheduleResolver scheduleResolver = new TablesScheduleResolver();
                IList<ViewSchedule> schedules = scheduleResolver.GetSchedules(doc);

                DeliverLocalSettingsService localSettingsService = new DeliverLocalSettingsService();
                // The returned success flag is ignored; whatever localSettings holds afterwards is
                // used for the language and passed to the window.
                localSettingsService.TryLoad(out DeliverLocalSettings localSettings);

                // A language from local settings wins; only a null result falls back to Revit's UI
                // language.
                AlnoRexLocale locale = DeliverLocalSettingsService.ResolveLanguage(localSettings)
                    ?? AlnoRexLocaleResolver.FromRevitLanguage(commandData.Application.Application.Language);
                DLVRLocalization localization = DLVRLocalization.Load(locale);

                if (apiEventHandler == null)
                {
                    apiEventHandler = new DLVRUiApiEventHandler();
                }
                if (apiEvent == null)
                {
                    apiEvent = ExternalEvent.Create(apiEventHandler);
                }

                mainWindow = new DLVRMainWindow(
                    schedules,
                    doc,
                    uiDoc,
                    localization,
                    apiEventHandler,
                    apiEvent,
                    localSettingsService,
                    localSettings,
                    null,
                    null,
                    null);

                // Setting the owner handle ties this WPF window to Revit's main window, and it is
                // done before Show.
                WindowInteropHelper helper = new WindowInteropHelper(mainWindow);
                helper.Owner = commandData.Application.MainWindowHandle;
                DLVRLogService.Info($"Deliver launch: doc='{doc?.Title}', schedules={schedules?.Count ?? 0}, locale={locale}");
                mainWindow.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows the text placed in message to the user along with the Failed result.
                DLVRLogService.Error("Deliver launch failed.", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
