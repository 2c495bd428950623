using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService : IItemizedSnapshotBuilder
    {
        /// <summary>
        /// Resolution methods stored on rows; BuildStats and the snapshot build compare them
        /// ordinally, so the texts must stay as they are.
        /// </summary>
        private const string DirectMethod = "Direct";
        private const string FieldComparisonMethod = "FieldComparison";
        private const string TempScheduleMethod = "TempSchedule";
        private const string FlowOrderFallbackMethod = "FlowOrderFallback";
        private const string UnresolvedMethod = "Unresolved";

        private const string DirectReason = "Resolved by a unique match of the visible row values with Flow-resolved element values.";
        private const string FieldComparisonResolvedReason = "Temp schedule identity bridge matched by direct field comparison.";
        private const string TempScheduleElementIdReason = "Temp schedule identity bridge matched by the element id column.";
        private const string TempScheduleSemanticReason = "Temp schedule identity bridge matched by semantic key.";
        private const string TempScheduleSignatureReason = "Temp schedule identity bridge matched by full row signature.";
        private const string UnresolvedAllCandidatesRejectedByMismatchReason = "Identity unresolved: all candidates were rejected by field mismatch.";
        private const string UnresolvedAmbiguousCandidatesReason = "Identity unresolved: several candidates match equally well.";
        private const string UnresolvedCandidateMismatchReason = "Identity unresolved: candidate count does not match the row count.";
        private const string UnresolvedEmptyIdentityFieldMapReason = "Identity unresolved: the identity field map is empty.";
        private const string UnresolvedFamilyAndTypeFilteredAllCandidatesReason = "Identity unresolved: no candidate has the row's family and type.";
        private const string UnresolvedNoCandidateReason = "Identity unresolved: no candidate element found.";
        private const string UnresolvedNoComparableCandidateValuesReason = "Identity unresolved: candidates have no comparable values.";
        private const string UnresolvedNoResolvedElementsReason = "Identity unresolved: no unmatched elements remain.";

        /// <summary>
        /// Gives each data row of an itemized schedule its element. Rows already classified as
        /// Data are paired directly by their visible values where that is unique, then through a
        /// temporary copy of the schedule that shows the identity fields, family and type and the
        /// element id; the copy is always rolled back. Rows left without an element are marked
        /// unresolved. A failure after the first step is logged and the rows found so far stay.
        /// </summary>
        public DLVRIdentityResolutionStats BuildSnapshotRows(ViewSchedule schedule, IList<DLVRExportSnapshotRow> rows)
        {
            List<DLVRExportSnapshotRow> dataRows = (rows ?? Array.Empty<DLVRExportSnapshotRow>())
                .Where(row => row != null && row.RowKind == DLVRExportSnapshotRowKind.Data)
                .OrderBy(row => row.RowIndex)
                .ToList();
            foreach (DLVRExportSnapshotRow row in dataRows)
            {
                ResetIdentityDiagnostics(row);
            }

            if (dataRows.Count == 0 || schedule?.Document == null)
            {
                return BuildStats(dataRows, new IdentityColumnLayout());
            }

            IdentityColumnLayout originalLayout = new IdentityColumnLayout();
            try
            {
                List<VisibleFieldInfo> originalVisible = GetVisibleFields(schedule);
                originalLayout = BuildIdentityColumnLayout(originalVisible);
                DeliverSnapshotIdentityFieldMap identityFieldMap = _identityFieldMapBuilder.Build(schedule);

                ResolveRowsDirectly(schedule, dataRows);
                List<TempIdentityRow> tempRows = BuildTempIdentityRows(schedule, originalVisible, identityFieldMap);

                // Temp rows holding an element the direct pass already gave to a row are claimed,
                // so the bridge never hands one element to two rows.
                HashSet<int> directIds = new HashSet<int>(dataRows.Where(HasIdentity).Select(row => row.ElementIdInteger.Value));
                foreach (TempIdentityRow tempRow in tempRows.Where(item => item.ElementIdInteger.HasValue && directIds.Contains(item.ElementIdInteger.Value)))
                {
                    tempRow.IsMappedToOriginal = true;
                }

                ApplyTempBridgeToOriginalRows(
                    dataRows.Where(row => !HasIdentity(row)).ToList(),
                    tempRows.Where(item => !item.IsMappedToOriginal).ToList(),
                    originalLayout,
                    schedule);
            }
            catch (Exception ex)
            {
                DLVRLogService.Error($"Deliver itemized row identity failed for schedule '{schedule.Name}'.", ex);
            }

            FinalizeUnresolvedRows(dataRows);
            return BuildStats(dataRows, originalLayout);
        }

        /// <summary>
        /// A data row whose visible values map to exactly one element not taken yet gets that
        /// element. Rows whose values several elements share are left to the temp schedule.
        /// </summary>
        private static void ResolveRowsDirectly(ViewSchedule schedule, IList<DLVRExportSnapshotRow> dataRows)
        {
            FlowResolvedSignatureContext context = BuildElementsByFlowResolvedSignature(schedule);
            if (context.ElementsBySignature.Count == 0)
            {
                return;
            }

            HashSet<long> takenIds = new HashSet<long>();
            foreach (DLVRExportSnapshotRow row in dataRows)
            {
                string signature = BuildRowSignature(ProjectValues(row.VisibleCellTexts, context.IncludedVisibleColumnIndices).ToList());
                if (!context.ElementsBySignature.TryGetValue(signature, out List<Element> elements))
                {
                    continue;
                }

                List<Element> untaken = elements.Where(element => !takenIds.Contains(element.Id.Value)).ToList();
                if (untaken.Count != 1)
                {
                    continue;
                }

                takenIds.Add(untaken[0].Id.Value);
                AssignResolvedIdentity(row, untaken[0], DirectMethod, DirectReason, 1, 1);
            }
        }

        /// <summary>
        /// Reads the rows of a rolled-back copy of the schedule and resolves each to an element:
        /// by the element id column, then by comparable identity values and by keys, or, when the
        /// schedule has no identity field, by comparing all field values directly.
        /// </summary>
        private static List<TempIdentityRow> BuildTempIdentityRows(
            ViewSchedule schedule,
            List<VisibleFieldInfo> originalVisible,
            DeliverSnapshotIdentityFieldMap identityFieldMap)
        {
            Document document = schedule.Document;
            List<TempIdentityRow> tempRows = new List<TempIdentityRow>();
            using (Transaction transaction = new Transaction(document, DLVRTransactionNames.TempIdentitySchedule()))
            {
                transaction.Start();
                try
                {
                    ViewSchedule temp = document.GetElement(schedule.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
                    if (temp == null)
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    ScheduleDefinition definition = temp.Definition;
                    EnsureIdentityFieldsVisible(definition, identityFieldMap);
                    ScheduleFieldId familyAndTypeFieldId = TryAddFieldByParameterIds(definition, GetFamilyAndTypeCandidateParameterIds());
                    MoveFamilyAndTypeFieldToBeginning(definition, familyAndTypeFieldId);
                    ScheduleFieldId elementIdFieldId = EnsureElementIdField(definition);
                    MoveAppendedHelperFieldsToEnd(definition, originalVisible, elementIdFieldId);
                    StripNonDataRows(temp);
                    if (temp.IsDataOutOfDate())
                    {
                        temp.RefreshData();
                    }

                    // The body reader leaves rows unclassified; with titles, headers and totals
                    // stripped every non-empty body row of the copy is a data row.
                    List<DLVRExportSnapshotRow> tempRowsRaw = new DLVRScheduleBodyReader().ReadBodyRows(temp);
                    foreach (DLVRExportSnapshotRow row in tempRowsRaw.Where(row => !row.IsEmptyVisibleRow))
                    {
                        row.RowKind = DLVRExportSnapshotRowKind.Data;
                    }

                    IReadOnlyList<DLVRSemanticRowData> tempSemantic = new DLVRSemanticRowKeyBuilder().BuildRowSemanticData(temp, tempRowsRaw);
                    if (identityFieldMap == null || identityFieldMap.IncludedFields.Count == 0)
                    {
                        tempRows = ResolveTempRowsByDirectFieldComparison(temp, tempRowsRaw, tempSemantic);
                    }
                    else
                    {
                        TempScheduleLayout layout = BuildTempScheduleLayout(GetVisibleFields(temp), originalVisible, identityFieldMap, familyAndTypeFieldId, elementIdFieldId);
                        tempRows = BuildTempRows(tempRowsRaw, tempSemantic, layout, document);
                        try
                        {
                            List<CandidateElementInfo> candidates = BuildCandidateElements(temp, layout, tempRows);
                            ResolveTempRowsToElements(tempRows, candidates);
                            PairTempRowsByKey(tempRows, candidates, row => row.CompositeKey, candidate => candidate.CompositeKey, TempScheduleSignatureReason, false, UnresolvedCandidateMismatchReason);
                            PairTempRowsByKey(tempRows, candidates, row => row.SecondaryKey, candidate => candidate.SecondaryKey, TempScheduleSignatureReason, false, UnresolvedCandidateMismatchReason);
                            PairTempRowsByKey(tempRows, candidates, row => row.TertiaryKey, candidate => candidate.TertiaryKey, TempScheduleSignatureReason, false, UnresolvedCandidateMismatchReason);
                            PairTempRowsByKey(tempRows, candidates, row => row.WeakKey, candidate => candidate.WeakKey, TempScheduleSemanticReason, true, UnresolvedCandidateMismatchReason);
                        }
                        catch (Exception ex)
                        {
                            // The rows keep the element ids read from the id column.
                            DLVRLogService.Warn($"Deliver temp identity candidates failed for schedule '{schedule.Name}': {ex.Message}");
                        }
                    }
                }
                finally
                {
                    // The temp rows are plain objects and outlive the copy.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                }
            }

            return tempRows;
        }

        /// <summary>
        /// Column positions in the copy: the original visible fields (field ids survive the
        /// copy), the identity fields that have a visible column, and the helper columns.
        /// </summary>
        private static TempScheduleLayout BuildTempScheduleLayout(
            List<VisibleFieldInfo> tempVisible,
            List<VisibleFieldInfo> originalVisible,
            DeliverSnapshotIdentityFieldMap identityFieldMap,
            ScheduleFieldId familyAndTypeFieldId,
            ScheduleFieldId elementIdFieldId)
        {
            IdentityColumnLayout tempIdentityColumns = BuildIdentityColumnLayout(tempVisible);
            TempScheduleLayout layout = new TempScheduleLayout
            {
                OriginalVisibleProjectionIndices = originalVisible.Select(field => FindVisibleIndex(tempVisible, field.Field?.FieldId)).ToList(),
                FamilyIndex = tempIdentityColumns.FamilyIndex,
                TypeIndex = tempIdentityColumns.TypeIndex,
                MarkIndex = tempIdentityColumns.MarkIndex,
                TypeMarkIndex = tempIdentityColumns.TypeMarkIndex,
                FamilyAndTypeIndex = FindVisibleIndex(tempVisible, familyAndTypeFieldId),
                ElementIdIndex = FindVisibleIndex(tempVisible, elementIdFieldId)
            };

            // The three identity lists are read index by index, so a field without a column in
            // the copy is left out of all three.
            foreach (DeliverSnapshotIdentityFieldDescriptor descriptor in identityFieldMap.IncludedFields)
            {
                VisibleFieldInfo field = tempVisible.FirstOrDefault(item => item.FieldId == descriptor.FieldId);
                if (field == null)
                {
                    continue;
                }

                layout.IdentityFieldsInOrder.Add(descriptor);
                layout.IdentityProjectionIndices.Add(field.VisibleIndex);
                layout.ComparableFields.Add(field);
            }

            return layout;
        }

        /// <summary>
        /// A Data row whose visible cells are all blank, such as a count or total line left in
        /// the body.
        /// </summary>
        private static bool IsLikelyAggregateDataRow(DLVRExportSnapshotRow row)
        {
            return row != null
                && row.RowKind == DLVRExportSnapshotRowKind.Data
                && (row.VisibleCellTexts ?? new List<string>()).All(string.IsNullOrWhiteSpace);
        }

        /// <summary>
        /// The trimmed text as an invariant integer, or null when it is blank or not a number.
        /// </summary>
        private static int? ParseNullableInt(string value)
        {
            return int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : (int?)null;
        }
    }
}
