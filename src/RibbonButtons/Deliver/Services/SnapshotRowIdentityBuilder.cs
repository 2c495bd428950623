using System;
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Gives each data row its identity through the builder that fits the schedule: the itemized
    /// builder pairs rows with elements, the non-itemized builder gives rows a sort/group identity.
    /// </summary>
    public sealed class SnapshotRowIdentityBuilder
    {
        private readonly IItemizedSnapshotBuilder _itemized;
        private readonly INotItemizedSnapshotBuilder _notItemized;

        /// <summary>
        /// A builder that is not supplied is created with its default constructor.
        /// </summary>
        public SnapshotRowIdentityBuilder(IItemizedSnapshotBuilder itemized, INotItemizedSnapshotBuilder notItemized)
        {
            _itemized = itemized ?? new DLVRRowElementPairingService();
            _notItemized = notItemized ?? new DLVRNotItemizedTempScheduleIdentityBuilder();
        }

        /// <summary>
        /// A schedule whose definition cannot be read counts as itemized, as in
        /// DLVRSnapshotBuildService.BuildSnapshot.
        /// </summary>
        public DLVRIdentityResolutionStats BuildSnapshotRows(ViewSchedule schedule, IList<DLVRExportSnapshotRow> rows)
        {
            if (schedule == null)
            {
                return new DLVRIdentityResolutionStats();
            }

            bool isItemized = true;
            try
            {
                isItemized = schedule.Definition?.IsItemized ?? true;
            }
            catch (InvalidOperationException ex)
            {
                DLVRLogService.Warn("Deliver row identity: failed to read IsItemized, using itemized builder. " + ex.Message);
            }

            return isItemized
                ? _itemized.BuildSnapshotRows(schedule, rows)
                : _notItemized.BuildSnapshotRows(schedule, rows);
        }
    }
}
