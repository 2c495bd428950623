/*
 * Exports the schedule view open in Revit to a formatted spreadsheet, with messages in the Revit
 * UI language. It hands the schedule to FormattedExportController and turns its result into a
 * command result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Events;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    [Transaction(TransactionMode.Manual)]
    public sealed class FormattedExportCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Each step is null-conditional, so having no active document gives Failed rather than
            // an exception.
            Document doc = commandData?.Application?.ActiveUIDocument?.Document;

            if (doc == null)
            {
                return Result.Failed;
            }

            ViewSchedule schedule = doc.ActiveView as ViewSchedule;

            // Any other active view, such as a plan or sheet, stops the command here with a hint.
            if (schedule == null)
            {
                TaskDialog.Show(
                    "AlnoRex",
                    "Open a schedule view and run Formatted Export again.");

                return Result.Cancelled;
            }

            LanguageType revitLanguage = commandData.Application.Application.Language;
            FlowLocale flowLocale = FlowLocaleResolver.FromRevitLanguage(revitLanguage);

            var localization = FlowLocalization.Load(flowLocale);

            FormattedExportController controller =
                new FormattedExportController(localization);

            bool success = controller.ExportFormattedSchedule(schedule);

            // A false result, whether from a cancelled save or a caught error, is reported to
            // Revit as Cancelled, not Failed.
            return success ? Result.Succeeded : Result.Cancelled;
        }
    }
}
