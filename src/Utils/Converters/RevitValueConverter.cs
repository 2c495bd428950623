/*
 * Converts a parameter's double between Revit internal units and the unit the document's unit
 * settings assign to its data type. Both directions resolve the unit through GetDisplayUnitType,
 * so a value converted out and back uses the same unit.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Converters
{
    public static class RevitValueConverter
    {
        public static double FromInternal(this Parameter parameter)
        {
            var value = parameter.AsDouble();
            var unitType = GetDisplayUnitType(parameter);
            return UnitUtils.ConvertFromInternalUnits(value, unitType);
        }

        /// <summary>
        /// Only the unit comes from the parameter; the parameter's stored value is not read or
        /// changed.
        /// </summary>
        public static double ToInternal(this Parameter parameter, double displayValue)
        {
            var unitType = GetDisplayUnitType(parameter);
            return UnitUtils.ConvertToInternalUnits(displayValue, unitType);
        }

        private static ForgeTypeId GetDisplayUnitType(this Parameter parameter)
        {
            var document = parameter.Element.Document;
            var dataType = parameter.Definition.GetDataType();

            return document.GetUnits().GetFormatOptions(dataType).GetUnitTypeId();
        }
    }
}
