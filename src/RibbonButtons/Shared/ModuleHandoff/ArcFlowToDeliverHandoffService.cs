/*
 * Moves a formatted-export request from the Flow window to the Deliver module. The user first
 * confirms in a Flow dialog. On confirmation the selected schedule ids are filtered down to
 * schedules that exist in the active document. A Deliver main window is then built with a locale
 * taken from saved Deliver settings or, failing that, from the Revit language. Once that window is
 * shown, the Flow window is closed. The method returns true only when that whole path completes; a
 * declined dialog, a missing document or any exception while opening Deliver returns false, and
 * the exception case also shows an error dialog.
 */
using System;
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Flow.UI;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Schedules;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Shared.ModuleHandoff;

public sealed class ArcFlowToDeliverHandoffService
{
    public bool TryRedirectFormattedExportToDeliver(
        UIApplication? uiapp,
        System.Windows.Window? flowWindow,
        IReadOnlyList<ElementId>? selectedScheduleIds,
        Flow.Localization.FlowLocalization localization,
        DLVRUiApiEventHandler? preparedApiEventHandler = null,
        ExternalEvent? preparedApiEvent = null,
        FormattedExportEventHandler? preparedFormattedExportHandler = null,
        ExternalEvent? preparedFormattedExportEvent = null,
        string requestedMode = "FormattedExport")
    {
        // Without an active document there is nothing to hand off, so the method quits before any
        // dialog appears.
        var uiDocument = uiapp?.ActiveUIDocument;
        if (uiDocument?.Document is null)
        {
            return false;
        }

        // A null localization falls back to English so the dialog texts below can still be
        // resolved.
        var loc = localization ?? Flow.Localization.FlowLocalization.Load(Flow.Localization.FlowLocale.English);
        var request = new ArcFormattedExportHandoffRequest(selectedScheduleIds, "Flow", requestedMode);

        // The dialog returns the Key of the chosen option; closing it through the cancel option
        // yields "stay-in-flow".
        var choice = FlowChoiceDialog.ShowDialog(
            loc.T("Flow.FormattedExportRedirect.Title", "Formatted export moved to Deliver"),
            loc.T(
                "Flow.FormattedExportRedirect.Message",
                "Formatted export is now handled by the Deliver module.\n" +
                "Flow is for editable data export and import.\n" +
                "This will redirect you to Deliver with the selected schedules preselected."),
            new[]
            {
                new FlowChoiceDialogOption
                {
                    Key = "open-deliver",
                    Text = loc.T("Flow.FormattedExportRedirect.Confirm", "Open Deliver"),
                    IsDefault = true
                },
                new FlowChoiceDialogOption
                {
                    Key = "stay-in-flow",
                    Text = loc.T("Flow.FormattedExportRedirect.Cancel", "Stay in Flow"),
                    IsCancel = true
                }
            },
            owner: flowWindow);

        // An ordinal comparison with the exact option key means any other result, including a null
        // choice, keeps the user in Flow.
        if (!string.Equals(choice, "open-deliver", StringComparison.Ordinal))
        {
            return false;
        }

        var doc = uiDocument.Document;
        // Filtering runs before the try block, so Deliver receives only ids that point to real
        // schedules.
        var validScheduleIds = ResolveValidScheduleIds(doc, request.ScheduleIds);
        // A zero handle means the Deliver window gets no native owner further down.
        var preferredOwnerHandle = uiapp?.MainWindowHandle ?? IntPtr.Zero;

        try
        {
            var schedulesResolver = new Tables.TablesScheduleResolver();
            var schedules = schedulesResolver.GetSchedules(doc);

            var settingsService = new DeliverLocalSettingsService();
            settingsService.TryLoad(out var settings);
            var language = DeliverLocalSettingsService.ResolveLanguage(settings);
            // uiapp cannot be null here because uiDocument came from it; a language stored in
            // Deliver settings takes priority over the Revit language.
            var locale = DLVRLocalization.Load(
                language ?? AlnoRexLocaleResolver.FromRevitLanguage(uiapp!.Application.Language));

            // Caller-supplied handlers and events are reused when given; otherwise fresh handlers
            // are created and each gets its own ExternalEvent.
            var apiEventHandler = preparedApiEventHandler ?? new DLVRUiApiEventHandler();
            var apiEvent = preparedApiEvent ?? ExternalEvent.Create(apiEventHandler);
            var formattedExportEventHandler = preparedFormattedExportHandler ?? new FormattedExportEventHandler();
            var formattedExportEvent = preparedFormattedExportEvent ?? ExternalEvent.Create(formattedExportEventHandler);
            var deliverWindow = new Deliver.UI.DLVRMainWindow(
                schedules,
                doc,
                uiDocument,
                locale,
                apiEventHandler,
                apiEvent,
                settingsService,
                settings,
                validScheduleIds,
                formattedExportEventHandler,
                formattedExportEvent);

            // Setting a native owner through WindowInteropHelper attaches the WPF window to the
            // Revit main window, which has no WPF Window object.
            if (preferredOwnerHandle != IntPtr.Zero)
            {
                new System.Windows.Interop.WindowInteropHelper(deliverWindow).Owner = preferredOwnerHandle;
            }

            // Deliver is shown modelessly before Flow closes, so if building or showing it throws,
            // Flow stays open and can own the error dialog.
            deliverWindow.Show();

            if (flowWindow is not null)
            {
                flowWindow.Close();
            }

            // The log records how many ids were requested and how many survived validation; for
            // example, 3 selected with one duplicate logs selected=3, valid=2.
            Utils.ArcLogger.Action(
                $"Flow formatted export handoff to Deliver confirmed: requestedMode='{request.RequestedMode}', " +
                $"selected={request.ScheduleIds?.Count ?? 0}, valid={validScheduleIds.Count}.");

            return true;
        }
        catch (Exception ex)
        {
            // Any failure while loading settings, building the window or showing it ends up here
            // and is logged before the user sees a message.
            Utils.ArcLogger.Error("Flow formatted export handoff to Deliver failed.", ex);

            FlowChoiceDialog.ShowDialog(
                loc.T("feature.window_title", "AlnoRex"),
                loc.T(
                    "feature.deliver_handoff.open_failed",
                    "Failed to open Deliver. Please open Deliver from the ribbon and try again."),
                new[]
                {
                    new FlowChoiceDialogOption
                    {
                        Key = "ok",
                        Text = loc.T("Common.Ok", "OK"),
                        IsDefault = true,
                        IsCancel = true
                    }
                },
                () => FlowLocaleToKbLocale(loc.LoadedLocale),
                "deliver.handoff.open-failed",
                "Deliver/Handoff/OpenFailed",
                owner: flowWindow);

            return false;
        }
    }

    /// <summary>
    /// Returns the input ids in their first-seen order, skipping null and invalid ids, repeats by
    /// numeric value and ids whose element is not a ViewSchedule. For example, [5, 5, 9], where 9
    /// is a wall, gives [5]. A null document or an empty list gives an empty array.
    /// </summary>
    private static IReadOnlyList<ElementId> ResolveValidScheduleIds(
        Document? document,
        IReadOnlyList<ElementId>? scheduleIds)
    {
        if (document is null || scheduleIds is null || scheduleIds.Count == 0)
        {
            return Array.Empty<ElementId>();
        }

        var result = new List<ElementId>(scheduleIds.Count);
        // Deduplication is keyed on the numeric Value, so two distinct ElementId objects with the
        // same value count as one.
        var seenValues = new HashSet<long>();

        foreach (var scheduleId in scheduleIds)
        {
            if (scheduleId is null || scheduleId == ElementId.InvalidElementId)
            {
                continue;
            }

            var value = scheduleId.Value;
            if (!seenValues.Add(value))
            {
                continue;
            }

            if (document.GetElement(scheduleId) is ViewSchedule)
            {
                result.Add(scheduleId);
            }
        }

        return result;
    }

    /// <summary>
    /// Any Flow locale other than Russian or English maps to "cs", matching ToKbLocale in the
    /// shared resolver.
    /// </summary>
    private static string FlowLocaleToKbLocale(Flow.Localization.FlowLocale locale)
    {
        return locale switch
        {
            Flow.Localization.FlowLocale.Russian => "ru",
            Flow.Localization.FlowLocale.English => "en",
            _ => "cs"
        };
    }
}

/// <summary>
/// Carries the handoff inputs with null arguments turned into an empty list or empty strings, so
/// readers of the properties need no null checks.
/// </summary>
public sealed class ArcFormattedExportHandoffRequest
{
    public IReadOnlyList<ElementId> ScheduleIds { get; }
    public string SourceModule { get; }
    public string RequestedMode { get; }

    public ArcFormattedExportHandoffRequest(
        IReadOnlyList<ElementId>? scheduleIds,
        string sourceModule,
        string requestedMode)
    {
        ScheduleIds = scheduleIds ?? Array.Empty<ElementId>();
        SourceModule = sourceModule ?? string.Empty;
        RequestedMode = requestedMode ?? string.Empty;
    }
}
