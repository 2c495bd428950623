using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Names the export profile a snapshot was taken for: the schedule, the print format and the
    /// orientation. The same inputs always give the same text.
    /// </summary>
    public static class DLVRExportProfileId
    {
        public static string Build(string scheduleUniqueId, string printFormat, DLVROrientation orientation)
        {
            // A blank format counts as "A4", as in DLVRSnapshotBuildService.BuildSnapshot.
            var format = string.IsNullOrWhiteSpace(printFormat) ? "A4" : printFormat.Trim();
            return $"{scheduleUniqueId ?? string.Empty}|{format}|{orientation}";
        }
    }
}
