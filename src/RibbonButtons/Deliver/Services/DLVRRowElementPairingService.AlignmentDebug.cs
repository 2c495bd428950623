/*
 * Re-runs the itemized row-to-element pairing pipeline for one schedule in debug mode and writes
 * what each stage produced into a folder. The stages run in this order: read body rows, classify
 * them, build comparable fields, build temp-row signatures, build element signatures, then pair
 * rows to elements with flow-order fallback turned off. The single rows list is handed to the
 * classifier and then to the pairing service inside the classification result. Every later section
 * reads the same row objects. One plain-text summary is written, followed by four indented JSON
 * files. An exception inside the try is logged as a warning and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Writes nothing and returns quietly unless the schedule has a document and folderPath is
        /// non-blank. snapshotId only affects the SnapshotId field of the row-resolution JSON. A
        /// null or blank value falls back to the schedule's UniqueId.
        /// </summary>
        public static void WriteIdentityAlignmentDebugForSnapshotFolder(
            ViewSchedule schedule,
            string folderPath,
            string snapshotId = null)
        {
            // A null schedule and a schedule without a document take the same exit, so callers get
            // no signal that nothing was written.
            if (schedule?.Document == null || string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            try
            {
                // Creates any missing parent folders and does nothing if the folder already
                // exists, so repeated dumps into one folder are fine.
                Directory.CreateDirectory(folderPath);

                DLVRScheduleBodyReader bodyReader = new DLVRScheduleBodyReader();
                // This list is the shared backbone of the dump. Classification, field building,
                // temp rows, pairing and every output section below all work on these same row
                // objects.
                List<DLVRExportSnapshotRow> rows = bodyReader.ReadBodyRows(schedule);

                DLVRScheduleRowRoleClassifier rowClassifier =
                    new DLVRScheduleRowRoleClassifier();

                // Classification must run on the rows before comparable fields and temp rows are
                // built from them. RowKind is what the Data-row counts and filters below select
                // on.
                rowClassifier.Classify(schedule, rows, new DLVRScheduleBodyReader());

                // Temp rows and element signatures are both built against this one field list.
                // That way their Values dictionaries are keyed by the same schedule field ids and
                // can be compared entry by entry.
                List<ScheduleComparableField> comparableFields =
                    DLVRItemizedIdentityPipelineBuilder.BuildComparableFields(schedule, rows);

                List<TempRowComparableSignature> tempRows =
                    DLVRItemizedIdentityPipelineBuilder.BuildTempComparableRows(rows, comparableFields);

                List<ElementComparableSignature> resolvedElements =
                    DLVRItemizedIdentityPipelineBuilder.BuildResolvedElementSignatures(
                        schedule.Document,
                        schedule,
                        comparableFields,
                        new DLVRSharedScheduleElementValueProvider());

                // Integer ids of the fields flagged as injected Family and Type. They are used
                // only to sort those values first in every ComparableValues listing. For example,
                // with injected id 12 and other ids 30 and 5, values print in the order 12, 5, 30.
                HashSet<int> injectedComparableFieldIds = new HashSet<int>(
                    comparableFields
                        .Where(field => field?.WasInjectedFamilyAndType == true && field.ScheduleFieldId != null)
                        .Select(field => field.ScheduleFieldId.IntegerValue));

                CanonicalItemizedScheduleRowElementPairingService pairingService =
                    new CanonicalItemizedScheduleRowElementPairingService();

                // Fallback is off so the counters reflect identity matching alone, and DebugMode
                // is on. If the service returns null, or a result whose Stats is null, a new empty
                // stats object is used so the summary still prints with zeros.
                DLVRIdentityResolutionStats stats = pairingService.PairRowsToElements(
                    schedule,
                    new ScheduleClassificationResult
                    {
                        Schedule = schedule,
                        Rows = rows
                    },
                    tempRows,
                    resolvedElements,
                    comparableFields,
                    new ItemizedPairingOptions
                    {
                        AllowFlowOrderFallback = false,
                        DebugMode = true
                    })?.Stats ?? new DLVRIdentityResolutionStats();

                StringBuilder summary = new StringBuilder();
                summary.AppendLine("=== Deliver Pairing Identity Alignment Debug ===");
                // The round-trip "O" format gives an ISO 8601 UTC timestamp.
                summary.AppendLine($"TimestampUtc: {DateTime.UtcNow:O}");
                summary.AppendLine($"ScheduleName: {schedule.Name ?? string.Empty}");
                summary.AppendLine($"ScheduleUniqueId: {schedule.UniqueId ?? string.Empty}");
                summary.AppendLine($"ClassificationRowsCount: {rows.Count}");
                // Counts only non-null rows classified as Data. ClassificationRowsCount above also
                // includes header, group and other row kinds.
                summary.AppendLine($"ClassificationDataRowsCount: {rows.Count(r => r != null && r.RowKind == DLVRExportSnapshotRowKind.Data)}");
                summary.AppendLine($"TempComparableRowsCount: {tempRows.Count}");
                summary.AppendLine($"ResolvedCandidateElementCount: {resolvedElements.Count}");
                summary.AppendLine($"IdentityFieldMapIncludedCount: {comparableFields.Count}");
                // Takes the first non-blank injected key in temp-row list order and prints an
                // empty value when no temp row carries one.
                summary.AppendLine($"InjectedFamilyAndTypeFieldKey: {tempRows.Select(r => r.InjectedFamilyAndTypeFieldKey).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k)) ?? string.Empty}");
                summary.AppendLine($"DataRows: {stats.DataRows}");
                summary.AppendLine($"ResolvedByDirect: {stats?.ResolvedByDirect ?? 0}");
                summary.AppendLine($"ResolvedByFieldComparison: {stats?.ResolvedByFieldComparison ?? 0}");
                summary.AppendLine($"ResolvedByFamilyAndTypeAndFieldComparison: {stats?.ResolvedByFamilyAndTypeAndFieldComparison ?? 0}");
                summary.AppendLine($"ResolvedByElementIdTieBreakWithinMatchedBucket: {stats?.ResolvedByElementIdTieBreakWithinMatchedBucket ?? 0}");
                summary.AppendLine($"ResolvedByTempSchedule: {stats?.ResolvedByTempSchedule ?? 0}");
                summary.AppendLine($"ResolvedByFlowOrderFallback: {stats?.ResolvedByFlowOrderFallback ?? 0}");
                summary.AppendLine($"Ambiguous: {stats?.Ambiguous ?? 0}");
                summary.AppendLine($"MissingClassificationDataRows: {stats?.MissingClassificationDataRows ?? 0}");
                summary.AppendLine($"MissingTempComparableRows: {stats?.MissingTempComparableRows ?? 0}");
                summary.AppendLine($"MissingResolvedElements: {stats?.MissingResolvedElements ?? 0}");
                summary.AppendLine($"EmptyIdentityFieldMap: {stats?.EmptyIdentityFieldMap ?? 0}");
                summary.AppendLine($"FamilyAndTypeFilteredAllCandidates: {stats?.FamilyAndTypeFilteredAllCandidates ?? 0}");
                summary.AppendLine($"AllCandidatesRejected: {stats?.AllCandidatesRejected ?? 0}");
                summary.AppendLine($"FlowOrderFallback: {stats?.FlowOrderFallback ?? 0}");
                summary.AppendLine($"Unresolved: {stats?.Unresolved ?? 0}");

                summary.AppendLine();
                summary.AppendLine("=== COMPARABLE FIELDS ===");

                // Fields are listed in ComparableFieldIndex order. Null ids print as empty, and
                // numbers use invariant culture so the output does not depend on the machine's
                // locale.
                foreach (ScheduleComparableField field in comparableFields.OrderBy(item => item.ComparableFieldIndex))
                {
                    summary.AppendLine(
                        $"Field|ScheduleFieldId={field.ScheduleFieldId?.IntegerValue.ToString(CultureInfo.InvariantCulture) ?? string.Empty}" +
                        $"|ParameterId={field.ParameterId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}" +
                        $"|FieldName='{field.FieldName ?? string.Empty}'" +
                        $"|ColumnHeading='{field.ColumnHeading ?? string.Empty}'" +
                        $"|TempColumnIndex={field.TempFullColumnIndex}" +
                        $"|IsInjectedFamilyAndType={field.WasInjectedFamilyAndType}" +
                        $"|IsVisibleOriginal={field.WasVisibleInOriginalSchedule}" +
                        $"|IsHiddenOriginal={field.WasHiddenInOriginalSchedule}" +
                        $"|IsComparable={field.IsComparable}" +
                        $"|ResolverSource={field.ResolverSource}");
                }

                summary.AppendLine();
                summary.AppendLine("=== TEMP SCHEDULE ROWS (Comparable Source) ===");

                // Each temp row is joined to the visible row whose RowIndex equals its
                // VisibleDataRowIndex, by a linear search that takes the first match. When no row
                // matches, the data-only keys and texts print as empty.
                foreach (TempRowComparableSignature tempRow in tempRows.OrderBy(item => item.TempRowIndex))
                {
                    // RowKind is written as the literal text Data for every temp row rather than
                    // read from a row.
                    summary.AppendLine(
                        $"TempRow[{tempRow.TempRowIndex}] VisibleRowIndex={tempRow.VisibleDataRowIndex}; RowKind=Data; " +
                        $"InjectedFamilyAndTypeFieldKey='{tempRow.InjectedFamilyAndTypeFieldKey ?? string.Empty}'; " +
                        $"DataOnlyFieldKeys='{string.Join(";", rows.FirstOrDefault(r => r != null && r.RowIndex == tempRow.VisibleDataRowIndex)?.DataOnlyFieldKeys ?? new List<string>())}'; " +
                        $"DataOnlyCellTexts='{string.Join(";", rows.FirstOrDefault(r => r != null && r.RowIndex == tempRow.VisibleDataRowIndex)?.DataOnlyCellTexts ?? new List<string>())}'; " +
                        $"FamilyAndType='{tempRow.FamilyAndType ?? string.Empty}'");
                    
                    // Values print as fieldId:raw display text, joined by " | ", with injected
                    // Family and Type ids first and then ascending id.
                    summary.AppendLine(
                        $"  ComparableValues: {string.Join(
                            " | ",
                            tempRow.Values
                                .OrderBy(pair => injectedComparableFieldIds.Contains(pair.Key.IntegerValue) ? 0 : 1)
                                .ThenBy(pair => pair.Key.IntegerValue)
                                .Select(pair => $"{pair.Key.IntegerValue}:{pair.Value.RawDisplayValue}"))}");
                    summary.AppendLine();
                }

                summary.AppendLine("=== RESOLVED CANDIDATE ELEMENTS (Flow/Element Source) ===");

                // Elements sort by element id. An element with a null id sorts as long.MaxValue
                // and so lands at the end.
                foreach (ElementComparableSignature element in resolvedElements.OrderBy(item => item.ElementId?.Value ?? long.MaxValue))
                {
                    summary.AppendLine(
                        $"Element[{element.ElementId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}] " +
                        $"uniqueId='{element.UniqueId ?? string.Empty}'; " +
                        $"typeId='{element.ElementTypeId?.Value.ToString(CultureInfo.InvariantCulture) ?? string.Empty}'; " +
                        $"typeClass='{element.TypeElementClass ?? string.Empty}'; " +
                        $"typeElementName='{element.TypeElementName ?? string.Empty}'; " +
                        $"elementTypeFamilyName='{element.ElementTypeFamilyName ?? string.Empty}'; " +
                        $"resolvedFamilyName='{element.ResolvedFamilyName ?? string.Empty}'; " +
                        $"resolvedTypeName='{element.ResolvedTypeName ?? string.Empty}'; " +
                        $"familyAndType='{element.FamilyAndType ?? string.Empty}'; " +
                        $"familyAndTypeResolverSource='{element.FamilyAndTypeResolverSource ?? string.Empty}'");
                    
                    // Uses exactly the same ordering as the temp-row values, so an element's line
                    // can be read against a temp row's line field by field.
                    summary.AppendLine(
                        $"  ComparableValues: {string.Join(
                            " | ",
                            element.Values
                                .OrderBy(pair => injectedComparableFieldIds.Contains(pair.Key.IntegerValue) ? 0 : 1)
                                .ThenBy(pair => pair.Key.IntegerValue)
                                .Select(pair => $"{pair.Key.IntegerValue}:{pair.Value.RawDisplayValue}"))}");
                    summary.AppendLine();
                }

                summary.AppendLine("=== FINAL SNAPSHOT ROW RESOLUTION (Mapped Result) ===");

                // Only Data rows are listed, in RowIndex order. The id, method, reason and
                // candidate counts are read from these row objects after the pairing call has run
                // on them.
                foreach (DLVRExportSnapshotRow row in rows.Where(item => item != null && item.RowKind == DLVRExportSnapshotRowKind.Data).OrderBy(item => item.RowIndex))
                {
                    // Nullable counts print as empty when unset, which is different from a printed
                    // zero.
                    summary.AppendLine(
                        $"Row[{row.RowIndex}] elementId={row.ElementIdInteger?.ToString() ?? string.Empty}; " +
                        $"uniqueId='{row.UniqueId ?? string.Empty}'; " +
                        $"method='{row.IdentityResolutionMethod ?? string.Empty}'; " +
                        $"reason='{row.IdentityResolutionReason ?? string.Empty}'; " +
                        $"comparableFields={row.IdentityRowKeyParts?.Count ?? 0}; " +
                        $"candidateElementCount={row.CandidateElementCount?.ToString() ?? string.Empty}; " +
                        $"candidateRowCount={row.CandidateRowCount?.ToString() ?? string.Empty}");
                    
                    // Each sub-list is printed only when it is present and non-empty, so a row
                    // without key parts, samples or decisions gets just its header line and a
                    // blank line.
                    if (row.IdentityRowKeyParts != null && row.IdentityRowKeyParts.Count > 0)
                    {
                        summary.AppendLine("  ComparableKeyParts:");

                        foreach (string part in row.IdentityRowKeyParts)
                        {
                            summary.AppendLine($"    - {part ?? string.Empty}");
                        }
                    }

                    if (row.CandidateIdentityKeyPartsSample != null && row.CandidateIdentityKeyPartsSample.Count > 0)
                    {
                        summary.AppendLine("  CandidateKeySample:");

                        foreach (string sample in row.CandidateIdentityKeyPartsSample)
                        {
                            summary.AppendLine($"    - {sample ?? string.Empty}");
                        }
                    }
                    
                    if (row.IdentityDecisionTrace != null && row.IdentityDecisionTrace.Count > 0)
                    {
                        summary.AppendLine("  Decisions:");
                        
                        foreach (string decision in row.IdentityDecisionTrace)
                        {
                            summary.AppendLine($"    - {decision ?? string.Empty}");
                        }
                    }
                    summary.AppendLine();
                }

                // File names are fixed, so a new dump into the same folder overwrites the previous
                // one.
                string debugPath = Path.Combine(folderPath, "pairing_identity_alignment_debug.txt");
                File.WriteAllText(debugPath, summary.ToString());

                JsonSerializerOptions jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string visibleRowsPath = Path.Combine(folderPath, "pairing_visible_output.json");
                string tempRowsPath = Path.Combine(folderPath, "pairing_temp_schedule_output.json");
                string elementValuesPath = Path.Combine(folderPath, "pairing_elements_parameter_values.json");
                string rowResolutionPath = Path.Combine(folderPath, "pairing_row_element_memory_dump.json");

                // Unlike the Data-only sections, this payload keeps every non-null row of any
                // kind. Null text lists become empty arrays.
                var visibleRowsPayload = new
                {
                    CreatedUtc = DateTime.UtcNow,
                    ScheduleName = schedule.Name ?? string.Empty,
                    ScheduleUniqueId = schedule.UniqueId ?? string.Empty,
                    Rows = rows
                        .Where(row => row != null)
                        .OrderBy(row => row.RowIndex)
                        .Select(row => new
                        {
                            row.RowIndex,
                            RowKind = row.RowKind.ToString(),
                            VisibleCellTexts = row.VisibleCellTexts ?? new List<string>(),
                            VisibleRowHash = row.VisibleRowHash ?? string.Empty,
                            DataOnlyFieldKeys = row.DataOnlyFieldKeys ?? new List<string>(),
                            DataOnlyCellTexts = row.DataOnlyCellTexts ?? new List<string>()
                        })
                        .ToList()
                };

                var tempRowsPayload = new
                {
                    CreatedUtc = DateTime.UtcNow,
                    ScheduleName = schedule.Name ?? string.Empty,
                    Rows = tempRows
                        .OrderBy(row => row.TempRowIndex)
                        .Select(row =>
                        {
                            // This is the same first-match lookup by VisibleDataRowIndex used in
                            // the text summary. A temp row with no matching visible row still gets
                            // an entry, with empty data-only lists.
                            DLVRExportSnapshotRow visibleRow = rows.FirstOrDefault(item => item != null && item.RowIndex == row.VisibleDataRowIndex);

                            // The JSON carries both the raw and the normalized display value for
                            // each field. The text summary shows only the raw value.
                            return new
                            {
                                TempRowIndex = row.TempRowIndex,
                                VisibleRowIndex = row.VisibleDataRowIndex,
                                InjectedFamilyAndTypeFieldKey = row.InjectedFamilyAndTypeFieldKey ?? string.Empty,
                                FamilyAndType = row.FamilyAndType ?? string.Empty,
                                DataOnlyFieldKeys = visibleRow?.DataOnlyFieldKeys ?? new List<string>(),
                                DataOnlyCellTexts = visibleRow?.DataOnlyCellTexts ?? new List<string>(),
                                DataOnlyProjectedVisibleCellTexts = visibleRow?.DataOnlyProjectedVisibleCellTexts ?? new List<string>(),
                                ComparableValues = row.Values
                                    .OrderBy(pair => injectedComparableFieldIds.Contains(pair.Key.IntegerValue) ? 0 : 1)
                                    .ThenBy(pair => pair.Key.IntegerValue)
                                    .Select(pair => new
                                    {
                                        ScheduleFieldId = pair.Key.IntegerValue,
                                        RawDisplayValue = pair.Value?.RawDisplayValue ?? string.Empty,
                                        NormalizedDisplayValue = pair.Value?.NormalizedDisplayValue ?? string.Empty
                                    })
                                    .ToList()
                            };
                        })
                        .ToList()
                };

                // Elements appear in the same order as in the text summary. ElementId is left null
                // instead of an empty string when the element has no id.
                var elementsPayload = new
                {
                    CreatedUtc = DateTime.UtcNow,
                    ScheduleName = schedule.Name ?? string.Empty,
                    Elements = resolvedElements
                        .OrderBy(element => element.ElementId?.Value ?? long.MaxValue)
                        .Select(candidate => new
                        {
                            ElementId = candidate.ElementId?.Value,
                            UniqueId = candidate.UniqueId ?? string.Empty,
                            FamilyAndType = candidate.FamilyAndType ?? string.Empty,
                            FamilyAndTypeResolverSource = candidate.FamilyAndTypeResolverSource ?? string.Empty,
                            ComparableValues = candidate.Values
                                .OrderBy(pair => injectedComparableFieldIds.Contains(pair.Key.IntegerValue) ? 0 : 1)
                                .ThenBy(pair => pair.Key.IntegerValue)
                                .Select(pair => new
                                {
                                    ScheduleFieldId = pair.Key.IntegerValue,
                                    RawDisplayValue = pair.Value?.RawDisplayValue ?? string.Empty,
                                    NormalizedDisplayValue = pair.Value?.NormalizedDisplayValue ?? string.Empty
                                })
                                .ToList()
                        })
                        .ToList()
                };

                // Keeps only visible row indexes that have exactly one temp row. For example, if
                // two temp rows both point at visible index 4, key 4 is dropped entirely rather
                // than picking one.
                Dictionary<int, TempRowComparableSignature> tempRowsByVisibleIndex = tempRows
                    .Where(item => item != null)
                    .GroupBy(item => item.VisibleDataRowIndex)
                    .Where(group => group.Count() == 1)
                    .ToDictionary(group => group.Key, group => group.First());

                // Elements with a null or invalid id are excluded. Ids shared by more than one
                // signature are dropped, just like duplicate temp rows above.
                Dictionary<long, ElementComparableSignature> elementsById = resolvedElements
                    .Where(item => item != null && item.ElementId != null && item.ElementId != ElementId.InvalidElementId)
                    .GroupBy(item => item.ElementId.Value)
                    .Where(group => group.Count() == 1)
                    .ToDictionary(group => group.Key, group => group.First());

                // One entry per Data row, each built by BuildRowElementMemoryDump from the two
                // unique-key lookups and the comparable fields.
                var rowResolutionPayload = new
                {
                    CreatedUtc = DateTime.UtcNow,
                    ScheduleName = schedule.Name ?? string.Empty,
                    SnapshotId = string.IsNullOrWhiteSpace(snapshotId)
                        ? (schedule.UniqueId ?? string.Empty)
                        : snapshotId,
                    Rows = rows
                        .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                        .OrderBy(row => row.RowIndex)
                        .Select(row => BuildRowElementMemoryDump(row, tempRowsByVisibleIndex, elementsById, comparableFields))
                        .ToList()
                };

                // JSON files are written only after the text summary. Serializing as object makes
                // System.Text.Json use the runtime anonymous type, so all of its properties are
                // emitted.
                File.WriteAllText(visibleRowsPath, JsonSerializer.Serialize<object>(visibleRowsPayload, jsonOptions));
                File.WriteAllText(tempRowsPath, JsonSerializer.Serialize<object>(tempRowsPayload, jsonOptions));
                File.WriteAllText(elementValuesPath, JsonSerializer.Serialize<object>(elementsPayload, jsonOptions));
                File.WriteAllText(rowResolutionPath, JsonSerializer.Serialize<object>(rowResolutionPayload, jsonOptions));
            }
            catch (Exception ex)
            {
                // Only the message is logged. Files written before the failing step stay on disk,
                // so a folder can hold the text summary without some or all of the JSON files.
                DLVRLogService.Warn(
                    $"Deliver pairing identity debug dump failed for schedule '{schedule?.Name}': {ex.Message}");
            }
        }
    }
}
