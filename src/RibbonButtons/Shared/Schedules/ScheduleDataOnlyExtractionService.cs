/*
 * Produces the plain body rows of a schedule by working on a throwaway copy. Inside a transaction
 * it duplicates the schedule, reconfigures the copy and turns off title, header, total, footer and
 * separator output. It then hands the copy to a caller-supplied reader and rolls the transaction
 * back, so the document keeps none of these changes. BuildDataOnlyRows lets the caller adjust the
 * copy through an optional callback. BuildDataOnlyRowsForDeliver instead applies a fixed sequence
 * and logs field state around the strip. The field helpers find, add, unhide and reorder fields by
 * built-in parameter, and display flags are set by name through reflection.
 */
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Shared.Schedules
{
    internal static partial class ScheduleDataOnlyExtractionService
    {
        /// <summary>
        /// Returns whatever readBodyRows reads from the stripped copy, or an empty list when it
        /// returns null. Rows are read before the rollback, so the returned strings outlive the
        /// deleted copy.
        /// </summary>
        public static List<IReadOnlyList<string>> BuildDataOnlyRows(
            ViewSchedule originalSchedule,
            Func<ViewSchedule, List<IReadOnlyList<string>>> readBodyRows,
            string transactionName,
            Action<ViewSchedule> configureTemporarySchedule = null)
        {
            if (originalSchedule == null) throw new ArgumentNullException(nameof(originalSchedule));
            if (readBodyRows == null) throw new ArgumentNullException(nameof(readBodyRows));

            var document = originalSchedule.Document;
            if (document == null) throw new InvalidOperationException("Schedule document is not available.");

            // A null transactionName falls back to a fixed label. The transaction serves only as a
            // sandbox: every path through the try ends in a rollback, never a commit.
            using (var tx = new Transaction(document, transactionName ?? "Schedule data-only temporary copy"))
            {
                tx.Start();
                try
                {
                    var tempScheduleId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    var tempSchedule = document.GetElement(tempScheduleId) as ViewSchedule;
                    if (tempSchedule == null)
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    // The callback runs before stripping, so any title, header or footer it turns
                    // on is switched off again by StripNonDataRows.
                    configureTemporarySchedule?.Invoke(tempSchedule);
                    StripNonDataRows(tempSchedule);

                    var rows = readBodyRows(tempSchedule);
                    if (rows == null) rows = new List<IReadOnlyList<string>>();

                    // Rolling back removes the temporary copy and every change made to it, while
                    // the rows already read stay in memory.
                    tx.RollBack();
                    return rows;
                }
                catch
                {
                    // Rollback is attempted only while the transaction is still started, so a
                    // failure after the rollback above does not roll back twice. The original
                    // exception is then rethrown unchanged.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the same sandbox pattern as BuildDataOnlyRows, but the copy is prepared by a fixed
        /// sequence: configure, add and position family and type, set its sort, then strip. Field
        /// state is logged before and after stripping so the two log lines can be compared.
        /// </summary>
        public static List<IReadOnlyList<string>> BuildDataOnlyRowsForDeliver(
            ViewSchedule originalSchedule,
            Func<ViewSchedule, List<IReadOnlyList<string>>> readBodyRows,
            string transactionName)
        {
            if (originalSchedule == null) throw new ArgumentNullException(nameof(originalSchedule));
            if (readBodyRows == null) throw new ArgumentNullException(nameof(readBodyRows));

            var document = originalSchedule.Document;
            if (document == null) throw new InvalidOperationException("Schedule document is not available.");

            using (var tx = new Transaction(document, transactionName ?? "Schedule data-only temporary copy"))
            {
                tx.Start();
                try
                {
                    var tempScheduleId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    var tempSchedule = document.GetElement(tempScheduleId) as ViewSchedule;
                    if (tempSchedule == null)
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    // This step clears all sort/group fields, so anything the next two calls add
                    // to sorting survives only because they run after it.
                    ConfigureDeliverTempScheduleLikeLegacyRetriever(tempSchedule);
                    AddAndPositionFamilyAndTypeForDeliver(tempSchedule);
                    SetDeliverFamilyAndTypeSortLikeLegacyRetriever(tempSchedule);

                    LogDeliverTempScheduleFieldState(tempSchedule, "before-strip");
                    StripNonDataRows(tempSchedule);
                    LogDeliverTempScheduleFieldState(tempSchedule, "after-strip");

                    var rows = readBodyRows(tempSchedule);
                    if (rows == null) rows = new List<IReadOnlyList<string>>();

                    tx.RollBack();
                    return rows;
                }
                catch
                {
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Turns off each listed non-data part of the schedule output so that the body keeps only
        /// element rows, and does nothing for a null schedule or definition. Properties are set by
        /// name, so a name the running API does not expose is skipped silently.
        /// </summary>
        public static void StripNonDataRows(ViewSchedule schedule)
        {
            var definition = schedule?.Definition;
            if (definition == null) return;

            // These are ScheduleDefinition-level display options.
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

            // Sort/group fields can expose per-group headers/footers/separators.
            int sortGroupFieldCount = definition.GetSortGroupFieldCount();
            // Each sort/group field is edited and then passed back through SetSortGroupField at
            // the same index. A failure at one index is logged and the loop moves on to the next
            // one. With no sort/group fields the loop does nothing.
            for (int i = 0; i < sortGroupFieldCount; i++)
            {
                var sortGroupField = definition.GetSortGroupField(i);
                SetBooleanProperty(sortGroupField, "ShowHeader", false);
                SetBooleanProperty(sortGroupField, "ShowFooter", false);
                SetBooleanProperty(sortGroupField, "ShowFooterCount", false);
                SetBooleanProperty(sortGroupField, "ShowFooterTitle", false);
                SetBooleanProperty(sortGroupField, "ShowBlankLine", false);

                try
                {
                    definition.SetSortGroupField(i, sortGroupField);
                }
                catch (Exception ex)
                {
                    ArcLogger.Warn(
                        $"Schedule data-only extraction: failed to apply sort/group field flags at index {i}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Prepares the Deliver copy with a fixed name, itemized rows, no sort/group fields, and no
        /// grand total, headers or title. Each step has its own try, so one rejected setting does
        /// not stop the rest.
        /// </summary>
        private static void ConfigureDeliverTempScheduleLikeLegacyRetriever(ViewSchedule schedule)
        {
            var definition = schedule?.Definition;
            if (definition == null) return;

            try
            {
                schedule.Name = "__TempScheduleForDataRetrieval";
            }
            catch
            {
                // ignore name rename issues on the temp copy
            }

            try
            {
                definition.IsItemized = true;
            }
            catch
            {
                // ignore itemized toggles on the temp copy
            }

            try
            {
                definition.ClearSortGroupFields();
            }
            catch
            {
                // ignore sort-group clearing issues on the temp copy
            }

            try
            {
                definition.ShowGrandTotal = false;
            }
            catch
            {
                // ignore grand total toggles on the temp copy
            }

            try
            {
                definition.ShowHeaders = false;
            }
            catch
            {
                // ignore header toggles on the temp copy
            }

            try
            {
                definition.ShowTitle = false;
            }
            catch
            {
                // ignore title toggles on the temp copy
            }
        }

        /// <summary>
        /// Returns the id of the first field, in definition order, whose parameter matches any of
        /// the given built-in parameters. Returns null when none match or the inputs are null or
        /// empty. It never adds or changes fields.
        /// </summary>
        private static ScheduleFieldId FindFieldIdByBuiltInParameters(
            ScheduleDefinition definition,
            params BuiltInParameter[] builtIns)
        {
            if (definition == null || builtIns == null || builtIns.Length == 0)
            {
                return null;
            }

            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                var field = definition.GetField(i);
                if (field == null)
                {
                    continue;
                }

                if (builtIns.Any(bip => SameBuiltInParameter(field.ParameterId, bip)))
                {
                    return field.FieldId;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the id of a visible field for one of the given built-in parameters, trying three
        /// ways in turn. First it reuses an existing field and unhides it. Next it inserts a
        /// schedulable field at insertIndex, and last it adds an instance field by parameter id. In
        /// the last two ways the order of builtIns sets the priority, while in the first the
        /// earliest matching field in the schedule wins. Returns null when every way fails.
        /// </summary>
        private static ScheduleFieldId EnsureFieldByBuiltInParameters(
            ScheduleDefinition definition,
            int insertIndex,
            params BuiltInParameter[] builtIns)
        {
            if (definition == null || builtIns == null || builtIns.Length == 0)
            {
                return null;
            }

            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                var field = definition.GetField(i);
                if (field == null)
                {
                    continue;
                }

                if (builtIns.Any(bip => SameBuiltInParameter(field.ParameterId, bip)))
                {
                    field.IsHidden = false;
                    return field.FieldId;
                }
            }

            var schedulableFields = definition.GetSchedulableFields();
            if (schedulableFields == null || schedulableFields.Count == 0)
            {
                return null;
            }

            foreach (BuiltInParameter bip in builtIns)
            {
                // The null-conditional tolerates null entries in the schedulable list, and a
                // parameter with no schedulable match is skipped.
                SchedulableField schedulableField = schedulableFields.FirstOrDefault(f => SameBuiltInParameter(f?.ParameterId, bip));
                if (schedulableField == null)
                {
                    continue;
                }

                try
                {
                    // The index is clamped into 0..field count, so with 4 fields an insertIndex of
                    // 10 appends at 4 and -1 inserts at 0.
                    var clampedIndex = Math.Max(0, Math.Min(insertIndex, definition.GetFieldCount()));
                    var inserted = definition.InsertField(schedulableField, clampedIndex);
                    inserted.IsHidden = false;
                    return inserted.FieldId;
                }
                catch
                {
                    continue;
                }
            }

            // Last resort: add the field directly by its parameter id.
            foreach (BuiltInParameter bip in builtIns)
            {
                try
                {
                    // The built-in parameter's numeric value is used directly as the element id,
                    // the same value SameBuiltInParameter compares against.
                    var paramId = new ElementId((long)bip);
                    var added = definition.AddField(ScheduleFieldType.Instance, paramId);
                    if (added == null)
                    {
                        continue;
                    }

                    added.IsHidden = false;
                    return added.FieldId;
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches when the id's Value equals the enum's numeric value, and a null or invalid id
        /// never matches.
        /// </summary>
        private static bool SameBuiltInParameter(ElementId parameterId, BuiltInParameter builtInParameter)
        {
            return parameterId != null
                   && parameterId != ElementId.InvalidElementId
                   && parameterId.Value == (long)builtInParameter;
        }

        /// <summary>
        /// Moves one field to a new place in the display order and writes the order back. For
        /// example, with order A,B,C,D, moving D to 1 first removes D to leave A,B,C, then inserts
        /// it for A,D,B,C. The target is clamped after removal, so 9 lands at the end. An unknown
        /// id or empty order leaves the schedule unchanged.
        /// </summary>
        private static void MoveFieldToIndex(ScheduleDefinition definition, ScheduleFieldId fieldId, int targetIndex)
        {
            if (definition == null || fieldId == null)
            {
                return;
            }

            var order = definition.GetFieldOrder();
            if (order == null || order.Count == 0)
            {
                return;
            }

            var existing = order.FirstOrDefault(id => SameScheduleFieldId(id, fieldId));
            if (existing == null)
            {
                return;
            }

            order.Remove(existing);
            var clampedIndex = Math.Max(0, Math.Min(targetIndex, order.Count));
            order.Insert(clampedIndex, existing);
            definition.SetFieldOrder(order);
        }

        /// <summary>
        /// Compares by IntegerValue so that two separate id objects for the same field match. Null
        /// never matches, not even null against null.
        /// </summary>
        private static bool SameScheduleFieldId(ScheduleFieldId a, ScheduleFieldId b)
        {
            if (a == null || b == null) return false;
            return a.IntegerValue == b.IntegerValue;
        }

        /// <summary>
        /// Writes one info line with the copy's name, whether it is itemized, and a sample of
        /// fields in display order. A field is sampled when it sits in the first three positions or
        /// its parameter id equals one of the listed values.
        /// </summary>
        private static void LogDeliverTempScheduleFieldState(ViewSchedule schedule, string stage)
        {
            var definition = schedule?.Definition;
            if (definition == null)
            {
                return;
            }

            var sampleFields = new List<string>();
            var fieldOrder = definition.GetFieldOrder() ?? new List<ScheduleFieldId>();
            for (int i = 0; i < fieldOrder.Count; i++)
            {
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(fieldOrder[i]);
                }
                catch
                {
                    field = null;
                }
                if (field == null)
                {
                    continue;
                }

                // A field without a parameter id gets long.MinValue, which matches none of the
                // listed values, so it is sampled only by position.
                var parameterIdValue = field.ParameterId?.Value ?? long.MinValue;
                if (parameterIdValue == -1002052L
                    || parameterIdValue == -1002003L
                    || parameterIdValue == -1012017L
                    || parameterIdValue == -1139998L
                    || parameterIdValue == -1012106L
                    || i < 3)
                {
                    sampleFields.Add($"[{i}]id={field.FieldId?.IntegerValue},pid={parameterIdValue},hidden={field.IsHidden},name='{field.GetName()}'");
                }
            }

            ArcLogger.Info(
                $"Deliver temp schedule field state ({stage}): schedule='{schedule?.Name}', isItemized={definition.IsItemized}, fields={string.Join(" | ", sampleFields)}");
        }

        /// <summary>
        /// Sets a public instance property by name only when it exists, is writable and is exactly
        /// bool; otherwise it returns quietly. Errors from the setter are logged as warnings and
        /// not rethrown, so one rejected flag does not stop the others.
        /// </summary>
        private static void SetBooleanProperty(object target, string propertyName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            var prop = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(bool))
            {
                return;
            }

            try
            {
                prop.SetValue(target, value, null);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn(
                    $"Schedule data-only extraction: could not set property '{propertyName}' on '{target.GetType().Name}': {ex.Message}");
            }
        }
    }
}
