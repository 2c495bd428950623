using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;
using System;

namespace AlnoRex.Utils.Retrievers;

public static class ParameterValueRetriever
{
    /// <summary>
    /// Returns int, string, converted double or referenced element name. Null means no value or a
    /// failed read.
    /// </summary>
    public static object? GetValueObject(this Parameter parameter)
    {
        if (parameter is null || !parameter.HasValue) return null;

        var element = parameter.Element;
        var storageType = parameter.StorageType;

        try
        {
            switch (storageType)
            {
                case StorageType.Integer:
                    // No need for custom enum handling here, so we just convert the parameter to its underlying integer value.
                    return parameter.AsInteger();

                case StorageType.String:
                    return parameter.AsString();

                case StorageType.Double:
                    return RevitValueConverter.FromInternal(parameter);

                case StorageType.ElementId:
                    var id = parameter.AsElementId();

                    // If the element ID is invalid, we return null since there's no associated element.
                    if (id == ElementId.InvalidElementId) return null;
                    else return element.Document.GetElement(id)?.Name ?? id.ToString();

                case StorageType.None:
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An error occurred: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// With unitSign, Revit's formatted text is used as is. Without it, doubles are rendered with a
    /// fixed number of decimals, e.g. 2 places gives "3.14".
    /// </summary>
    public static string GetValueString(this Parameter parameter, bool unitSign = false, int decimalPlaces = 2)
    {
        if (parameter is null || !parameter.HasValue) return "";

        if (unitSign) return parameter.AsValueString() ?? "";

        if (parameter.StorageType == StorageType.ElementId)
        {
            return parameter.AsValueString() ?? parameter.GetValueObject()?.ToString() ?? "";
        }

        var value = parameter.GetValueObject();

        // Format doubles while keeping non-double values free of unit-sign conversion.
        if (value is double dValue)
        {
            return dValue.ToString($"F{decimalPlaces}");
        }

        // Keep failure-mode technical identifiers/raw values stable.
        if (parameter.Id.Value is -114036 or -1002053 or -1001006)
        {
            return parameter.AsValueString() ?? "";
        }

        return value?.ToString() ?? "";
    }
}
