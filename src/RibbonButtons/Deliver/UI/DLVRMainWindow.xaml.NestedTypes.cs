using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.Tables;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRMainWindow : Window
    {
        /// <summary>
        /// Collects, per schedule, the snapshot request, the chosen snapshot, the comparison result
        /// and the worksheet name used for comparing against saved snapshots.
        /// </summary>
        private sealed class PendingCompareContext
        {
            public DLVRSnapshotManagerRequest Request { get; set; }
            public string SnapshotId { get; set; }
            public DLVRComparisonResult Result { get; set; }
            public string WorksheetName { get; set; }
        }

        /// <summary>
        /// Collects what an export needs: the schedule ids, mode, locale, snapshot requests and
        /// compare contexts. The collections start empty rather than null.
        /// </summary>
        private sealed class PendingExportContext
        {
            public IReadOnlyList<ElementId> ScheduleIds { get; set; } = System.Array.Empty<ElementId>();
            public FormattedExportMode Mode { get; set; }
            public FlowLocale Locale { get; set; }
            public List<DLVRSnapshotManagerRequest> SnapshotRequests { get; set; } = new List<DLVRSnapshotManagerRequest>();
            /// <summary>
            /// Keyed by the schedule's long key, the same key used for the checked and compare-mode
            /// lookups.
            /// </summary>
            public Dictionary<long, PendingCompareContext> CompareContextsByScheduleKey { get; set; }
                = new Dictionary<long, PendingCompareContext>();
        }

        internal sealed class SnapshotSaveAfterExportRow
        {
            public DLVRSnapshotManagerRequest Request { get; set; }
            public string ScheduleName { get; set; } = string.Empty;
            public string SnapshotName { get; set; } = string.Empty;
            /// <summary>
            /// Rows start selected, so a snapshot is saved for each row unless the user clears it.
            /// </summary>
            public bool IsSelected { get; set; } = true;
        }

        private sealed class CompareSnapshotSelectionRow
        {
            public string ScheduleName { get; set; } = string.Empty;
            public DLVRScheduleSelectionItem ScheduleItem { get; set; }
            public List<SnapshotSelectionItem> Snapshots { get; set; } = new List<SnapshotSelectionItem>();
            public SnapshotSelectionItem SelectedSnapshot { get; set; }
            public string Warning { get; set; } = string.Empty;
            public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
        }

        private sealed class SnapshotSelectionItem
        {
            public string SnapshotId { get; set; } = string.Empty;
            public string SnapshotName { get; set; } = string.Empty;
            public string DisplayText { get; set; } = string.Empty;
            public string TooltipText { get; set; } = string.Empty;
            public DateTime? CreatedAt { get; set; }
        }

        private sealed class DLVROrientationOption
        {
            public DLVROrientation Value { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// One list row, either a group header or a schedule, that raises change notifications for
        /// the bindable selection state.
        /// </summary>
        private sealed class DLVRScheduleSelectionItem : INotifyPropertyChanged
        {
            private bool _isChecked;
            private bool _isCompareModeChecked;
            private bool _isActiveSchedule;
            private string _selectedPrintFormat;
            private DLVROrientationOption _selectedOrientationOption;

            public DLVRScheduleSelectionItem(
                string name,
                long? scheduleKey,
                ViewSchedule schedule,
                bool isChecked,
                bool isGroupHeader,
                int indentLevel,
                string groupKey,
                bool isGroupExpanded,
                IReadOnlyList<string> availableFormats,
                IReadOnlyList<DLVROrientationOption> orientationOptions,
                string selectedFormat,
                DLVROrientation? selectedOrientation,
                DLVRLocalization loc,
                DLVRComparisonEligibility eligibility = null,
                bool isCompareModeChecked = false,
                int snapshotCount = 0,
                bool isActive = false)
            {
                Name = name;
                ScheduleKey = scheduleKey;
                Schedule = schedule;
                _isChecked = isChecked;
                IsGroupHeader = isGroupHeader;
                IndentLevel = indentLevel;
                GroupKey = groupKey ?? string.Empty;
                IsExpanded = isGroupExpanded;
                // Null format or orientation lists become empty arrays, so the resolvers and
                // bindings below never see null.
                PrintFormats = availableFormats ?? System.Array.Empty<string>();
                OrientationOptions = orientationOptions ?? System.Array.Empty<DLVROrientationOption>();
                // The initial format and orientation are resolved against the lists, so a stored
                // preference that is no longer offered falls back to the first entry.
                _selectedPrintFormat = ResolveInitialPrintFormat(PrintFormats, selectedFormat);
                _selectedOrientationOption = ResolveInitialOrientation(OrientationOptions, selectedOrientation);
                CompareModeLabel = loc?.T("DLVR_CompareMode", "Compare") ?? "Compare";
                SavedSnapshotsButtonText = loc?.T("DLVR_SavedSnapshots", "Saved snapshots") ?? "Saved snapshots";
                // Without eligibility data a row counts as export-only.
                CompareStatus = eligibility?.Status ?? DLVRCompareStatus.ExportOnly;
                // Negative counts are clamped to zero, so compare mode stays disabled unless at
                // least one snapshot exists.
                SnapshotCount = Math.Max(0, snapshotCount);
                SnapshotCountDisplay = string.Format(
                    loc?.T("DLVR_SnapshotCount", "Snapshots: {0}") ?? "Snapshots: {0}",
                    SnapshotCount);
                // An eligibility warning key takes priority over the generic status text; its
                // message is passed as the fallback, or an empty string when none is given.
                CompareTooltip = string.IsNullOrWhiteSpace(eligibility?.WarningKey)
                    ? LocalizeStatus(loc, CompareStatus)
                    : loc?.T(eligibility.WarningKey, eligibility.WarningMessage ?? string.Empty);
                FormattedExportOnlyTooltip = loc?.T(
                    "DLVR_FormattedExportExportOnly",
                    "Formatted export is export-only") ?? "Formatted export is export-only";
                _isCompareModeChecked = isCompareModeChecked;
                _isActiveSchedule = isActive;
            }

            public string Name { get; }
            public long? ScheduleKey { get; }
            public ViewSchedule Schedule { get; }
            public bool IsGroupHeader { get; }
            public bool IsActiveSchedule
            {
                get => _isActiveSchedule;
                set
                {
                    if (_isActiveSchedule == value)
                        return;

                    _isActiveSchedule = value;
                    OnPropertyChanged(nameof(IsActiveSchedule));
                }
            }
            public string GroupKey { get; }
            public bool IsExpanded { get; }
            /// <summary>
            /// Only rows that have a schedule and are not headers show the schedule controls and
            /// take part in selection.
            /// </summary>
            public bool IsSchedule => !IsGroupHeader && Schedule != null;
            public bool IsHitTestTarget => IsSchedule || IsGroupHeader;
            public int IndentLevel { get; }
            /// <summary>
            /// Each indent level moves the row 18 units to the right; level 2 gives a left margin
            /// of 36.
            /// </summary>
            public Thickness IndentMargin => new Thickness(IndentLevel * 18, 0, 0, 0);
            public string GroupGlyph
            {
                get
                {
                    if (!IsGroupHeader)
                        return string.Empty;

                    return IsExpanded ? "-" : "+";
                }
            }
            public Visibility ScheduleControlVisibility =>
                IsSchedule
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            public IReadOnlyList<string> PrintFormats { get; }
            public IReadOnlyList<DLVROrientationOption> OrientationOptions { get; }
            public string CompareModeLabel { get; }
            public string SavedSnapshotsButtonText { get; }
            public DLVRCompareStatus CompareStatus { get; }
            public int SnapshotCount { get; }
            public string SnapshotCountDisplay { get; }
            public string CompareTooltip { get; }
            public string FormattedExportOnlyTooltip { get; }
            /// <summary>
            /// IsFormattedExportMode is always false here, so compare mode depends only on having
            /// at least one snapshot.
            /// </summary>
            public bool IsCompareModeEnabled => !IsFormattedExportMode && SnapshotCount > 0;
            public bool IsFormattedExportMode => false;
            /// <summary>
            /// A row that cannot be compared shows the export-only tooltip instead of its compare
            /// status.
            /// </summary>
            public string CompareCheckToolTip
            {
                get
                {
                    if (!IsCompareModeEnabled)
                        return FormattedExportOnlyTooltip;

                    return CompareTooltip;
                }
            }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Group headers ignore check changes, so a header stays at the value it was
                    // built with.
                    if (IsGroupHeader || _isChecked == value)
                        return;

                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }

            /// <summary>
            /// A format change re-raises the compare flags, the tooltip and SnapshotManagerRequest,
            /// because bindings read them as values derived from the format.
            /// </summary>
            public string SelectedPrintFormat
            {
                get => _selectedPrintFormat;
                set
                {
                    if (_selectedPrintFormat == value)
                        return;

                    _selectedPrintFormat = value;
                    OnPropertyChanged(nameof(SelectedPrintFormat));
                    OnPropertyChanged(nameof(CompareCheckToolTip));
                    OnPropertyChanged(nameof(IsCompareModeEnabled));
                    OnPropertyChanged(nameof(SnapshotManagerRequest));
                }
            }

            public DLVROrientationOption SelectedOrientationOption
            {
                get => _selectedOrientationOption;
                set
                {
                    // Equality is by reference: options are shared instances from
                    // OrientationOptions, so an equal but separate instance still counts as a
                    // change.
                    if (ReferenceEquals(_selectedOrientationOption, value))
                        return;

                    _selectedOrientationOption = value;
                    OnPropertyChanged(nameof(SelectedOrientationOption));
                    OnPropertyChanged(nameof(SnapshotManagerRequest));
                }
            }

            public bool IsCompareModeChecked
            {
                get => _isCompareModeChecked;
                set
                {
                    if (_isCompareModeChecked == value)
                        return;

                    _isCompareModeChecked = value;
                    OnPropertyChanged(nameof(IsCompareModeChecked));
                }
            }

            /// <summary>
            /// A new request is built on every read, so callers get the current format and
            /// orientation instead of a cached copy. With no schedule the id is InvalidElementId,
            /// and with no orientation it defaults to Portrait.
            /// </summary>
            public DLVRSnapshotManagerRequest SnapshotManagerRequest => new DLVRSnapshotManagerRequest
            {
                ScheduleId = Schedule?.Id ?? ElementId.InvalidElementId,
                ScheduleUniqueId = Schedule?.UniqueId,
                ScheduleName = Name,
                PrintFormat = SelectedPrintFormat,
                Orientation = SelectedOrientationOption?.Value ?? DLVROrientation.Portrait
            };

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private static string LocalizeStatus(DLVRLocalization loc, DLVRCompareStatus status)
            {
                switch (status)
                {
                    case DLVRCompareStatus.Comparable:
                        return loc?.T("DLVR_CompareStatus_Comparable", "Comparable") ?? "Comparable";
                    case DLVRCompareStatus.NoSnapshot:
                        return loc?.T("DLVR_CompareStatus_NoSnapshot", "No previous snapshot") ?? "No previous snapshot";
                    case DLVRCompareStatus.Broken:
                        return loc?.T("DLVR_CompareStatus_Broken", "Broken / structure changed") ?? "Broken / structure changed";
                    default:
                        return loc?.T("DLVR_CompareStatus_ExportOnly", "Export only") ?? "Export only";
                }
            }

            /// <summary>
            /// With no formats to choose from, a trimmed preference is used as is, or "A4" when it
            /// is blank. Otherwise a case-insensitive match returns the list's own spelling, so "
            /// a3 " becomes "A3" when "A3" is listed.
            /// </summary>
            private static string ResolveInitialPrintFormat(IReadOnlyList<string> formats, string preferred)
            {
                if (formats == null || formats.Count == 0)
                    return string.IsNullOrWhiteSpace(preferred) ? "A4" : preferred.Trim();

                if (!string.IsNullOrWhiteSpace(preferred))
                {
                    string match = formats.FirstOrDefault(item =>
                        string.Equals(item, preferred.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(match))
                        return match;
                }

                // An unmatched or blank preference falls back to the first listed format.
                return formats.FirstOrDefault() ?? "A4";
            }

            private static DLVROrientationOption ResolveInitialOrientation(
                IReadOnlyList<DLVROrientationOption> options,
                DLVROrientation? preferred)
            {
                // With no options the selection is null, and requests then default to Portrait.
                if (options == null || options.Count == 0)
                    return null;

                if (preferred.HasValue)
                {
                    // Null entries are skipped while matching; if nothing matches, the first entry
                    // is used even when that entry is null.
                    var match = options.FirstOrDefault(item => item != null && item.Value == preferred.Value);
                    if (match != null)
                        return match;
                }

                return options.FirstOrDefault();
            }
        }

        internal sealed class DLVRSnapshotManagerRequest
        {
            public ElementId ScheduleId { get; set; }
            public string ScheduleUniqueId { get; set; }
            public string ScheduleName { get; set; }
            public string PrintFormat { get; set; }
            public DLVROrientation Orientation { get; set; }
            /// <summary>
            /// The profile id is derived on each read from the unique id, format and orientation,
            /// so changing any of them gives a different profile.
            /// </summary>
            public string ExportProfileId => DLVRExportProfileId.Build(ScheduleUniqueId, PrintFormat, Orientation);
        }
    }
}
