/*
 * Adds helper members to the pairing service: candidate built-in parameter ids for each identity
 * kind, builders for a diagnostic snapshot of one row and its paired element, and a classifier
 * that compares a row's displayed value with the element's. BuildRowElementMemoryDump looks up the
 * temp row by row index and the element by integer id, then delegates to BuildRowMemoryDump,
 * BuildElementMemoryDump and BuildFieldComparisonMemoryDump. The field comparison calls
 * BuildMatchKind for each field, which falls back to TryExtractDirectDisplayNumber when text
 * differs. The helpers are static and keep no state between calls; the instance only holds an
 * identity field map builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
            /// <summary>
            /// Yields the family-related built-in parameter ids lazily in a fixed order, creating
            /// fresh ElementId objects on each enumeration.
            /// </summary>
            private static IEnumerable<ElementId> GetFamilyCandidateParameterIds()
            {
                yield return new ElementId(BuiltInParameter.ELEM_FAMILY_PARAM);
                yield return new ElementId(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            }

            /// <summary>
            /// Yields three type-name parameter ids, in the order shown, each time it is
            /// enumerated.
            /// </summary>
            private static IEnumerable<ElementId> GetTypeCandidateParameterIds()
            {
                yield return new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                yield return new ElementId(BuiltInParameter.ELEM_TYPE_PARAM);
                yield return new ElementId(BuiltInParameter.SYMBOL_NAME_PARAM);
            }

            /// <summary>
            /// Yields the single static FamilyAndTypeParameterId instead of a BuiltInParameter
            /// value, so every enumeration returns the same ElementId instance.
            /// </summary>
            private static IEnumerable<ElementId> GetFamilyAndTypeCandidateParameterIds()
            {
                yield return FamilyAndTypeParameterId;
            }

            private static IEnumerable<ElementId> GetMarkCandidateParameterIds()
            {
                yield return new ElementId(BuiltInParameter.ALL_MODEL_MARK);
            }

            private static IEnumerable<ElementId> GetTypeMarkCandidateParameterIds()
            {
                yield return new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            }

            private static IEnumerable<ElementId> GetElementIdCandidateParameterIds()
            {
                yield return new ElementId(BuiltInParameter.ID_PARAM);
            }

            /// <summary>
            /// Builds one anonymous diagnostic object for a snapshot row. Null dictionaries or a
            /// null row leave tempRow and element null instead of throwing, and a null row reports
            /// -1 and empty strings.
            /// </summary>
            private static object BuildRowElementMemoryDump(DLVRExportSnapshotRow row, IReadOnlyDictionary<int, TempRowComparableSignature> tempRowsByVisibleIndex, IReadOnlyDictionary<long, ElementComparableSignature> elementsById, IReadOnlyList<ScheduleComparableField> comparableFields)
            {
                // The temp-row lookup uses RowIndex against a dictionary keyed by visible index,
                // so both must use the same numbering or no temp row is found.
                TempRowComparableSignature tempRow = row != null && tempRowsByVisibleIndex != null && tempRowsByVisibleIndex.TryGetValue(row.RowIndex, out var matchedTemp) ? matchedTemp : null;
                // A row without an integer element id skips the lookup, so elementSignature ends
                // up null.
                ElementComparableSignature element = row?.ElementIdInteger != null && elementsById != null && elementsById.TryGetValue(row.ElementIdInteger.Value, out var matchedElement) ? matchedElement : null;
                return new
                {
                    row = row?.RowIndex ?? -1,
                    kind = row?.RowKind.ToString() ?? string.Empty,
                    elementId = row?.ElementIdInteger,
                    uniqueId = row?.UniqueId ?? string.Empty,
                    resolution = row?.IdentityResolutionMethod ?? string.Empty,
                    reason = row?.IdentityResolutionReason ?? string.Empty,
                    compare = row?.CompareConfidence.ToString() ?? string.Empty,
                    pairing = row?.PairingConfidence.ToString() ?? string.Empty,
                    rowSignature = BuildRowMemoryDump(row, tempRow),
                    elementSignature = element != null ? BuildElementMemoryDump(element) : null,
                    fieldComparisons = BuildFieldComparisonMemoryDump(tempRow, element, comparableFields)
                };
            }

            /// <summary>
            /// Copies the row's text lists and keys, putting empty lists or strings in place of
            /// nulls. The nested tempRow block is included only when a temp row was matched.
            /// </summary>
            private static object BuildRowMemoryDump(DLVRExportSnapshotRow row, TempRowComparableSignature tempRow)
            {
                return new
                {
                    visibleCellTexts = row?.VisibleCellTexts ?? new List<string>(),
                    dataOnlyFieldKeys = row?.DataOnlyFieldKeys ?? new List<string>(),
                    dataOnlyCellTexts = row?.DataOnlyCellTexts ?? new List<string>(),
                    dataOnlyProjectedVisibleCellTexts = row?.DataOnlyProjectedVisibleCellTexts ?? new List<string>(),
                    stableKey = row?.StableKey ?? string.Empty,
                    groupPath = row?.GroupPath ?? string.Empty,
                    semanticRowKey = row?.SemanticRowKey ?? string.Empty,
                    semanticRowKeyDisplay = row?.SemanticRowKeyDisplay ?? string.Empty,
                    visibleRowHash = row?.VisibleRowHash ?? string.Empty,
                    identityRowKeyParts = row?.IdentityRowKeyParts ?? new List<string>(),
                    candidateIdentityKeyPartsSample = row?.CandidateIdentityKeyPartsSample ?? new List<string>(),
                    identityDecisionTrace = row?.IdentityDecisionTrace ?? new List<string>(),
                    tempRow = tempRow == null ? null : new
                    {
                        tempRowIndex = tempRow.TempRowIndex,
                        visibleDataRowIndex = tempRow.VisibleDataRowIndex,
                        injectedFamilyAndTypeFieldKey = tempRow.InjectedFamilyAndTypeFieldKey ?? string.Empty,
                        familyAndType = tempRow.FamilyAndType ?? string.Empty,
                        strongHash = tempRow.StrongHash ?? string.Empty,
                        weakHash = tempRow.WeakHash ?? string.Empty,
                        values = tempRow.Values.OrderBy(pair => pair.Key.IntegerValue).Select(pair => new
                        {
                            fieldId = pair.Key.IntegerValue,
                            rawDisplay = pair.Value?.RawDisplayValue ?? string.Empty,
                            normalized = pair.Value?.NormalizedDisplayValue ?? string.Empty,
                            storageType = pair.Value?.StorageType.ToString() ?? string.Empty
                        }).ToList()
                    }
                };
            }

            /// <summary>
            /// Dumps an element signature with its resolved family and type details; a null element
            /// gives null ids, empty strings and an empty values list.
            /// </summary>
            private static object BuildElementMemoryDump(ElementComparableSignature element)
            {
                return new
                {
                    elementId = element?.ElementId?.Value,
                    uniqueId = element?.UniqueId ?? string.Empty,
                    familyAndType = element?.FamilyAndType ?? string.Empty,
                    familyAndTypeResolverSource = element?.FamilyAndTypeResolverSource ?? string.Empty,
                    elementTypeId = element?.ElementTypeId?.Value,
                    typeElementClass = element?.TypeElementClass ?? string.Empty,
                    typeElementName = element?.TypeElementName ?? string.Empty,
                    elementTypeFamilyName = element?.ElementTypeFamilyName ?? string.Empty,
                    resolvedFamilyName = element?.ResolvedFamilyName ?? string.Empty,
                    resolvedTypeName = element?.ResolvedTypeName ?? string.Empty,
                    values = element?.Values.OrderBy(pair => pair.Key.IntegerValue).Select(pair => new
                    {
                        fieldId = pair.Key.IntegerValue,
                        rawDisplay = pair.Value?.RawDisplayValue ?? string.Empty,
                        normalized = pair.Value?.NormalizedDisplayValue ?? string.Empty,
                        storageType = pair.Value?.StorageType.ToString() ?? string.Empty
                    }).Cast<object>().ToList() ?? new List<object>()
                };
            }

            /// <summary>
            /// Gives one comparison entry per comparable field, ordered by ComparableFieldIndex. A
            /// null field list gives an empty result, and null fields are dropped.
            /// </summary>
            private static List<object> BuildFieldComparisonMemoryDump(TempRowComparableSignature tempRow, ElementComparableSignature element, IReadOnlyList<ScheduleComparableField> comparableFields)
            {
                List<object> results = new List<object>();
                foreach (ScheduleComparableField field in (comparableFields ?? Array.Empty<ScheduleComparableField>()).Where(item => item != null).OrderBy(item => item.ComparableFieldIndex))
                {
                    // int.MinValue marks a field with no schedule field id; such fields are
                    // skipped because neither values dictionary can be looked up.
                    int fieldId = field.ScheduleFieldId?.IntegerValue ?? int.MinValue;
                    if (fieldId == int.MinValue)
                    {
                        continue;
                    }

                    // Both sides are looked up by the same ScheduleFieldId, so a field missing
                    // from either dictionary shows up as an empty value on that side.
                    ComparableValue rowValue = tempRow?.Values != null && tempRow.Values.TryGetValue(field.ScheduleFieldId, out var matchedRowValue) ? matchedRowValue : null;
                    ComparableValue elementValue = element?.Values != null && element.Values.TryGetValue(field.ScheduleFieldId, out var matchedElementValue) ? matchedElementValue : null;
                    // The blank flags test the raw display text, while BuildMatchKind tests
                    // normalized text, so the two can disagree when normalization empties a value.
                    bool rowBlank = string.IsNullOrWhiteSpace(rowValue?.RawDisplayValue);
                    bool elementBlank = string.IsNullOrWhiteSpace(elementValue?.RawDisplayValue);
                    string matchKind = BuildMatchKind(rowValue?.RawDisplayValue ?? string.Empty, elementValue?.RawDisplayValue ?? string.Empty, field, out double? usedTolerance, out double? numericDifference);
                    results.Add(new
                    {
                        scheduleFieldId = fieldId,
                        parameterId = field.ParameterId?.Value,
                        fieldName = field.FieldName ?? string.Empty,
                        columnHeading = field.ColumnHeading ?? string.Empty,
                        wasInjectedFamilyAndType = field.WasInjectedFamilyAndType,
                        rowValue = new
                        {
                            rawDisplay = rowValue?.RawDisplayValue ?? string.Empty,
                            normalized = rowValue?.NormalizedDisplayValue ?? string.Empty,
                            storageType = rowValue?.StorageType.ToString() ?? string.Empty,
                            hasValue = rowValue?.HasValue ?? false,
                            isComparable = rowValue?.IsComparable ?? false
                        },
                        elementValue = new
                        {
                            rawDisplay = elementValue?.RawDisplayValue ?? string.Empty,
                            normalized = elementValue?.NormalizedDisplayValue ?? string.Empty,
                            storageType = elementValue?.StorageType.ToString() ?? string.Empty,
                            hasValue = elementValue?.HasValue ?? false,
                            isComparable = elementValue?.IsComparable ?? false
                        },
                        matchKind,
                        rowBlank,
                        elementBlank,
                        usedTolerance,
                        numericDifference,
                        rowNumericValue = rowValue?.NumericValueInternal,
                        elementNumericValue = elementValue?.NumericValueInternal
                    });
                }

                return results;
            }

            /// <summary>
            /// Classifies a row/element value pair, checking in order: both empty, one empty, equal
            /// after normalization, equal after a second normalization pass, numerically equal
            /// within tolerance, then text mismatch. The two out values are set only when both
            /// sides parse as numbers.
            /// </summary>
            private static string BuildMatchKind(string rowValue, string elementValue, ScheduleComparableField field, out double? usedTolerance, out double? numericDifference)
            {
                usedTolerance = null;
                numericDifference = null;
                string normalizedRow = NormalizeDirectFieldValue(rowValue);
                string normalizedElement = NormalizeDirectFieldValue(elementValue);
                if (string.IsNullOrWhiteSpace(normalizedRow) && string.IsNullOrWhiteSpace(normalizedElement))
                {
                    return "BothEmpty";
                }

                // Exactly one side is empty here, because the both-empty case has already
                // returned.
                if (string.IsNullOrWhiteSpace(normalizedRow) || string.IsNullOrWhiteSpace(normalizedElement))
                {
                    return "EmptyMismatch";
                }

                if (string.Equals(normalizedRow, normalizedElement, StringComparison.Ordinal))
                {
                    return "ExactText";
                }

                // Runs the normalization again on the already normalized strings; ExactNormalized
                // is returned only when this second pass makes them equal.
                string strippedRow = NormalizeDirectFieldValue(normalizedRow);
                string strippedElement = NormalizeDirectFieldValue(normalizedElement);
                if (string.Equals(strippedRow, strippedElement, StringComparison.Ordinal))
                {
                    return "ExactNormalized";
                }

                // The number extraction reads the original display strings, not the normalized
                // ones, so unit suffixes and separators are still present.
                if (TryExtractDirectDisplayNumber(rowValue, out double rowNumber, out int rowDecimals) &&
                    TryExtractDirectDisplayNumber(elementValue, out double elementNumber, out int elementDecimals))
                {
                    // The rounding band is half a unit in the last decimal place of the less
                    // precise value. Example: "12.5 m" against "12.46 m" gives decimals 1 and 2, a
                    // band of 0.05 and a difference of 0.04, which gives NumericUnitAware.
                    double roundingBandTolerance = 0.5 * Math.Pow(10d, -Math.Min(rowDecimals, elementDecimals));
                    // A missing or smaller field tolerance is raised to 0.0001, so values that
                    // differ only by floating-point noise still match.
                    double configuredTolerance = Math.Max(field?.NumericTolerance ?? 0d, 0.0001);
                    double effectiveTolerance = Math.Max(configuredTolerance, roundingBandTolerance);
                    double difference = Math.Abs(rowNumber - elementNumber);
                    usedTolerance = effectiveTolerance;
                    numericDifference = difference;
                    if (difference <= effectiveTolerance)
                    {
                        return "NumericUnitAware";
                    }

                    return "NumericMismatch";
                }

                return "TextMismatch";
            }

            /// <summary>
            /// Pulls the first signed number out of display text and reports how many digits follow
            /// the decimal separator. It returns false with decimalPlaces -1 for empty text or text
            /// without a digit.
            /// </summary>
            private static bool TryExtractDirectDisplayNumber(string value, out double number, out int decimalPlaces)
            {
                number = 0d;
                decimalPlaces = -1;
                string text = (value ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return false;
                }

                // Takes the first run that starts with an optional sign and digits and continues
                // through digits, whitespace, dots and commas, so trailing unit text is not
                // included.
                Match match = Regex.Match(text, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
                if (!match.Success)
                {
                    return false;
                }

                // Removes normal, non-breaking and narrow no-break spaces used as thousands
                // separators. Other whitespace the regex allowed, such as tabs, stays and makes
                // the later parse fail.
                string raw = match.Value.Replace("\u00a0", " ").Replace("\u202f", " ").Replace(" ", string.Empty);
                int commaIndex = raw.LastIndexOf(',');
                int dotIndex = raw.LastIndexOf('.');
                string normalized = raw;
                if (commaIndex >= 0 || dotIndex >= 0)
                {
                    // Whichever separator appears last is taken as the decimal mark. Example: "1
                    // 234,5" becomes "1234,5", the comma is last, decimals is 1 and the parsed
                    // value is 1234.5. "1,234" is read as 1.234 with three decimals.
                    bool commaIsDecimal = commaIndex > dotIndex;
                    int decimalIndex = commaIsDecimal ? commaIndex : dotIndex;
                    // A separator at the very end of the match counts as zero decimal places.
                    decimalPlaces = decimalIndex >= 0 && decimalIndex < raw.Length - 1
                        ? raw.Length - decimalIndex - 1
                        : 0;
                    // The other separator is treated as a thousands separator and dropped, and a
                    // decimal comma is turned into a dot for invariant parsing.
                    normalized = commaIsDecimal
                        ? raw.Replace(".", string.Empty).Replace(',', '.')
                        : raw.Replace(",", string.Empty);
                }
                else
                {
                    decimalPlaces = 0;
                }

                // Invariant culture with NumberStyles.Float accepts the dot-decimal form built
                // above.
                return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }

            /// <summary>
            /// Each service instance creates and keeps its own identity field map builder.
            /// </summary>
            private readonly DeliverSnapshotIdentityFieldMapBuilder _identityFieldMapBuilder = new DeliverSnapshotIdentityFieldMapBuilder();

            public DLVRRowElementPairingService()
            {
            }

            /// <summary>
            /// The fixed id returned by GetFamilyAndTypeCandidateParameterIds.
            /// </summary>
            private static readonly ElementId FamilyAndTypeParameterId = new ElementId(-1002052L);
            /// <summary>
            /// Uppercase header tokens, grouped by identity kind: family, type, family and type,
            /// mark, type mark and element id. The combined family-and-type and type-mark groups
            /// contain phrases that also include the shorter family, type and mark tokens.
            /// </summary>
            private static readonly string[] FamilyFieldTokens = new string[] { "RODINA", "FAMILY" };
            private static readonly string[] TypeFieldTokens = new string[] { "TYP", "TYPE" };
            private static readonly string[] FamilyAndTypeFieldTokens = new string[] { "FAMILY AND TYPE", "RODINA A TYP", "RODINA:TYP" };
            private static readonly string[] MarkFieldTokens = new string[] { "OZNACENI", "MARK" };
            private static readonly string[] TypeMarkFieldTokens = new string[] { "OZNACENI TYPU", "TYPE MARK" };
            private static readonly string[] ElementIdFieldTokens = new string[] { "ELEMENT ID", "ID", "ELEMENTID" };
    }
}
