/*
 * Reads just the item rows of a schedule by working on a throwaway copy inside a Revit
 * transaction. BuildDataOnlyRows duplicates the schedule and uses StripNonDataRows to turn off its
 * title, headers, totals, footers, blank lines and per-group headers and footers. It then reads
 * the body rows with the injected ScheduleVisibleTableReader and rolls the transaction back, so
 * the copy and every change vanish from the document. Flags are set by property name through
 * reflection: a name the definition or field type does not expose is skipped quietly, and a failed
 * set only logs a warning.
 */
#nullable disable
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Flow.FormattedExport
{
    public sealed class ScheduleDataOnlyTableBuilder
    {
        private readonly ScheduleVisibleTableReader _tableReader;

        public ScheduleDataOnlyTableBuilder(ScheduleVisibleTableReader tableReader)
        {
            _tableReader = tableReader ?? throw new ArgumentNullException(nameof(tableReader));
        }

        public List<IReadOnlyList<string>> BuildDataOnlyRows(ViewSchedule originalSchedule)
        {
            if (originalSchedule == null) throw new ArgumentNullException(nameof(originalSchedule));

            Document doc = originalSchedule.Document;
            if (doc == null) throw new InvalidOperationException("Schedule document is not available.");

            // The read must happen before the rollback, since rolling back removes the duplicate.
            using (Transaction tx = new Transaction(doc, "Flow formatted export temporary schedule"))
            {
                tx.Start();
                try
                {
                    // The copy keeps the schedule's fields, sorting and grouping, so its body rows
                    // line up with the original's item rows.
                    ElementId dupId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    ViewSchedule temp = doc.GetElement(dupId) as ViewSchedule;
                    if (temp == null) throw new InvalidOperationException("Temporary schedule copy could not be created.");

                    StripNonDataRows(temp);
                    List<IReadOnlyList<string>> dataRows = _tableReader.ReadBodyRows(temp);
                    // Rolling back instead of committing leaves the document as it was; the rows
                    // already read are plain strings and outlive the copy.
                    tx.RollBack();
                    return dataRows;
                }
                catch
                {
                    // On failure the transaction is rolled back only if it is still started, then
                    // the original exception is rethrown to the caller.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    throw;
                }
            }
        }

        private static void StripNonDataRows(ViewSchedule schedule)
        {
            if (schedule == null || schedule.Definition == null)
                return;

            ScheduleDefinition definition = schedule.Definition;

            SetBooleanProperty(definition, "ShowTitle", false);
            SetBooleanProperty(definition, "ShowHeaders", false);
            SetBooleanProperty(definition, "ShowGrandTotal", false);
            SetBooleanProperty(definition, "ShowGrandTotalCount", false);
            SetBooleanProperty(definition, "ShowGrandTotalTitle", false);
            SetBooleanProperty(definition, "ShowBlankLine", false);
            SetBooleanProperty(definition, "ShowDividers", false);
            SetBooleanProperty(definition, "ShowDividerLine", false);
            SetBooleanProperty(definition, "ShowGridLines", false);
            SetBooleanProperty(definition, "ShowFooter", false);
            SetBooleanProperty(definition, "ShowFooterCount", false);
            SetBooleanProperty(definition, "ShowFooterTitle", false);

            // Group headers, footers and blank lines are set per sort/group field, so they are
            // switched off on each field as well.
            int sortGroupCount = definition.GetSortGroupFieldCount();
            for (int i = 0; i < sortGroupCount; i++)
            {
                ScheduleSortGroupField field = definition.GetSortGroupField(i);
                SetBooleanProperty(field, "ShowHeader", false);
                SetBooleanProperty(field, "ShowFooter", false);
                SetBooleanProperty(field, "ShowFooterCount", false);
                SetBooleanProperty(field, "ShowFooterTitle", false);
                SetBooleanProperty(field, "ShowBlankLine", false);

                try
                {
                    // The changed field object is written back at the same index. A failure here
                    // is logged and the loop moves on to the next field.
                    definition.SetSortGroupField(i, field);
                }
                catch (Exception ex)
                {
                    ArcLogger.Warn($"Formatted export: failed to apply sort/group field flags at index {i}: {ex.Message}");
                }
            }
        }

        private static void SetBooleanProperty(object target, string propertyName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return;

            // Only a public, writable instance property of type bool is set; any other case
            // returns with nothing changed.
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.PropertyType != typeof(bool))
                return;

            try
            {
                property.SetValue(target, value, null);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Formatted export: could not set property '{propertyName}' on '{target.GetType().Name}': {ex.Message}");
            }
        }
    }
}
