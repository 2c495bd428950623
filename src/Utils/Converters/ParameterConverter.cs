/*
 * Builds TableElementParameter rows for a flow table in two ways. The first reads a live Revit
 * parameter's value and flags through the document. The second wraps plain text described only by
 * a TableField.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Localization;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Converters
{
    public static class ParameterConverter
    {
        /// <summary>
        /// Reads a model parameter into a table parameter: the invariant text for Yes/No, function,
        /// IFC toggle and workset values, otherwise the value string (doubles in display units, two
        /// decimals). Null for a null parameter.
        /// </summary>
        public static TableElementParameter ToTableParameter(this Parameter parameter, Document document)
        {
            if (parameter == null)
                return null;

            string value = InvariantEnumLocalizationService.Default.TryGetInvariantValue(parameter, document, out var invariantValue)
                ? invariantValue
                : parameter.GetValueString();

            return new TableElementParameter(parameter.Id, parameter.Definition?.Name)
            {
                Value = value,
                StorageType = parameter.StorageType,
                IsReadOnly = parameter.IsReadOnly,
                IsType = parameter.IsType(),
                IsYesNo = parameter.IsYesNo(),
                IsShared = parameter.IsShared,
                SharedGUID = parameter.IsShared ? parameter.GUID.ToString() : null,
                IsMaterial = parameter.IsMaterial(document),
                IsSelectableList = parameter.IsSelectableListParameter(document),
                ValueKind = parameter.GetFlowParameterValueKind(document),
                DataType = parameter.GetParameterDataType(document)
            };
        }

        /// <summary>
        /// Text-only overload. No Revit parameter exists here, so the id stays null and every flag
        /// is derived from the field.
        /// </summary>
        public static TableElementParameter ToTableParameter(this string value, TableField tableField)
        {
            ElementId parameterId = null;
            string name = tableField.Name;
            // Only the three listed parameter ids count as type parameters; every other field is
            // treated as an instance value.
            bool isType = tableField?.ParameterId?.Value is -1002002L
                or -1002050L
                or -1002052L;

            // Editability follows isType: rows for the three listed ids are writable, and every
            // other row is read-only.
            bool isReadOnly = !isType;
            // Falls back to Text when tableField, or its kind, yields null.
            var valueKind = tableField?.ValueKind ?? FlowParameterValueKind.Text;

            return new TableElementParameter(parameterId, name)
            {
                Value = value,
                IsReadOnly = isReadOnly,
                IsType = isType,
                StorageType = valueKind == FlowParameterValueKind.YesNo || valueKind == FlowParameterValueKind.Integer
                    ? StorageType.Integer
                    : valueKind == FlowParameterValueKind.Double
                        ? StorageType.Double
                        : StorageType.String,
                ValueKind = valueKind,
                IsSelectableList = valueKind is FlowParameterValueKind.MaterialReference
                    or FlowParameterValueKind.LevelReference
                    or FlowParameterValueKind.PhaseReference
                    or FlowParameterValueKind.WorksetReference
                    or FlowParameterValueKind.FunctionEnum
                    or FlowParameterValueKind.YesNo
                    || (tableField?.ParameterId is ElementId parameterIdValue
                        && parameterIdValue != ElementId.InvalidElementId
                        && ParameterTypeChecker.IsIfcToggleParameterId(parameterIdValue.Value))
            };
        }
    }
}
