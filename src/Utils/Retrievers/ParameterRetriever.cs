/*
 * Maps parameter ids to Revit Parameter objects on an element and reads cell values from a
 * FlowTable Table. Negative ids are cast to BuiltInParameter. Positive ids are looked up as
 * ParameterElement definitions in the document. Id zero yields null. The list helpers collect the
 * ids present on an element and intersect them with a wanted set.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Retrievers;

public static class ParameterRetriever
{
    private static Parameter? GetBuiltInParameter(this ElementId parameterId, Element element)
    {
        if (parameterId is null || element is null) return null;

        var ID = (BuiltInParameter)parameterId.Value;
        return element.get_Parameter(ID);
    }

    /// <summary>
    /// Unlike the two-argument overload, this one reads the built-in parameter only for instance
    /// and count schedule fields; every other field type gets null.
    /// </summary>
    private static Parameter? GetBuiltInParameter(this ElementId parameterId, Element element, ScheduleFieldType scheduleFieldType)
    {
        if (parameterId == null || element == null) return null;

        var ID = (BuiltInParameter)parameterId.Value;

        if (scheduleFieldType == ScheduleFieldType.Instance || scheduleFieldType == ScheduleFieldType.Count)
        {
            return element.get_Parameter(ID); 
        }

        
        return null;
    }

    private static Parameter? GetUserParameter(this ElementId parameterId, Element element, Document document)
    {
        if (parameterId is null || element is null) return null;
        // An id that resolves to nothing, or to an element that is not a ParameterElement, gives
        // null.
        if (document.GetElement(parameterId) is not ParameterElement parameter) return null;

        var definition = parameter.GetDefinition();
        return element.get_Parameter(definition);
    }

    /// <summary>
    /// Reads one cell as a TableElementParameter. A non-negative elementId with a row in
    /// TableBodyDataByElementId is preferred. If that row is missing or too short, the row at
    /// elementNumber is used instead. An out-of-range positional lookup yields an empty value, with
    /// a null field when fieldNumber exceeds Fields.
    /// </summary>
    public static TableElementParameter GetOtherParameters(int fieldNumber, Table table, int elementNumber, long elementId = -1)
    {
        if (elementId >= 0 && table.TableBodyDataByElementId is not null && table.TableBodyDataByElementId.TryGetValue(elementId, out var byIdRow))
        {
            if (fieldNumber < byIdRow.Count)
            {
                var fieldForById = fieldNumber < table.Fields.Count ? table.Fields[fieldNumber] : null;
                return byIdRow[fieldNumber].ToTableParameter(fieldForById);
            }
        }

        if (elementNumber >= table.TableBodyData.Count || fieldNumber >= table.TableBodyData[elementNumber].Count)
        {
            var fieldWithoutValue = fieldNumber < table.Fields.Count ? table.Fields[fieldNumber] : null;
            return string.Empty.ToTableParameter(fieldWithoutValue);
        }

        var fieldValue = table.TableBodyData[elementNumber][fieldNumber];
        var field = table.Fields[fieldNumber];

        return fieldValue.ToTableParameter(field);
    }

    public static IList<ElementId> GetParameterIdList(this Element element)
    {
        if (element == null) return null;

        IList<ElementId> tableElementIds = [];

        foreach (Parameter parameter in element.Parameters)
        {
            tableElementIds.Add(parameter.Id);
        }

        return tableElementIds;
    }

    /// <summary>
    /// Keeps the ids in tableElementIds that also occur in parameterIds, in tableElementIds order
    /// and including its duplicates.
    /// </summary>
    public static IList<ElementId> GetUsedParameters(this IList<ElementId> parameterIds, IList<ElementId> tableElementIds)
    {
        List<ElementId> usedParameters = [];

        usedParameters.AddRange(tableElementIds.Where(p => parameterIds.Contains(p)));

        return usedParameters;
    }

    public static Parameter? IdToParameter(this ElementId parameterId, Element element, Document document)
    {
        if (parameterId is null) return null;
        if (parameterId.Value < 0) return GetBuiltInParameter(parameterId, element);
        if (parameterId.Value > 0) return GetUserParameter(parameterId, element, document);
        return null;
    }

    public static Parameter? IdToParameter(this ElementId parameterId, Element element, ScheduleFieldType scheduleFieldType, Document document)
    {
        if (parameterId is null) return null;
        if (parameterId.Value < 0) return GetBuiltInParameter(parameterId, element, scheduleFieldType);
        if (parameterId.Value > 0) return GetUserParameter(parameterId, element, document);
        return null;
    }

}
