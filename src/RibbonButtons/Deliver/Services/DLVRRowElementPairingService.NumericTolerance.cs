/*
 * Prepares Revit schedule definitions for row export and turns displayed cell text into comparable
 * numbers with a tolerance. The schedule helpers move appended helper fields behind the original
 * columns, unhide identity fields, make sure an element-id field exists, and switch off titles,
 * headers, totals and group headers and footers so that only data rows remain. Numeric
 * normalization finds a field's spec type, display unit and format options through a chain of
 * fallbacks. It parses the text with Revit's UnitFormatUtils and then with a culture-tolerant
 * regex parser, and takes its tolerance from format accuracy, from the digits shown or from a
 * per-spec default. Many Revit calls are wrapped so that a failure gives null, zero or no change
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ADB = Autodesk.Revit.DB;
using ADBA = Autodesk.Revit.DB.Architecture;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using AlnoRex.RibbonButtons.Deliver.UI;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Works on a copy of the field order and moves each distinct, resolvable helper field to
        /// the end, so helper columns follow the original columns in argument order. For example,
        /// with order [A, B, H1, C] and helper H1 the result is [A, B, C, H1]. The order is written
        /// back once, even when nothing moved.
        /// </summary>
        private static void MoveAppendedHelperFieldsToEnd(
    ADB.ScheduleDefinition definition,
    List<VisibleFieldInfo> originalVisibleFields,
    params ADB.ScheduleFieldId[] helperFieldIds)
        {
            if (definition == null)
            {
                return;
            }

            // A mutable list is needed because Remove and Add rearrange it, and the whole list
            // goes to SetFieldOrder.
            IList<ADB.ScheduleFieldId> fieldOrder = definition.GetFieldOrder().ToList();
            // Null ids are skipped, and grouping by IntegerValue keeps only the first of any
            // repeated ids.
            foreach (ADB.ScheduleFieldId fieldId in helperFieldIds
                .Where(id => id != null)
                .GroupBy(id => id.IntegerValue)
                .Select(group => group.First()))
            {
                ADB.ScheduleField? field = null;

                try
                {
                    field = definition.GetField(fieldId);
                }
                catch
                {
                    field = null;
                }

                if (field == null)
                {
                    continue;
                }

                // A helper that duplicates a column the user already had visible, by parameter or
                // by label, keeps its current position.
                if (MatchesOriginalVisibleField(field, originalVisibleFields))
                {
                    continue;
                }

                // Remove followed by Add moves the id to the end. If the id was not in the order,
                // Remove does nothing and Add appends it.
                fieldOrder.Remove(fieldId);
                fieldOrder.Add(fieldId);
            }

            definition.SetFieldOrder(fieldOrder);
        }

        /// <summary>
        /// Treats a field as original when both parameter ids are known and equal, or when the
        /// normalized labels match ignoring case. The label test also runs when the ids differ, so
        /// two parameters that share a label count as a match.
        /// </summary>
        private static bool MatchesOriginalVisibleField(ADB.ScheduleField field, List<VisibleFieldInfo> originalVisibleFields)
        {
            string normalizedLabel = NormalizeFieldLabel(GetFieldLabel(field));
            ADB.ElementId? parameterId = null;
            // If reading ParameterId throws, only the label comparison decides.
            try
            {
                parameterId = field?.ParameterId;
            }
            catch
            {
                parameterId = null;
            }

            return originalVisibleFields.Any(original =>
                (parameterId != null && original.ParameterId != null && parameterId == original.ParameterId) ||
                string.Equals(original.NormalizedLabel, normalizedLabel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks up the field's visible column by integer id. It returns -1 for a null id or no
        /// match, and GetAt turns that into an empty string.
        /// </summary>
        private static int FindVisibleIndex(List<VisibleFieldInfo> visibleFields, ADB.ScheduleFieldId fieldId)
        {
            if (fieldId == null)
            {
                return -1;
            }

            return visibleFields.FirstOrDefault(item => item.FieldId == fieldId.IntegerValue)?.VisibleIndex ?? -1;
        }

        /// <summary>
        /// Only unhides fields and never hides any. Fields whose integer id is among the identity
        /// map's included fields are made visible. Fields that fail to load or refuse the change
        /// are skipped silently.
        /// </summary>
        private static void EnsureIdentityFieldsVisible(ADB.ScheduleDefinition definition, DeliverSnapshotIdentityFieldMap? identityFieldMap)
        {
            if (definition == null || identityFieldMap == null)
            {
                return;
            }

            var includedFieldIds = new HashSet<int>(identityFieldMap.IncludedFields.Select(field => field.FieldId));
            for (int index = 0; index < definition.GetFieldCount(); index++)
            {
                ADB.ScheduleField? field = null;
                try
                {
                    field = definition.GetField(index);
                }
                catch
                {
                    field = null;
                }

                if (field == null || !includedFieldIds.Contains(field.FieldId.IntegerValue))
                {
                    continue;
                }

                try
                {
                    field.IsHidden = false;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sets each named display flag to false through reflection, so a name that the definition
        /// type does not expose is ignored rather than failing. Sort and group fields then get
        /// their headers, footers and blank lines switched off, one index at a time.
        /// </summary>
        private static void StripNonDataRows(ADB.ViewSchedule schedule)
        {
            ADB.ScheduleDefinition? definition = schedule?.Definition;
            if (definition == null)
            {
                return;
            }

            SetBooleanProperty(definition, "ShowTitle", false);
            SetBooleanProperty(definition, "ShowHeaders", false);
            SetBooleanProperty(definition, "ShowGrandTotal", false);
            SetBooleanProperty(definition, "ShowGrandTotalCount", false);
            SetBooleanProperty(definition, "ShowGrandTotalTitle", false);
            SetBooleanProperty(definition, "ShowBlankLine", false);
            SetBooleanProperty(definition, "ShowDividers", false);
            SetBooleanProperty(definition, "ShowDividerLine", false);
            SetBooleanProperty(definition, "ShowGridLines", false);
            SetBooleanProperty(definition, "ShowFooter", false);
            SetBooleanProperty(definition, "ShowFooterCount", false);
            SetBooleanProperty(definition, "ShowFooterTitle", false);

            // If the count cannot be read, it stays zero and no sort/group field is touched.
            int sortCount = 0;
            try
            {
                sortCount = definition.GetSortGroupFieldCount();
            }
            catch
            {
                sortCount = 0;
            }

            for (int index = 0; index < sortCount; index++)
            {
                ADB.ScheduleSortGroupField sortGroupField = definition.GetSortGroupField(index);
                SetBooleanProperty(sortGroupField, "ShowHeader", false);
                SetBooleanProperty(sortGroupField, "ShowFooter", false);
                SetBooleanProperty(sortGroupField, "ShowFooterCount", false);
                SetBooleanProperty(sortGroupField, "ShowFooterTitle", false);
                SetBooleanProperty(sortGroupField, "ShowBlankLine", false);
                try
                {
                    // Each modified sort/group field is written back at its own index. If the
                    // write-back fails, that group keeps its earlier settings.
                    definition.SetSortGroupField(index, sortGroupField);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Acts only on a public instance property that is writable and typed exactly bool, so a
        /// bool? property is not matched. In every other case, including a setter that throws, it
        /// does nothing.
        /// </summary>
        private static void SetBooleanProperty(object? target, string propertyName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            PropertyInfo? property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.PropertyType != typeof(bool))
            {
                return;
            }

            try
            {
                property.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first min(count, values.Count) cells, with nulls as empty strings. With five
        /// values, count 3 gives three cells and count 10 gives five. A null list or a count of
        /// zero or less gives an empty array.
        /// </summary>
        private static string[] TakeCells(IList<string>? values, int count)
        {
            if (values == null || count <= 0)
            {
                return Array.Empty<string>();
            }

            int take = Math.Min(count, values.Count);
            string[] result = new string[take];
            for (int i = 0; i < take; i++)
            {
                result[i] = values[i] ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Runs lazily, so values is read only when the sequence is enumerated. Each index goes
        /// through GetAt, so a bad index yields an empty string, and null indices yield nothing.
        /// </summary>
        private static IEnumerable<string> ProjectValues(IList<string>? values, IEnumerable<int> indices)
        {
            foreach (int index in indices ?? Enumerable.Empty<int>())
            {
                yield return GetAt(values, index);
            }
        }

        /// <summary>
        /// Null lists, negative or too-large indices and null cells all become an empty string, so
        /// callers never need bounds checks.
        /// </summary>
        private static string GetAt(IList<string>? values, int index)
        {
            if (values == null || index < 0 || index >= values.Count)
            {
                return string.Empty;
            }

            return values[index] ?? string.Empty;
        }

        /// <summary>
        /// Both parts are trimmed first. For example, "Door " and " 900x2100" give "Door:
        /// 900x2100". If only one part is non-blank, that part is returned alone, and two blank
        /// parts give an empty string.
        /// </summary>
        private static string BuildFamilyAndTypeDisplayValue(string? family, string? type)
        {
            family = (family ?? string.Empty).Trim();
            type = (type ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(family))
            {
                return type;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return family;
            }

            return $"{family}: {type}";
        }

        /// <summary>
        /// Converts the raw metadata into string ids, which are empty when unresolved, and a
        /// tolerance. The tolerance is half the format accuracy when that exists, otherwise the
        /// spec default, so it is always set because GetDefaultTolerance never returns null.
        /// </summary>
        private static (string SpecTypeId, string UnitTypeId, double? ComparisonTolerance) ResolveFieldUnitMetadata(
            VisibleFieldInfo field,
            DeliverSnapshotIdentityFieldDescriptor descriptor,
            ADB.Document? document,
            ADB.Parameter? parameter = null)
        {
            (ADB.ForgeTypeId? dataType, ADB.ForgeTypeId? displayUnit, ADB.FormatOptions? formatOptions) = ResolveFieldUnitMetadataRaw(
                field,
                descriptor,
                document,
                parameter);

            return (
                dataType?.TypeId ?? string.Empty,
                displayUnit?.TypeId ?? string.Empty,
                ResolveToleranceFromFormatOptions(formatOptions, displayUnit) ?? GetDefaultTolerance(dataType?.TypeId));
        }

        /// <summary>
        /// The data type is tried from the parameter's definition, then from a GetSpecTypeId method
        /// found on the field by reflection, then from the descriptor's ParameterElement in the
        /// document. Format options come from the field's own GetFormatOptions, with the project
        /// units for the data type as fallback. The display unit is read from whichever format
        /// options were found, and each step swallows its exceptions.
        /// </summary>
        private static (ADB.ForgeTypeId DataType, ADB.ForgeTypeId DisplayUnit, ADB.FormatOptions? FormatOptions) ResolveFieldUnitMetadataRaw(
            VisibleFieldInfo field,
            DeliverSnapshotIdentityFieldDescriptor descriptor,
            ADB.Document? document,
            ADB.Parameter? parameter = null)
        {
            ADB.ForgeTypeId? dataType = null;
            ADB.ForgeTypeId? displayUnit = null;
            ADB.FormatOptions? formatOptions = null;

            try
            {
                dataType = parameter?.Definition?.GetDataType();
            }
            catch
            {
                dataType = null;
            }

            if (dataType == null)
            {
                try
                {
                    MethodInfo? specTypeIdMethod = field?.Field?.GetType().GetMethod("GetSpecTypeId", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (specTypeIdMethod != null)
                    {
                        dataType = specTypeIdMethod.Invoke(field!.Field, null) as ADB.ForgeTypeId;
                    }
                }
                catch
                {
                    dataType = null;
                }
            }

            if (dataType == null)
            {
                // Only positive ids are looked up. Built-in parameters have negative ids and are
                // not ParameterElements.
                if (descriptor?.ParameterId != null && descriptor.ParameterId != ADB.ElementId.InvalidElementId && descriptor.ParameterId.Value > 0)
                {
                    try
                    {
                        if (document?.GetElement(descriptor.ParameterId) is ADB.ParameterElement parameterElement)
                        {
                            dataType = parameterElement.GetDefinition()?.GetDataType();
                        }
                    }
                    catch
                    {
                        dataType = null;
                    }
                }
            }

            try
            {
                MethodInfo? formatOptionsMethod = field?.Field?.GetType().GetMethod("GetFormatOptions", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (formatOptionsMethod != null)
                {
                    formatOptions = formatOptionsMethod.Invoke(field!.Field, null) as ADB.FormatOptions;
                }
            }
            catch
            {
                formatOptions = null;
            }

            // The project-unit fallback needs a known data type, because Units.GetFormatOptions is
            // keyed by spec.
            if (formatOptions == null && document != null && dataType != null)
            {
                try
                {
                    formatOptions = document.GetUnits().GetFormatOptions(dataType);
                }
                catch
                {
                    formatOptions = null;
                }
            }

            // When no format options are found, displayUnit stays null, so later parsing skips
            // unit conversion and tolerances stay in display units.
            if (formatOptions != null)
            {
                try
                {
                    displayUnit = formatOptions.GetUnitTypeId();
                }
                catch
                {
                    displayUnit = null;
                }
            }

            return (dataType, displayUnit, formatOptions);
        }

        /// <summary>
        /// Gives a value in Revit internal units plus a tolerance, and sets a warning code on
        /// failure or when the fallback parser was used. It fails early on blank text or an unknown
        /// spec type.
        /// </summary>
        private static bool TryNormalizeDisplayToComparableDouble(
            string displayValue,
            VisibleFieldInfo field,
            DeliverSnapshotIdentityFieldDescriptor descriptor,
            ADB.Document? document,
            out double comparableDouble,
            out double tolerance,
            out string warning)
        {
            comparableDouble = 0;
            tolerance = 0;
            warning = string.Empty;

            if (string.IsNullOrWhiteSpace(displayValue))
            {
                warning = "EmptyDisplayValue";
                return false;
            }

            (ADB.ForgeTypeId? dataType, ADB.ForgeTypeId? displayUnit, ADB.FormatOptions? formatOptions) = ResolveFieldUnitMetadataRaw(
                field,
                descriptor,
                document,
                parameter: null);
            if (dataType == null)
            {
                warning = "MissingSpecTypeId";
                return false;
            }

            // With no document the units are null and this parse fails at once, which leads to the
            // flexible fallback below.
            if (TryParseDisplayValueWithUnitFormatUtils(displayValue, document?.GetUnits(), dataType, out comparableDouble))
            {
                // Tolerance priority is format accuracy first, then the digits shown, then the
                // spec default.
                tolerance = ResolveToleranceFromFormatOptions(formatOptions, displayUnit)
                    ?? ResolveToleranceFromDisplay(displayValue, displayUnit)
                    ?? GetDefaultTolerance(dataType.TypeId);
                return true;
            }

            if (TryParseFlexibleDouble(displayValue, out double parsedNumber))
            {
                if (displayUnit != null)
                {
                    try
                    {
                        // The number is read in the display unit and converted. For example, "1
                        // 250 mm" with millimetres gives 1250, which becomes about 4.101 internal
                        // feet.
                        comparableDouble = ADB.UnitUtils.ConvertToInternalUnits(parsedNumber, displayUnit);
                    }
                    catch
                    {
                        comparableDouble = parsedNumber;
                    }
                }
                else
                {
                    comparableDouble = parsedNumber;
                }

                // In this branch the digits shown come before format accuracy, the reverse of the
                // order above.
                tolerance = ResolveToleranceFromDisplay(displayValue, displayUnit)
                    ?? ResolveToleranceFromFormatOptions(formatOptions, displayUnit)
                    ?? GetDefaultTolerance(dataType.TypeId);
                warning = "ParsedByFlexibleNumericFallback";
                return true;
            }

            warning = "FieldValueNormalizationFailed";
            return false;
        }

        /// <summary>
        /// Finds UnitFormatUtils.TryParse(Units, ForgeTypeId, string, out double) by its exact
        /// signature through reflection. If no such overload exists or the call throws, it returns
        /// false.
        /// </summary>
        private static bool TryParseDisplayValueWithUnitFormatUtils(
            string displayValue,
            ADB.Units? units,
            ADB.ForgeTypeId? specTypeId,
            out double internalValue)
        {
            internalValue = 0;
            if (units == null || specTypeId == null || string.IsNullOrWhiteSpace(displayValue))
            {
                return false;
            }

            try
            {
                MethodInfo? tryParseMethod = typeof(ADB.UnitFormatUtils)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(method =>
                    {
                        if (!string.Equals(method.Name, "TryParse", StringComparison.Ordinal))
                        {
                            return false;
                        }

                        ParameterInfo[] parameters = method.GetParameters();
                        return parameters.Length == 4 &&
                               parameters[0].ParameterType == typeof(ADB.Units) &&
                               parameters[1].ParameterType == typeof(ADB.ForgeTypeId) &&
                               parameters[2].ParameterType == typeof(string) &&
                               parameters[3].ParameterType == typeof(double).MakeByRefType();
                    });

                if (tryParseMethod != null)
                {
                    // The boxed 0.0 fills the by-ref slot. Reflection writes the out value back
                    // into this array, which is why it is read from invokeArgs[3] afterwards.
                    object?[] invokeArgs = new object?[] { units, specTypeId, displayValue, 0.0 };
                    object? result = tryParseMethod.Invoke(null, invokeArgs);
                    if (result is bool success && success)
                    {
                        internalValue = (double)invokeArgs[3]!;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Takes the first run that starts with an optional sign and a digit and continues with
        /// digits, whitespace, dots and commas, so unit text such as " m" after it is ignored.
        /// Spaces and no-break spaces are removed, so "1 250,5 mm" becomes "1250,5". The token is
        /// then tried under the current culture, cs-CZ, the invariant culture, commas changed to
        /// dots (invariant), and dots changed to commas (cs-CZ), and the first success wins. With
        /// an en-US current culture, "1,250" parses as 1250, whereas under cs-CZ it would be 1.25.
        /// </summary>
        private static bool TryParseFlexibleDouble(string rawValue, out double parsed)
        {
            parsed = 0;
            string trimmed = (rawValue ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            Match match = Regex.Match(trimmed, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            string token = match.Value.Replace("\u00A0", " ").Replace(" ", string.Empty);

            if (double.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
            {
                return true;
            }

            if (double.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.GetCultureInfo("cs-CZ"), out parsed))
            {
                return true;
            }

            if (double.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed))
            {
                return true;
            }

            if (double.TryParse(token.Replace(',', '.'), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed))
            {
                return true;
            }

            return double.TryParse(token.Replace('.', ','), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.GetCultureInfo("cs-CZ"), out parsed);
        }

        /// <summary>
        /// Estimates the rounding of the displayed text as half of its last shown digit, taking the
        /// count of characters after the last dot or comma as decimal places. For example, "12.35"
        /// has 2 places and gives 0.005, and "1250" has none and gives 0.5.
        /// </summary>
        private static double? ResolveToleranceFromDisplay(string displayValue, ADB.ForgeTypeId? unitTypeId)
        {
            string trimmed = (displayValue ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return null;
            }

            Match numberMatch = Regex.Match(trimmed, @"[-+]?\d+[\d\s\.,]*", RegexOptions.CultureInvariant);
            if (!numberMatch.Success)
            {
                return null;
            }

            string token = numberMatch.Value.Replace("\u00A0", " ").Replace(" ", string.Empty);
            int separatorIndex = Math.Max(token.LastIndexOf('.'), token.LastIndexOf(','));
            int decimalPlaces = separatorIndex >= 0 ? token.Length - separatorIndex - 1 : 0;
            double tolerance = 0.5 * Math.Pow(10, -decimalPlaces);

            if (unitTypeId == null)
            {
                return tolerance;
            }

            try
            {
                // The difference of two conversions turns the step into a span, so units with an
                // offset, such as temperatures, do not add their zero point to the tolerance.
                return ADB.UnitUtils.ConvertToInternalUnits(tolerance, unitTypeId) - ADB.UnitUtils.ConvertToInternalUnits(0, unitTypeId);
            }
            catch
            {
                return tolerance;
            }
        }

        /// <summary>
        /// Accuracy is the display rounding step, so half of it is the largest rounding error. For
        /// example, an accuracy of 0.01 m gives 0.005 m, about 0.0164 internal feet. A non-positive
        /// accuracy or any exception returns null so that the caller falls back.
        /// </summary>
        private static double? ResolveToleranceFromFormatOptions(ADB.FormatOptions? formatOptions, ADB.ForgeTypeId? unitTypeId)
        {
            if (formatOptions == null)
            {
                return null;
            }

            try
            {
                double accuracy = formatOptions.Accuracy;
                if (accuracy <= 0)
                {
                    return null;
                }

                double displayTolerance = accuracy * 0.5;
                if (unitTypeId == null)
                {
                    return displayTolerance;
                }

                return ADB.UnitUtils.ConvertToInternalUnits(displayTolerance, unitTypeId) - ADB.UnitUtils.ConvertToInternalUnits(0, unitTypeId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches an upper-cased substring of the spec id, and the first match in the listed order
        /// wins. An id containing both AREA and LENGTH therefore gets the area value. Empty or
        /// unrecognized ids get 0.000001.
        /// </summary>
        private static double GetDefaultTolerance(string? specTypeId)
        {
            string typeId = (specTypeId ?? string.Empty).ToUpperInvariant();
            if (typeId.Contains("AREA"))
            {
                return 0.001;
            }

            if (typeId.Contains("VOLUME"))
            {
                return 0.001;
            }

            if (typeId.Contains("LENGTH"))
            {
                return 0.0001;
            }

            if (typeId.Contains("ANGLE"))
            {
                return 0.00001;
            }

            if (typeId.Contains("SLOPE"))
            {
                return 0.000001;
            }

            if (typeId.Contains("NUMBER"))
            {
                return 0.000001;
            }

            if (typeId.Contains("CURRENCY"))
            {
                return 0.01;
            }

            return 0.000001;
        }

        /// <summary>
        /// Aims at the built-in element-id parameter. A non-null result from
        /// TryAddFieldByParameterId is returned as is. Otherwise the field is added as an instance
        /// field and made visible. If that throws, a field whose label contains one of the
        /// element-id tokens is used. Null means all three steps failed.
        /// </summary>
        private static ADB.ScheduleFieldId? EnsureElementIdField(ADB.ScheduleDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            var elementIdParameterId = new ADB.ElementId(ADB.BuiltInParameter.ID_PARAM);
            ADB.ScheduleFieldId? existing = TryAddFieldByParameterId(definition, elementIdParameterId);
            if (existing != null)
            {
                return existing;
            }

            try
            {
                ADB.ScheduleField added = definition.AddField(ADB.ScheduleFieldType.Instance, elementIdParameterId);
                if (added != null)
                {
                    added.IsHidden = false;
                    return added.FieldId;
                }
            }
            catch
            {
            }

            ADB.ScheduleField? byLabel = FindFieldByTokens(definition, ElementIdFieldTokens);
            if (byLabel != null)
            {
                byLabel.IsHidden = false;
                return byLabel.FieldId;
            }

            return null;
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with a space after applying
        /// Normalize, then collapses double spaces and trims. If Normalize leaves "Width (mm)"
        /// unchanged, it becomes "Width  mm " and then "Width mm".
        /// </summary>
        private static string NormalizeFieldLabel(string? value)
        {
            string normalized = Normalize(value);
            return new string(normalized
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ')
                .ToArray()).Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Checks for a case-insensitive substring. A null token set gives false, while a null
        /// token becomes an empty string, and IndexOf matches that in any value.
        /// </summary>
        private static bool ContainsAnyToken(string? value, IEnumerable<string> tokens)
        {
            string normalized = value ?? string.Empty;
            foreach (string token in tokens ?? Enumerable.Empty<string>())
            {
                if (normalized.IndexOf(token ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the cell text at the given visible index. A null row, null cells or an
        /// out-of-range index give an empty string through GetAt.
        /// </summary>
        private static string ExtractIdentityValue(DLVRExportSnapshotRow row, int index)
        {
            return GetAt(row?.VisibleCellTexts, index);
        }
    }
}
