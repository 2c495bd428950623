/*
 * Narrows a candidate element list by applying a Revit schedule's filters in order, each filter
 * working on what the previous one kept. Family and type filters with an ElementId value are
 * matched on the element's type. HasParameter and text filters are evaluated directly against
 * parameter values read from the instance or its type. Every other filter is converted to a Revit
 * ElementFilter through FiltersConverter. A filter that cannot be evaluated throws
 * InvalidOperationException rather than being skipped, and each step and the final population are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;

namespace AlnoRex.RibbonButtons.Flow.Services
{
    public sealed class ScheduleElementFilterService
    {
        public IReadOnlyList<Element> ApplyScheduleFilters(
            Document document,
            ViewSchedule schedule,
            IEnumerable<Element> candidates)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (schedule is null)
            {
                throw new ArgumentNullException(nameof(schedule));
            }

            // Null candidates count as empty and null elements are dropped, so each filter sees
            // only real elements.
            var result = (candidates ?? Enumerable.Empty<Element>()).Where(element => element is not null).ToList();
            IList<ScheduleFilter> filters = schedule.Definition.GetFilters();
            for (int filterIndex = 0; filterIndex < filters.Count; filterIndex++)
            {
                // Once nothing remains, later filters are not resolved or checked. An unsupported
                // filter after an empty result therefore does not throw.
                if (result.Count == 0)
                {
                    break;
                }

                ScheduleFilter filter = filters[filterIndex];
                ScheduleField field = schedule.Definition.GetField(filter.FieldId);
                int before = result.Count;
                string strategy;
                // A field without a parameter id gets -1, which matches neither semantic branch
                // and falls through to the generic path.
                long parameterId = field.ParameterId?.Value ?? -1L;
                if (parameterId == (long)BuiltInParameter.ELEM_FAMILY_PARAM && filter.IsElementIdValue)
                {
                    strategy = "FamilySemantic";
                    result = ApplyFamilyFilter(document, filter, result);
                }
                else if (IsTypeParameter(parameterId) && filter.IsElementIdValue)
                {
                    strategy = "TypeSemantic";
                    result = ApplyTypeFilter(filter, result);
                }
                else
                {
                    // Only instance and type fields can be evaluated, because ResolveOwner handles
                    // only those two owners. Any other field source fails the whole call.
                    if (field.FieldType != ScheduleFieldType.Instance && field.FieldType != ScheduleFieldType.ElementType)
                    {
                        throw CreateResolutionException(filterIndex, field, filter, $"Nepodporovaný zdroj parametru: {field.FieldType}.");
                    }

                    // HasParameter keeps elements whose resolved owner has the field's parameter
                    // at all, whatever its value.
                    if (filter.FilterType == ScheduleFilterType.HasParameter)
                    {
                        result = result
                            .Where(element => ReadParameter(ResolveOwner(document, element, field), field.ParameterId!) is not null)
                            .ToList();
                        ArcLogger.Action($"Schedule filter: index={filterIndex}, field='{field.ColumnHeading}', operator=HasParameter, before={before}, after={result.Count}.");
                        // This branch and the string branch log their own line and continue,
                        // skipping the common log below.
                        continue;
                    }

                    // String filters are compared in code, because ReadScheduleText can return the
                    // family or type name that the schedule shows.
                    if (filter.IsStringValue)
                    {
                        result = result
                            .Where(element => MatchesText(ReadScheduleText(document, element, field), filter))
                            .ToList();
                        ArcLogger.Action($"Schedule filter: index={filterIndex}, field='{field.ColumnHeading}', operator={filter.FilterType}, strategy=ScheduleText, before={before}, after={result.Count}.");
                        continue;
                    }

                    strategy = "ExistingElementFilter";
                    AlnoRex.Utils.Converters.FiltersConverter.FilterConversionResult conversion = AlnoRex.Utils.Converters.FiltersConverter.TryToElementFilter(filter, schedule);
                    if (!conversion.Success)
                    {
                        throw CreateResolutionException(filterIndex, field, filter, conversion.Reason);
                    }

                    // Elements whose owner cannot be resolved, such as those with a missing type,
                    // are dropped instead of being passed to the filter.
                    result = result
                        .Where(element =>
                        {
                            Element? owner = ResolveOwner(document, element, field);
                            return owner is not null && conversion.ElementFilter!.PassesFilter(owner);
                        })
                        .ToList();
                }

                ArcLogger.Action(
                    $"Flow schedule filter: index={filterIndex}, field='{field.ColumnHeading}', parameterId={parameterId}, " +
                    $"builtIn={GetBuiltInName(parameterId)}, filterType={filter.FilterType}, " +
                    $"valueKind={GetValueKind(filter)}, value={GetValue(filter)}, strategy={strategy}, before={before}, after={result.Count}.");
            }

            // Ids of zero or below, which includes elements without a type, are left out of the
            // distinct type count.
            int distinctTypes = result
                .Select(element => element.GetTypeId()?.Value ?? -1L)
                .Where(id => id > 0)
                .Distinct()
                .Count();
            ArcLogger.Action(
                $"Flow schedule population: schedule='{schedule.Name}', candidateCount={(candidates ?? Enumerable.Empty<Element>()).Count()}, " +
                $"filterCount={filters.Count}, finalInstanceCount={result.Count}, distinctTypeCount={distinctTypes}.");
            return result;
        }

        /// <summary>
        /// The referenced type decides what counts as the same family. For a FamilySymbol, a
        /// candidate matches when its own type belongs to the same Family element. For any other
        /// type, a match needs a non-FamilySymbol type of the same CLR class and category with an
        /// ordinally equal FamilyName. NotEqual inverts the match, so an element without a
        /// resolvable type passes NotEqual.
        /// </summary>
        private static List<Element> ApplyFamilyFilter(Document document, ScheduleFilter filter, List<Element> candidates)
        {
            // The caller already checked IsElementIdValue; this check repeats it and also
            // restricts the operator.
            if (!filter.IsElementIdValue || (filter.FilterType != ScheduleFilterType.Equal && filter.FilterType != ScheduleFilterType.NotEqual))
            {
                throw new InvalidOperationException(
                    "Filtr Rodina nelze bezpečně vyhodnotit: podporovány jsou pouze operátory Equal/NotEqual s hodnotou ElementId; " +
                    $"obdrženo {filter.FilterType}, {GetValueKind(filter)}.");
            }

            ElementType? selectedType = document.GetElement(filter.GetElementIdValue()!) as ElementType;
            ElementId? selectedFamilyId = GetFamilyId(selectedType);
            // A value that does not point to a type throws, because there is no family to compare
            // against.
            if (selectedType is null)
            {
                throw new InvalidOperationException(
                    $"Filtr Rodina nelze bezpečně vyhodnotit: hodnota {filter.GetElementIdValue()?.Value ?? -1L} " +
                    "neodkazuje na typ s jednoznačnou rodinou.");
            }

            bool equal = filter.FilterType == ScheduleFilterType.Equal;
            return candidates
                .Where(candidate =>
                {
                    ElementType? candidateType = document.GetElement(candidate.GetTypeId()) as ElementType;
                    ElementId? candidateFamilyId = GetFamilyId(candidateType);
                    bool match = selectedType is FamilySymbol
                        ? candidateFamilyId != null && candidateFamilyId == selectedFamilyId
                        : candidateType != null && candidateType is not FamilySymbol
                            && candidateType.GetType() == selectedType.GetType()
                            && candidateType.Category?.Id == selectedType.Category?.Id
                            && string.Equals(candidateType.FamilyName, selectedType.FamilyName, StringComparison.Ordinal);
                    return equal ? match : !match;
                })
                .ToList();
        }

        /// <summary>
        /// Compares each candidate's type id directly with the filter value. For example, value 501
        /// keeps elements of type 501 under Equal, and all others, including typeless ones, under
        /// NotEqual.
        /// </summary>
        private static List<Element> ApplyTypeFilter(ScheduleFilter filter, List<Element> candidates)
        {
            if (!filter.IsElementIdValue || (filter.FilterType != ScheduleFilterType.Equal && filter.FilterType != ScheduleFilterType.NotEqual))
            {
                throw new InvalidOperationException(
                    "Filtr Typ nelze bezpečně vyhodnotit: podporovány jsou pouze operátory Equal/NotEqual s hodnotou ElementId; " +
                    $"obdrženo {filter.FilterType}, {GetValueKind(filter)}.");
            }

            ElementId selectedTypeId = filter.GetElementIdValue()!;
            bool equal = filter.FilterType == ScheduleFilterType.Equal;
            return candidates
                .Where(candidate =>
                {
                    bool match = candidate.GetTypeId() == selectedTypeId;
                    return equal ? match : !match;
                })
                .ToList();
        }

        /// <summary>
        /// Only FamilySymbol types have a Family element; other types yield null.
        /// </summary>
        private static ElementId? GetFamilyId(ElementType? type)
        {
            return type is FamilySymbol symbol ? symbol.Family?.Id : null;
        }

        /// <summary>
        /// Chooses which element holds the field's value. Type fields read from the element's type.
        /// For a shared parameter the document's binding decides: a type binding reads the type and
        /// an instance binding reads the element. With neither binding, the type is used only when
        /// the element itself lacks that shared parameter. Everything else reads the element.
        /// </summary>
        private static Element? ResolveOwner(Document document, Element element, ScheduleField field)
        {
            if (field.FieldType == ScheduleFieldType.ElementType)
            {
                return document.GetElement(element.GetTypeId());
            }

            if (document.GetElement(field.ParameterId!) is SharedParameterElement shared)
            {
                Binding binding = document.ParameterBindings[shared.GetDefinition()];
                if (binding is TypeBinding)
                {
                    return document.GetElement(element.GetTypeId());
                }
                if (binding is InstanceBinding)
                {
                    return element;
                }
                if (element.get_Parameter(shared.GuidValue) is null)
                {
                    return document.GetElement(element.GetTypeId());
                }
            }

            return element;
        }

        /// <summary>
        /// Negative ids are built-in parameters and are looked up directly. Other ids are found by
        /// scanning the element's parameters for the same id. A null owner or invalid id yields
        /// null.
        /// </summary>
        private static Parameter? ReadParameter(Element? element, ElementId id)
        {
            if (element is null || id is null || id == ElementId.InvalidElementId)
            {
                return null;
            }

            if (id.Value < 0)
            {
                return element.get_Parameter((BuiltInParameter)id.Value);
            }

            return element.Parameters.Cast<Parameter>().FirstOrDefault(parameter => parameter.Id == id);
        }

        /// <summary>
        /// Returns the text to compare: the family name of the element's type for the Family field,
        /// the type's name for the two type parameters, and otherwise the resolved parameter's
        /// string value.
        /// </summary>
        private static string? ReadScheduleText(Document document, Element element, ScheduleField field)
        {
            long builtIn = field.ParameterId!.Value;
            if (builtIn == (long)BuiltInParameter.ELEM_FAMILY_PARAM)
            {
                return (document.GetElement(element.GetTypeId()) as ElementType)?.FamilyName;
            }
            if (IsTypeParameter(builtIn))
            {
                return document.GetElement(element.GetTypeId())?.Name;
            }

            Parameter? parameter = ReadParameter(ResolveOwner(document, element, field), field.ParameterId!);
            // A missing or non-string parameter throws instead of counting as a non-match.
            if (parameter is null)
            {
                throw new InvalidOperationException($"Textový filtr pole '{field.ColumnHeading}' nelze bezpečně vyhodnotit: prvek {element.Id.Value} nemá odpovídající parametr.");
            }
            if (parameter.StorageType != StorageType.String)
            {
                throw new InvalidOperationException($"Textový filtr pole '{field.ColumnHeading}' nelze vyhodnotit z hodnoty {parameter.StorageType}.");
            }
            // An unset string parameter is compared as empty text, so Equal with an empty value
            // matches it.
            return parameter.AsString() ?? string.Empty;
        }

        /// <summary>
        /// All operators compare ordinally, so case matters: 'Wall' does not contain 'wall'. A null
        /// value, such as a missing type name, fails every operator, including the negated ones.
        /// </summary>
        private static bool MatchesText(string? value, ScheduleFilter filter)
        {
            if (value is null) return false;
            string expected = filter.GetStringValue()!;
            return filter.FilterType switch
            {
                ScheduleFilterType.Equal => string.Equals(value, expected, StringComparison.Ordinal),
                ScheduleFilterType.NotEqual => !string.Equals(value, expected, StringComparison.Ordinal),
                ScheduleFilterType.Contains => value.IndexOf(expected, StringComparison.Ordinal) >= 0,
                ScheduleFilterType.NotContains => value.IndexOf(expected, StringComparison.Ordinal) < 0,
                ScheduleFilterType.BeginsWith => value.StartsWith(expected, StringComparison.Ordinal),
                ScheduleFilterType.NotBeginsWith => !value.StartsWith(expected, StringComparison.Ordinal),
                ScheduleFilterType.EndsWith => value.EndsWith(expected, StringComparison.Ordinal),
                ScheduleFilterType.NotEndsWith => !value.EndsWith(expected, StringComparison.Ordinal),
                _ => throw new InvalidOperationException($"Nepodporovaný textový operátor filtru: {filter.FilterType}."),
            };
        }

        /// <summary>
        /// These two built-in parameter ids are the ones treated as type parameters, both by the
        /// semantic branch and by ReadScheduleText.
        /// </summary>
        private static bool IsTypeParameter(long parameterId)
        {
            return parameterId == -1002050L
                || parameterId == -1002001L;
        }

        private static InvalidOperationException CreateResolutionException(int index, ScheduleField field, ScheduleFilter filter, string reason)
        {
            // The index is shown one-based, so the first filter appears as #1.
            return new InvalidOperationException(
                $"Filtr výkazu #{index + 1} ('{field?.ColumnHeading}', {filter?.FilterType}) nelze bezpečně převést: {reason}");
        }

        private static string GetBuiltInName(long parameterId)
        {
            return parameterId < 0 && Enum.IsDefined(typeof(BuiltInParameter), unchecked((int)parameterId))
                ? ((BuiltInParameter)parameterId).ToString()
                : "<none>";
        }

        private static string GetValueKind(ScheduleFilter filter)
        {
            return filter.IsElementIdValue ? "ElementId"
                : filter.IsStringValue ? "String"
                : filter.IsIntegerValue ? "Integer"
                : filter.IsDoubleValue ? "Double"
                : filter.IsNullValue ? "Null"
                : "Unknown";
        }

        private static string GetValue(ScheduleFilter filter)
        {
            if (filter.IsElementIdValue)
            {
                return (filter.GetElementIdValue()?.Value ?? -1L).ToString();
            }
            if (filter.IsStringValue)
            {
                return "'" + filter.GetStringValue() + "'";
            }
            if (filter.IsIntegerValue)
            {
                return filter.GetIntegerValue().ToString();
            }
            // Doubles use the round-trip format, so the logged value is exact.
            return filter.IsDoubleValue ? filter.GetDoubleValue().ToString("R") : "<none>";
        }
    }
}
