/*
 * Classifies Revit parameters by how their values are stored and what they refer to.
 * GetFlowParameterValueKind is the central decision: fixed ids (function, workset) are checked
 * first, then the Yes/No data type, then storage type. Element id parameters are split further by
 * IsMaterial, IsLevelReferenceParameter and IsPhaseReferenceParameter. IsSelectableListParameter
 * builds on that result, and the IFC id constants let other code recognise IFC toggle and
 * entity-selection parameters by id alone.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;
using System;

namespace AlnoRex.Utils;

public static class ParameterTypeChecker
{
    /// <summary>
    /// The first two constants are the ids accepted by IsIfcToggleParameterId; the other four are
    /// those accepted by IsIfcEntitySelectionParameterId.
    /// </summary>
    public const long IfcExportTypeToggleParameterId = -1019013;
    public const long IfcExportToggleParameterId = -1019012;
    public const long IfcExportAsParameterId = -1019014;
    public const long IfcExportTypeAsParameterId = -1019015;
    public const long IfcPredefinedTypeParameterId = -1019016;
    public const long IfcPredefinedTypeTypeParameterId = -1019017;

    public static bool IsType(this Parameter parameter) => parameter.Element is ElementType;

    /// <summary>
    /// For an ElementType, any id present on it counts as a type parameter. For an instance, an id
    /// found on the instance itself gives false, and only an id found solely on the element's type
    /// gives true.
    /// </summary>
    public static bool IsType(this ElementId parameterId, Element element)
    {
        if (parameterId == null || element == null) return false;

        if (element is ElementType)
        {
            IList<ElementId> typeParameters = ParameterRetriever.GetParameterIdList(element);
            return typeParameters != null && typeParameters.Contains(parameterId);
        }

        else
        {
            IList<ElementId> instanceParameters = ParameterRetriever.GetParameterIdList(element);

            IList<ElementId> typeParameters = [];
            try
            {
                // A failure while resolving or reading the type is swallowed, leaving the list
                // empty, so the id is then not treated as a type parameter.
                typeParameters = ParameterRetriever.GetParameterIdList(InstanceToTypeConverter.ToType(element));
            }
            catch { }

            // This check must come first: an id present on both the instance and its type is
            // reported as an instance parameter.
            if (instanceParameters.Contains(parameterId)) return false;
            if (typeParameters != null && typeParameters.Contains(parameterId)) return true;

            return false;
        }
    }

    /// <summary>
    /// True only for integer-stored parameters whose definition reports the Yes/No boolean spec.
    /// The cheap storage check rules out most parameters before the data type is read.
    /// </summary>
    public static bool IsYesNo(this Parameter parameter)
    {
        if (parameter == null) return false;
        if (parameter.StorageType != StorageType.Integer) return false;
        if (parameter.Definition == null) return false;

        var dataType = parameter.Definition.GetDataType();
        if (dataType == null) { return false; }

        return dataType.Equals(SpecTypeId.Boolean.YesNo);
    }

    public static ForgeTypeId? GetDataType(this Parameter parameter)
    {
        return (parameter.Definition as InternalDefinition)?.GetDataType();
    }

    /// <summary>
    /// A parameter counts as a material when its data type is the material reference spec, or,
    /// failing that, when its element id value resolves to a Material. An exception while reading
    /// the data type is ignored so that the value check still runs. An unset reference resolves to
    /// no element and gives false.
    /// </summary>
    public static bool IsMaterial(this Parameter parameter, Document document)
    {
        if (parameter == null) return false;

        try
        {
            var dataType = parameter.Definition?.GetDataType();
            if (dataType != null && dataType.Equals(SpecTypeId.Reference.Material))
            {
                return true;
            }
        }
        catch
        {

        }

        if (parameter.StorageType == StorageType.ElementId)
        {
            ElementId id = parameter.AsElementId();
            var element = document.GetElement(id);
            if (element is Material) return true;
        }

        return false;
    }

    /// <summary>
    /// Order matters: Yes/No must be tested before the Integer storage check or it would be
    /// reported as Integer. An element id parameter is Material when IsMaterial says so. Because
    /// every storage type returns earlier, the last Material branch is only reached for
    /// StorageType.None.
    /// </summary>
    public static Enums.ParameterDataType GetParameterDataType(this Parameter parameter, Document document)
    {
        if (parameter == null) return Enums.ParameterDataType.Default;

        if (IsYesNo(parameter))
            return Enums.ParameterDataType.Bool;

        if (parameter.StorageType == StorageType.ElementId)
            return IsMaterial(parameter, document) ? Enums.ParameterDataType.Material : Enums.ParameterDataType.ElementId;

        if (parameter.StorageType == StorageType.Integer)
            return Enums.ParameterDataType.Integer;

        if (parameter.StorageType == StorageType.Double)
            return Enums.ParameterDataType.Decimal;

        if (parameter.StorageType == StorageType.String)
            return Enums.ParameterDataType.Text;

        if (IsMaterial(parameter, document))
            return Enums.ParameterDataType.Material;

        return Enums.ParameterDataType.Default;
    }

    /// <summary>
    /// The caller must pass a non-null parameter; the match is on the built-in id alone, whatever
    /// the storage type.
    /// </summary>
    public static bool IsFunctionParameter(this Parameter parameter)
    {
        return parameter.Id.Value == -1001006;
    }

    public static bool IsIfcToggleParameter(this Parameter parameter)
    {
        // A null id is checked as 0, which matches neither toggle id.
        return parameter != null && parameter.StorageType == StorageType.Integer && IsIfcToggleParameterId(parameter.Id?.Value ?? 0L);
    }

    public static bool IsIfcToggleParameterId(long parameterId)
    {
        return parameterId == IfcExportTypeToggleParameterId || parameterId == IfcExportToggleParameterId;
    }

    public static bool IsIfcEntitySelectionParameterId(long parameterId)
    {
        return parameterId == IfcExportAsParameterId
            || parameterId == IfcExportTypeAsParameterId
            || parameterId == IfcPredefinedTypeParameterId
            || parameterId == IfcPredefinedTypeTypeParameterId;
    }

    public static bool IsWorksetParameter(this Parameter parameter)
    {
        return parameter != null && parameter.Id.Value == -1002053;
    }

    /// <summary>
    /// A level reference is recognised by value when the stored id resolves to a Level. Otherwise
    /// it is recognised by name when the definition name contains "level" or one of the two other
    /// spellings, ignoring case. The name fallback lets an unset reference still be classified; for
    /// example, an empty parameter named "Base Level" returns true.
    /// </summary>
    public static bool IsLevelReferenceParameter(this Parameter parameter, Document document)
    {
        if (parameter == null || document == null) return false;
        if (parameter.StorageType != StorageType.ElementId) return false;

        var elementId = parameter.AsElementId();
        if (elementId != null && elementId != ElementId.InvalidElementId && document.GetElement(elementId) is Level)
        {
            return true;
        }

        var definitionName = parameter.Definition?.Name ?? string.Empty;
        return definitionName.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0
            || definitionName.IndexOf("uroven", StringComparison.OrdinalIgnoreCase) >= 0
            || definitionName.IndexOf("úroveň", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Runs the same two-step test as IsLevelReferenceParameter, but against Phase elements and
    /// names containing "phase" or its two other spellings.
    /// </summary>
    public static bool IsPhaseReferenceParameter(this Parameter parameter, Document document)
    {
        if (parameter == null || document == null) return false;
        if (parameter.StorageType != StorageType.ElementId) return false;

        var elementId = parameter.AsElementId();
        if (elementId != null && elementId != ElementId.InvalidElementId && document.GetElement(elementId) is Phase)
        {
            return true;
        }

        var definitionName = parameter.Definition?.Name ?? string.Empty;
        return definitionName.IndexOf("phase", StringComparison.OrdinalIgnoreCase) >= 0
            || definitionName.IndexOf("faze", StringComparison.OrdinalIgnoreCase) >= 0
            || definitionName.IndexOf("fáze", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for the value kinds whose values come from a finite list, plus IFC toggle parameters,
    /// which GetFlowParameterValueKind does not single out.
    /// </summary>
    public static bool IsSelectableListParameter(this Parameter parameter, Document document)
    {
        if (parameter == null) return false;

        var valueKind = parameter.GetFlowParameterValueKind(document);
        return valueKind == FlowParameterValueKind.MaterialReference
               || valueKind == FlowParameterValueKind.LevelReference
               || valueKind == FlowParameterValueKind.PhaseReference
               || valueKind == FlowParameterValueKind.WorksetReference
               || valueKind == FlowParameterValueKind.FunctionEnum
               || valueKind == FlowParameterValueKind.YesNo
               || parameter.IsIfcToggleParameter();
    }

    /// <summary>
    /// The order of checks decides overlaps. The function and workset ids are tested before Yes/No
    /// and storage type, so an integer-stored parameter with the workset id is reported as
    /// WorksetReference, not Integer. Among element ids, material beats level, which beats phase,
    /// and anything else becomes ElementReference.
    /// </summary>
    public static FlowParameterValueKind GetFlowParameterValueKind(this Parameter parameter, Document document)
    {
        if (parameter == null) return FlowParameterValueKind.Unknown;

        if (parameter.IsFunctionParameter())
        {
            return FlowParameterValueKind.FunctionEnum;
        }

        if (parameter.IsWorksetParameter())
        {
            return FlowParameterValueKind.WorksetReference;
        }

        if (parameter.IsYesNo())
        {
            return FlowParameterValueKind.YesNo;
        }

        switch (parameter.StorageType)
        {
            case StorageType.String:
                return FlowParameterValueKind.Text;

            case StorageType.Integer:
                return FlowParameterValueKind.Integer;

            case StorageType.Double:
                return FlowParameterValueKind.Double;

            case StorageType.ElementId:
                if (parameter.IsMaterial(document))
                {
                    return FlowParameterValueKind.MaterialReference;
                }

                if (parameter.IsLevelReferenceParameter(document))
                {
                    return FlowParameterValueKind.LevelReference;
                }

                if (parameter.IsPhaseReferenceParameter(document))
                {
                    return FlowParameterValueKind.PhaseReference;
                }

                return FlowParameterValueKind.ElementReference;

            default:
                return FlowParameterValueKind.Unknown;
        }
    }

    public static bool IsFunctionParameter(this ElementId elementId)
    {
        return elementId.Value == -1001006;
    }

    /// <summary>
    /// Looks for "ParameterId: " followed by the function id inside a text description; a null
    /// string gives false.
    /// </summary>
    public static bool IsFunctionParameter(this string value)
    {
        if (value == null) return false;
        return value.Contains("ParameterId: " + -1001006);
    }
}
