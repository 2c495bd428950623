/*
 * Resets a Revit document's stored Deliver data in a fixed order: it deletes all snapshots first,
 * then resets the project settings, and it invalidates that document's formatted export settings
 * session cache only when both steps succeed. The first failure stops the sequence, is logged, and
 * is returned through the out parameter with a prefix naming the failed step.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Deletes all stored snapshots and resets the stored project settings of a document.
    /// </summary>
    internal sealed class DLVRProjectResetService
    {
        private readonly DLVRSnapshotStorageService _snapshotService = new DLVRSnapshotStorageService();
        private readonly DeliverProjectSettingsService _settingsService = new DeliverProjectSettingsService();

        public bool TryResetProject(Document document, out string error)
        {
            error = string.Empty;
            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            DLVRLogService.Info($"[Deliver][Reset] Starting project data reset for '{document.Title}'.");

            // If snapshot deletion fails, the method returns before touching settings, so the
            // settings stay intact when snapshots could not be removed.
            if (!_snapshotService.TryDeleteAllSnapshots(document, out string snapErr))
            {
                error = "Snapshot deletion failed: " + snapErr;
                DLVRLogService.Error("[Deliver][Reset] " + error, null);
                return false;
            }

            if (!_settingsService.TryResetAllData(document, out string settingsErr))
            {
                error = "Settings deletion failed: " + settingsErr;
                DLVRLogService.Error("[Deliver][Reset] " + error, null);
                return false;
            }

            DeliverFormattedExportSettingsStore.InvalidateSessionCache(document);
            DLVRLogService.Info($"[Deliver][Reset] Project data reset completed for '{document.Title}'.");
            return true;
        }
    }
}
