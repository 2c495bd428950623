/*
 * Contract for pairing itemized schedule rows with resolved elements. It uses the schedule's
 * classification, the row and element signatures, the comparable fields and the pairing options,
 * and returns one pairing result.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal interface IItemizedScheduleRowElementPairingService
    {
        ItemizedPairingResult PairRowsToElements(
            ViewSchedule schedule,
            ScheduleClassificationResult classification,
            IReadOnlyList<TempRowComparableSignature> tempDataRows,
            IReadOnlyList<ElementComparableSignature> resolvedElements,
            IReadOnlyList<ScheduleComparableField> comparableFields,
            ItemizedPairingOptions options);
    }
}
