/*
 * Holds the output of a row-role classification: the schedule data groups found and free-text
 * debug lines, both starting as empty lists rather than null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed class DLVRScheduleRowRoleClassificationResult
    {
        public List<ScheduleDataGroup> DataGroups { get; set; } = new List<ScheduleDataGroup>();
        public List<string> DebugLines { get; set; } = new List<string>();
    }


}
