/*
 * Checks that the active Revit view is a schedule, loads Flow localization for the Revit UI
 * language, and passes that one schedule to the Deliver module through the handoff service. The
 * command does no exporting itself.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Shared.ModuleHandoff;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Commands;

[Transaction(TransactionMode.Manual)]
[Obsolete("Formatted export is owned by Deliver. Flow must redirect to Deliver instead.")]
public sealed class FormattedExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The null-conditional chain yields null when no document is open. The command then fails
        // instead of throwing.
        Document? document = commandData?.Application?.ActiveUIDocument?.Document;
        if (document is null)
        {
            return Result.Failed;
        }

        if (document.ActiveView is not ViewSchedule schedule)
        {
            TaskDialog.Show("AlnoRex", "Open a schedule view and use Deliver.");
            return Result.Cancelled;
        }

        var localization = FlowLocalization.Load(FlowLocaleResolver.FromRevitLanguage(commandData!.Application.Application.Language));
        var handoff = new ArcFlowToDeliverHandoffService();
        // Only the schedule id, the localization and the source label are passed; the other
        // arguments are null. A false return is reported as Cancelled, not Failed.
        if (!handoff.TryRedirectFormattedExportToDeliver(
                commandData.Application,
                null,
                new List<ElementId> { schedule.Id },
                localization,
                null,
                null,
                null,
                null,
                "RibbonCommand"))
        {
            return Result.Cancelled;
        }

        return Result.Succeeded;
    }
}
