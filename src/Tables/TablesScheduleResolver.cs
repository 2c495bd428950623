/*
 * Collects a Revit document's schedule views and narrows them to the ones open in the UI or to the
 * active one. It removes repeats by element id, sorts the result through a sort service, and
 * filters it by search tokens. The resolver owns a grouping service and a sort service built on
 * that same grouping service, so both read one browser-organization source. Every deduplication
 * keys on GetElementIdKey and keeps the first schedule seen for each key.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.Utils;

namespace AlnoRex.Tables
{
    public sealed class TablesScheduleResolver
    {
        private readonly ScheduleGroupingService _groupingService;
        private readonly ScheduleSortService _sortService;

        public TablesScheduleResolver()
            : this(new ScheduleGroupingService(new BrowserOrganizationService()))
        {
        }

        /// <summary>
        /// A null grouping service is replaced with a default one. The sort service is always built
        /// over whichever grouping service is kept, so the two share it.
        /// </summary>
        public TablesScheduleResolver(ScheduleGroupingService groupingService)
        {
            _groupingService = groupingService ?? new ScheduleGroupingService(new BrowserOrganizationService());
            _sortService = new ScheduleSortService(_groupingService);
        }

        public ScheduleGroupingService GroupingService => _groupingService;
        public ScheduleSortService SortService => _sortService;

        /// <summary>
        /// Returns non-template schedules whose definition category id is not -2006070, one per
        /// element id. A schedule with a null Definition or CategoryId passes that test because
        /// null never equals the number. A null document gives an empty list.
        /// </summary>
        public IList<ViewSchedule> GetSchedules(Document document)
        {
            if (document == null)
                return new List<ViewSchedule>();

            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(schedule => schedule != null)
                .Where(schedule => !schedule.IsTemplate)
                .Where(schedule => schedule.Definition?.CategoryId?.Value != -2006070L)
                .GroupBy(schedule => GetElementIdKey(schedule.Id))
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Prefers schedules shown in open UI views. If uiDocument is null, no open view is a
        /// schedule, or the lookup throws, it falls back to the fallback schedules whose id equals
        /// the active view's id. That fallback holds at most one entry.
        /// </summary>
        public IList<ViewSchedule> GetOpenedSchedules(Document document, UIDocument uiDocument, IEnumerable<ViewSchedule> fallbackSchedules)
        {
            if (document == null)
                return new List<ViewSchedule>();

            try
            {
                var openedViews = uiDocument?
                    .GetOpenUIViews()?
                    .Select(view => document.GetElement(view.ViewId) as ViewSchedule)
                    .Where(schedule => schedule != null)
                    .GroupBy(schedule => GetElementIdKey(schedule.Id))
                    .Select(group => group.First())
                    .ToList();

                var openedSchedules = openedViews ?? new List<ViewSchedule>();
                if (openedSchedules.Count > 0)
                    return openedSchedules;
            }
            catch
            {
                // Fall through to the current-view fallback below.
            }

            return (fallbackSchedules ?? Enumerable.Empty<ViewSchedule>())
                .Where(schedule => schedule != null && document.ActiveView != null && schedule.Id == document.ActiveView.Id)
                .GroupBy(schedule => GetElementIdKey(schedule.Id))
                .Select(group => group.First())
                .ToList();
        }

        public IList<ViewSchedule> ResolveVisibleSchedules(
            Document document,
            UIDocument uiDocument,
            IEnumerable<ViewSchedule> allSchedules,
            bool onlyOpened,
            ScheduleSortMode sortMode)
        {
            // With onlyOpened, allSchedules doubles as the fallback. When no schedule is open,
            // only the active schedule from that list can show.
            IEnumerable<ViewSchedule> schedulesToShow = onlyOpened
                ? GetOpenedSchedules(document, uiDocument, allSchedules)
                : (allSchedules ?? Enumerable.Empty<ViewSchedule>());

            // Deduplicates again because a caller-supplied allSchedules may contain nulls or
            // repeated ids.
            var distinctSchedules = schedulesToShow
                .Where(schedule => schedule != null)
                .GroupBy(schedule => GetElementIdKey(schedule.Id))
                .Select(group => group.First())
                .ToList();

            return _sortService.Sort(document, distinctSchedules, sortMode);
        }

        /// <summary>
        /// The sort mode only picks which values are searched; this method does not reorder
        /// anything. When the query yields no tokens, the non-null schedules come back unfiltered
        /// in input order.
        /// </summary>
        public IList<ViewSchedule> FilterSchedules(Document document, IEnumerable<ViewSchedule> schedules, string query, ScheduleSortMode sortMode)
        {
            var sourceSchedules = schedules?.Where(schedule => schedule != null).ToList() ?? new List<ViewSchedule>();
            IReadOnlyList<string> tokens = TokenizedSearchMatcher.Tokenize(query);
            if (tokens.Count == 0)
                return sourceSchedules;

            // In browser-organization mode, when the sort service allows it, each schedule's
            // browser group path segments are searched along with its name.
            if (sortMode == ScheduleSortMode.BrowserOrganization &&
                _sortService.CanUseBrowserOrganization(document, sourceSchedules))
            {
                BrowserOrganizationSnapshot snapshot = _groupingService.GetSnapshot(document, sourceSchedules);
                // Only the first browser item per schedule id is kept, so ToDictionary never meets
                // a duplicate key and throws.
                Dictionary<long, ScheduleBrowserItem> browserItemsByKey = snapshot.Items
                    .Where(item => item?.Schedule != null)
                    .GroupBy(item => GetElementIdKey(item.Schedule.Id))
                    .Select(group => group.First())
                    .ToDictionary(item => GetElementIdKey(item.Schedule.Id));

                return sourceSchedules
                    .Where(schedule => TokenizedSearchMatcher.MatchesAllTokens(
                        tokens,
                        EnumerateSearchValues(schedule, browserItemsByKey)))
                    .ToList();
            }

            // In every other case only the schedule name is matched against the tokens.
            return sourceSchedules
                .Where(schedule => TokenizedSearchMatcher.MatchesAllTokens(tokens, new[] { schedule.Name }))
                .ToList();
        }

        /// <summary>
        /// Yields the non-blank name, then each non-blank group path segment. A schedule missing
        /// from the map, or one without a path, yields only its name.
        /// </summary>
        private static IEnumerable<string> EnumerateSearchValues(
            ViewSchedule schedule,
            IReadOnlyDictionary<long, ScheduleBrowserItem> browserItemsByKey)
        {
            if (schedule == null)
                yield break;

            if (!string.IsNullOrWhiteSpace(schedule.Name))
                yield return schedule.Name;

            if (browserItemsByKey != null &&
                browserItemsByKey.TryGetValue(GetElementIdKey(schedule.Id), out ScheduleBrowserItem browserItem) &&
                browserItem?.GroupPath != null)
            {
                foreach (string pathSegment in browserItem.GroupPath)
                {
                    if (!string.IsNullOrWhiteSpace(pathSegment))
                        yield return pathSegment;
                }
            }
        }

        /// <summary>
        /// Clears the document's cached state in both services, the sort service first.
        /// </summary>
        public void Invalidate(Document document)
        {
            _sortService.Invalidate(document);
            _groupingService.Invalidate(document);
        }

        /// <summary>
        /// A null id maps to -1, so all schedules with a null id collapse into one group when
        /// deduplicating.
        /// </summary>
        public static long GetElementIdKey(ElementId id)
        {
            if (id == null)
                return -1;

            return id.Value;
        }

        /// <summary>
        /// True only when the document has an active view, the schedule is non-null and both ids
        /// give the same key.
        /// </summary>
        public static bool IsActiveSchedule(Document document, ViewSchedule schedule)
        {
            return document?.ActiveView != null && schedule != null && GetElementIdKey(document.ActiveView.Id) == GetElementIdKey(schedule.Id);
        }
    }
}
