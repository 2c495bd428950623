/*
 * Turns a schedule's itemized rows into resolved element records, each holding its cell values and
 * its family and type names. ScheduleElementFieldExtractionService first gives the field list and
 * the rows. Each row's cells are matched to fields by position and stored under both the schedule
 * field id and the parameter id. ResolveFamilyAndTypeFromElement then reads names from the element
 * and its type in the document. Names it cannot find come from the matching columns, and the last
 * fallback joins the family and type names. A null document or schedule gives an empty list.
 */
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Shared.Schedules;

namespace AlnoRex.RibbonButtons.Deliver.Services;
internal sealed class DLVRSharedScheduleElementValueProvider : IDLVRScheduleElementValueProvider
{
    private const long FamilyParameterId = -1002051;
    private const long TypeParameterId = -1002050;
    private const long FamilyAndTypeParameterId = -1002052;

    public IReadOnlyList <DLVRResolvedScheduleElement> ResolveElementsAndValues(
        Document doc,
        ViewSchedule schedule,
        IReadOnlyList <ScheduleComparableField> comparableFields)
    {
        // The caller gets an empty list here rather than null, so it can loop over the result
        // without checking.
        if (doc == null || schedule == null)
            return Array.Empty <DLVRResolvedScheduleElement>();

        var extraction = ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule);
        // The augmented extraction replaces the first one, so the Fields and Rows read below are
        // the augmented ones.
        extraction = ScheduleElementFieldExtractionService.EnsureFamilyAndTypeAugmented(extraction);

        var results = new List <DLVRResolvedScheduleElement>();
        // A null Rows list is treated as no rows, which gives an empty result.
        foreach (var row in extraction.Rows ?? new List <ScheduleResolvedElementRow>())
        {
            // An id of zero or less gets no element lookup, so the element is null. Family and
            // type then come only from the column values.
            var element = row.ElementId > 0 ? doc.GetElement(new ElementId(row.ElementId)) : null;
            var resolved = new DLVRResolvedScheduleElement();
            resolved.ElementId = row.ElementId > 0 ? new ElementId(row.ElementId) : ElementId.InvalidElementId;
            resolved.UniqueId = row.ElementUniqueId ?? string.Empty;
            resolved.TypeId = ElementId.InvalidElementId;

            for (var i = 0; i < extraction.Fields.Count; i++)
            {
                var field = extraction.Fields[i];
                // Values line up with fields by index. With 3 fields and only 2 values, the third
                // field gets an empty string and HasValue is false.
                var rawValue = i < (row.ValuesByField?.Count ?? 0) ? row.ValuesByField[i] ?? string.Empty : string.Empty;

                var valueModel = new DLVRResolvedFieldValue
                {
                    ScheduleFieldId = field?.FieldId ?? -1,
                    ParameterId = field?.ParameterId?.Value ?? -1,
                    FieldName = field?.Name ?? string.Empty,
                    DisplayValue = rawValue,
                    NormalizedDisplayValue = NormalizeDisplay(rawValue),
                    HasValue = !string.IsNullOrWhiteSpace(rawValue),
                    IsResolved = true,
                    ResolverSource = "Shared/Schedules"
                };

                // A null field yields -1 here, and such a value is left out of the schedule-field
                // map. A repeated schedule field id overwrites the earlier entry.
                if (valueModel.ScheduleFieldId >= 0)
                    resolved.ValuesByScheduleFieldId[valueModel.ScheduleFieldId] = valueModel;

                // For the parameter map the first field wins: a later field with the same
                // parameter id does not replace the earlier one.
                if (valueModel.ParameterId != -1 && !resolved.ValuesByParameterId.ContainsKey(valueModel.ParameterId))
                    resolved.ValuesByParameterId[valueModel.ParameterId] = valueModel;
            }

            // With a null element this returns all-empty strings and an invalid type id.
            ResolveFamilyAndTypeFromElement(
                doc,
                element,
                out var familyName,
                out var typeName,
                out var familyAndType,
                out var resolverSource,
                out var typeId,
                out var typeElementClass,
                out var typeElementName,
                out var typeElementFamilyName);

            resolved.TypeId = typeId;
            resolved.TypeElementClass = typeElementClass;
            resolved.TypeElementName = typeElementName;
            resolved.ElementTypeFamilyName = typeElementFamilyName;
            resolved.FamilyAndTypeResolverSource = resolverSource;

            // Precedence is the name from the element or its type, then the value in the column
            // keyed by FamilyParameterId, then empty. TypeName below follows the same order.
            resolved.FamilyName = !string.IsNullOrWhiteSpace(familyName)
                ? familyName
                : resolved.ValuesByParameterId.TryGetValue(FamilyParameterId, out var familyValue)
                    ? familyValue.DisplayValue ?? string.Empty
                    : string.Empty;

            resolved.TypeName = !string.IsNullOrWhiteSpace(typeName)
                ? typeName
                : resolved.ValuesByParameterId.TryGetValue(TypeParameterId, out var typeValue)
                    ? typeValue.DisplayValue ?? string.Empty
                    : string.Empty;

            // If neither the element nor a combined column gives a value, the string is built from
            // the two names resolved above.
            resolved.FamilyAndType = !string.IsNullOrWhiteSpace(familyAndType)
                ? familyAndType
                : resolved.ValuesByParameterId.TryGetValue(FamilyAndTypeParameterId, out var famTypeValue)
                    ? famTypeValue.DisplayValue ?? string.Empty
                    : BuildFamilyAndTypeDisplayValue(resolved.FamilyName, resolved.TypeName);

            // The combined column can exist but be blank, because missing cells are stored as
            // empty strings. This second check rebuilds the value from the names in that case.
            if (string.IsNullOrWhiteSpace(resolved.FamilyAndType))
                resolved.FamilyAndType = BuildFamilyAndTypeDisplayValue(resolved.FamilyName, resolved.TypeName);

            results.Add(resolved);
        }

        return results;
    }

    private static string NormalizeDisplay(string value)
    {
        var normalized = (value ?? string.Empty)
            .Trim()
            .Replace("\u00A0", " ")
            .Replace("\u202F", " ");

        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ");
        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// "Door" and "D1" give "Door : D1". An empty family gives just the type, an empty type gives
    /// just the family, and both empty give "".
    /// </summary>
    private static string BuildFamilyAndTypeDisplayValue(string family, string type)
    {
        var f = (family ?? string.Empty).Trim();
        var t = (type ?? string.Empty).Trim();
        if (f.Length == 0)
            return t;
        if (t.Length == 0)
            return f;
        return f + " : " + t;
    }

    /// <summary>
    /// Tries sources in order. First an ElementType gives both names. Then a FamilyInstance's
    /// symbol fills in a missing family and type. Last, the element's own name fills in a missing
    /// type. resolverSource records the first source that produced something.
    /// </summary>
    private static void ResolveFamilyAndTypeFromElement(
        Document doc,
        Element element,
        out string familyName,
        out string typeName,
        out string familyAndType,
        out string resolverSource,
        out ElementId typeId,
        out string typeElementClass,
        out string typeElementName,
        out string typeElementFamilyName)
    {
        // Every out value gets a default before the early return, so callers always receive empty
        // strings and an invalid id rather than unset values.
        familyName = string.Empty;
        typeName = string.Empty;
        familyAndType = string.Empty;
        resolverSource = string.Empty;
        typeId = ElementId.InvalidElementId;
        typeElementClass = string.Empty;
        typeElementName = string.Empty;
        typeElementFamilyName = string.Empty;

        if (doc == null || element == null)
            return;

        // If GetTypeId throws, the failure is treated as "no type" and the later fallbacks still
        // run.
        try
        {
            typeId = element.GetTypeId();
        }
        catch
        {
            typeId = ElementId.InvalidElementId;
        }

        Element? typeElem = null;
        if (typeId != null && typeId != ElementId.InvalidElementId)
        {
            typeElem = doc.GetElement(typeId);
            typeElementClass = typeElem?.GetType()?.Name ?? string.Empty;
            typeElementName = typeElem?.Name ?? string.Empty;
        }

        // Only an ElementType has FamilyName. typeElementFamilyName copies the value so callers
        // can see what the type itself reported.
        if (typeElem is ElementType et)
        {
            familyName = et.FamilyName ?? string.Empty;
            typeName = et.Name ?? string.Empty;
            typeElementFamilyName = familyName;
            resolverSource = "ElementType.FamilyName + ElementType.Name";
        }
        else
        {
            // A type element that is not an ElementType gives only its Name, and the family stays
            // empty for the FamilyInstance fallback.
            typeName = typeElem?.Name ?? string.Empty;
        }

        // Uses the symbol's FamilyName, or else the name of the symbol's Family. The type name is
        // taken from the symbol only if the type lookup left it blank.
        if (string.IsNullOrWhiteSpace(familyName) && element is FamilyInstance fi)
        {
            familyName = fi.Symbol?.FamilyName ?? fi.Symbol?.Family?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(typeName))
                typeName = fi.Symbol?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(resolverSource) && (!string.IsNullOrWhiteSpace(familyName) || !string.IsNullOrWhiteSpace(typeName)))
                resolverSource = "FamilyInstance.Symbol";
        }

        // The element's own Name is the last resort for the type name. resolverSource is marked
        // only if no earlier step set it.
        if (string.IsNullOrWhiteSpace(typeName))
        {
            typeName = element.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(resolverSource) && !string.IsNullOrWhiteSpace(typeName))
                resolverSource = "Element.Name fallback";
        }

        familyAndType = BuildFamilyAndTypeDisplayValue(familyName, typeName);
        if (string.IsNullOrWhiteSpace(familyAndType) && !string.IsNullOrWhiteSpace(typeName))
            familyAndType = typeName;
    }
}
