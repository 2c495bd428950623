/*
 * Reads the schedule browser organization of a Revit document and turns it into a snapshot: the
 * schedules that pass its filters, each schedule's group path and sort value, and a tree of group
 * nodes. GetSnapshot removes duplicate schedules and checks a per-document cache. The cache key is
 * the document's title and path, and a hit also needs a matching signature built from schedule
 * ids, names and version tokens. Only on a miss does it call BuildSnapshot. BuildSnapshot reads
 * the group, filter and sorting definitions once, builds one item per schedule, keeps the items
 * that pass every filter and arranges them into the tree. Many organization members are reached
 * through reflection, and most lookups swallow or log exceptions and fall back to empty values
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AlnoRex.Utils;
using Autodesk.Revit.DB;

namespace AlnoRex.Tables
{
    /// <summary>
    /// Holds one piece of mutable state, the snapshot cache; everything else is static and
    /// recomputed on each build. The cache signature holds only schedule data, so if the
    /// organization settings change while the schedules stay the same, the old snapshot is returned
    /// until Invalidate is called.
    /// </summary>
    public sealed class BrowserOrganizationService
    {
        /// <summary>
        /// Returned by NormalizeFolderName when the group value is null, as when a parameter exists
        /// but no value could be read from it.
        /// </summary>
        private const string UndefinedGroupName = "???";
        /// <summary>
        /// Returned by NormalizeFolderName when the group value is empty or whitespace after
        /// trimming, including when no parameter was found at all.
        /// </summary>
        private const string EmptyGroupName = "???";
        /// <summary>
        /// Name of the tree's top node, which also holds schedules whose group path is empty.
        /// </summary>
        private const string RootNodeName = "ROOT";

        /// <summary>
        /// One entry per document key, compared ordinally. An entry stays until Invalidate removes
        /// it or a later build with a different signature overwrites it.
        /// </summary>
        private readonly Dictionary<string, CachedBrowserData> _cacheByDocumentKey =
            new Dictionary<string, CachedBrowserData>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the cached snapshot when both the document key and the schedule signature match;
        /// otherwise it builds a new snapshot and stores it. A null document yields the empty
        /// snapshot without touching the cache.
        /// </summary>
        public BrowserOrganizationSnapshot GetSnapshot(Document document, IEnumerable<ViewSchedule> schedules)
        {
            if (document == null)
            {
                return BrowserOrganizationSnapshot.Empty;
            }

            // Null entries are dropped, and duplicates with the same id value collapse to the
            // first occurrence, so id 7 passed twice appears once. A null sequence becomes an
            // empty list. BuildScheduleSignature relies on this list having no null entries.
            List<ViewSchedule> scheduleList = schedules?
                .Where(schedule => schedule != null)
                .GroupBy(schedule => GetElementIdKey(schedule.Id))
                .Select(group => group.First())
                .ToList() ?? new List<ViewSchedule>();

            string documentKey = BuildDocumentKey(document);
            // The signature depends on the order of the list, so the same schedules in another
            // order count as a change and force a rebuild.
            string signature = BuildScheduleSignature(scheduleList);

            if (_cacheByDocumentKey.TryGetValue(documentKey, out CachedBrowserData cached) &&
                string.Equals(cached.ScheduleSignature, signature, StringComparison.Ordinal))
            {
                return cached.Snapshot;
            }

            BrowserOrganizationSnapshot snapshot = BuildSnapshot(document, scheduleList);
            // Overwrites any earlier entry for this key, so each document keeps only its latest
            // snapshot.
            _cacheByDocumentKey[documentKey] = new CachedBrowserData(signature, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Drops the cached snapshot so that the next GetSnapshot rebuilds it even if the schedules
        /// are unchanged.
        /// </summary>
        public void Invalidate(Document document)
        {
            if (document == null)
            {
                return;
            }

            _cacheByDocumentKey.Remove(BuildDocumentKey(document));
        }

        /// <summary>
        /// The definitions are read once per build and shared by every schedule, so all kept items
        /// have group paths of the same length. When no organization can be read, the result is the
        /// empty snapshot, not an ungrouped list.
        /// </summary>
        private static BrowserOrganizationSnapshot BuildSnapshot(Document document, IList<ViewSchedule> schedules)
        {
            BrowserOrganization browserOrganization = TryGetBrowserOrganization(document);
            if (browserOrganization == null)
            {
                return BrowserOrganizationSnapshot.Empty;
            }

            List<BrowserGroupDefinition> groupDefinitions = GetGroupDefinitions(document, browserOrganization, schedules);
            List<BrowserFilterDefinition> filterDefinitions = GetFilterDefinitions(document, browserOrganization);
            List<ElementId> sortingParameterIds = GetSortingParameterIds(browserOrganization);
            bool sortDescending = IsSortingDescending(browserOrganization);

            List<ScheduleBrowserItem> browserItems = new List<ScheduleBrowserItem>(schedules.Count);
            foreach (ViewSchedule schedule in schedules)
            {
                ScheduleBrowserItem item = BuildBrowserItem(
                    document,
                    browserOrganization,
                    schedule,
                    groupDefinitions,
                    filterDefinitions,
                    sortingParameterIds,
                    sortDescending);

                // Schedules that fail a filter are left out of both the item list and the tree.
                if (item.PassedFilters)
                {
                    browserItems.Add(item);
                }
            }

            BrowserNode tree = BuildTree(browserItems);
            // Only grouping definitions with a valid parameter id contribute ids, while every
            // definition contributes a display name, so these two lists can differ in length. The
            // last flag is true when any grouping, sorting or filter definition was found.
            return new BrowserOrganizationSnapshot(
                browserItems,
                tree,
                groupDefinitions
                    .Where(definition => definition.ParameterId != null && definition.ParameterId != ElementId.InvalidElementId)
                    .Select(definition => definition.ParameterId)
                    .ToList(),
                sortingParameterIds,
                groupDefinitions.Select(definition => definition.DisplayName).ToList(),
                filterDefinitions.Count > 0,
                groupDefinitions.Count > 0 || sortingParameterIds.Count > 0 || filterDefinitions.Count > 0);
        }

        /// <summary>
        /// A failed lookup is logged and reported as null, which BuildSnapshot turns into the empty
        /// snapshot.
        /// </summary>
        private static BrowserOrganization TryGetBrowserOrganization(Document document)
        {
            try
            {
                return BrowserOrganization.GetCurrentBrowserOrganizationForSchedules(document);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Flow BrowserOrganization lookup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The sort value and the filter result are computed for every schedule; group resolution
        /// runs only for schedules that pass. GroupingLabels, GroupPath and GroupSortPath each gain
        /// one entry per definition at the same index, and BuildTree relies on that to pair names
        /// with labels.
        /// </summary>
        private static ScheduleBrowserItem BuildBrowserItem(
            Document document,
            BrowserOrganization browserOrganization,
            ViewSchedule schedule,
            IList<BrowserGroupDefinition> groupDefinitions,
            IList<BrowserFilterDefinition> filterDefinitions,
            IList<ElementId> sortingParameterIds,
            bool sortDescending)
        {
            ScheduleBrowserItem item = new ScheduleBrowserItem
            {
                Schedule = schedule,
                ScheduleSortValue = ResolveScheduleSortValue(document, schedule, sortingParameterIds),
                IsDescendingScheduleSort = sortDescending,
                PassedFilters = PassFilters(document, schedule, filterDefinitions),
            };

            if (!item.PassedFilters)
            {
                return item;
            }

            // Folders are looked up once per schedule. For definition i, ResolveGroupName prefers
            // the folder at position i.
            List<FolderItemInfo> resolvedFolders = GetResolvedFolders(browserOrganization, schedule);
            for (int i = 0; i < groupDefinitions.Count; i++)
            {
                BrowserGroupDefinition definition = groupDefinitions[i];
                string groupName = ResolveGroupName(document, schedule, definition, resolvedFolders, i);
                item.GroupingLabels.Add(definition.DisplayName);
                item.GroupPath.Add(groupName);
                // The group sort path holds the trimmed name, so a name with surrounding spaces
                // sorts by its trimmed text.
                item.GroupSortPath.Add(NormalizeSortValue(groupName));
            }

            return item;
        }

        /// <summary>
        /// Returns the folders the organization assigns to this schedule, without null entries. On
        /// an exception it logs and returns an empty list, and the schedule then falls back to
        /// parameter values for its groups.
        /// </summary>
        private static List<FolderItemInfo> GetResolvedFolders(BrowserOrganization browserOrganization, ViewSchedule schedule)
        {
            try
            {
                IList<FolderItemInfo> rawFolders = browserOrganization.GetFolderItems(schedule.Id);
                return rawFolders?
                    .Where(folder => folder != null)
                    .ToList() ?? new List<FolderItemInfo>();
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Flow BrowserOrganization folder lookup failed for schedule '{schedule?.Name}': {ex.Message}");
                return new List<FolderItemInfo>();
            }
        }

        /// <summary>
        /// Definitions read from the organization win; only when there are none are they inferred
        /// from folders. In that fallback, the first schedule with at least one folder decides: two
        /// folders there give two definitions with orders 0 and 1, and later schedules are not
        /// examined.
        /// </summary>
        private static List<BrowserGroupDefinition> GetGroupDefinitions(
            Document document,
            BrowserOrganization browserOrganization,
            IEnumerable<ViewSchedule> schedules)
        {
            List<BrowserGroupDefinition> definitions = TryGetGroupDefinitionsFromOrganization(document, browserOrganization);
            if (definitions.Count > 0)
            {
                return definitions;
            }

            foreach (ViewSchedule schedule in schedules ?? Enumerable.Empty<ViewSchedule>())
            {
                List<FolderItemInfo> folders = GetResolvedFolders(browserOrganization, schedule);
                if (folders.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < folders.Count; i++)
                {
                    ElementId parameterId = GetGroupingParameterId(folders[i]);
                    string parameterName = ResolveParameterName(document, parameterId);
                    definitions.Add(new BrowserGroupDefinition(parameterName, parameterId, i));
                }

                // Stops after the first schedule that has folders, so all definitions come from
                // that one schedule.
                break;
            }

            return definitions;
        }

        /// <summary>
        /// Calls a parameterless GetFolderItems through reflection. If the method is absent or
        /// returns no enumerable, the list stays empty and GetGroupDefinitions falls back to
        /// per-schedule folders. Order counts only non-null entries, so null entries leave no gaps
        /// in the numbering.
        /// </summary>
        private static List<BrowserGroupDefinition> TryGetGroupDefinitionsFromOrganization(Document document, BrowserOrganization browserOrganization)
        {
            List<BrowserGroupDefinition> definitions = new List<BrowserGroupDefinition>();
            if (browserOrganization == null)
            {
                return definitions;
            }

            MethodInfo method = typeof(BrowserOrganization).GetMethod(
                "GetFolderItems",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);

            if (method == null)
            {
                return definitions;
            }

            try
            {
                IEnumerable rawItems = method.Invoke(browserOrganization, null) as IEnumerable;
                if (rawItems == null)
                {
                    return definitions;
                }

                int order = 0;
                foreach (object raw in rawItems)
                {
                    if (raw == null)
                    {
                        continue;
                    }

                    ElementId parameterId = GetGroupingParameterId(raw);
                    // A name exposed by the entry itself takes precedence; otherwise one is
                    // derived from the parameter id.
                    string parameterName = GetStringProperty(raw, "ParameterName");
                    if (string.IsNullOrWhiteSpace(parameterName))
                    {
                        parameterName = ResolveParameterName(document, parameterId);
                    }

                    definitions.Add(new BrowserGroupDefinition(parameterName, parameterId, order));
                    order++;
                }
            }
            catch (Exception ex)
            {
                // Definitions added before the exception are kept and returned.
                ArcLogger.Warn("Flow BrowserOrganization group definition lookup failed: " + ex.Message);
            }

            return definitions;
        }

        /// <summary>
        /// Reads the filters through a reflected parameterless GetFilters. A missing method, a
        /// non-enumerable result or an exception leaves whatever was collected so far. An empty
        /// list means every schedule passes.
        /// </summary>
        private static List<BrowserFilterDefinition> GetFilterDefinitions(Document document, BrowserOrganization browserOrganization)
        {
            List<BrowserFilterDefinition> filters = new List<BrowserFilterDefinition>();
            if (browserOrganization == null)
            {
                return filters;
            }

            MethodInfo method = typeof(BrowserOrganization).GetMethod(
                "GetFilters",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);

            if (method == null)
            {
                return filters;
            }

            try
            {
                IEnumerable rawFilters = method.Invoke(browserOrganization, null) as IEnumerable;
                if (rawFilters == null)
                {
                    return filters;
                }

                foreach (object raw in rawFilters)
                {
                    if (raw == null)
                    {
                        continue;
                    }

                    ElementId parameterId = GetFilterParameterId(raw);
                    string parameterName = GetStringProperty(raw, "ParameterName");
                    if (string.IsNullOrWhiteSpace(parameterName))
                    {
                        parameterName = ResolveParameterName(document, parameterId);
                    }

                    // The filter type and the expected value are both reduced to strings;
                    // PassFilterRule later picks a rule from words inside the type name.
                    string filterTypeName = GetFilterTypeName(raw);
                    string expectedValue = ResolveFilterValue(raw);

                    // A filter is kept only if it can be matched to a parameter by name or by a
                    // valid id; entries with neither are skipped.
                    if (!string.IsNullOrWhiteSpace(parameterName) || parameterId != null && parameterId != ElementId.InvalidElementId)
                    {
                        filters.Add(new BrowserFilterDefinition(parameterName, parameterId, filterTypeName, expectedValue));
                    }
                }
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Flow BrowserOrganization filter lookup failed: " + ex.Message);
            }

            return filters;
        }

        /// <summary>
        /// Every filter must pass. They are checked in order, and checking stops at the first
        /// failure. An empty or null filter list lets the schedule through.
        /// </summary>
        private static bool PassFilters(Document document, ViewSchedule schedule, IEnumerable<BrowserFilterDefinition> filters)
        {
            foreach (BrowserFilterDefinition filter in filters ?? Enumerable.Empty<BrowserFilterDefinition>())
            {
                string actualValue = ResolveFilterParameterValue(document, schedule, filter);
                if (!PassFilterRule(actualValue, filter))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses the rule from words in the filter type name and compares the schedule's value to
        /// the expected value using current-culture, case-insensitive text comparison. Null values
        /// count as empty.
        /// </summary>
        private static bool PassFilterRule(string actualValue, BrowserFilterDefinition filter)
        {
            string left = actualValue ?? string.Empty;
            string right = filter.ExpectedValue ?? string.Empty;
            string filterTypeName = (filter.FilterTypeName ?? string.Empty).Trim();

            // Each negative form is tested before its positive form because the positive word is
            // contained in the negative one. Reversing the order would make a NotEqual filter
            // behave as Equal.
            if (filterTypeName.IndexOf("NotEqual", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return !StringEquals(left, right);
            }

            if (filterTypeName.IndexOf("Equal", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StringEquals(left, right);
            }

            if (filterTypeName.IndexOf("NotContain", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // With an empty expected value, IndexOf finds a match at position 0, so Contains
                // passes and NotContain fails for every schedule.
                return left.IndexOf(right, StringComparison.CurrentCultureIgnoreCase) < 0;
            }

            if (filterTypeName.IndexOf("Contain", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return left.IndexOf(right, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }

            if (filterTypeName.IndexOf("Begins", StringComparison.OrdinalIgnoreCase) >= 0 ||
                filterTypeName.IndexOf("Starts", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return left.StartsWith(right, StringComparison.CurrentCultureIgnoreCase);
            }

            if (filterTypeName.IndexOf("Ends", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return left.EndsWith(right, StringComparison.CurrentCultureIgnoreCase);
            }

            // NotEmpty and Empty use whitespace checks, so a value made only of spaces counts as
            // empty.
            if (filterTypeName.IndexOf("NotEmpty", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return !string.IsNullOrWhiteSpace(left);
            }

            if (filterTypeName.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return string.IsNullOrWhiteSpace(left);
            }

            // A type name that matches none of the words passes the schedule, so an unknown rule
            // never hides a schedule.
            return true;
        }

        /// <summary>
        /// Null on either side compares as empty, so null equals "".
        /// </summary>
        private static bool StringEquals(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Looks the parameter up by name first and by id second. When neither finds one, it
        /// returns an empty string, so the rules compare against "": Empty filters pass, and Equal
        /// filters with a non-empty expected value fail.
        /// </summary>
        private static string ResolveFilterParameterValue(Document document, ViewSchedule schedule, BrowserFilterDefinition filter)
        {
            Parameter parameter = null;
            if (!string.IsNullOrWhiteSpace(filter.ParameterName))
            {
                try
                {
                    parameter = schedule?.LookupParameter(filter.ParameterName);
                }
                catch
                {
                    parameter = null;
                }
            }

            if (parameter == null && filter.ParameterId != null && filter.ParameterId != ElementId.InvalidElementId)
            {
                parameter = TryGetParameter(schedule, filter.ParameterId);
            }

            if (parameter == null)
            {
                return string.Empty;
            }

            return ResolveParameterValue(document, parameter);
        }

        /// <summary>
        /// Uses the folder name at the same index when it is not blank. Otherwise it reads the
        /// definition's parameter from the schedule, by name and then by id. The result always goes
        /// through NormalizeFolderName, so it is never null or blank: a missing parameter gives the
        /// empty-group name, and a parameter with no readable value gives the undefined-group name.
        /// </summary>
        private static string ResolveGroupName(
            Document document,
            ViewSchedule schedule,
            BrowserGroupDefinition definition,
            IList<FolderItemInfo> resolvedFolders,
            int index)
        {
            if (resolvedFolders != null && resolvedFolders.Count > index)
            {
                FolderItemInfo folder = resolvedFolders[index];
                if (folder != null && !string.IsNullOrWhiteSpace(folder.Name))
                {
                    return NormalizeFolderName(folder.Name);
                }
            }

            Parameter parameter = null;
            if (!string.IsNullOrWhiteSpace(definition.ParameterName))
            {
                try
                {
                    parameter = schedule?.LookupParameter(definition.ParameterName);
                }
                catch
                {
                    parameter = null;
                }
            }

            if (parameter == null && definition.ParameterId != null && definition.ParameterId != ElementId.InvalidElementId)
            {
                parameter = TryGetParameter(schedule, definition.ParameterId);
            }

            if (parameter == null)
            {
                return NormalizeFolderName(string.Empty);
            }

            return NormalizeFolderName(ResolveParameterValue(document, parameter));
        }

        /// <summary>
        /// Prefers the full sorting path. If that yields nothing, it falls back to a single
        /// SortingParameterId property read by reflection. An exception in the fallback leaves the
        /// list empty, and schedules then sort by name.
        /// </summary>
        private static List<ElementId> GetSortingParameterIds(BrowserOrganization browserOrganization)
        {
            List<ElementId> ids = TryGetSortingParameterIdPath(browserOrganization);
            if (ids.Count > 0)
            {
                return ids;
            }

            try
            {
                PropertyInfo property = typeof(BrowserOrganization).GetProperty(
                    "SortingParameterId",
                    BindingFlags.Public | BindingFlags.Instance);

                if (property?.GetValue(browserOrganization) is ElementId id &&
                    id != null &&
                    id != ElementId.InvalidElementId)
                {
                    ids.Add(id);
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Invokes GetSortingParameterIdPath through reflection and keeps the valid ids in their
        /// order, dropping repeats with the same id value. On failure it returns whatever was
        /// collected.
        /// </summary>
        private static List<ElementId> TryGetSortingParameterIdPath(BrowserOrganization browserOrganization)
        {
            List<ElementId> ids = new List<ElementId>();
            if (browserOrganization == null)
            {
                return ids;
            }

            try
            {
                MethodInfo method = typeof(BrowserOrganization).GetMethod(
                    "GetSortingParameterIdPath",
                    BindingFlags.Public | BindingFlags.Instance);

                if (method?.Invoke(browserOrganization, null) is IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        if (item is ElementId id &&
                            id != null &&
                            id != ElementId.InvalidElementId &&
                            !ContainsElementId(ids, id))
                        {
                            ids.Add(id);
                        }
                    }
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Treats the reflected SortingOrder value as descending when its text contains Desc in any
        /// case. A missing property or an exception gives ascending.
        /// </summary>
        private static bool IsSortingDescending(BrowserOrganization browserOrganization)
        {
            try
            {
                PropertyInfo property = typeof(BrowserOrganization).GetProperty(
                    "SortingOrder",
                    BindingFlags.Public | BindingFlags.Instance);

                object value = property?.GetValue(browserOrganization);
                return (value?.ToString() ?? string.Empty)
                    .IndexOf("Desc", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the first sorting parameter whose value is not blank, trimmed. If there is none, it
        /// uses the trimmed schedule name, or an empty string for a null name. For example, ids [a,
        /// b] where a reads blank and b reads " 10 " yield "10".
        /// </summary>
        private static string ResolveScheduleSortValue(
            Document document,
            ViewSchedule schedule,
            IEnumerable<ElementId> sortingParameterIds)
        {
            foreach (ElementId parameterId in sortingParameterIds ?? Enumerable.Empty<ElementId>())
            {
                string value = TryResolveScheduleParameterValue(document, schedule, parameterId);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return NormalizeSortValue(value);
                }
            }

            return NormalizeSortValue(schedule?.Name);
        }

        /// <summary>
        /// Returns null rather than empty when the schedule, the id or the parameter is missing, so
        /// the caller moves on to the next sorting id.
        /// </summary>
        private static string TryResolveScheduleParameterValue(
            Document document,
            ViewSchedule schedule,
            ElementId parameterId)
        {
            if (schedule == null || parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return null;
            }

            Parameter parameter = TryGetParameter(schedule, parameterId);
            if (parameter != null)
            {
                return ResolveParameterValue(document, parameter);
            }

            return null;
        }

        /// <summary>
        /// Prefers the formatted value string; when that is blank or throws, it reads the raw value
        /// by storage type. Numbers use the invariant culture, so 2.5 becomes "2.5" in any locale.
        /// An element id resolves to the referenced element's name, or to the id's numeric value
        /// when no element is found.
        /// </summary>
        private static string ResolveParameterValue(Document document, Parameter parameter)
        {
            if (parameter == null)
            {
                return null;
            }

            try
            {
                string valueString = parameter.AsValueString();
                if (!string.IsNullOrWhiteSpace(valueString))
                {
                    return valueString;
                }
            }
            catch
            {
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.Integer:
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return parameter.AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId elementId = parameter.AsElementId();
                    if (elementId == null || elementId == ElementId.InvalidElementId)
                    {
                        return null;
                    }

                    Element referencedElement = document?.GetElement(elementId);
                    return referencedElement?.Name ?? elementId.Value.ToString(CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tries a reflected GetParameter(ElementId) first. If that method is missing, throws or
        /// returns no parameter, the id value is treated as a built-in parameter. An id value
        /// outside int range throws in the checked cast and is caught; a value not defined in
        /// BuiltInParameter gives null.
        /// </summary>
        private static Parameter TryGetParameter(Element element, ElementId parameterId)
        {
            if (element == null || parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return null;
            }

            try
            {
                MethodInfo getParameterMethod = typeof(Element).GetMethod(
                    "GetParameter",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(ElementId) },
                    null);

                if (getParameterMethod?.Invoke(element, new object[] { parameterId }) is Parameter parameter)
                {
                    return parameter;
                }
            }
            catch
            {
            }

            try
            {
                int builtInValue = checked((int)parameterId.Value);
                if (Enum.IsDefined(typeof(BuiltInParameter), builtInValue))
                {
                    return element.get_Parameter((BuiltInParameter)builtInValue);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Walks each item's group path from the root and adds the schedule to the last node. A
        /// child is reused only when both its name and its grouping label match ordinally. For
        /// example, paths [A, B] and [A, C] share node A with children B and C, and an empty path
        /// puts the schedule on the root. Children and schedules keep the order in which items
        /// arrive; nothing is sorted here.
        /// </summary>
        private static BrowserNode BuildTree(IEnumerable<ScheduleBrowserItem> items)
        {
            BrowserNode root = new BrowserNode { Name = RootNodeName };

            foreach (ScheduleBrowserItem item in items ?? Enumerable.Empty<ScheduleBrowserItem>())
            {
                BrowserNode current = root;
                if (item.GroupPath.Count == 0)
                {
                    current.Schedules.Add(item.Schedule);
                    continue;
                }

                for (int i = 0; i < item.GroupPath.Count; i++)
                {
                    string groupName = item.GroupPath[i];
                    string groupingLabel = item.GroupingLabels.Count > i ? item.GroupingLabels[i] : string.Empty;

                    BrowserNode child = current.Children.FirstOrDefault(node =>
                        string.Equals(node.Name, groupName, StringComparison.Ordinal) &&
                        string.Equals(node.GroupingLabel ?? string.Empty, groupingLabel ?? string.Empty, StringComparison.Ordinal));

                    if (child == null)
                    {
                        child = new BrowserNode { Name = groupName, GroupingLabel = groupingLabel };
                        current.Children.Add(child);
                    }

                    current = child;
                }

                current.Schedules.Add(item.Schedule);
            }

            return root;
        }

        /// <summary>
        /// Takes the first valid id from a reflected GetGroupingParameterIdPath. If there is none,
        /// it uses the object's ElementId property, and otherwise returns the invalid id. It
        /// accepts any object because it reads both folder items and organization entries.
        /// </summary>
        private static ElementId GetGroupingParameterId(object folderOrDefinition)
        {
            if (folderOrDefinition == null)
            {
                return ElementId.InvalidElementId;
            }

            try
            {
                MethodInfo method = folderOrDefinition.GetType().GetMethod(
                    "GetGroupingParameterIdPath",
                    BindingFlags.Public | BindingFlags.Instance);

                if (method?.Invoke(folderOrDefinition, null) is IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        if (item is ElementId elementId && elementId != ElementId.InvalidElementId)
                        {
                            return elementId;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                PropertyInfo property = folderOrDefinition.GetType().GetProperty(
                    "ElementId",
                    BindingFlags.Public | BindingFlags.Instance);

                if (property?.GetValue(folderOrDefinition) is ElementId folderElementId)
                {
                    return folderElementId;
                }
            }
            catch
            {
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Tries the ParameterId property, then ElementId, and returns the first valid id found.
        /// </summary>
        private static ElementId GetFilterParameterId(object rawFilter)
        {
            if (rawFilter == null)
            {
                return ElementId.InvalidElementId;
            }

            foreach (string propertyName in new[] { "ParameterId", "ElementId" })
            {
                try
                {
                    PropertyInfo property = rawFilter.GetType().GetProperty(
                        propertyName,
                        BindingFlags.Public | BindingFlags.Instance);

                    if (property?.GetValue(rawFilter) is ElementId id && id != ElementId.InvalidElementId)
                    {
                        return id;
                    }
                }
                catch
                {
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the text of the first non-null property among FilterType and Type, or an empty
        /// string.
        /// </summary>
        private static string GetFilterTypeName(object rawFilter)
        {
            if (rawFilter == null)
            {
                return string.Empty;
            }

            foreach (string propertyName in new[] { "FilterType", "Type" })
            {
                try
                {
                    PropertyInfo property = rawFilter.GetType().GetProperty(
                        propertyName,
                        BindingFlags.Public | BindingFlags.Instance);

                    object value = property?.GetValue(rawFilter);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text of the first non-null property among Value, FilterValue and
        /// CompareValue, so the expected value is always compared as a string.
        /// </summary>
        private static string ResolveFilterValue(object rawFilter)
        {
            if (rawFilter == null)
            {
                return string.Empty;
            }

            foreach (string propertyName in new[] { "Value", "FilterValue", "CompareValue" })
            {
                try
                {
                    PropertyInfo property = rawFilter.GetType().GetProperty(
                        propertyName,
                        BindingFlags.Public | BindingFlags.Instance);

                    object value = property?.GetValue(rawFilter);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the property's text, or null when the target, the name or the property is
        /// missing, or when reading it throws.
        /// </summary>
        private static string GetStringProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                PropertyInfo property = target.GetType().GetProperty(
                    propertyName,
                    BindingFlags.Public | BindingFlags.Instance);

                return property?.GetValue(target)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A built-in parameter id gets its label. Otherwise the name of the element with that id,
        /// read by reflection, is used. Invalid ids and every failure give an empty string, which
        /// makes DisplayName fall back to its numbered label.
        /// </summary>
        private static string ResolveParameterName(Document document, ElementId parameterId)
        {
            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            try
            {
                int builtInValue = checked((int)parameterId.Value);
                if (Enum.IsDefined(typeof(BuiltInParameter), builtInValue))
                {
                    BuiltInParameter builtInParameter = (BuiltInParameter)builtInValue;
                    return LabelUtils.GetLabelFor(builtInParameter);
                }
            }
            catch
            {
            }

            try
            {
                Element element = document?.GetElement(parameterId);
                return element?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)?.GetValue(element)?.ToString()
                    ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Null and blank values map to two separate constants, and other values are trimmed: "
        /// Level 1 " becomes "Level 1".
        /// </summary>
        private static string NormalizeFolderName(string value)
        {
            if (value == null)
            {
                return UndefinedGroupName;
            }

            string normalized = value.Trim();
            return normalized.Length == 0 ? EmptyGroupName : normalized;
        }

        /// <summary>
        /// Blank values become empty and others are trimmed, so " B " sorts as "B".
        /// </summary>
        private static string NormalizeSortValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Compares by id value rather than by reference, so two ElementId objects with the same
        /// value count as one.
        /// </summary>
        private static bool ContainsElementId(IEnumerable<ElementId> source, ElementId candidate)
        {
            if (candidate == null)
            {
                return false;
            }

            long candidateKey = GetElementIdKey(candidate);
            return source?.Any(item => GetElementIdKey(item) == candidateKey) == true;
        }

        /// <summary>
        /// Joins the title and the path with a bar, so two documents with the same title but
        /// different paths get separate cache entries.
        /// </summary>
        private static string BuildDocumentKey(Document document)
        {
            string path = document?.PathName ?? string.Empty;
            return (document?.Title ?? string.Empty) + "|" + path;
        }

        /// <summary>
        /// Each entry is the id value, name and version token joined by colons, and the entries are
        /// joined by semicolons. A schedule with id 5 named S gives "5:S:" followed by its token.
        /// Renaming a schedule or changing its token changes the signature and forces a rebuild.
        /// </summary>
        private static string BuildScheduleSignature(IEnumerable<ViewSchedule> schedules)
        {
            return string.Join(
                ";",
                schedules.Select(schedule => $"{GetElementIdKey(schedule.Id)}:{schedule.Name ?? string.Empty}:{GetScheduleVersionToken(schedule)}"));
        }

        /// <summary>
        /// Uses a VersionGuid property read by reflection when one is available. Otherwise it uses
        /// the schedule's UniqueId, which stays the same for a given element, so in that case only
        /// changes to ids, names or the set of schedules are detected.
        /// </summary>
        private static string GetScheduleVersionToken(ViewSchedule schedule)
        {
            if (schedule == null)
            {
                return string.Empty;
            }

            try
            {
                PropertyInfo versionProperty = typeof(Element).GetProperty(
                    "VersionGuid",
                    BindingFlags.Public | BindingFlags.Instance);

                object versionGuid = versionProperty?.GetValue(schedule);
                if (versionGuid != null)
                {
                    return versionGuid.ToString();
                }
            }
            catch
            {
            }

            return schedule.UniqueId ?? string.Empty;
        }

        /// <summary>
        /// Maps a null id to -1 so that it can still serve as a grouping and comparison key.
        /// </summary>
        private static long GetElementIdKey(ElementId id)
        {
            return id == null ? -1L : id.Value;
        }

        /// <summary>
        /// Pairs a snapshot with the signature it was built from; nulls become an empty signature
        /// and the empty snapshot.
        /// </summary>
        private sealed class CachedBrowserData
        {
            public CachedBrowserData(string scheduleSignature, BrowserOrganizationSnapshot snapshot)
            {
                ScheduleSignature = scheduleSignature ?? string.Empty;
                Snapshot = snapshot ?? BrowserOrganizationSnapshot.Empty;
            }

            public string ScheduleSignature { get; }
            public BrowserOrganizationSnapshot Snapshot { get; }
        }

        /// <summary>
        /// One grouping level. Order is its position among the definitions and feeds the fallback
        /// display name.
        /// </summary>
        private sealed class BrowserGroupDefinition
        {
            public BrowserGroupDefinition(string parameterName, ElementId parameterId, int order)
            {
                ParameterName = parameterName ?? string.Empty;
                ParameterId = parameterId ?? ElementId.InvalidElementId;
                Order = order;
            }

            public string ParameterName { get; }
            public ElementId ParameterId { get; }
            public int Order { get; }
            /// <summary>
            /// Returns the parameter name when it is set; otherwise a numbered label built from
            /// Order + 1, so order 0 shows as 1.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(ParameterName))
                    {
                        return ParameterName;
                    }

                    return $"Skupina {Order + 1}";
                }
            }
        }

        /// <summary>
        /// One browser filter reduced to text. Nulls become empty strings and the invalid id, so
        /// later code can skip null checks.
        /// </summary>
        private sealed class BrowserFilterDefinition
        {
            public BrowserFilterDefinition(string parameterName, ElementId parameterId, string filterTypeName, string expectedValue)
            {
                ParameterName = parameterName ?? string.Empty;
                ParameterId = parameterId ?? ElementId.InvalidElementId;
                FilterTypeName = filterTypeName ?? string.Empty;
                ExpectedValue = expectedValue ?? string.Empty;
            }

            public string ParameterName { get; }
            public ElementId ParameterId { get; }
            public string FilterTypeName { get; }
            public string ExpectedValue { get; }
        }
    }
}
