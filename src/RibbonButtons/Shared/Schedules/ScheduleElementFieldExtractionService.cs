/*
 * Builds a table of schedule fields and, for each element the schedule covers, the text value and
 * the source of every kept field. The field list comes from the schedule definition, in field
 * order. The element set comes from running the Flow table processor over the schedule. Each value
 * is looked up on the instance, then its type, then Project Information, and is tagged with where
 * it was found. Rows hold lists parallel to result.Fields, so index k in ValuesByField and
 * ValueSourcesByField belongs to Fields[k]. EnsureFamilyAndTypeAugmented can run afterwards to
 * prepend a combined family-and-type column. It keeps that parallel layout by inserting at index 0
 * in both the fields and every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Shared.Schedules;

internal static class ScheduleElementFieldExtractionService
{
    /// <summary>
    /// Parameter ids are compared by these values to find the family, type and combined
    /// family-and-type columns in EnsureFamilyAndTypeAugmented.
    /// </summary>
    private const long FamilyParameterId = -1002051L;
    private const long TypeParameterId = -1002050L;
    private const long FamilyAndTypeParameterId = -1002052L;

    /// <summary>
    /// Labels stored per cell in ValueSourcesByField, telling which lookup step in
    /// ResolveFieldValue produced the value.
    /// </summary>
    internal const string SourceInstance = "instance parameter";
    internal const string SourceType = "type parameter";
    internal const string SourceProjectInfo = "project info parameter";
    internal const string SourceMaterial = "material parameter";
    internal const string SourceUnresolved = "unresolved";
    internal const string SourceVirtualSkipped = "virtual / skipped";

    /// <summary>
    /// True for combined-parameter fields and for fields that IsCalculatedFieldSafe reports as
    /// calculated; false for null.
    /// </summary>
    public static bool IsFlowRenderedField(ScheduleField? scheduleField)
    {
        if (scheduleField is null)
        {
            return false;
        }

        if (scheduleField.FieldType == ScheduleFieldType.CombinedParameter)
        {
            return true;
        }

        return IsCalculatedFieldSafe(scheduleField);
    }

    /// <summary>
    /// Formula and count fields, plus everything IsFlowRenderedField accepts, count as virtual;
    /// their cells get no parameter lookup in ResolveFieldValue.
    /// </summary>
    public static bool IsExtractionVirtualField(ScheduleField? scheduleField)
    {
        if (scheduleField is null)
        {
            return false;
        }

        if (scheduleField.FieldType == ScheduleFieldType.Formula)
        {
            return true;
        }

        if (scheduleField.FieldType == ScheduleFieldType.Count)
        {
            return true;
        }

        return IsFlowRenderedField(scheduleField);
    }

    /// <summary>
    /// Default extraction keeps hidden fields and drops virtual ones.
    /// </summary>
    public static ScheduleElementFieldExtractionResult ExtractUsingFlowLogic(ViewSchedule schedule)
    {
        return ExtractUsingFlowLogic(schedule, new ScheduleExtractionOptions
        {
            IncludeHiddenFields = true,
            IncludeVirtualFields = false
        });
    }

    public static ScheduleElementFieldExtractionResult ExtractUsingFlowLogic(
        ViewSchedule schedule,
        ScheduleExtractionOptions options)
    {
        if (schedule is null)
        {
            throw new ArgumentNullException(nameof(schedule));
        }

        // A null options object is replaced by a default instance instead of being rejected.
        options ??= new ScheduleExtractionOptions();

        var document = schedule.Document
            ?? throw new InvalidOperationException("Schedule document is not available.");

        var scheduleDefinition = schedule.Definition
            ?? throw new InvalidOperationException("Schedule definition is not available.");

        var result = new ScheduleElementFieldExtractionResult
        {
            TotalDefinitionFieldCount = scheduleDefinition.GetFieldCount()
        };

        // The loop index i is the field's position in schedule order and becomes OrderIndex, so
        // skipped fields leave gaps. For example, if position 1 is a formula, the kept fields have
        // OrderIndex 0 and 2.
        var fieldOrder = scheduleDefinition.GetFieldOrder() ?? new List<ScheduleFieldId>();
        for (var i = 0; i < fieldOrder.Count; i++)
        {
            ScheduleField? scheduleField;
            try
            {
                // A field id the definition cannot resolve is skipped rather than failing the
                // whole extraction.
                scheduleField = scheduleDefinition.GetField(fieldOrder[i]);
            }
            catch
            {
                continue;
            }

            if (scheduleField is null)
            {
                continue;
            }

            var isVirtual = IsExtractionVirtualField(scheduleField);
            if (!options.IncludeVirtualFields && isVirtual)
            {
                continue;
            }

            // Fields without a parameter id are dropped even when virtual fields are requested,
            // because every cell lookup needs a parameter id.
            var parameterId = scheduleField.ParameterId;
            if (parameterId is null || parameterId == ElementId.InvalidElementId)
            {
                continue;
            }

            // Hidden fields are kept only when IncludeHiddenFields is set; the descriptor still
            // records IsHidden.
            if (options.IncludeHiddenFields || !scheduleField.IsHidden)
            {
                result.Fields.Add(BuildFieldDescriptor(document, scheduleField, i, parameterId, isVirtual));
            }
        }

        // The table is built from the schedule and its filters, and the English processor loads
        // it; rows come from the table's RevitElements list afterwards.
        var flowTable = new Table(schedule, schedule.Name, scheduleDefinition.GetFilters());
        var processor = new TableElementProcessor(document, FlowLocale.English);
        processor.GetRevitElements(flowTable, null);

        // A null element list yields a result with fields but zero rows.
        var revitElements = flowTable.RevitElements ?? new List<Element>();
        foreach (var element in revitElements)
        {
            if (element is null)
            {
                continue;
            }

            // Missing element data falls back to empty strings, and a missing id falls back to -1.
            var row = new ScheduleResolvedElementRow
            {
                ElementUniqueId = element.UniqueId ?? string.Empty,
                ElementId = element.Id?.Value ?? -1L,
                ElementName = element.Name ?? string.Empty,
                ElementCategoryName = element.Category?.Name ?? string.Empty
            };

            // One value and one source are added per field, in field order, which keeps each row
            // aligned with result.Fields.
            foreach (var field in result.Fields)
            {
                var resolved = ResolveFieldValue(document, element, field);
                row.ValuesByField.Add(resolved.Value);
                row.ValueSourcesByField.Add(resolved.Source);
            }

            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Adds a combined family-and-type column at index 0 when the result has separate family and
    /// type columns but no combined one. Otherwise it returns the result unchanged; a null result
    /// is returned as is.
    /// </summary>
    public static ScheduleElementFieldExtractionResult EnsureFamilyAndTypeAugmented(
        ScheduleElementFieldExtractionResult result)
    {
        if (result is null || result.Fields is null || result.Fields.Count == 0)
        {
            return result!;
        }

        // If a combined column already exists, nothing is added, so calling this twice does not
        // add a second column.
        if (result.Fields.Any(field => field?.ParameterId?.Value == FamilyAndTypeParameterId))
        {
            return result;
        }

        // Both indexes are taken before the insert below and are used only against row lists that
        // have not yet been shifted.
        var familyFieldIndex = result.Fields.FindIndex(field => field?.ParameterId?.Value == FamilyParameterId);
        var typeFieldIndex = result.Fields.FindIndex(field => field?.ParameterId?.Value == TypeParameterId);
        if (familyFieldIndex < 0 || typeFieldIndex < 0)
        {
            return result;
        }

        // The heading is a fixed literal and is not localized; the descriptor reuses the constant
        // as its built-in id and uses -1 as its field id.
        var familyAndTypeDescriptor = new ScheduleResolvedFieldDescriptor
        {
            OrderIndex = 0,
            FieldId = -1,
            Name = "Rodina a typ",
            Heading = "Rodina a typ",
            FieldTypeName = ScheduleFieldType.Instance.ToString(),
            ParameterId = new ElementId(FamilyAndTypeParameterId),
            ParameterElementId = FamilyAndTypeParameterId,
            BuiltInParameterId = FamilyAndTypeParameterId,
            IsHidden = false,
            IsVirtualField = false
        };

        // After the insert every other field shifts by one, and OrderIndex is rewritten to the new
        // list positions. Earlier gaps close, for example 0, 2 becomes 1, 2.
        result.Fields.Insert(0, familyAndTypeDescriptor);
        for (var i = 1; i < result.Fields.Count; i++)
        {
            result.Fields[i].OrderIndex = i;
        }

        // Each row reads its family and type values before its own insert at index 0; a row
        // shorter than an index contributes an empty string.
        foreach (var row in result.Rows ?? new List<ScheduleResolvedElementRow>())
        {
            var family = familyFieldIndex < (row.ValuesByField?.Count ?? 0)
                ? row.ValuesByField[familyFieldIndex] ?? string.Empty
                : string.Empty;
            var type = typeFieldIndex < (row.ValuesByField?.Count ?? 0)
                ? row.ValuesByField[typeFieldIndex] ?? string.Empty
                : string.Empty;

            var combinedValue = BuildFamilyAndTypeDisplayValue(family, type);
            row.ValuesByField ??= new List<string>();
            row.ValueSourcesByField ??= new List<string>();

            // Inserting at 0 in both lists keeps values and sources aligned with the new column at
            // Fields[0].
            row.ValuesByField.Insert(0, combinedValue);
            row.ValueSourcesByField.Insert(0, SourceInstance);
        }

        return result;
    }

    /// <summary>
    /// Trims both parts and joins them with " : " only when both are present. For example, ("Door
    /// ", "") gives "Door", and ("Door", "900") gives "Door : 900".
    /// </summary>
    private static string BuildFamilyAndTypeDisplayValue(string family, string type)
    {
        var normalizedFamily = (family ?? string.Empty).Trim();
        var normalizedType = (type ?? string.Empty).Trim();
        if (normalizedFamily.Length == 0)
        {
            return normalizedType;
        }

        if (normalizedType.Length == 0)
        {
            return normalizedFamily;
        }

        return normalizedFamily + " : " + normalizedType;
    }

    /// <summary>
    /// Copies schedule field metadata into a descriptor. A negative parameter id is stored as
    /// BuiltInParameterId, while zero or positive ids leave it null and may get a shared-parameter
    /// GUID and storage type from the document.
    /// </summary>
    private static ScheduleResolvedFieldDescriptor BuildFieldDescriptor(
        Document document,
        ScheduleField field,
        int orderIndex,
        ElementId parameterId,
        bool isVirtual)
    {
        var parameterIdValue = parameterId?.Value ?? ElementId.InvalidElementId.Value;

        return new ScheduleResolvedFieldDescriptor
        {
            OrderIndex = orderIndex,
            FieldId = field.FieldId?.IntegerValue ?? -1,
            Name = field.GetName() ?? string.Empty,
            Heading = field.ColumnHeading ?? string.Empty,
            FieldTypeName = SafeGetFieldTypeName(field),
            ParameterId = parameterId,
            ParameterElementId = parameterIdValue,
            BuiltInParameterId = parameterIdValue >= 0L ? null : (long?)parameterIdValue,
            SharedParameterGuid = ResolveSharedParameterGuid(document, parameterId),
            StorageTypeName = ResolveStorageTypeName(document, parameterId),
            IsHidden = field.IsHidden,
            IsVirtualField = isVirtual
        };
    }

    /// <summary>
    /// Returns a cell value and its source label. Virtual fields and Project Information fields
    /// resolve immediately. Other fields try the element's own parameter, then the type element,
    /// then Project Information, and are marked unresolved when all three fail.
    /// </summary>
    private static ValueResolution ResolveFieldValue(
        Document document,
        Element element,
        ScheduleResolvedFieldDescriptor field)
    {
        if (document is null || element is null || field?.ParameterId is null)
        {
            return new ValueResolution(string.Empty, SourceUnresolved);
        }

        // Virtual fields are never read from parameters; they get an empty value and a skipped
        // label.
        if (field.IsVirtualField)
        {
            return new ValueResolution(string.Empty, SourceVirtualSkipped);
        }

        Parameter? parameter = null;
        // A field typed as project info is read only from Project Information, with no instance or
        // type fallback.
        if (string.Equals(field.FieldTypeName, ScheduleFieldType.ProjectInfo.ToString(), StringComparison.Ordinal))
        {
            parameter = ParameterRetriever.IdToParameter(field.ParameterId, document.ProjectInformation, document);
            if (parameter is not null)
            {
                return new ValueResolution(ToDisplayValue(parameter, document), SourceProjectInfo);
            }

            return new ValueResolution(string.Empty, SourceUnresolved);
        }

        // Material fields keep the material label whether the value came from the instance or the
        // type.
        var isMaterial = string.Equals(field.FieldTypeName, ScheduleFieldType.Material.ToString(), StringComparison.Ordinal);

        parameter = ParameterRetriever.IdToParameter(field.ParameterId, element, document);
        // A parameter found on the element but classed as a type parameter for that element is not
        // accepted here; the type element is tried instead.
        if (parameter is not null && !ParameterTypeChecker.IsType(field.ParameterId, element))
        {
            return new ValueResolution(ToDisplayValue(parameter, document), isMaterial ? SourceMaterial : SourceInstance);
        }

        // An element that is itself a type is used directly; otherwise its type is obtained
        // through the converter.
        var typeElement = element as ElementType ?? InstanceToTypeConverter.ToType(element);
        if (typeElement is not null)
        {
            var typeParameter = ParameterRetriever.IdToParameter(field.ParameterId, typeElement, document);
            if (typeParameter is not null)
            {
                return new ValueResolution(ToDisplayValue(typeParameter, document), isMaterial ? SourceMaterial : SourceType);
            }
        }

        // As a last fallback, the same parameter id is looked up on Project Information, which can
        // fill cells for any field type.
        var infoParameter = ParameterRetriever.IdToParameter(field.ParameterId, document.ProjectInformation, document);
        if (infoParameter is not null)
        {
            return new ValueResolution(ToDisplayValue(infoParameter, document), SourceProjectInfo);
        }

        return new ValueResolution(string.Empty, SourceUnresolved);
    }

    /// <summary>
    /// Reads the IsCalculatedField property through reflection, so this works whether or not the
    /// loaded ScheduleField type has it. When the property is missing, not a bool, or throws, the
    /// answer falls back to whether the field is a formula.
    /// </summary>
    public static bool IsCalculatedFieldSafe(ScheduleField scheduleField)
    {
        try
        {
            var property = typeof(ScheduleField).GetProperty(
                "IsCalculatedField",
                BindingFlags.Public | BindingFlags.Instance);

            if (property?.PropertyType == typeof(bool))
            {
                return (bool)property.GetValue(scheduleField);
            }
        }
        catch
        {
            // ignored
        }

        return scheduleField.FieldType == ScheduleFieldType.Formula;
    }

    /// <summary>
    /// An exception while reading FieldType gives an empty name, which then matches neither
    /// ProjectInfo nor Material in ResolveFieldValue.
    /// </summary>
    private static string SafeGetFieldTypeName(ScheduleField field)
    {
        try
        {
            return field?.FieldType.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Only positive ids can point to a parameter element in the document, so ids of zero or below,
    /// including negative built-in ids, give an empty string.
    /// </summary>
    private static string ResolveSharedParameterGuid(Document document, ElementId? parameterId)
    {
        if (document is null || parameterId is null || parameterId.Value <= 0L)
        {
            return string.Empty;
        }

        try
        {
            if (document.GetElement(parameterId) is SharedParameterElement sharedParameterElement)
            {
                return sharedParameterElement.GuidValue.ToString();
            }
        }
        catch
        {
            // ignored
        }

        return string.Empty;
    }

    /// <summary>
    /// Like the GUID lookup, this applies only to positive ids, and any failure gives an empty
    /// string.
    /// </summary>
    private static string ResolveStorageTypeName(Document document, ElementId? parameterId)
    {
        if (document is null || parameterId is null || parameterId.Value <= 0L)
        {
            return string.Empty;
        }

        try
        {
            if (document.GetElement(parameterId) is not ParameterElement parameterElement)
            {
                return string.Empty;
            }

            var definition = parameterElement.GetDefinition();
            if (definition is null)
            {
                return string.Empty;
            }

            // GetDataType is tried first and the ParameterType property second, both through
            // reflection, so the code runs against definitions that expose either member.
            var getDataTypeMethod = definition.GetType().GetMethod(
                "GetDataType",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                Type.EmptyTypes,
                null);

            if (getDataTypeMethod is not null)
            {
                var value = getDataTypeMethod.Invoke(definition, null);
                if (value is not null)
                {
                    return value.ToString();
                }
            }

            var parameterTypeProperty = definition.GetType().GetProperty(
                "ParameterType",
                BindingFlags.Instance | BindingFlags.Public);
            if (parameterTypeProperty is not null)
            {
                var value = parameterTypeProperty.GetValue(definition, null);
                if (value is not null)
                {
                    return value.ToString();
                }
            }
        }
        catch
        {
            // ignored
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the table converter's formatted value when available; otherwise, or if the converter
    /// throws, falls back to the parameter's value string; empty when both fail.
    /// </summary>
    private static string ToDisplayValue(Parameter? parameter, Document document)
    {
        if (parameter is null)
        {
            return string.Empty;
        }

        try
        {
            var tableParameter = ParameterConverter.ToTableParameter(parameter, document);
            if (tableParameter is not null)
            {
                return tableParameter.Value ?? string.Empty;
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            return parameter.AsValueString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Immutable pair returned by ResolveFieldValue; null inputs become empty strings so row lists
    /// never hold nulls from this path.
    /// </summary>
    private readonly struct ValueResolution
    {
        public ValueResolution(string? value, string? source)
        {
            Value = value ?? string.Empty;
            Source = source ?? string.Empty;
        }

        public string Value { get; }
        public string Source { get; }
    }
}
