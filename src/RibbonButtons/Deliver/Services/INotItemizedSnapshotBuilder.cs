/*
 * Same contract as the itemized builder, for schedules that are not itemized: it fills rows and
 * returns identity statistics.
 */
using System.Collections.Generic;
using AlnoRex.RibbonButtons.Deliver.Models;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public interface INotItemizedSnapshotBuilder
    {
        DLVRIdentityResolutionStats BuildSnapshotRows(ViewSchedule schedule, IList<DLVRExportSnapshotRow> rows);
    }
}
