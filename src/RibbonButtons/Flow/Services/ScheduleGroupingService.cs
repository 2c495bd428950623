/*
 * Gives callers schedule browser data by asking the BrowserOrganizationService for a snapshot and
 * returning one part of it: the root node, the snapshot itself, a copy of its items, or whether
 * organization is available. Each call requests the snapshot again, and Invalidate passes the
 * document on to the same service.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    public sealed class ScheduleGroupingService
    {
        private readonly BrowserOrganizationService _browserOrganizationService;

        public ScheduleGroupingService(BrowserOrganizationService browserOrganizationService)
        {
            // A null service is replaced by a default-constructed one, so the field is never null.
            _browserOrganizationService = browserOrganizationService ?? new BrowserOrganizationService();
        }

        public BrowserNode BuildBrowserTree(Document document, IEnumerable<ViewSchedule> schedules)
        {
            return _browserOrganizationService.GetSnapshot(document, schedules).RootNode;
        }

        public BrowserOrganizationSnapshot GetSnapshot(Document document, IEnumerable<ViewSchedule> schedules)
        {
            return _browserOrganizationService.GetSnapshot(document, schedules);
        }

        public List<ScheduleBrowserItem> BuildBrowserItems(Document document, IEnumerable<ViewSchedule> schedules)
        {
            // ToList gives the caller a new list, so changing it leaves the snapshot's Items
            // untouched.
            return _browserOrganizationService.GetSnapshot(document, schedules).Items.ToList();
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
