/*
 * Groups the elements of a Revit schedule by a text signature built from their visible column
 * values, and records the element identity chosen for a snapshot row. Two signature routes exist:
 * one runs the Flow table pipeline over the schedule and keys each element by its processed cell
 * texts, the other reads each visible field straight from the element, its type or the project
 * information. Candidate elements come from a fallback chain: Flow retrieval, then the schedule's
 * own view, then the schedule category, then the whole document. Elements whose signatures match
 * share one list, so callers can see whether a signature is unique or ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlnoRex.RibbonButtons.Flow;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using AlnoRex.Utils.Retrievers;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Returns a context whose ElementsBySignature list for each signature holds the elements
        /// in table order. An empty context comes back when the schedule or its document is null or
        /// no visible column survives. Any failure after setup is logged and swallowed, so the
        /// caller may get a partly filled dictionary holding the entries added before the
        /// exception.
        /// </summary>
        private static FlowResolvedSignatureContext BuildElementsByFlowResolvedSignature(ViewSchedule schedule)
        {
            var result = new FlowResolvedSignatureContext();
            // Entries are added to this reference, which is the dictionary the returned context
            // exposes, so no copy-back step is needed.
            var elementsBySignature = result.ElementsBySignature;
            if (schedule?.Document == null)
            {
                return result;
            }

            try
            {
                // Filters are optional: if reading them throws, the table is built without them
                // rather than aborting the whole signature pass.
                IList<ScheduleFilter> filters = null;
                try
                {
                    filters = schedule.Definition?.GetFilters();
                }
                catch
                {
                    filters = null;
                }

                var table = filters != null
                    ? new Table(schedule, schedule.Name ?? string.Empty, filters)
                    : new Table(schedule, schedule.Name ?? string.Empty);

                // Order matters: fields are processed before elements are read, and GetParameters
                // below needs both RevitElements and TableElements filled by the two calls before
                // it.
                new TableFieldProcessor(schedule.Document).Process(schedule, table);

                var elementsProcessor = new TableElementProcessor(schedule.Document, FlowLocale.English);
                elementsProcessor.GetRevitElements(table);
                elementsProcessor.RevitToTableElements(table);

                // The two lists are paired by position; the shorter one bounds the loop, so extra
                // entries in either list are ignored instead of causing an index error.
                var count = Math.Min(table.RevitElements.Count, table.TableElements.Count);
                for (var i = 0; i < count; i++)
                {
                    elementsProcessor.GetParameters(table.TableElements[i], table.RevitElements[i], table, i);
                }

                // Field.Index counts two leading positions that hold no visible column, so only
                // indices from 2 up are kept and shifted down by two. Example: non-virtual fields
                // at Index 2, 3 and 5 give column indices 0, 1 and 3; duplicates collapse and the
                // list is sorted so every row builds its cells in the same column order.
                var includedVisibleColumnIndices = table.Fields
                    .Where(field => field != null && field.Index >= 2)
                    .Where(field => !field.IsVirtualField)
                    .Select(field => field.Index - 2)
                    .Distinct()
                    .OrderBy(index => index)
                    .ToList();
                result.IncludedVisibleColumnIndices = includedVisibleColumnIndices;

                // With no visible column every element would share one empty signature, so the
                // method stops with an empty dictionary instead.
                if (includedVisibleColumnIndices.Count == 0)
                {
                    return result;
                }

                for (var i = 0; i < count; i++)
                {
                    var tableElement = table.TableElements[i];
                    var element = table.RevitElements[i];
                    // A row missing either side of the pair is skipped, so it appears under no
                    // signature.
                    if (tableElement == null || element == null)
                    {
                        continue;
                    }

                    var cells = new List<string>();
                    foreach (var index in includedVisibleColumnIndices)
                    {
                        // The shift by two is undone here so the index lines up with
                        // TableParameters. An index past the end, a null parameter or a null value
                        // each become an empty cell, which keeps the cell count equal to the
                        // column count for every row.
                        var value = index < 0 || index + 2 >= tableElement.TableParameters.Count
                            ? string.Empty
                            : tableElement.TableParameters[index + 2]?.Value ?? string.Empty;
                        cells.Add(value);
                    }

                    // Identical cell lists give the same key, so elements that look alike in the
                    // schedule land in one list and signal an ambiguous match.
                    var signature = BuildRowSignature(cells);
                    if (!elementsBySignature.TryGetValue(signature, out var list))
                    {
                        list = new List<Element>();
                        elementsBySignature[signature] = list;
                    }

                    list.Add(element);
                }
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn(
                    $"Deliver Flow-resolved signature matching failed for '{schedule?.Name}': {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Tries sources from narrowest to broadest and returns the first one that yields anything.
        /// An exception thrown by the Flow step is not caught here and reaches the caller; the
        /// later collector steps catch and log their own failures.
        /// </summary>
        private static IEnumerable<Element> ResolveCandidateElements(ViewSchedule schedule)
        {
            if (schedule?.Document == null)
            {
                return Enumerable.Empty<Element>();
            }

            var flowResolvedElements = ResolveElementsUsingFlowLogic(schedule);
            if (flowResolvedElements.Count > 0)
            {
                return flowResolvedElements;
            }

            var document = schedule.Document;
            // Collecting with the schedule's id limits results to elements that view shows;
            // element types are left out so only instances can pair with rows.
            var scopedScheduleCandidates = new FilteredElementCollector(document, schedule.Id)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(element => element != null)
                .ToList();
            if (scopedScheduleCandidates.Count > 0)
            {
                return scopedScheduleCandidates;
            }

            ElementId categoryId = null;
            try
            {
                // A definition that throws while reading its category is treated like one with no
                // category and falls through to the document-wide search.
                categoryId = schedule.Definition?.CategoryId;
            }
            catch
            {
                categoryId = null;
            }

            if (categoryId == null || categoryId == ElementId.InvalidElementId)
            {
                return ResolveBroadDocumentCandidates(document, schedule, scopedScheduleCandidates);
            }

            try
            {
                // Railing instances are dropped from both this category search and the broad
                // search below.
                var categoryScoped = new FilteredElementCollector(document)
                    .OfCategoryId(categoryId)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(element => element != null && !(element is Railing))
                    .ToList();
                if (categoryScoped.Count > 0)
                {
                    DLVRLogService.Info(
                        $"Deliver identity fallback collector used for schedule '{schedule.Name}' (catId={categoryId.Value}): candidates={categoryScoped.Count}.");
                    return categoryScoped;
                }
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn(
                    $"Deliver identity fallback collector failed for schedule '{schedule.Name}' (catId={categoryId.Value}): {ex.Message}");
            }

            // Reached when the category search found nothing or threw.
            return ResolveBroadDocumentCandidates(document, schedule, scopedScheduleCandidates);
        }

        /// <summary>
        /// Returns the non-null elements the Flow processor retrieves for the schedule, with the
        /// same optional filter handling as the signature builder. Unlike the collector fallbacks,
        /// a failure is logged and then rethrown, so ResolveCandidateElements and
        /// BuildElementsBySignature stop instead of moving on to a wider search.
        /// </summary>
        private static List<Element> ResolveElementsUsingFlowLogic(ViewSchedule schedule)
        {
            if (schedule?.Document == null)
            {
                return new List<Element>();
            }

            try
            {
                IList<ScheduleFilter> filters = null;
                try
                {
                    filters = schedule.Definition?.GetFilters();
                }
                catch
                {
                    filters = null;
                }

                var table = filters != null
                    ? new Table(schedule, schedule.Name ?? string.Empty, filters)
                    : new Table(schedule, schedule.Name ?? string.Empty);

                var elementsProcessor = new TableElementProcessor(schedule.Document, FlowLocale.English);
                elementsProcessor.GetRevitElements(table);

                // A null RevitElements list is treated as empty, so the method returns an empty
                // list rather than failing.
                var flowCandidates = (table.RevitElements ?? new List<Element>())
                    .Where(e => e != null)
                    .ToList();

                if (flowCandidates.Count > 0)
                {
                    DLVRLogService.Info(
                        $"Deliver identity uses Flow element retrieval for '{schedule.Name}': candidates={flowCandidates.Count}.");
                }

                return flowCandidates;
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn(
                    $"Deliver identity Flow retrieval failed for schedule '{schedule?.Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Last resort: every non-type element that has a category, minus railings. If that yields
        /// nothing or throws, the list passed in is returned; from ResolveCandidateElements it is
        /// always empty at this point, because a non-empty scoped list returns earlier.
        /// </summary>
        private static IEnumerable<Element> ResolveBroadDocumentCandidates(
            Document document,
            ViewSchedule schedule,
            List<Element> scopedCandidates)
        {
            try
            {
                var broadDocumentCandidates = new FilteredElementCollector(document)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(element => element != null && element.Category != null && !(element is Railing))
                    .ToList();
                if (broadDocumentCandidates.Count > 0)
                {
                    DLVRLogService.Info(
                        $"Deliver identity broad fallback collector used for schedule '{schedule?.Name}' (scoped={scopedCandidates?.Count ?? 0}): candidates={broadDocumentCandidates.Count}.");
                    return broadDocumentCandidates;
                }
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn(
                    $"Deliver identity broad fallback collector failed for schedule '{schedule?.Name}': {ex.Message}");
            }

            return scopedCandidates ?? new List<Element>();
        }

        /// <summary>
        /// Builds the direct-read signature map for the elements from Flow retrieval. Elements with
        /// equal signatures share a list in retrieval order. The ordinal comparer makes keys
        /// differing only in case or culture stay separate.
        /// </summary>
        private static Dictionary<string, List<Element>> BuildElementsBySignature(
            ViewSchedule schedule,
            List<VisibleFieldInfo> visibleFields)
        {
            var result = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
            var flowCandidateElements = ResolveElementsUsingFlowLogic(schedule);
            foreach (var element in flowCandidateElements)
            {
                var signature = BuildElementSignature(element, visibleFields, schedule.Document);
                if (!result.TryGetValue(signature, out var list))
                {
                    list = new List<Element>();
                    result[signature] = list;
                }
                list.Add(element);
            }

            return result;
        }

        /// <summary>
        /// Resolves one value per visible field in the given order, normalizes it and joins the
        /// parts with the U+001F control character. A field that throws still adds an empty part,
        /// so every signature has one slot per field and positions stay aligned across elements.
        /// </summary>
        private static string BuildElementSignature(
            Element element,
            List<VisibleFieldInfo> visibleFields,
            Document document)
        {
            var parts = new List<string>(visibleFields.Count);
            foreach (var field in visibleFields)
            {
                var value = string.Empty;
                try
                {
                    value = ResolveFieldValue(element, field.Field, document);
                }
                catch
                {
                    value = string.Empty;
                }

                parts.Add(Normalize(value));
            }

            return string.Join("\u001F", parts);
        }

        private static string ResolveFieldValue(Element element, ScheduleField field, Document document)
        {
            return ResolveFieldValueDirect(element, field, document);
        }

        /// <summary>
        /// First reads the parameter the field points to. If that gives only blank text, a few
        /// built-in ids get a name-based fallback: family, type mark, type name and mark. After
        /// that, any field whose type prints as ElementType falls back to the type name. Anything
        /// else yields an empty string.
        /// </summary>
        private static string ResolveFieldValueDirect(Element element, ScheduleField field, Document document)
        {
            if (element == null || field == null)
            {
                return string.Empty;
            }

            var elementType = ResolveElementType(element, document);

            var direct = ReadParameter(TryResolveParameter(element, elementType, field));
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }

            // long.MinValue marks a missing or unreadable parameter id; it matches none of the
            // built-in comparisons below, so such fields go on to the field-type check.
            var parameterId = long.MinValue;
            try
            {
                parameterId = field.ParameterId?.Value ?? long.MinValue;
            }
            catch
            {
                parameterId = long.MinValue;
            }

            // Family fields fall back to the type's family name and then to the category name, so
            // system elements without a loadable family still get a value.
            if (parameterId == (long)BuiltInParameter.ELEM_FAMILY_PARAM ||
                parameterId == (long)BuiltInParameter.ALL_MODEL_FAMILY_NAME)
            {
                return ResolveFamilyValue(element, elementType);
            }

            if (parameterId == (long)BuiltInParameter.ALL_MODEL_TYPE_MARK)
            {
                return ResolveBuiltInValue(element, elementType, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            }

            if (parameterId == (long)BuiltInParameter.SYMBOL_NAME_PARAM ||
                parameterId == (long)BuiltInParameter.ELEM_TYPE_PARAM ||
                parameterId == (long)BuiltInParameter.ALL_MODEL_TYPE_NAME)
            {
                return ResolveTypeValue(element, elementType);
            }

            if (parameterId == (long)BuiltInParameter.ALL_MODEL_MARK)
            {
                return ResolveBuiltInValue(element, elementType, BuiltInParameter.ALL_MODEL_MARK);
            }

            var fieldType = string.Empty;
            try
            {
                fieldType = field.FieldType.ToString();
            }
            catch
            {
                fieldType = string.Empty;
            }

            // Compared as text with case ignored rather than against the enum value, so a
            // FieldType that throws while being read, and is left empty, simply doesn't match.
            if (string.Equals(fieldType, "ElementType", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveTypeValue(element, elementType);
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up the field's parameter in a fixed order and returns the first hit.
        /// Project-information fields check ProjectInformation first; element-type fields check the
        /// type before the instance; then instance, type and project information are tried in turn.
        /// A negative id is finally read as a BuiltInParameter. Any exception, or a positive id
        /// with no hit, gives null.
        /// </summary>
        private static Parameter TryResolveParameter(Element element, Element elementType, ScheduleField field)
        {
            ElementId parameterId = null;
            try
            {
                parameterId = field.ParameterId;
            }
            catch
            {
                parameterId = null;
            }

            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return null;
            }

            try
            {
                var document = element?.Document;
                if (document != null && IsProjectInfoFieldScope(field))
                {
                    var projectInfoParameter = ParameterRetriever.IdToParameter(parameterId, document.ProjectInformation, document);
                    if (projectInfoParameter != null)
                    {
                        return projectInfoParameter;
                    }
                }

                // Computed once because it sets both the early type lookup and the order of the
                // built-in lookups below.
                var prefersTypeScope = PrefersTypeScope(field);
                if (prefersTypeScope)
                {
                    var typeResolvedParameter = ParameterRetriever.IdToParameter(parameterId, elementType, field.FieldType, document);
                    if (typeResolvedParameter != null)
                    {
                        return typeResolvedParameter;
                    }
                }

                var resolvedParameter = ParameterRetriever.IdToParameter(parameterId, element, field.FieldType, document);
                if (resolvedParameter != null)
                {
                    return resolvedParameter;
                }

                resolvedParameter = ParameterRetriever.IdToParameter(parameterId, elementType, field.FieldType, document);
                if (resolvedParameter != null)
                {
                    return resolvedParameter;
                }

                if (document?.ProjectInformation != null)
                {
                    resolvedParameter = ParameterRetriever.IdToParameter(parameterId, document.ProjectInformation, document);
                    if (resolvedParameter != null)
                    {
                        return resolvedParameter;
                    }
                }

                // Negative ids are built-in parameter ids, so they can be cast straight to
                // BuiltInParameter and read with get_Parameter when the retriever finds nothing.
                // The preferred scope is tried first, then the other, then project information.
                if (parameterId.Value < 0)
                {
                    var builtInParameter = (BuiltInParameter)parameterId.Value;
                    var builtInParameterInDifferentScope = prefersTypeScope
                        ? elementType?.get_Parameter(builtInParameter)
                        : element?.get_Parameter(builtInParameter);
                    if (builtInParameterInDifferentScope != null)
                    {
                        return builtInParameterInDifferentScope;
                    }

                    builtInParameterInDifferentScope = prefersTypeScope
                        ? element?.get_Parameter(builtInParameter)
                        : elementType?.get_Parameter(builtInParameter);
                    if (builtInParameterInDifferentScope != null)
                    {
                        return builtInParameterInDifferentScope;
                    }

                    return document?.ProjectInformation?.get_Parameter(builtInParameter);
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private static bool IsProjectInfoFieldScope(ScheduleField field)
        {
            try
            {
                return field != null && field.FieldType == ScheduleFieldType.ProjectInfo;
            }
            catch
            {
                return false;
            }
        }

        private static bool PrefersTypeScope(ScheduleField field)
        {
            try
            {
                return field != null && field.FieldType == ScheduleFieldType.ElementType;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Instance value wins over type value; blank or whitespace text counts as missing. Any
        /// exception gives an empty string, and so does a parameter blank on both.
        /// </summary>
        private static string ResolveBuiltInValue(Element element, Element elementType, BuiltInParameter builtInParameter)
        {
            try
            {
                var instanceValue = ReadParameter(element?.get_Parameter(builtInParameter));
                if (!string.IsNullOrWhiteSpace(instanceValue))
                {
                    return instanceValue;
                }

                var typeValue = ReadParameter(elementType?.get_Parameter(builtInParameter));
                if (!string.IsNullOrWhiteSpace(typeValue))
                {
                    return typeValue;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Same instance-then-type rule as ResolveBuiltInValue, but for the id held in
        /// FamilyAndTypeParameterId, and without exception handling.
        /// </summary>
        private static string ResolveFamilyAndTypeValue(Element element, Element elementType)
        {
            var fromInstance = ReadParameter(element?.get_Parameter((BuiltInParameter)FamilyAndTypeParameterId.Value));
            if (!string.IsNullOrWhiteSpace(fromInstance))
            {
                return fromInstance;
            }

            var fromType = ReadParameter(elementType?.get_Parameter((BuiltInParameter)FamilyAndTypeParameterId.Value));
            if (!string.IsNullOrWhiteSpace(fromType))
            {
                return fromType;
            }

            return string.Empty;
        }

        /// <summary>
        /// Each of the two lookups has its own try, so a failure reading the family name still lets
        /// the category name be tried.
        /// </summary>
        private static string ResolveFamilyValue(Element element, Element elementType)
        {
            try
            {
                if (elementType is ElementType typedElementType)
                {
                    var familyName = typedElementType.FamilyName;
                    if (!string.IsNullOrWhiteSpace(familyName))
                    {
                        return familyName;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return element?.Category?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Type name first, then the element's own name; a blank type name counts as missing, and
        /// an exception at either step moves on or gives an empty string.
        /// </summary>
        private static string ResolveTypeValue(Element element, Element elementType)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(elementType?.Name))
                {
                    return elementType.Name;
                }
            }
            catch
            {
            }

            try
            {
                return element?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Prefers the formatted display text; only when that is blank does it fall back to the raw
        /// stored value in invariant culture. Example: a double with no display text and value 0.5
        /// gives "0.5"; G17 writes enough digits to round-trip the double. An ElementId gives its
        /// numeric value, so a reference compares by id, not by name.
        /// </summary>
        private static string ReadParameter(Parameter parameter)
        {
            if (parameter == null)
            {
                return string.Empty;
            }

            var displayValue = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(displayValue))
            {
                return displayValue;
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString() ?? string.Empty;
                case StorageType.Integer:
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return parameter.AsDouble().ToString("G17", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return parameter.AsElementId()?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// A null list is treated as an empty row, so the key builder always receives a list.
        /// </summary>
        private static string BuildRowSignature(IList<string> rowTexts)
        {
            var builder = new DeliverSnapshotIdentityKeyBuilder();
            return builder.BuildKey(rowTexts ?? Array.Empty<string>());
        }

        /// <summary>
        /// Builds a "|"-joined key from labelled, normalized parts. Family-and-type, when present,
        /// takes the place of separate family and type. Example: family "Door", type "900", mark
        /// "D1", no type mark gives "F=…|T=…|M=…" with each value normalized. All inputs blank
        /// gives an empty string, not a key with no parts.
        /// </summary>
        private static string BuildCompositeKey(string familyAndType, string family, string type, string mark, string typeMark)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(familyAndType))
            {
                parts.Add("FT=" + Normalize(familyAndType));
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(family))
                {
                    parts.Add("F=" + Normalize(family));
                }
                if (!string.IsNullOrWhiteSpace(type))
                {
                    parts.Add("T=" + Normalize(type));
                }
            }

            if (!string.IsNullOrWhiteSpace(mark))
            {
                parts.Add("M=" + Normalize(mark));
            }

            if (!string.IsNullOrWhiteSpace(typeMark))
            {
                parts.Add("TM=" + Normalize(typeMark));
            }

            return parts.Count == 0 ? string.Empty : string.Join("|", parts);
        }

        /// <summary>
        /// Writes the chosen element's id, unique id, method, reason and candidate counts onto the
        /// export row. A null row or element leaves the row untouched.
        /// </summary>
        private static void AssignResolvedIdentity(
            DLVRExportSnapshotRow row,
            Element element,
            string method,
            string reason,
            int? candidateElementCount,
            int? candidateRowCount)
        {
            if (row == null || element == null)
            {
                return;
            }

            row.ElementIdInteger = (int)element.Id.Value;
            row.UniqueId = element.UniqueId ?? string.Empty;
            row.IdentityResolutionMethod = method ?? string.Empty;
            row.IdentityResolutionReason = reason ?? string.Empty;
            row.CandidateElementCount = candidateElementCount;
            row.CandidateRowCount = candidateRowCount;
            // FlowOrderFallbackMethod pairs by order rather than by identity, so the row is marked
            // uncertain and not comparable. Every other method counts as an exact element
            // identity, and CompareConfidence is left as it was.
            if (string.Equals(row.IdentityResolutionMethod, FlowOrderFallbackMethod, StringComparison.Ordinal))
            {
                row.PairingConfidence = DLVRRowPairingConfidence.Uncertain;
                row.CompareConfidence = DLVRCompareConfidence.NotComparable;
            }
            else
            {
                row.PairingConfidence = DLVRRowPairingConfidence.ExactElementIdentity;
            }
            AddIdentityDecision(
                row,
                $"Resolved: method='{row.IdentityResolutionMethod}', reason='{row.IdentityResolutionReason}', elementId={row.ElementIdInteger}, uniqueId='{row.UniqueId}', candidateElementCount={(candidateElementCount.HasValue ? candidateElementCount.Value.ToString() : "null")}, candidateRowCount={(candidateRowCount.HasValue ? candidateRowCount.Value.ToString() : "null")}.");
            // Earlier identity warnings are cleared only after the decision is logged and before
            // the fallback warning is added, so that warning is not cleared away.
            ClearIdentityWarnings(row);
            if (string.Equals(row.IdentityResolutionMethod, FlowOrderFallbackMethod, StringComparison.Ordinal))
            {
                AddWarning(row, "FlowOrderFallback used: diagnostic-only identity, comparison is not stable.");
            }
        }

        /// <summary>
        /// Copies a candidate's identity onto a temporary row and marks it resolved; a null row or
        /// candidate leaves the row untouched.
        /// </summary>
        private static void AssignResolvedIdentity(
            TempIdentityRow row,
            CandidateElementInfo candidate,
            string reason,
            int? candidateElementCount,
            int? candidateRowCount)
        {
            if (row == null || candidate == null)
            {
                return;
            }

            row.ElementIdInteger = candidate.ElementIdInteger;
            row.UniqueId = candidate.UniqueId;
            row.IsResolved = true;
            row.ResolutionReason = reason ?? string.Empty;
            row.CandidateElementCount = candidateElementCount;
            row.CandidateRowCount = candidateRowCount;
            // ToList makes new lists, so later changes to the candidate's key parts or trace do
            // not show up on the row; a null source becomes an empty list.
            row.CandidateKeySamples = candidate.FullComparableKeyParts?.ToList() ?? new List<string>();
            row.CandidateResolutionTrace = candidate.ResolutionTrace?.ToList() ?? new List<string>();
        }
    }
}
