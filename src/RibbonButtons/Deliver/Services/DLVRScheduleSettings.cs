using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Stored per ViewSchedule element via Extensible Storage.
    /// Carries print-level settings that belong to a schedule, not to a sheet.
    /// </summary>
    public sealed class DLVRScheduleSettings
    {
        /// <summary>Schema data version — always 1 for this class.</summary>
        public int DataVersion { get; set; } = 1;
        /// <summary>UniqueId of the ViewSchedule element.</summary>
        public string ScheduleUniqueId { get; set; } = string.Empty;

        /// <summary>Selected paper format name, e.g. "A1", "A0", "Tabloid". Empty = inherit project default.</summary>
        public string SelectedPaperFormat { get; set; } = string.Empty;

        /// <summary>
        /// Portrait or landscape orientation for the schedule sheet.
        /// </summary>
        public DLVROrientation Orientation { get; set; }

        /// <summary>
        /// When true, the schedule docks Drawing Format and exposes Compare tools.
        /// null = inherit project default.
        /// </summary>
        public bool? CompareModeEnabled { get; set; }

        /// <summary>
        /// User's semantic intent for comparing this schedule against another revision.
        /// Stored here because comparison intent is schedule-specific, not project-wide.
        /// null = inherit project default.
        /// </summary>
        public DLVRComparisonIntent? SelectedComparisonIntent { get; set; }

        /// <summary>UTC ISO-8601 timestamp of last save, e.g. "2026-04-25T10:30:00Z"</summary>
        public string UpdatedAtUtc { get; set; } = string.Empty;
    }
}
