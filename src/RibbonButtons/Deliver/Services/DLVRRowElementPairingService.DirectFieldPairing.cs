/*
 * Pairs the data rows of a temporary schedule export with Revit elements by comparing field values
 * directly. The Flow table processors supply the field definitions and each element's values. Each
 * temp row is then built from the visible cell at every field's order index, so both sides share
 * one field list. Rows are taken in row-index order, and each row claims the highest-scoring
 * element that no earlier row has claimed, so an element backs at most one row. Rows without a
 * positive match stay unresolved, with a reason and a trace entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using AlnoRex.RibbonButtons.Flow;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// Returns one identity row per non-aggregate data row. Resolved rows carry the chosen
        /// element's id and unique id, and unresolved rows keep the reason set along the way.
        /// Matching is greedy, so a row processed earlier can take an element that would have
        /// scored higher for a later row.
        /// </summary>
        private static List<TempIdentityRow> ResolveTempRowsByDirectFieldComparison(
            ViewSchedule tempSchedule,
            IList<DLVRExportSnapshotRow> tempRowsRaw,
            IReadOnlyList<DLVRSemanticRowData> tempOriginalSemanticRows)
        {
            // The widest temp row caps which Flow fields are kept, and the resulting
            // fieldDefinitions are reused for the temp rows so both sides line up field by field.
            var candidateElements = BuildElementComparablesFromFlow(
                tempSchedule,
                ResolveMaxComparableColumnCount(tempRowsRaw),
                out List<ResolvedScheduleFieldValue> fieldDefinitions);
            var tempRows = BuildTempRowComparables(tempRowsRaw, tempOriginalSemanticRows, fieldDefinitions);
            var identityRows = tempRows.Select(row => row.TempRow).ToList();

            // One missing input makes comparison impossible, so every row gets the same reason and
            // trace. The field-map message applies only when no fields exist; otherwise the
            // no-candidates message is used.
            if (fieldDefinitions.Count == 0 || tempRows.Count == 0 || candidateElements.Count == 0)
            {
                string reason = fieldDefinitions.Count == 0
                    ? "Comparable field map is empty although flow resolved fields and temp row columns exist."
                    : "Identity unresolved: no candidate elements available for direct field comparison.";
                foreach (TempIdentityRow identityRow in identityRows)
                {
                    identityRow.ResolutionReason = reason;
                    identityRow.CandidateElementCount = candidateElements.Count;
                    identityRow.CandidateRowCount = 1;
                    identityRow.CandidateResolutionTrace.Add(
                        $"DirectFieldComparisonUnavailable: fields={fieldDefinitions.Count}, rows={tempRows.Count}, candidateElements={candidateElements.Count}.");
                }

                return identityRows;
            }

            // matchedElementIds enforces one element per row. diagnosticBudget counts down on
            // every compared row, so only the first five get the detailed diagnostics flag.
            var matchedElementIds = new HashSet<long>();
            int diagnosticBudget = 5;

            foreach (TempRowComparable tempRow in tempRows.OrderBy(row => row.RowIndex))
            {
                // Recomputed for each row from elements not yet claimed; elements with a null id
                // are skipped, and sorting by id keeps the order deterministic.
                List<ElementComparable> unmatchedCandidates = candidateElements
                    .Where(element => element?.ElementId != null && !matchedElementIds.Contains(element.ElementId.Value))
                    .OrderBy(element => element.ElementId.Value)
                    .ToList();
                if (unmatchedCandidates.Count == 0)
                {
                    tempRow.TempRow.ResolutionReason = UnresolvedNoCandidateReason;
                    tempRow.TempRow.CandidateElementCount = 0;
                    tempRow.TempRow.CandidateRowCount = 1;
                    tempRow.TempRow.CandidateResolutionTrace.Add("DirectFieldComparison: no unmatched elements remain.");
                    continue;
                }

                // Ties on score go to the lowest element id; for example, elements 200 and 150
                // both scoring 3 resolve to 150.
                List<FieldComparisonEvaluation> evaluations = unmatchedCandidates
                    .Select(element => CompareDirectFields(tempRow, element))
                    .OrderByDescending(evaluation => evaluation.Score)
                    .ThenBy(evaluation => evaluation.ElementIdInteger)
                    .ToList();
                // Guards an empty evaluation list; this path records counts but adds no trace
                // entry.
                FieldComparisonEvaluation best = evaluations.FirstOrDefault();
                if (best == null)
                {
                    tempRow.TempRow.ResolutionReason = UnresolvedNoCandidateReason;
                    tempRow.TempRow.CandidateElementCount = unmatchedCandidates.Count;
                    tempRow.TempRow.CandidateRowCount = 1;
                    continue;
                }

                // A best candidate with no compared fields, no matched fields or a non-positive
                // score is rejected rather than chosen by id order alone.
                bool hasEnoughMatch = best.ComparedFields > 0 && best.MatchedFields > 0 && best.Score > 0;
                // Diagnostics are added for every row that reaches this point; the flag only tells
                // the helper whether the budget still allows detail.
                AddDirectFieldComparisonDiagnostics(tempRow.TempRow, evaluations, diagnosticBudget > 0);
                diagnosticBudget--;

                if (!hasEnoughMatch)
                {
                    // The mismatch against the best candidate is kept even when it is rejected, so
                    // the row shows why it failed.
                    CaptureDirectFieldComparisonMismatch(tempRow.TempRow, best);
                    MarkUnresolved(tempRow.TempRow, UnresolvedNoCandidateReason, unmatchedCandidates.Count, 1);
                    continue;
                }

                // The id is narrowed to int to match ElementIdInteger; if no candidate matches
                // after the cast, the row stays unresolved.
                ElementComparable bestElement = unmatchedCandidates.FirstOrDefault(element =>
                    (int)element.ElementId.Value == best.ElementIdInteger);
                if (bestElement == null)
                {
                    MarkUnresolved(tempRow.TempRow, UnresolvedNoCandidateReason, unmatchedCandidates.Count, 1);
                    continue;
                }

                // Claiming the id here removes the element from every later row's candidate list.
                matchedElementIds.Add(bestElement.ElementId.Value);
                tempRow.TempRow.ElementIdInteger = (int)bestElement.ElementId.Value;
                tempRow.TempRow.UniqueId = bestElement.UniqueId ?? string.Empty;
                tempRow.TempRow.IsResolved = true;
                tempRow.TempRow.ResolutionMethod = FieldComparisonMethod;
                tempRow.TempRow.ResolutionReason = FieldComparisonResolvedReason;
                tempRow.TempRow.CandidateElementCount = unmatchedCandidates.Count;
                tempRow.TempRow.CandidateRowCount = 1;
                // Up to 40 of the chosen element's fields are kept as readable samples of what
                // matched.
                tempRow.TempRow.CandidateKeySamples = bestElement.Fields
                    .Select(field => $"[{field.OrderIndex}] FieldId:{field.ScheduleFieldId} Param:{field.ParameterId} {field.FieldName}='{field.DisplayValue}'")
                    .Take(40)
                    .ToList();
                // Also recorded for resolved rows, so partial mismatches on a successful pairing
                // stay visible.
                CaptureDirectFieldComparisonMismatch(tempRow.TempRow, best);
            }

            int resolved = identityRows.Count(row => row.IsResolved);
            int unresolved = identityRows.Count(row => !row.IsResolved);
            DLVRLogService.Info(
                $"Deliver DirectFieldComparison summary: rows={tempRows.Count}, elements={candidateElements.Count}, resolved={resolved}, unresolved={unresolved}.");
            return identityRows;
        }

        /// <summary>
        /// Widest visible cell count among non-aggregate data rows, using the same filter as
        /// BuildTempRowComparables. For example, rows of 5, 7 and 6 cells give 7. DefaultIfEmpty
        /// makes a null or empty input yield 0 instead of Max throwing.
        /// </summary>
        private static int ResolveMaxComparableColumnCount(IList<DLVRExportSnapshotRow> tempRowsRaw)
        {
            return (tempRowsRaw ?? Array.Empty<DLVRExportSnapshotRow>())
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .Where(row => !IsLikelyAggregateDataRow(row))
                .Select(row => row.VisibleCellTexts?.Count ?? 0)
                .DefaultIfEmpty(0)
                .Max();
        }

        /// <summary>
        /// Aggregate and non-data rows are skipped here as in ResolveMaxComparableColumnCount, so
        /// the column cap and the comparable rows come from the same set.
        /// </summary>
        private static List<TempRowComparable> BuildTempRowComparables(
            IList<DLVRExportSnapshotRow> tempRowsRaw,
            IReadOnlyList<DLVRSemanticRowData> tempOriginalSemanticRows,
            IReadOnlyList<ResolvedScheduleFieldValue> fieldDefinitions)
        {
            var result = new List<TempRowComparable>();
            for (int rowPos = 0; rowPos < (tempRowsRaw != null ? tempRowsRaw.Count : 0); rowPos++)
            {
                DLVRExportSnapshotRow row = tempRowsRaw[rowPos];
                if (row == null || row.RowKind != DLVRExportSnapshotRowKind.Data)
                    continue;
                if (IsLikelyAggregateDataRow(row))
                    continue;

                // The semantic row is looked up by position in tempRowsRaw, not by RowIndex, so
                // the semantic list must run parallel to the raw rows; a missing or null entry
                // gives an empty key.
                string semanticKey = rowPos < (tempOriginalSemanticRows != null ? tempOriginalSemanticRows.Count : 0)
                    ? tempOriginalSemanticRows[rowPos]?.Key ?? string.Empty
                    : string.Empty;

                var fields = new List<ResolvedScheduleFieldValue>();
                for (int fieldPos = 0; fieldPos < (fieldDefinitions != null ? fieldDefinitions.Count : 0); fieldPos++)
                {
                    ResolvedScheduleFieldValue field = fieldDefinitions[fieldPos];
                    // Each field takes its value from the visible cell at its OrderIndex, the same
                    // index that BuildElementComparablesFromFlow offsets by 2 into the element's
                    // parameters.
                    fields.Add(CloneResolvedFieldValue(field, GetAt(row.VisibleCellTexts, field.OrderIndex)));
                }

                // OriginalDuplicateBucketKey joins the hash of the semantic key with the hash of
                // the raw cells joined by the unit separator. FullComparableSignature uses
                // normalized values, while the key parts and display values keep the raw text.
                // Rows start unresolved.
                var identityRow = new TempIdentityRow
                {
                    RowIndex = row.RowIndex,
                    OriginalVisibleSignature = BuildRowSignature(row.VisibleCellTexts),
                    OriginalSemanticKey = semanticKey,
                    OriginalDuplicateBucketKey = DLVRScheduleBodyReader.Hash(semanticKey ?? string.Empty)
                        + "|" + DLVRScheduleBodyReader.Hash(string.Join("\x1f", row.VisibleCellTexts ?? new List<string>())),
                    FullComparableSignature = BuildRowSignature(fields.Select(field => NormalizeDirectFieldValue(field.DisplayValue)).ToList()),
                    FullComparableKeyParts = fields.Select(field => field.FieldKey + "=" + (field.DisplayValue ?? string.Empty)).ToList(),
                    IdentityDisplayValues = fields.Select(field => field.DisplayValue ?? string.Empty).ToList(),
                    ResolutionReason = UnresolvedNoCandidateReason
                };
                result.Add(new TempRowComparable
                {
                    RowIndex = row.RowIndex,
                    Fields = fields,
                    TempRow = identityRow
                });
            }
            return result;
        }

        /// <summary>
        /// Returns comparables sorted by element id, with one value per field definition read from
        /// Flow's per-element parameters. Setup problems return an empty list, and an exception
        /// returns whatever was built before it.
        /// </summary>
        private static List<ElementComparable> BuildElementComparablesFromFlow(
            ViewSchedule schedule,
            int maxComparableColumnCount,
            out List<ResolvedScheduleFieldValue> fieldDefinitions
        )
        {
            fieldDefinitions = new List<ResolvedScheduleFieldValue>();
            var result = new List<ElementComparable>();
            // fieldDefinitions is already assigned as empty, so callers see no fields on this
            // early exit.
            if (schedule?.Document == null || maxComparableColumnCount <= 0)
                return result;

            try
            {
                IList<ScheduleFilter> filters = null;
                // A failure while reading filters is swallowed, and the table is built with the
                // constructor that takes no filters.
                try { filters = schedule.Definition?.GetFilters(); } catch { filters = null; }

                var flowTable = filters != null
                    ? new Flow.FlowTable.Table(schedule, schedule.Name ?? string.Empty, filters)
                    : new Flow.FlowTable.Table(schedule, schedule.Name ?? string.Empty);

                // Fields must be processed before definitions can be derived from
                // flowTable.Fields.
                new Flow.Processing.TableFieldProcessor(schedule.Document).Process(schedule, flowTable, null);
                fieldDefinitions = BuildResolvedScheduleFieldDefinitionsFromFlowTable(flowTable, maxComparableColumnCount);
                if (fieldDefinitions.Count == 0)
                {
                    DLVRLogService.Error(
                        $"Deliver Comparable field map is empty although flow resolved fields and temp row columns exist. schedule='{schedule.Name}', flowFields={flowTable.Fields?.Count ?? 0}, tempColumns={maxComparableColumnCount}.", null);
                    return result;
                }

                // The locale is fixed to English for the element processor.
                var tableElementProcessor = new Flow.Processing.TableElementProcessor(schedule.Document, Flow.Localization.FlowLocale.English);
                tableElementProcessor.GetRevitElements(flowTable, null);
                tableElementProcessor.RevitToTableElements(flowTable, null);

                // Revit elements and table elements are paired by position, and the shorter list
                // bounds the pairing.
                int count = Math.Min(
                    flowTable.RevitElements?.Count ?? 0,
                    flowTable.TableElements?.Count ?? 0);
                // Parameters are loaded for every element before any value is read in the next
                // loop.
                for (int i = 0; i < count; i++)
                {
                    tableElementProcessor.GetParameters(
                        flowTable.TableElements[i],
                        flowTable.RevitElements[i],
                        flowTable,
                        i,
                        null,
                        null
                    );
                }

                for (int i = 0; i < count; i++)
                {
                    Autodesk.Revit.DB.Element element = flowTable.RevitElements[i];
                    Flow.FlowTable.TableElement tableElement = flowTable.TableElements[i];
                    if (element == null || tableElement == null)
                        continue;

                    var fields = new List<ResolvedScheduleFieldValue>();
                    for (int f = 0; f < fieldDefinitions.Count; f++)
                    {
                        // Flow field Index 2 maps to OrderIndex 0, so the parameter slot is
                        // OrderIndex + 2; for example, OrderIndex 3 reads TableParameters[5]. An
                        // out-of-range slot yields an empty value.
                        int parameterPos = fieldDefinitions[f].OrderIndex + 2;
                        string displayValue = parameterPos >= 0 && parameterPos < (tableElement.TableParameters?.Count ?? 0)
                            ? tableElement.TableParameters[parameterPos]?.Value ?? string.Empty
                            : string.Empty;
                        fields.Add(CloneResolvedFieldValue(fieldDefinitions[f], displayValue));
                    }

                    result.Add(new ElementComparable
                    {
                        ElementId = element.Id,
                        UniqueId = element.UniqueId ?? string.Empty,
                        Fields = fields
                    });
                }

                DLVRLogService.Info(
                    $"Deliver DirectFieldComparison Flow data: schedule='{schedule.Name}', fields={fieldDefinitions.Count}, elements={result.Count}.");
            }
            catch (Exception ex)
            {
                // After a logged failure, fieldDefinitions may already be filled while the element
                // list is partial or empty.
                DLVRLogService.Warn($"Deliver DirectFieldComparison Flow data extraction failed for '{schedule?.Name}': {ex.Message}");
            }

            // Elements with a null id sort last.
            return result.OrderBy(element => element.ElementId?.Value ?? long.MaxValue).ToList();
        }

        /// <summary>
        /// Flow fields with Index 2 or above map to zero-based order indexes, and only those below
        /// the temp column count are kept. For example, with a count of 4, Indexes 2 to 5 become 0
        /// to 3 and Index 6 is dropped.
        /// </summary>
        private static List<ResolvedScheduleFieldValue> BuildResolvedScheduleFieldDefinitionsFromFlowTable(
            Flow.FlowTable.Table table,
            int maxComparableColumnCount
        )
        {
            var result = new List<ResolvedScheduleFieldValue>();
            if (table?.Fields == null || maxComparableColumnCount <= 0)
                return result;

            foreach (Flow.FlowTable.TableField field in table.Fields
                .Where(field => field != null && field.Index >= 2)
                .OrderBy(field => field.Index))
            {
                int orderIndex = field.Index - 2;
                if (orderIndex < 0 || orderIndex >= maxComparableColumnCount)
                    continue;

                result.Add(new ResolvedScheduleFieldValue
                {
                    OrderIndex = orderIndex,
                    ScheduleFieldId = field.Id,
                    FieldKey = field.Id >= 0
                        ? $"FieldId:{field.Id}"
                        : $"Order:{orderIndex}:Param:{(field.ParameterId?.Value ?? -1)}:{field.Name ?? string.Empty}",
                    FieldName = field.Name ?? string.Empty,
                    Heading = field.DisplayName ?? string.Empty,
                    FieldType = field.FieldType.ToString(),
                    ParameterId = field.ParameterId?.Value ?? -1,
                    IsHidden = false,
                    DisplayValue = string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// Gives each row and element its own field copy with a row-specific value. A null source
        /// yields -1 ids and empty strings.
        /// </summary>
        private static ResolvedScheduleFieldValue CloneResolvedFieldValue(ResolvedScheduleFieldValue source, string displayValue)
        {
            return new ResolvedScheduleFieldValue
            {
                OrderIndex = source?.OrderIndex ?? -1,
                ScheduleFieldId = source?.ScheduleFieldId ?? -1,
                FieldKey = source?.FieldKey ?? string.Empty,
                FieldName = source?.FieldName ?? string.Empty,
                Heading = source?.Heading ?? string.Empty,
                FieldType = source?.FieldType ?? string.Empty,
                ParameterId = source?.ParameterId ?? -1,
                IsHidden = source?.IsHidden ?? false,
                DisplayValue = displayValue ?? string.Empty
            };
        }
    }
}
