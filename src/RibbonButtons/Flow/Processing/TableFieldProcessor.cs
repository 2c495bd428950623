/*
 * Turns the visible columns of a Revit schedule into TableField objects and appends them to a
 * Table in schedule order. Process walks the schedule definition field by field and skips hidden
 * ones. Static helpers fill in each field: IsReadOnly and the IFC checks decide whether it can be
 * edited, ResolveParameterSource and ResolveInitialValueKind classify where its values come from
 * and how they are typed, and IsVirtualScheduleField flags computed columns. Only fields backed by
 * a positive parameter id reach ProcessUserParameters, the one step that reads the document held
 * since construction. The cancellation callback is polled before and during the loop, so an
 * interrupted run leaves the table with only the fields added so far.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Enums;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    /// <summary>
    /// Process table fields from view schedule
    /// </summary>
    public class TableFieldProcessor
    {
        /// <summary>
        /// Used only to resolve positive parameter ids into ParameterElement instances in
        /// ProcessUserParameters.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// Create new instance of table field processor
        /// </summary>
        /// <param name="document"> Document as context </param>
        /// <exception cref="ArgumentNullException"> Throw argument exception if document is null </exception>
        public TableFieldProcessor(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document), "Document cannot be null");
        }

        /// <summary>
        /// Process table fields from revit view schedule
        /// </summary>
        /// <param name="viewSchedule"> Revit ViewSchedule </param>
        /// <param name="table"> Table </param>
        public void Process(ViewSchedule viewSchedule, Table table, Func<bool> isCancellationRequested = null)
        {
            // A missing callback is replaced by one that never cancels, so every later check can
            // call it without a null test.
            if (isCancellationRequested == null)
                isCancellationRequested = () => false;

            if (isCancellationRequested())
                return;

            // The detected mode is stored before the loop because ResolveParameterSource reads it
            // back for every field; with no table the source falls back to normal-schedule rules.
            if (table != null)
                table.ScheduleMode = FlowScheduleModeDetector.Detect(viewSchedule);

            var scheduleDefinition = viewSchedule.Definition;
            int scheduleFieldCount = scheduleDefinition.GetFieldCount();

            for (int i = 0; i < scheduleFieldCount; i++)
            {
                if (isCancellationRequested())
                    return;

                var scheduleField = scheduleDefinition.GetField(i);

                // Skipped fields are not renumbered: if field 1 of three is hidden, the kept
                // fields get indices 2 and 4, so indices can have gaps.
                if (scheduleField == null || scheduleField.IsHidden)
                    continue;

                // Index is the schedule position plus two, so schedule field 0 becomes index 2; id
                // is the schedule field id, not the parameter id.
                var tableField = new TableField(
                    index: i + 2,
                    id: scheduleDefinition.GetFieldId(i).IntegerValue,
                    name: scheduleField.GetName(),
                    displayName: scheduleField.ColumnHeading
                );

                // This only ever sets the flag to true; other field types keep whatever TableField
                // starts with, and the IFC checks further down may still override it.
                if (IsReadOnly(scheduleField.FieldType))
                    tableField.IsReadOnly = true;

                ElementId parameterId = scheduleField.ParameterId;

                // Ids below -1 count as built-in; -1 itself, the invalid id, is neither built-in
                // nor sent to ProcessUserParameters.
                if (parameterId.Value < -1L)
                    tableField.IsBuiltIn = true;

                tableField.ParameterId = parameterId;

                // Only positive ids are looked up in the document; negative and invalid ids leave
                // the shared-parameter data unset.
                if (parameterId != ElementId.InvalidElementId && parameterId.Value > 0L)
                    ProcessUserParameters(parameterId, tableField);

                tableField.FieldType = scheduleField.FieldType;
                // Must be set before ValueKind, because ResolveInitialValueKind tests the source
                // first; a null table falls back to normal-schedule rules.
                tableField.ParameterSource = ResolveParameterSource(table?.ScheduleMode ?? FlowScheduleMode.NormalSchedule, scheduleField);
                tableField.ValueKind = ResolveInitialValueKind(tableField.ParameterSource, scheduleField, parameterId);
                tableField.IsCombinedField = scheduleField.FieldType == (ScheduleFieldType)20;
                tableField.IsVirtualField = IsVirtualScheduleField(scheduleField);

                // Toggle-like IFC columns stay editable.
                if (ParameterTypeChecker.IsIfcToggleParameterId(parameterId.Value))
                {
                    tableField.IsReadOnly = false;
                }
                else if (ParameterTypeChecker.IsIfcEntitySelectionParameterId(parameterId.Value))
                {
                    // Entity selection columns are not editable as plain values.
                    tableField.IsReadOnly = true;
                }

                // TableRowProcessor and TableTypeElementProcessor use a field's position in
                // table.Fields, so fields are appended in schedule order.
                table.AddField(tableField);
            }
        }

        /// <summary>
        /// Only MaterialTakeoff schedules tell sources apart: field type 12 maps to PairComputed
        /// and field type 11 to Material, and every other mode or type, including a null field,
        /// maps to Element.
        /// </summary>
        private static FlowParameterSource ResolveParameterSource(FlowScheduleMode scheduleMode, ScheduleField scheduleField)
        {
            if (scheduleMode == FlowScheduleMode.MaterialTakeoff)
            {
                if (scheduleField != null && scheduleField.FieldType == (ScheduleFieldType)12)
                    return FlowParameterSource.PairComputed;

                if (scheduleField != null && scheduleField.FieldType == (ScheduleFieldType)11)
                    return FlowParameterSource.Material;
            }

            return FlowParameterSource.Element;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: PairComputed gives Double, field
        /// type 11 gives MaterialReference in any mode, a null or invalid id gives Unknown, then
        /// the IFC toggle and entity selection checks, then a fixed set of built-in ids. For
        /// example, a MaterialTakeoff field of type 12 is Double even if its parameter id is one of
        /// the text ids below.
        /// </summary>
        private static FlowParameterValueKind ResolveInitialValueKind(FlowParameterSource parameterSource, ScheduleField scheduleField, ElementId parameterId)
        {
            if (parameterSource == FlowParameterSource.PairComputed)
                return FlowParameterValueKind.Double;

            if (scheduleField != null && scheduleField.FieldType == (ScheduleFieldType)11)
                return FlowParameterValueKind.MaterialReference;

            if (parameterId == null || parameterId == ElementId.InvalidElementId)
                return FlowParameterValueKind.Unknown;

            long parameterIdValue = parameterId.Value;

            if (ParameterTypeChecker.IsIfcToggleParameterId(parameterIdValue))
                return FlowParameterValueKind.Integer;

            // Entity picker fields are treated as text, not as a plain editable value.
            if (ParameterTypeChecker.IsIfcEntitySelectionParameterId(parameterIdValue))
                return FlowParameterValueKind.Text;

            if (parameterIdValue == -1019000L || parameterIdValue == -1019001L)
                return FlowParameterValueKind.Text;

            if (parameterIdValue == -1002050L || parameterIdValue == -1002002L ||
                parameterIdValue == -1002052L || parameterIdValue == -1002051L)
                return FlowParameterValueKind.Text;

            if (parameterIdValue == -1001006L)
                return FlowParameterValueKind.FunctionEnum;

            if (parameterIdValue == -1002053L)
                return FlowParameterValueKind.WorksetReference;

            // Any id not matched above leaves the kind Unknown.
            return FlowParameterValueKind.Unknown;
        }

        /// <summary>
        /// Returns true only for the field types listed; any other value, such as type 11 that
        /// ResolveParameterSource maps to material fields, returns false.
        /// </summary>
        private static bool IsReadOnly(ScheduleFieldType scheduleFieldType)
        {
            switch (scheduleFieldType)
            {
                case (ScheduleFieldType)2:
                case (ScheduleFieldType)4:
                case (ScheduleFieldType)5:
                case (ScheduleFieldType)6:
                case (ScheduleFieldType)7:
                case (ScheduleFieldType)8:
                case (ScheduleFieldType)9:
                case (ScheduleFieldType)10:
                case (ScheduleFieldType)12:
                case (ScheduleFieldType)13:
                case (ScheduleFieldType)14:
                case (ScheduleFieldType)16:
                case (ScheduleFieldType)20:
                case (ScheduleFieldType)23:
                case (ScheduleFieldType)24:
                case (ScheduleFieldType)25:
                case (ScheduleFieldType)26:
                case (ScheduleFieldType)27:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A field is virtual when its type is 6 or when the API reports it as calculated; a null
        /// field is never virtual.
        /// </summary>
        private static bool IsVirtualScheduleField(ScheduleField scheduleField)
        {
            if (scheduleField == null)
                return false;

            if (scheduleField.FieldType == (ScheduleFieldType)6)
                return true;

            return IsCalculatedFieldSafe(scheduleField);
        }

        /// <summary>
        /// Looks the property up by reflection on every call; when it exists as a public bool
        /// instance property its value wins, otherwise, or when reflection or the getter throws,
        /// the result falls back to testing for field type 5.
        /// </summary>
        private static bool IsCalculatedFieldSafe(ScheduleField scheduleField)
        {
            // Use reflection so the add-in keeps compiling against the Revit API
            // versions where IsCalculatedField is not public on ScheduleField.
            try
            {
                var propertyInfo = typeof(ScheduleField).GetProperty("IsCalculatedField", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (propertyInfo?.PropertyType == typeof(bool))
                    return (bool)propertyInfo.GetValue(scheduleField);
            }
            catch
            {
                // Keep the safe fallback below so unsupported API versions do not block export.
            }

            return scheduleField.FieldType == (ScheduleFieldType)5;
        }

        /// <summary>
        /// Process user parameters and get all its values from document
        /// </summary>
        /// <param name="parameterId"> Parameter id </param>
        /// <param name="tableField"> Table field </param>
        private void ProcessUserParameters(ElementId parameterId, TableField tableField)
        {
            // The as-cast yields null when the id resolves to no element or to a non-parameter
            // element, and then the field gets no parameter data.
            var element = _document.GetElement(parameterId) as ParameterElement;

            if (element != null)
            {
                tableField.ParameterElement = element;

                // Shared parameters return early after recording their GUID, so the plain UniqueId
                // assignment below runs only for non-shared ParameterElements.
                if (element is SharedParameterElement sharedParameterElement)
                {
                    tableField.IsShared = true;
                    tableField.SharedGUID = sharedParameterElement.GuidValue.ToString();
                    tableField.UniqueId = sharedParameterElement.UniqueId;
                    return;
                }

                tableField.UniqueId = element.UniqueId;
            }
        }

    }
}
