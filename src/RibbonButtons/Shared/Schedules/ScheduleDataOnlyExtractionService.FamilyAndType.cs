using AlnoRex.Utils;
using Autodesk.Revit.DB;
using System;

namespace AlnoRex.RibbonButtons.Shared.Schedules
{
    internal static partial class ScheduleDataOnlyExtractionService
    {
        /// <summary>
        /// Makes Family and Type the first visible column of the temporary copy, reusing the field
        /// when the schedule already has it. A failure is logged and the copy is read without it.
        /// </summary>
        private static void AddAndPositionFamilyAndTypeForDeliver(ViewSchedule schedule)
        {
            var definition = schedule?.Definition;
            if (definition == null) return;

            try
            {
                var fieldId = EnsureFieldByBuiltInParameters(definition, 0, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
                MoveFieldToIndex(definition, fieldId, 0);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Schedule data-only extraction: Family and Type could not be added: {ex.Message}");
            }
        }

        /// <summary>
        /// Sorts the temporary copy by Family and Type, ascending, as the only sort field, so the
        /// data rows come out in a stable order. Without a Family and Type field nothing changes.
        /// </summary>
        private static void SetDeliverFamilyAndTypeSortLikeLegacyRetriever(ViewSchedule schedule)
        {
            var definition = schedule?.Definition;
            var fieldId = FindFieldIdByBuiltInParameters(definition, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
            if (fieldId == null) return;

            try
            {
                definition.ClearSortGroupFields();
                definition.AddSortGroupField(new ScheduleSortGroupField(fieldId, ScheduleSortOrder.Ascending));
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Schedule data-only extraction: Family and Type sort could not be set: {ex.Message}");
            }
        }
    }
}
