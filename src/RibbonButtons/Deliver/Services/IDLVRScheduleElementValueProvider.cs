/*
 * Contract for resolving a schedule's elements together with their values for the given comparable
 * fields, returned as a read-only list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal interface IDLVRScheduleElementValueProvider
    {
        IReadOnlyList<DLVRResolvedScheduleElement> ResolveElementsAndValues(
            Document doc,
            ViewSchedule schedule,
            IReadOnlyList<ScheduleComparableField> comparableFields);
    }
}
