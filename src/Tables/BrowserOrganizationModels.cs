/*
 * Holds the data describing how schedules are arranged in the project browser: a snapshot with the
 * per-schedule items, a tree of named nodes, the grouping and sorting parameter ids, the grouping
 * level names and two flags. The snapshot is read-only after construction, though its lists can
 * still be changed in place. BrowserNode forms the tree, each node carrying child nodes and the
 * schedules placed at it. ScheduleBrowserItem carries one schedule's group path, its group sort
 * keys and its own sort value, which ScheduleSortService compares in that order.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.Tables
{
    public sealed class BrowserOrganizationSnapshot
    {
        /// <summary>
        /// Each null argument is replaced with an empty list, and a null root with a node named by
        /// the nested constant, so no property of a constructed snapshot is ever null.
        /// </summary>
        public BrowserOrganizationSnapshot(
            IList<ScheduleBrowserItem> items,
            BrowserNode rootNode,
            IList<ElementId> groupingParameterIds,
            IList<ElementId> sortingParameterIds,
            IList<string> groupingLevelNames,
            bool hasFilters,
            bool isAvailable)
        {
            Items = items ?? new List<ScheduleBrowserItem>();
            RootNode = rootNode ?? new BrowserNode { Name = RootNodeNameConstant.Value };
            GroupingParameterIds = groupingParameterIds ?? new List<ElementId>();
            SortingParameterIds = sortingParameterIds ?? new List<ElementId>();
            GroupingLevelNames = groupingLevelNames ?? new List<string>();
            HasFilters = hasFilters;
            IsAvailable = isAvailable;
        }

        public IList<ScheduleBrowserItem> Items { get; }
        public BrowserNode RootNode { get; }
        public IList<ElementId> GroupingParameterIds { get; }
        public IList<ElementId> SortingParameterIds { get; }
        public IList<string> GroupingLevelNames { get; }
        public bool HasFilters { get; }
        public bool IsAvailable { get; }

        /// <summary>
        /// One shared instance reports neither availability nor filters; because its lists are
        /// ordinary Lists, anything added to them is seen by every caller of Empty.
        /// </summary>
        public static BrowserOrganizationSnapshot Empty { get; } = new BrowserOrganizationSnapshot(
            new List<ScheduleBrowserItem>(),
            new BrowserNode { Name = RootNodeNameConstant.Value },
            new List<ElementId>(),
            new List<ElementId>(),
            new List<string>(),
            false,
            false);

        /// <summary>
        /// Keeps the fallback root name in one place so the constructor's default root and Empty's
        /// root always carry the same name.
        /// </summary>
        private static class RootNodeNameConstant
        {
            public const string Value = "ROOT";
        }
    }

    public sealed class BrowserNode
    {
        /// <summary>
        /// The two lists are created here and exposed without setters, so builders must fill them
        /// in place rather than assign new ones.
        /// </summary>
        public BrowserNode()
        {
            Children = new List<BrowserNode>();
            Schedules = new List<ViewSchedule>();
        }

        public string Name { get; set; }
        public string GroupingLabel { get; set; }
        public List<BrowserNode> Children { get; }
        public List<ViewSchedule> Schedules { get; }
    }

    public sealed class ScheduleBrowserItem
    {
        public ScheduleBrowserItem()
        {
            GroupingLabels = new List<string>();
            GroupPath = new List<string>();
            GroupSortPath = new List<string>();
        }

        /// <summary>
        /// A null Schedule is tolerated by the sort comparer, which treats its name as empty and
        /// its id as -1.
        /// </summary>
        public ViewSchedule Schedule { get; set; }
        public string ScheduleSortValue { get; set; }
        public bool IsDescendingScheduleSort { get; set; }
        public List<string> GroupingLabels { get; }
        /// <summary>
        /// GroupPath holds labels, while GroupSortPath holds the keys actually used for ordering;
        /// the sort service reads only GroupSortPath.
        /// </summary>
        public List<string> GroupPath { get; }
        public List<string> GroupSortPath { get; }
        public bool PassedFilters { get; set; }
    }
}
