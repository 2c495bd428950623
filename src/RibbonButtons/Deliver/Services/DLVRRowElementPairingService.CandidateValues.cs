/*
 * Builds one candidate record per element in a temporary schedule so that schedule rows can later
 * be paired with model elements. For each element, the identity value of each comparable field is
 * taken from the first non-blank of three sources: a Flow table rendering of the schedule, the
 * element's row in the temp schedule, or the element's own parameter. These values become
 * normalized tokens, a row signature and key parts. Family, type and mark values feed four
 * composite keys of decreasing strictness. A trace string per field records which source supplied
 * the value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Returns the index of the first descriptor that identifies the Family and Type field, or
        /// -1 for a null or empty list or when none matches. A descriptor matches either by
        /// parameter id or when any of its three normalized names contains one of the
        /// family-and-type tokens. Null descriptors are skipped, so the returned index still refers
        /// to the original list.
        /// </summary>
        static int FindInjectedFamilyAndTypeComparableIndex(IReadOnlyList<DeliverSnapshotIdentityFieldDescriptor> descriptors)
        {
            if (descriptors == null || descriptors.Count == 0)
                return -1;

            for (var i = 0; i < descriptors.Count; i++)
            {
                var descriptor = descriptors[i];
                if (descriptor == null)
                    continue;

                // A missing ParameterId becomes long.MinValue, so that descriptor can only match
                // through the name checks below.
                if ((descriptor.ParameterId?.Value ?? long.MinValue) == FamilyAndTypeParameterId.Value)
                    return i;

                var realFieldName = Normalize(descriptor.RealFieldName ?? string.Empty);
                var displayHeader = Normalize(descriptor.DisplayHeaderText ?? string.Empty);
                var fieldName = Normalize(descriptor.FieldName ?? string.Empty);

                if (ContainsAnyToken(realFieldName, FamilyAndTypeFieldTokens) ||
                    ContainsAnyToken(displayHeader, FamilyAndTypeFieldTokens) ||
                    ContainsAnyToken(fieldName, FamilyAndTypeFieldTokens))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Both lookups (Flow values and temp rows) are built once before the loop, and each
        /// element then reads its entry by integer id. The tempRows argument must not be null,
        /// because Where is called on it directly. Elements with no temp row or Flow entry still
        /// get a candidate, with those sources treated as empty.
        /// </summary>
        static List<CandidateElementInfo> BuildCandidateElements(
            ViewSchedule tempSchedule,
            TempScheduleLayout tempLayout,
            IList<TempIdentityRow> tempRows)
        {
            var identityKeyBuilder = new DeliverSnapshotIdentityKeyBuilder();
            var results = new List<CandidateElementInfo>();
            var elements = ResolveCandidateElements(tempSchedule);
            var flowResolvedValuesByElementId = BuildFlowResolvedDisplayValuesByElementId(tempSchedule, tempLayout?.ComparableFields);
            // Rows without an element id are dropped. When several rows share an id, the one with
            // the lowest RowIndex is kept; for example, rows 5 and 2 for element 300 leave row 2.
            var tempRowsByElementId = tempRows
                .Where(row => row.ElementIdInteger.HasValue)
                .GroupBy(row => row.ElementIdInteger.Value)
                .ToDictionary(group => group.Key, group => group.OrderBy(item => item.RowIndex).First());

            foreach (var element in elements)
            {
                // The same int form of the id is the key in both lookups built above, so it must
                // be produced the same way here.
                var elementIdInteger = (int)element.Id.Value;
                tempRowsByElementId.TryGetValue(elementIdInteger, out var tempRowForElement);
                flowResolvedValuesByElementId.TryGetValue(elementIdInteger, out var flowDisplayValues);

                var identityDisplayValues = BuildCandidateIdentityValues(
                    element,
                    tempLayout.ComparableFields,
                    tempLayout.IdentityFieldsInOrder,
                    tempRowForElement,
                    flowDisplayValues,
                    tempSchedule.Document,
                    out var valueResolutionTrace,
                    out var identityFieldValues);

                // Tokens follow the field order of IdentityFieldsInOrder, which the key builder
                // below relies on to line each token up with its field.
                var normalizedIdentityValues = identityFieldValues
                    .Select(BuildComparableToken)
                    .ToList();
                var elementType = ResolveElementType(element, tempSchedule.Document);
                var family = ResolveFamilyValue(element, elementType);
                var type = ResolveTypeValue(element, elementType);
                var familyAndType = ResolveFamilyAndTypeValue(element, elementType);
                // Family and type falls back in three steps: the element's own value, then a value
                // composed from family and type, then the temp row's text. It is empty only if all
                // three are blank.
                if (string.IsNullOrWhiteSpace(familyAndType))
                    familyAndType = BuildFamilyAndTypeDisplayValue(family, type);
                if (string.IsNullOrWhiteSpace(familyAndType))
                    familyAndType = tempRowForElement?.FamilyAndType ?? string.Empty;

                var mark = ResolveBuiltInValue(element, elementType, BuiltInParameter.ALL_MODEL_MARK);
                var typeMark = ResolveBuiltInValue(element, elementType, BuiltInParameter.ALL_MODEL_TYPE_MARK);

                var candidate = new CandidateElementInfo
                {
                    Element = element,
                    ElementIdInteger = elementIdInteger,
                    UniqueId = element.UniqueId ?? string.Empty,
                    FamilyAndType = familyAndType,
                    Family = family,
                    Type = type,
                    Mark = mark,
                    TypeMark = typeMark,
                    FullComparableSignature = BuildRowSignature(normalizedIdentityValues),
                    FullComparableKeyParts = identityKeyBuilder.BuildKeyParts(
                        tempLayout.IdentityFieldsInOrder,
                        normalizedIdentityValues),
                    IdentityDisplayValues = identityDisplayValues,
                    IdentityFieldValues = identityFieldValues,
                    ResolutionTrace = valueResolutionTrace
                };

                // Four keys from strict to loose: with both marks, without the type mark, without
                // the mark, and with neither mark.
                candidate.CompositeKey = BuildCompositeKey(candidate.FamilyAndType, candidate.Family, candidate.Type, candidate.Mark, candidate.TypeMark);
                candidate.SecondaryKey = BuildCompositeKey(candidate.FamilyAndType, candidate.Family, candidate.Type, candidate.Mark, null);
                candidate.TertiaryKey = BuildCompositeKey(candidate.FamilyAndType, candidate.Family, candidate.Type, null, candidate.TypeMark);
                candidate.WeakKey = BuildCompositeKey(candidate.FamilyAndType, candidate.Family, candidate.Type, null, null);
                results.Add(candidate);
            }

            // Sorting by element id makes the output order independent of the order in which
            // elements were resolved.
            return results
                .OrderBy(candidate => candidate.ElementIdInteger)
                .ToList();
        }

        /// <summary>
        /// Renders the schedule through the Flow table pipeline and maps each element id to one
        /// display string per comparable field, in field order. The result is an empty dictionary
        /// when the schedule has no document or there are no fields. Any exception in the pipeline
        /// is logged as a warning, and whatever was collected before it is returned.
        /// </summary>
        static Dictionary<int, List<string>> BuildFlowResolvedDisplayValuesByElementId(
            ViewSchedule schedule,
            IReadOnlyList<VisibleFieldInfo> comparableFields)
        {
            var results = new Dictionary<int, List<string>>();
            if (schedule?.Document == null ||
                comparableFields == null ||
                comparableFields.Count == 0)
            {
                return results;
            }

            try
            {
                IList<ScheduleFilter> filters = null;
                // A failure while reading the filters is treated the same as having no filters, so
                // the table is then built without a filter argument.
                try
                {
                    filters = schedule.Definition?.GetFilters();
                }
                catch
                {
                    filters = null;
                }

                var currentTable = filters != null
                    ? new global::AlnoRex.RibbonButtons.Flow.FlowTable.Table(
                        schedule,
                        schedule.Name ?? string.Empty,
                        filters)
                    : new global::AlnoRex.RibbonButtons.Flow.FlowTable.Table(
                        schedule,
                        schedule.Name ?? string.Empty);

                // The processors run in a fixed order: fields first, then the Revit element list,
                // then the table elements built from it, then parameters for each row. Each step
                // reads what the previous one stored on currentTable.
                var fieldProcessor = new global::AlnoRex.RibbonButtons.Flow.Processing.TableFieldProcessor(schedule.Document);
                fieldProcessor.Process(schedule, currentTable, null);

                var elementProcessor = new global::AlnoRex.RibbonButtons.Flow.Processing.TableElementProcessor(
                    schedule.Document,
                    global::AlnoRex.RibbonButtons.Flow.Localization.FlowLocale.English);
                elementProcessor.GetRevitElements(currentTable, null);
                elementProcessor.RevitToTableElements(currentTable, null);

                // Revit and table elements are paired by list position, so only indexes present in
                // both lists are processed.
                var rowCount = Math.Min(
                    currentTable.RevitElements?.Count ?? 0,
                    currentTable.TableElements?.Count ?? 0);

                for (var index = 0; index < rowCount; index++)
                    elementProcessor.GetParameters(currentTable.TableElements[index], currentTable.RevitElements[index], currentTable, index, null, null);

                for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    var revitElement = currentTable.RevitElements[rowIndex];
                    var tableElement = currentTable.TableElements[rowIndex];
                    if (revitElement == null || tableElement == null)
                        continue;

                    var values = new List<string>(comparableFields.Count);
                    foreach (var field in comparableFields)
                    {
                        var visibleIndex = field?.VisibleIndex ?? -1;
                        string displayValue;
                        // A field's cell is read at VisibleIndex + 2 in TableParameters. For
                        // example, VisibleIndex 0 reads entry 2, which needs at least three
                        // entries. A negative or out-of-range index yields an empty string, so
                        // every field still gets a value in the list.
                        if (visibleIndex >= 0 &&
                            visibleIndex + 2 < (tableElement.TableParameters?.Count ?? 0))
                        {
                            displayValue = tableElement.TableParameters[visibleIndex + 2]?.Value ?? string.Empty;
                        }
                        else
                        {
                            displayValue = string.Empty;
                        }

                        values.Add(displayValue);
                    }

                    var elementIdInteger = (int)revitElement.Id.Value;
                    // If an element appears in more than one row, its first row wins and later
                    // rows are ignored.
                    if (!results.ContainsKey(elementIdInteger))
                        results[elementIdInteger] = values;
                }

                DLVRLogService.Info(
                    $"Deliver Flow resolved display values for temp comparable fields: " +
                    $"schedule='{schedule.Name}', elements={results.Count}, fields={comparableFields.Count}.");
            }
            catch (Exception ex)
            {
                DLVRLogService.Warn("Deliver Flow resolved display value extraction failed for '" + schedule?.Name + "': " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// For each field, returns the chosen display value and fills two out lists: the identity
        /// value and a trace line. All three lists have one entry per field, in the same order.
        /// Descriptors are matched to fields by position, and a missing descriptor is passed on as
        /// null.
        /// </summary>
        static List<string> BuildCandidateIdentityValues(
            Element element,
            List<VisibleFieldInfo> fields,
            IReadOnlyList<DeliverSnapshotIdentityFieldDescriptor> descriptors,
            TempIdentityRow tempRowForElement,
            IReadOnlyList<string> flowDisplayValues,
            Document document,
            out List<string> valueResolutionTrace,
            out List<IdentityFieldValue> identityFieldValues)
        {
            var identityKeyBuilder = new DeliverSnapshotIdentityKeyBuilder();
            valueResolutionTrace = new List<string>();
            identityFieldValues = new List<IdentityFieldValue>();
            var results = new List<string>(fields?.Count ?? 0);
            var tempValues = tempRowForElement?.IdentityDisplayValues ?? new List<string>();

            for (var index = 0; index < (fields?.Count ?? 0); index++)
            {
                var field = fields[index];
                var descriptor = descriptors != null && index < descriptors.Count ? descriptors[index] : null;
                var rawValue = string.Empty;
                IdentityFieldValue directValue = null;
                // If reading the parameter throws, the direct value stays null and the raw text is
                // empty, so the Flow and temp sources decide the result.
                try
                {
                    directValue = BuildDirectIdentityFieldValue(element, field, descriptor, document);
                    rawValue = directValue.DisplayValue;
                }
                catch
                {
                    rawValue = string.Empty;
                }

                var flowDisplayValue = index < (flowDisplayValues?.Count ?? 0)
                    ? flowDisplayValues[index] ?? string.Empty
                    : string.Empty;
                var tempDisplayValue = index < tempValues.Count
                    ? tempValues[index] ?? string.Empty
                    : string.Empty;
                // The order is Flow, then temp, then direct, and whitespace-only text counts as
                // blank. For example, Flow "  ", temp "12" and direct "" resolve to "12".
                var resolvedDisplayValue = !string.IsNullOrWhiteSpace(flowDisplayValue)
                    ? flowDisplayValue
                    : (!string.IsNullOrWhiteSpace(tempDisplayValue) ? tempDisplayValue : rawValue);
                results.Add(resolvedDisplayValue);

                var resolvedValue = BuildScheduleIdentityFieldValue(
                    resolvedDisplayValue,
                    field,
                    descriptor,
                    document,
                    "ResolvedDisplay");
                // BuildScheduleIdentityFieldValue sets IsResolved to true whenever it returns a
                // value, so the resolved display wins in that case. The direct value is used only
                // when that call returns null, with a second display fallback after that.
                var identityFieldValue = resolvedValue?.IsResolved == true
                    ? resolvedValue
                    : (directValue ?? BuildScheduleIdentityFieldValue(
                        resolvedDisplayValue,
                        field,
                        descriptor,
                        document,
                        "DisplayFallback"));

                if (identityFieldValue == null)
                {
                    identityFieldValue = BuildScheduleIdentityFieldValue(
                        resolvedDisplayValue,
                        field,
                        descriptor,
                        document,
                        "DisplayFallback");
                }

                identityFieldValues.Add(identityFieldValue);

                // Parameter identity uses the built-in parameter id if there is one, otherwise the
                // shared parameter GUID, otherwise the parameter element id. It is empty when
                // there is no descriptor.
                var parameterIdentity = descriptor?.BuiltInParameterId?.ToString(CultureInfo.InvariantCulture)
                    ?? (string.IsNullOrWhiteSpace(descriptor?.SharedParameterGuid)
                        ? descriptor?.ParameterElementId.ToString(CultureInfo.InvariantCulture)
                        : descriptor.SharedParameterGuid)
                    ?? string.Empty;
                var realFieldName = descriptor?.RealFieldName ?? field?.Label ?? string.Empty;
                var fieldId = descriptor?.FieldId ?? -1;
                var normalizedDirect = identityKeyBuilder.Normalize(rawValue);
                var normalizedFlow = identityKeyBuilder.Normalize(flowDisplayValue);
                var normalizedTemp = identityKeyBuilder.Normalize(tempDisplayValue);
                var metadataSpecId = identityFieldValue?.UnitSpecId ?? string.Empty;
                var metadataTypeId = identityFieldValue?.UnitTypeId ?? string.Empty;
                var comparableDouble = identityFieldValue?.ComparableDouble?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty;
                var tolerance = identityFieldValue?.ComparisonTolerance?.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty;

                // A mismatch is recorded when the element's own parameter gave nothing but Flow or
                // temp text filled the field, since the key then rests on display text only.
                if (string.IsNullOrWhiteSpace(rawValue) && !string.IsNullOrWhiteSpace(resolvedDisplayValue))
                {
                    valueResolutionTrace.Add(
                        $"FieldResolutionMismatch: scheduleFieldId={fieldId}, displayHeader='{descriptor?.DisplayHeaderText ?? string.Empty}', realFieldName='{realFieldName}', parameterIdentity='{parameterIdentity}', specTypeId='{metadataSpecId}', unitTypeId='{metadataTypeId}', parameterSourceTried='DirectParameter', directValue='{rawValue}', flowResolvedDisplayValue='{flowDisplayValue}', tempScheduleValue='{tempDisplayValue}', normalizedDirect='{normalizedDirect}', normalizedFlow='{normalizedFlow}', normalizedTemp='{normalizedTemp}', comparableDouble='{comparableDouble}', tolerance='{tolerance}', finalIdentityValueSource='ResolvedDisplay'.");
                }
                else
                {
                    // This label follows the same precedence as resolvedDisplayValue, so the trace
                    // names the source that actually won.
                    var source = !string.IsNullOrWhiteSpace(flowDisplayValue)
                        ? "FlowResolvedDisplay"
                        : (!string.IsNullOrWhiteSpace(tempDisplayValue) ? TempScheduleMethod : "DirectParameter");
                    valueResolutionTrace.Add(
                        $"FieldResolution: scheduleFieldId={fieldId}, displayHeader='{descriptor?.DisplayHeaderText ?? string.Empty}', realFieldName='{realFieldName}', parameterIdentity='{parameterIdentity}', specTypeId='{metadataSpecId}', unitTypeId='{metadataTypeId}', parameterSourceTried='DirectParameter', directValue='{rawValue}', flowResolvedDisplayValue='{flowDisplayValue}', tempScheduleValue='{tempDisplayValue}', normalizedDirect='{normalizedDirect}', normalizedFlow='{normalizedFlow}', normalizedTemp='{normalizedTemp}', comparableDouble='{comparableDouble}', tolerance='{tolerance}', finalIdentityValueSource='{source}'.");
                }
            }

            return results;
        }

        /// <summary>
        /// Wraps a row of schedule cell texts as identity values tagged ScheduleCell. Only the
        /// shorter of the cell list and the field list is processed, so extra cells or fields are
        /// dropped.
        /// </summary>
        static List<IdentityFieldValue> BuildScheduleIdentityFieldValues(
            IReadOnlyList<string> displayValues,
            IReadOnlyList<VisibleFieldInfo> fields,
            IReadOnlyList<DeliverSnapshotIdentityFieldDescriptor> descriptors,
            Document document)
        {
            var values = new List<IdentityFieldValue>();
            var count = Math.Min(displayValues?.Count ?? 0, fields?.Count ?? 0);
            for (var index = 0; index < count; index++)
            {
                var field = fields[index];
                var descriptor = descriptors != null && index < descriptors.Count ? descriptors[index] : null;
                values.Add(BuildScheduleIdentityFieldValue(
                    displayValues[index] ?? string.Empty,
                    field,
                    descriptor,
                    document,
                    "ScheduleCell"));
            }

            return values;
        }

        /// <summary>
        /// Turns display text into an identity value that is always marked resolved and always
        /// stored as String. It counts as a numeric unit value only when unit metadata supplied a
        /// spec type id. Its comparable text is the normalized display text.
        /// </summary>
        static IdentityFieldValue BuildScheduleIdentityFieldValue(
            string displayValue,
            VisibleFieldInfo field,
            DeliverSnapshotIdentityFieldDescriptor descriptor,
            Document document,
            string resolutionSource)
        {
            var identityKeyBuilder = new DeliverSnapshotIdentityKeyBuilder();
            var fieldKey = BuildFieldKey(descriptor, field);
            var metadata = ResolveFieldUnitMetadata(field, descriptor, document, null);
            return new IdentityFieldValue
            {
                FieldKey = fieldKey,
                DisplayValue = displayValue ?? string.Empty,
                UnitSpecId = metadata.SpecTypeId,
                UnitTypeId = metadata.UnitTypeId,
                StorageType = StorageType.String,
                IsNumericUnitValue = !string.IsNullOrWhiteSpace(metadata.SpecTypeId),
                ResolutionSource = resolutionSource ?? string.Empty,
                IsResolved = true,
                ComparisonTolerance = metadata.ComparisonTolerance,
                ComparableText = identityKeyBuilder.Normalize(displayValue)
            };
        }

        /// <summary>
        /// Reads the field's parameter from the element or its type and sets the comparable text by
        /// storage type. Double uses normalized display text and is marked numeric; Integer uses
        /// the invariant integer; ElementId uses the id number. Anything else, including no
        /// parameter, uses normalized display text. IsResolved is true only when a parameter was
        /// found.
        /// </summary>
        static IdentityFieldValue BuildDirectIdentityFieldValue(
            Element element,
            VisibleFieldInfo field,
            DeliverSnapshotIdentityFieldDescriptor descriptor,
            Document document)
        {
            var identityKeyBuilder = new DeliverSnapshotIdentityKeyBuilder();
            var elementType = ResolveElementType(element, document);
            var parameter = TryResolveParameter(element, elementType, field?.Field);
            var displayValue = ReadParameter(parameter);
            var fieldKey = BuildFieldKey(descriptor, field);
            var metadata = ResolveFieldUnitMetadata(field, descriptor, document, parameter);
            var value = new IdentityFieldValue
            {
                FieldKey = fieldKey,
                DisplayValue = displayValue,
                UnitSpecId = metadata.SpecTypeId,
                UnitTypeId = metadata.UnitTypeId,
                StorageType = parameter?.StorageType ?? StorageType.None,
                ResolutionSource = "DirectParameter",
                IsResolved = parameter != null,
                ComparisonTolerance = metadata.ComparisonTolerance
            };

            if (parameter != null && parameter.StorageType == StorageType.Double)
            {
                value.IsNumericUnitValue = true;
                value.ComparableText = identityKeyBuilder.Normalize(displayValue);
                return value;
            }

            if (parameter != null && parameter.StorageType == StorageType.Integer)
            {
                value.ComparableText = parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                return value;
            }

            if (parameter != null && parameter.StorageType == StorageType.ElementId)
            {
                value.ComparableText = parameter.AsElementId()?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                return value;
            }

            value.ComparableText = identityKeyBuilder.Normalize(displayValue);
            return value;
        }

        static string BuildFieldKey(DeliverSnapshotIdentityFieldDescriptor descriptor, VisibleFieldInfo field)
        {
            // The descriptor's field id takes precedence over the field's. Any id of zero or more
            // gives a key such as "FieldId:7"; otherwise the real field name, then the label, is
            // used.
            var fieldId = descriptor?.FieldId ?? field?.FieldId ?? -1;
            return fieldId >= 0
                ? $"FieldId:{fieldId}"
                : descriptor?.RealFieldName ?? field?.Label ?? string.Empty;
        }

        /// <summary>
        /// A value with a comparable double becomes a quantized number string, using its own
        /// tolerance or else the default for its spec id. Any other value uses its comparable text,
        /// and null gives an empty string.
        /// </summary>
        static string BuildComparableToken(IdentityFieldValue value)
        {
            if (value == null)
                return string.Empty;

            if (value.ComparableDouble.HasValue)
            {
                return QuantizeComparableDouble(
                    value.ComparableDouble.Value,
                    value.ComparisonTolerance.HasValue
                        ? value.ComparisonTolerance.GetValueOrDefault()
                        : GetDefaultTolerance(value.UnitSpecId));
            }

            return value.ComparableText ?? string.Empty;
        }

        /// <summary>
        /// Rounds to the nearest multiple of the tolerance, with halves rounded away from zero, so
        /// values within half a step share a token. For example, 1.2346 with tolerance 0.001 gives
        /// 1234.6, which rounds to 1235 and then about 1.235. G17 prints every digit of the double.
        /// A tolerance of zero or less is replaced by 0.000001.
        /// </summary>
        static string QuantizeComparableDouble(double value, double tolerance)
        {
            var safeTolerance = tolerance > 0.0 ? tolerance : 0.000001;
            var quantized = Math.Round(value / safeTolerance, MidpointRounding.AwayFromZero) * safeTolerance;
            return quantized.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns true when the text contains any digit anywhere, so "A1" is true, while "-" and
        /// blank text are false. The optional sign in the pattern does not change whether a match
        /// is found.
        /// </summary>
        static bool LooksNumeric(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            return System.Text.RegularExpressions.Regex.IsMatch(
                input,
                @"[-+]?\d",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
    }
}
