/*
 * Holds one read-only result of organizing schedules for the project browser: the flat schedule
 * items, the tree under a root node, the grouping and sorting parameter ids, the grouping level
 * names and two flags. ScheduleGroupingService gets it from BrowserOrganizationService.GetSnapshot
 * and passes on its parts.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    public sealed class BrowserOrganizationSnapshot
    {
        /// <summary>
        /// Shared instance for when there is no organization: every list is empty, the root node
        /// has no children, and IsAvailable is false.
        /// </summary>
        public static BrowserOrganizationSnapshot Empty { get; } = new(
            new List<ScheduleBrowserItem>(),
            new BrowserNode { Name = RootNodeNameConstant.Value },
            new List<ElementId>(),
            new List<ElementId>(),
            new List<string>(),
            false,
            false);

        public BrowserOrganizationSnapshot(
            IList<ScheduleBrowserItem> items,
            BrowserNode rootNode,
            IList<ElementId> groupingParameterIds,
            IList<ElementId> sortingParameterIds,
            IList<string> groupingLevelNames,
            bool hasFilters,
            bool isAvailable)
        {
            // Null arguments become empty lists, and a null root becomes a bare node named by
            // RootNodeNameConstant, so readers never need null checks. Non-null lists are stored
            // as given, not copied.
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

        private static class RootNodeNameConstant
        {
            public const string Value = "ROOT";
        }
    }
}
