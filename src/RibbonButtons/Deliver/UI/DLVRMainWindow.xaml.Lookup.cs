/*
 * Drives the Deliver window's schedule list: searching, group expansion, sort mode and checkbox
 * state. Search text is split into tokens and matched against the cached `_visibleSchedules`. In
 * browser-organization mode a schedule also matches on its browser group names, which
 * `RefreshBrowserSnapshotCache` stores per schedule key. Checked and compare flags live in
 * `_checkedSchedules` and `_compareModeBySchedule`, keyed by element id, apart from the row items.
 * When the clicked row is part of a multi-row selection, every selected schedule row changes with
 * it. Changing the sort mode is stored, logged and followed by a full `LoadSchedules` call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.Tables;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.UI;

public partial class DLVRMainWindow
{
    /// <summary>
    /// First in-memory stage: filters the already loaded and cached Deliver schedule universe.
    /// </summary>
    private List<ViewSchedule> FilterVisibleSchedulesInMemory(string query)
    {
        // With no tokens, a new list holding every visible schedule is returned, so callers can
        // change the result without touching the cache.
        var tokens = TokenizedSearchMatcher.Tokenize(query);
        if (tokens.Count == 0)
            return _visibleSchedules.ToList();

        // Group names are searched only when the browser mode is chosen and the last snapshot
        // reported itself available. In every other case only the schedule name is tested.
        if (_currentSortMode == ScheduleSortMode.BrowserOrganization &&
            _browserOrganizationAvailable)
        {
            return _visibleSchedules
                .Where(schedule => TokenizedSearchMatcher.MatchesAllTokens(
                    tokens,
                    EnumerateCachedSearchValues(schedule)))
                .ToList();
        }

        return _visibleSchedules
            .Where(schedule => TokenizedSearchMatcher.MatchesAllTokens(
                tokens,
                new[] { schedule?.Name }))
            .ToList();
    }

    /// <summary>
    /// Lazily yields the schedule name first, then each group path segment, skipping blank values.
    /// A null schedule yields nothing.
    /// </summary>
    private IEnumerable<string> EnumerateCachedSearchValues(ViewSchedule schedule)
    {
        if (schedule == null)
            yield break;

        if (!string.IsNullOrWhiteSpace(schedule.Name))
            yield return schedule.Name!;

        // A schedule with no snapshot entry contributes only its name, so it can still be found by
        // name in browser mode.
        if (_browserItemsByScheduleKey.TryGetValue(
                GetElementIdKey(schedule.Id),
                out var browserItem))
        {
            if (browserItem?.GroupPath != null)
            {
                foreach (var groupName in browserItem.GroupPath)
                {
                    if (!string.IsNullOrWhiteSpace(groupName))
                        yield return groupName;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the per-schedule browser lookup from `_scheduleGroupingService`.
    /// </summary>
    private void RefreshBrowserSnapshotCache()
    {
        // The cache and the availability flag are reset before any early return, so an empty list
        // leaves browser search off instead of keeping stale groups.
        _browserItemsByScheduleKey.Clear();
        _browserOrganizationAvailable = false;

        if (_visibleSchedules == null || _visibleSchedules.Count == 0)
            return;

        var snapshot = _scheduleGroupingService.GetSnapshot(
            _document,
            _visibleSchedules);
        _browserOrganizationAvailable = snapshot.IsAvailable;

        // Null items and items without a schedule are skipped. When two items share a key, the
        // first one is kept.
        foreach (var browserItem in snapshot.Items.Where(item => item?.Schedule != null))
        {
            var key = GetElementIdKey(browserItem.Schedule!.Id);
            if (!_browserItemsByScheduleKey.ContainsKey(key))
                _browserItemsByScheduleKey[key] = browserItem;
        }
    }

    /// <summary>
    /// Groups count as expanded by default. A blank key or a key never toggled returns true, and
    /// only a stored false collapses a group.
    /// </summary>
    private bool IsGroupExpanded(string? groupKey)
    {
        return string.IsNullOrWhiteSpace(groupKey) ||
            !_groupExpandedState.TryGetValue(groupKey, out var isExpanded) ||
            isExpanded;
    }

    private void ToggleGroupExpanded(DLVRScheduleSelectionItem? item)
    {
        if (item == null || !item.IsGroupHeader || string.IsNullOrWhiteSpace(item.GroupKey))
            return;

        // Toggling starts from the effective state, so the first click on an unseen group stores
        // false (collapsed). The filter is then reapplied to rebuild the rows.
        _groupExpandedState[item.GroupKey!] = !IsGroupExpanded(item.GroupKey);
        ApplyScheduleFilter();
    }

    private void UpdateSortModeToggle()
    {
        if (SortModeToggleButton == null || _scheduleSortService == null)
            return;

        // Availability is checked against the full `_viewSchedules` set, not the filtered visible
        // list.
        var canUseBrowser = _scheduleSortService.CanUseBrowserOrganization(
            _document,
            _viewSchedules);

        var isBrowserOrganization = _currentSortMode == ScheduleSortMode.BrowserOrganization &&
            canUseBrowser;

        // When browser organization is unavailable, the stored mode itself is reset to
        // alphabetical, not just the button display.
        if (!canUseBrowser)
        {
            _currentSortMode = ScheduleSortMode.Alphabetical;
            isBrowserOrganization = false;
        }

        SortModeToggleButton.IsChecked = isBrowserOrganization;
        SortModeToggleButton.IsEnabled = canUseBrowser;
        SortModeToggleButton.Content = isBrowserOrganization
            ? _loc.T("feature.sort.browser_short", "Revit")
            : _loc.T("feature.sort.alphabetical_short", "ABC");
        SortModeToggleButton.ToolTip = isBrowserOrganization
            ? _loc.T("feature.sort.browser_tooltip", "By Revit settings")
            : _loc.T("feature.sort.alphabetical_tooltip", "ABC");
    }

    private void SortModeToggleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // `IsChecked` already holds the toggled value here. Browser mode is kept only if the
        // service still allows it, otherwise alphabetical is stored.
        var wantsBrowserOrganization = SortModeToggleButton.IsChecked == true;
        _currentSortMode = wantsBrowserOrganization &&
            _scheduleSortService.CanUseBrowserOrganization(_document, _viewSchedules)
                ? ScheduleSortMode.BrowserOrganization
                : ScheduleSortMode.Alphabetical;

        // The mode is stored and logged before the button is refreshed and the list is reloaded,
        // keeping the current active-schedule filter.
        PersistDefaultGroupingSetting(_currentSortMode);
        DLVRLogService.Info($"Default grouping changed to '{_currentSortMode}'.");
        UpdateSortModeToggle();
        LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyScheduleFilter();
    }

    private void ActiveSchedule_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        LoadSchedules(true);
    }

    private void ActiveSchedule_Unchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        LoadSchedules(false);
    }

    private void ReloadSchedules()
    {
        // `_viewSchedules` keeps the list fetched before the resolver's cache for this document is
        // invalidated.
        _viewSchedules = _scheduleResolver.GetSchedules(_document);
        _scheduleResolver.Invalidate(_document);
        LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
    }

    private void ReloadSchedulesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ReloadSchedules();
    }

    private void ScheduleCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only schedule rows react; group header rows and other senders are ignored.
        if (sender is not System.Windows.Controls.CheckBox checkbox ||
            checkbox.DataContext is not DLVRScheduleSelectionItem clickedItem ||
            !clickedItem.IsSchedule)
        {
            return;
        }

        var isChecked = checkbox.IsChecked == true;
        // The same target rule as compare mode: one row, or the whole selection when the clicked
        // row belongs to it.
        var targetItems = ResolveCheckboxToggleTargets(clickedItem);
        foreach (var item in targetItems)
        {
            item.IsChecked = isChecked;
            // Rows without a `ScheduleKey` change only visually, and their state is lost on the
            // next rebuild.
            if (item.ScheduleKey != null)
                _checkedSchedules[item.ScheduleKey.Value] = isChecked;
        }

        UpdateBulkActionButtonsState();
    }

    private void CompareModeCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox checkbox ||
            checkbox.DataContext is not DLVRScheduleSelectionItem clickedItem ||
            !clickedItem.IsSchedule)
        {
            return;
        }

        var isChecked = checkbox.IsChecked == true;
        var targetItems = ResolveCheckboxToggleTargets(clickedItem);
        foreach (var item in targetItems)
        {
            // Rows whose compare mode is disabled are skipped even when they are part of the
            // selection.
            if (item == null || !item.IsSchedule || !item.IsCompareModeEnabled)
                continue;

            item.IsCompareModeChecked = isChecked;
            if (item.ScheduleKey != null)
                _compareModeBySchedule[item.ScheduleKey.Value] = isChecked;
        }

        UpdateBulkActionButtonsState();
    }

    private void DeselectSchedulesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only schedules in the current visible set are cleared, so checks on schedules hidden by
        // the active filter stay. Counts are taken before clearing so the log shows the prior
        // state.
        var visibleKeys = new HashSet<long>(_visibleSchedules.Select(schedule =>
            GetElementIdKey(schedule.Id)));
        var totalCount = visibleKeys.Count;
        var previouslyCheckedCount = visibleKeys.Count(key => _checkedSchedules.TryGetValue(key, out var isChecked) && isChecked);
        var selectedRowsCount = ScheduleList.SelectedItems.Count;

        foreach (var key in visibleKeys)
        {
            _checkedSchedules[key] = false;
        }

        foreach (var item in _visibleScheduleItems.Where(item => item?.IsSchedule == true && item.ScheduleKey != null))
        {
            item.IsChecked = false;
        }

        // The row selection is cleared too, so the next checkbox click acts on a single row again.
        ScheduleList.SelectedItems.Clear();

        DLVRLogService.Info(
            $"MainUiDeselectSchedules | totalSchedules={totalCount} | previouslyChecked={previouslyCheckedCount} | clearedSelectedRows={selectedRowsCount}");
        UpdateBulkActionButtonsState();
    }

    private void DeselectCompareFlagsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Like schedule deselection, but it resets compare flags and leaves the row selection
        // alone.
        var visibleKeys = new HashSet<long>(_visibleSchedules.Select(schedule =>
            GetElementIdKey(schedule.Id)));
        var previouslyCheckedCount = visibleKeys.Count(
            key => _compareModeBySchedule.TryGetValue(key, out var isChecked) && isChecked);

        foreach (var key in visibleKeys)
        {
            _compareModeBySchedule[key] = false;
        }

        foreach (var item in _visibleScheduleItems.Where(item => item?.IsSchedule == true && item.ScheduleKey != null))
        {
            // Rows with compare mode disabled keep their item value, though their stored flag is
            // still set to false.
            if (item.IsCompareModeEnabled)
                item.IsCompareModeChecked = false;
        }

        DLVRLogService.Info(
            $"MainUiDeselectCompare | totalSchedules={visibleKeys.Count} | previouslyChecked={previouslyCheckedCount}");
        UpdateBulkActionButtonsState();
    }

    /// <summary>
    /// With 3 schedule rows selected, clicking one of their checkboxes returns all 3. Clicking a
    /// row outside the selection, or when only one row is selected, returns just that row. Header
    /// rows in the selection are dropped.
    /// </summary>
    private IReadOnlyList<DLVRScheduleSelectionItem> ResolveCheckboxToggleTargets(
        DLVRScheduleSelectionItem? clickedItem)
    {
        if (clickedItem == null)
            return Array.Empty<DLVRScheduleSelectionItem>();

        var selectedScheduleItems = ScheduleList.SelectedItems
            .OfType<DLVRScheduleSelectionItem>()
            .Where(x => x.IsSchedule)
            .ToList();

        if (selectedScheduleItems.Count > 1 && selectedScheduleItems.Any(x => ReferenceEquals(x, clickedItem)))
            return selectedScheduleItems;

        return new[] { clickedItem };
    }
}
