/*
 * Contract for filling a row list from an itemized schedule and returning identity resolution
 * statistics.
 */
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public interface IItemizedSnapshotBuilder
    {
        DLVRIdentityResolutionStats BuildSnapshotRows(ViewSchedule schedule, IList<DLVRExportSnapshotRow> rows);
    }
}
