/*
 * Shows the saved snapshots of one schedule in a grid. Every add, rename, remove and export choice
 * is handed back to the caller through the Action properties, and the window does none of that
 * work itself. The caller fills the grid with SetItems, which wraps each item in a private row
 * holding display strings. The caller also brackets long work with SetBusy: while busy, the window
 * refuses to close, the export menu items ignore clicks, and the buttons and grid are disabled.
 * Selection changes and each SetItems call refresh the buttons, so Rename and Remove are enabled
 * only while a row is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRSnapshotManagerWindow : Window
    {
        private readonly DLVRLocalization _loc;
        /// <summary>
        /// Backs the grid through ItemsSource. Each row keeps its original list item, so the
        /// selected row can be mapped back to that item.
        /// </summary>
        private readonly ObservableCollection<SnapshotListRow> _rows = new ObservableCollection<SnapshotListRow>();
        /// <summary>
        /// Set only by SetBusy. It is read by the close guard, the export menu handlers and
        /// UpdateButtons.
        /// </summary>
        private bool _isBusy;

        public DLVRSnapshotManagerWindow(
            Window owner,
            DLVRLocalization localization,
            string scheduleName,
            AlnoRexThemeMode themeMode)
        {
            InitializeComponent();
            // Cancelling Closing while busy stops every close request, including the Close
            // button's Close() call, until the caller calls SetBusy(false).
            Closing += (_, e) => { if (_isBusy) e.Cancel = true; };
            Owner = owner;
            _loc = localization;
            AlnoRexThemeService.Apply(Resources, themeMode, false);
            // The locale is passed as a lambda, so it is read when help is requested. With no
            // localization it falls back to Czech.
            ArcDialogHelpRouter.Attach(this,
                () => AlnoRexLocaleResolver.ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech),
                "deliver.snapshot.manager",
                "Deliver/SnapshotManager");

            // _loc may be null, so each label uses the localized text when it is available and the
            // English default otherwise.
            HeaderText.Text = _loc?.T("DLVR_SavedSnapshots", "Saved Snapshots") ?? "Saved Snapshots";
            TitleBarText.Text = HeaderText.Text;
            // The localized format must keep a {0} placeholder for the schedule name. A null name
            // is shown as empty.
            SubHeaderText.Text = string.Format(
                _loc?.T("DLVR_SavedSnapshots_ForSchedule", "Schedule: {0}") ??
                "Schedule: {0}",
                scheduleName ?? string.Empty);
            SnapshotNameColumn.Header = _loc?.T("DLVR_SnapshotName", "Snapshot name") ?? "Snapshot name";
            CreatedColumn.Header = _loc?.T("DLVR_Created", "Created") ?? "Created";
            AddButton.Content = _loc?.T("DLVR_AddSnapshot", "Add snapshot") ?? "Add snapshot";
            RenameButton.Content = _loc?.T("DLVR_RenameSnapshot", "Rename snapshot") ?? "Rename snapshot";
            RemoveButton.Content = _loc?.T("DLVR_RemoveSnapshot", "Remove snapshot") ?? "Remove snapshot";
            CloseButton.Content = _loc?.T("about.btn_close", "Close") ?? "Close";
            NoSnapshotsText.Text = _loc?.T("DLVR_NoSavedSnapshots", "No saved snapshots") ?? "No saved snapshots";

            // Bound once here, so later changes to _rows show up in the grid without rebinding.
            // There are no rows yet, so the refresh below shows the empty-state text and disables
            // Rename and Remove.
            SnapshotsGrid.ItemsSource = _rows;
            UpdateButtons();
            UpdateEmptyState();
        }

        public Action AddSnapshotRequested { get; set; }
        public Action<DLVRSnapshotListItem> ExportScheduleRequested { get; set; }
        public Action<DLVRSnapshotListItem> ExportSnapshotRequested { get; set; }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row comes from the button's DataContext, so a click on a button outside
            // a grid row does nothing.
            if (_isBusy || !(sender is Button button)) return;
            if (!(button.DataContext is SnapshotListRow row)) return;
            // A new two-item menu is built on each click and attached below the clicked export
            // button. Each menu item captures that row's item.
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            var exportSchedule = new MenuItem
            {
                Header = _loc.T("SavedSnapshots.ExportSchedule", "Export výkazu")
            };
            var exportSnapshot = new MenuItem
            {
                Header = _loc.T("SavedSnapshots.ExportAll", "Export snapshotu (všech dat)")
            };
            exportSchedule.Click += (_, __) =>
            {
                // The busy flag is checked again at click time because the caller may have gone
                // busy after the menu opened.
                if (_isBusy) return;
                ExportScheduleRequested?.Invoke(row.Item);
            };
            exportSnapshot.Click += (_, __) =>
            {
                if (_isBusy) return;
                ExportSnapshotRequested?.Invoke(row.Item);
            };
            menu.Items.Add(exportSchedule);
            menu.Items.Add(exportSnapshot);
            button.ContextMenu = menu;
            // Opening the menu in code makes it appear on a normal click. Handling the event stops
            // it from routing any further.
            menu.IsOpen = true;
            e.Handled = true;
        }

        public Action<DLVRSnapshotListItem> RemoveSnapshotRequested { get; set; }
        public Action<DLVRSnapshotListItem> RenameSnapshotRequested { get; set; }

        /// <summary>
        /// Null when nothing is selected, which includes an empty grid.
        /// </summary>
        public DLVRSnapshotListItem SelectedSnapshot =>
            (SnapshotsGrid.SelectedItem as SnapshotListRow)?.Item;

        /// <summary>
        /// Rename and Remove come back on after busy work only if a row is still selected. The grid
        /// and Close button are enabled and disabled only here.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            AddButton.IsEnabled = !isBusy;
            RenameButton.IsEnabled = !isBusy && SelectedSnapshot != null;
            RemoveButton.IsEnabled = !isBusy && SelectedSnapshot != null;
            SnapshotsGrid.IsEnabled = !isBusy;
            CloseButton.IsEnabled = !isBusy;
        }

        /// <summary>
        /// Replaces all rows, and a null sequence just clears the grid. A null item still gets a
        /// row, with an empty name and a time built from DateTime.MinValue.
        /// </summary>
        public void SetItems(IEnumerable<DLVRSnapshotListItem> items)
        {
            _rows.Clear();
            foreach (var item in items ?? Enumerable.Empty<DLVRSnapshotListItem>())
            {
                _rows.Add(new SnapshotListRow
                {
                    Item = item,
                    SnapshotName = item?.SnapshotName ?? string.Empty,
                    CreatedDisplay = (item?.CreatedAtUtc ?? DateTime.MinValue)
                        .ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss")
                });
            }

            // Selecting the first row enables Rename and Remove at once after a reload.
            if (_rows.Count > 0)
                SnapshotsGrid.SelectedIndex = 0;

            UpdateButtons();
            UpdateEmptyState();
        }

        /// <summary>
        /// There is no busy check here because the Add button is disabled while busy.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddSnapshotRequested?.Invoke();
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            // Rename and Remove are also disabled without a selection; this check covers a call
            // that arrives anyway.
            if (SelectedSnapshot == null)
                return;

            RenameSnapshotRequested?.Invoke(SelectedSnapshot);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSnapshot == null)
                return;

            RemoveSnapshotRequested?.Invoke(SelectedSnapshot);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void SnapshotsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Leaves the grid and Close button alone, since only SetBusy changes those.
        /// </summary>
        private void UpdateButtons()
        {
            var hasSelection = SelectedSnapshot != null;
            AddButton.IsEnabled = !_isBusy;
            RenameButton.IsEnabled = !_isBusy && hasSelection;
            RemoveButton.IsEnabled = !_isBusy && hasSelection;
        }

        /// <summary>
        /// With no rows, the grid is collapsed and the "no saved snapshots" text is shown in its
        /// place.
        /// </summary>
        private void UpdateEmptyState()
        {
            bool hasRows = _rows.Count > 0;
            SnapshotsGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            NoSnapshotsText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Pairs each list item with the display strings computed once in SetItems.
        /// </summary>
        private sealed class SnapshotListRow
        {
            public DLVRSnapshotListItem Item { get; set; }
            public string SnapshotName { get; set; }
            public string CreatedDisplay { get; set; }
        }
    }
}
