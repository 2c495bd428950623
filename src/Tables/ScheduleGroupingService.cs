/*
 * Exposes the browser-organization snapshot under several narrower views by delegating every call
 * to one BrowserOrganizationService. Each query method passes its document and schedules straight
 * to GetSnapshot and returns a single part of the result, and Invalidate forwards the document
 * unchanged.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.Tables
{
    public sealed class ScheduleGroupingService
    {
        private readonly BrowserOrganizationService _browserOrganizationService;

        public ScheduleGroupingService(BrowserOrganizationService browserOrganizationService)
        {
            // Passing null still yields a working service by constructing a default
            // BrowserOrganizationService.
            _browserOrganizationService = browserOrganizationService ?? new BrowserOrganizationService();
        }

        public BrowserNode BuildBrowserTree(Document document, IEnumerable<ViewSchedule> schedules)
        {
            // The whole snapshot is requested just to return its tree, so calling several of these
            // methods requests it once per call.
            return _browserOrganizationService.GetSnapshot(document, schedules).RootNode;
        }

        public BrowserOrganizationSnapshot GetSnapshot(Document document, IEnumerable<ViewSchedule> schedules)
        {
            return _browserOrganizationService.GetSnapshot(document, schedules);
        }

        public List<ScheduleBrowserItem> BuildBrowserItems(Document document, IEnumerable<ViewSchedule> schedules)
        {
            // A new List is built from Items, so callers can add or remove entries without
            // changing the snapshot's list, though the item objects are shared.
            return new List<ScheduleBrowserItem>(_browserOrganizationService.GetSnapshot(document, schedules).Items);
        }

        public bool HasBrowserOrganization(Document document, IEnumerable<ViewSchedule> schedules)
        {
            return _browserOrganizationService.GetSnapshot(document, schedules).IsAvailable;
        }

        public void Invalidate(Document document)
        {
            _browserOrganizationService.Invalidate(document);
        }
    }
}
