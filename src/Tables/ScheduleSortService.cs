/*
 * Orders schedules either purely by name or in the order the project browser organization implies.
 * Null input and null entries are dropped first. In browser mode a snapshot is requested for the
 * cleaned list and its items are ordered by a nested comparer that checks group keys, then the
 * item's sort value, then name, then id; when no organization is available it falls back to the
 * name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlnoRex.Tables
{
    public sealed class ScheduleSortService
    {
        private readonly ScheduleGroupingService _scheduleGroupingService;

        public ScheduleSortService(ScheduleGroupingService scheduleGroupingService)
        {
            _scheduleGroupingService = scheduleGroupingService ?? new ScheduleGroupingService(new BrowserOrganizationService());
        }

        public List<ViewSchedule> Sort(Document document, IEnumerable<ViewSchedule> schedules, ScheduleSortMode sortMode)
        {
            // Null input becomes an empty list and null schedules are removed before either
            // ordering runs.
            var sourceSchedules = (schedules == null ? null : schedules.Where(schedule => schedule != null).ToList()) ?? new List<ViewSchedule>();
            if (sortMode == ScheduleSortMode.Alphabetical)
                return sourceSchedules.OrderBy(schedule => schedule.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(schedule => schedule.Id.Value).ToList();

            var snapshot = _scheduleGroupingService.GetSnapshot(document, sourceSchedules);
            // Without browser organization, falls back to the same name-then-id order as
            // Alphabetical mode.
            if (!snapshot.IsAvailable)
                return sourceSchedules.OrderBy(schedule => schedule.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(schedule => schedule.Id.Value).ToList();

            // The result is built from snapshot.Items rather than sourceSchedules, so the returned
            // set is whatever the snapshot supplied.
            return snapshot.Items.OrderBy(item => item, ScheduleBrowserItemComparer.Instance).Select(item => item.Schedule).ToList();
        }

        public bool CanUseBrowserOrganization(Document document, IEnumerable<ViewSchedule> schedules)
        {
            return _scheduleGroupingService.HasBrowserOrganization(document, schedules);
        }

        public void Invalidate(Document document)
        {
            _scheduleGroupingService.Invalidate(document);
        }

        private sealed class ScheduleBrowserItemComparer : IComparer<ScheduleBrowserItem>
        {
            public static ScheduleBrowserItemComparer Instance { get; } = new ScheduleBrowserItemComparer();

            /// <summary>
            /// Null items sort before any item; otherwise keys are compared from the group path
            /// down to the schedule id.
            /// </summary>
            public int Compare(ScheduleBrowserItem x, ScheduleBrowserItem y)
            {
                if (ReferenceEquals(x, y))
                    return 0;

                if (x == null)
                    return -1;

                if (y == null)
                    return 1;

                var groupCompare = ComparePath(x.GroupSortPath, y.GroupSortPath);
                if (groupCompare != 0)
                    return groupCompare;

                var valueCompare = StringComparer.CurrentCultureIgnoreCase.Compare(x.ScheduleSortValue ?? string.Empty, y.ScheduleSortValue ?? string.Empty);
                // Only x's descending flag is read, so the reversal assumes both items share the
                // same sort direction.
                if (x.IsDescendingScheduleSort)
                    valueCompare *= -1;

                if (valueCompare != 0)
                    return valueCompare;

                var nameCompare = StringComparer.CurrentCultureIgnoreCase.Compare(x.Schedule?.Name ?? string.Empty, y.Schedule?.Name ?? string.Empty);
                if (nameCompare != 0)
                    return nameCompare;

                // A missing schedule or id compares as -1.
                return (x.Schedule?.Id?.Value ?? -1).CompareTo(y.Schedule?.Id?.Value ?? -1);
            }

            /// <summary>
            /// Compares the shared prefix element by element and, if it matches, puts the shorter
            /// path first: ["A"] against ["A","B"] finds index 0 equal, then 1 &lt; 2 gives -1, so
            /// a group's own schedules precede its subgroups. A null path counts as length zero.
            /// </summary>
            private static int ComparePath(IList<string> left, IList<string> right)
            {
                var shared = Math.Min(left?.Count ?? 0, right?.Count ?? 0);
                for (var index = 0; index < shared; index++)
                {
                    var compare = StringComparer.CurrentCultureIgnoreCase.Compare(left[index], right[index]);
                    if (compare != 0)
                        return compare;
                }

                return (left?.Count ?? 0).CompareTo(right?.Count ?? 0);
            }
        }
    }
}
