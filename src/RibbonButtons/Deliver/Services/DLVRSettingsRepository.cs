/*
 * Holds one project storage and one schedule storage instance and forwards each load or save call
 * to the matching one. TryResetAllDeliverData deletes project settings and clears schedule
 * settings inside a single transaction. If project deletion reports an error, it rolls back and
 * returns false; otherwise it commits.
 */
using System;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal sealed class DLVRSettingsRepository
    {
        /// <summary>
        /// Returns false with a message on a null document, a reported project-deletion failure, or
        /// any exception. Disposing the transaction rolls back if Commit was not reached.
        /// </summary>
        public bool TryResetAllDeliverData(
            Document document,
            out string error)
        {
            error = string.Empty;

            if (document == null)
            {
                error = "Document is null.";
                return false;
            }

            try
            {
                using (var transaction = new Transaction(
                           document,
                           DLVRTransactionNames.ResetProjectData()))
                {
                    transaction.Start();

                    if (!_projectStorage.TryDeleteWithoutTransaction(
                            document, out var projectError))
                    {
                        error = "Project settings: " + projectError;
                        // The rollback happens before returning so the transaction is not disposed
                        // while still open.
                        transaction.RollBack();
                        return false;
                    }

                    // Schedule clearing logs its own errors and never reports them here, so the
                    // commit proceeds even if clearing failed partway.
                    _scheduleStorage.TryClearAllWithoutTransaction(document);
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DLVRLogService.Error("[Deliver][Storage] TryResetAllDeliverData failed.", ex);
                return false;
            }
        }
        /// <summary>
        /// Initializers run at construction, before any method call, even though the fields are
        /// declared after the method.
        /// </summary>
        private readonly DLVRProjectSettingsStorage _projectStorage =
            new DLVRProjectSettingsStorage();

        private readonly DLVRScheduleSettingsStorage _scheduleStorage =
            new DLVRScheduleSettingsStorage();

        public bool TryLoadProjectSettings(
            Document document,
            out DLVRProjectSettings settings,
            out string error)
        {
            return _projectStorage.TryLoad(document, out settings, out error);
        }

        public bool TryLoadProjectSettings(
            Document document,
            out DLVRProjectSettings settings,
            out string error,
            out bool hasPersistedSettings)
        {
            return _projectStorage.TryLoad(
                document,
                out settings,
                out error,
                out hasPersistedSettings);
        }

        public bool TrySaveProjectSettings(
            Document document,
            DLVRProjectSettings settings,
            out string error)
        {
            return _projectStorage.TrySave(document, settings, out error);
        }

        public bool TryLoadScheduleSettings(
            ViewSchedule schedule,
            out DLVRScheduleSettings settings,
            out string error)
        {
            return _scheduleStorage.TryLoad(schedule, out settings, out error);
        }

        public bool TrySaveScheduleSettings(
            Document document,
            ViewSchedule schedule,
            DLVRScheduleSettings settings,
            out string error)
        {
            return _scheduleStorage.TrySave(document, schedule, settings, out error);
        }

        /// <summary>
        /// For callers that batch this write with other changes in their own open transaction.
        /// </summary>
        public void SaveProjectWithoutTransaction(
            Document document,
            DLVRProjectSettings settings)
        {
            _projectStorage.SaveWithoutTransaction(document, settings);
        }

        public void SaveScheduleWithoutTransaction(
            ViewSchedule schedule,
            DLVRScheduleSettings settings)
        {
            _scheduleStorage.SaveWithoutTransaction(schedule, settings);
        }
    }
}
