/*
 * Holds one pending formatted schedule export request and runs it when Revit calls the external
 * event handler. A caller stores the request with one of the SetRequest overloads and then raises
 * the external event that wraps this handler. Execute looks up the stored ids in the active
 * document and keeps only the ViewSchedule elements. It passes them to FormattedExportController,
 * built with the localization for the stored locale. Every path through Execute clears the request
 * and raises Completed, passing false on an early exit or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class FormattedExportEventHandler : IExternalEventHandler
    {
        private IReadOnlyList<ElementId> _scheduleIds;
        private FormattedExportMode _mode;
        private FlowLocale _locale;
        /// <summary>
        /// True only when the last SetRequest stored at least one id; otherwise Execute exits
        /// without exporting.
        /// </summary>
        private bool _requestPending;

        public event Action<bool>? Completed;

        public void SetRequest(ElementId scheduleId, FlowLocale locale)
        {
            // A null or InvalidElementId gives an empty list, so the request is not marked
            // pending.
            _scheduleIds = scheduleId != null && scheduleId != ElementId.InvalidElementId
                ? new[] { scheduleId }
                : Array.Empty<ElementId>();
            _mode = FormattedExportMode.SingleSchedule;
            _locale = locale;
            _requestPending = _scheduleIds.Count > 0;
        }

        public void SetRequest(
            IReadOnlyList<ElementId>? scheduleIds,
            FormattedExportMode mode,
            FlowLocale locale)
        {
            _scheduleIds = scheduleIds ?? Array.Empty<ElementId>();
            _mode = mode;
            _locale = locale;
            _requestPending = _scheduleIds.Count > 0;
        }

        public void Execute(UIApplication app)
        {
            var completedWithChanges = false;

            try
            {
                if (!_requestPending)
                {
                    return;
                }

                var document = app?.ActiveUIDocument?.Document;
                if (document == null)
                {
                    return;
                }

                var schedules = new List<ViewSchedule>(_scheduleIds.Count);
                foreach (var scheduleId in _scheduleIds)
                {
                    // Ids that no longer resolve, or that resolve to something other than a
                    // schedule, are skipped without an error.
                    var schedule = document.GetElement(scheduleId) as ViewSchedule;
                    if (schedule != null)
                        schedules.Add(schedule);
                }

                if (schedules.Count == 0)
                {
                    return;
                }

                var controller = new FormattedExportController(FlowLocalization.Load(_locale));
                completedWithChanges = controller.ExportFormattedSchedules(schedules, _mode);
            }
            catch (Exception ex)
            {
                ArcLogger.Error("Formatted export external event failed", ex);
                completedWithChanges = false;
            }
            finally
            {
                // Reset in finally, so raising the event again without a new SetRequest does
                // nothing.
                _requestPending = false;
                _scheduleIds = Array.Empty<ElementId>();
                // This also runs after the early returns above, so listeners are notified even
                // when nothing was exported.
                Completed?.Invoke(completedWithChanges);
            }
        }

        public string GetName()
        {
            return "Formatted Export Event Handler";
        }
    }
}
