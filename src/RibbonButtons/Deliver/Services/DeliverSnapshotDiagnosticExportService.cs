/*
 * Writes a timestamped folder of diagnostic files that describe how a Revit schedule is read and
 * classified for snapshot export. ExportDiagnostics reads the visible table and runs the snapshot
 * classifier, then merges its row roles into the visible rows. It also builds a temporary
 * data-only copy of the schedule inside a rolled-back transaction and probes the public API by
 * reflection for a blank-row-before-data setting. It then writes five TSV files and one JSON file.
 * The export helpers only format data gathered beforehand, and every file is written as UTF-8
 * without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Shared.Schedules;
using AlnoRex.Utils;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Diagnostic exporter for Saved Snapshot pipeline.
    /// Exports UTF-8 no BOM TSV and JSON files in a dedicated dump subfolder.
    /// </summary>
    public sealed class DeliverSnapshotDiagnosticExportService
    {
        /// <summary>
        /// Placeholder written wherever a value could not be read, such as a getter that threw, a
        /// reflected property that does not exist, or a parameter id equal to the invalid element
        /// id.
        /// </summary>
        private const string NotAvailable = "<not available>";
        /// <summary>
        /// Placeholder for the blank-row-before-data setting when no directly matching reflected
        /// member gives a value; it is also the default of BlankRowApiDetectionResult.ApiValue.
        /// </summary>
        private const string NotAvailableBlankRowApi = "<not available via public Revit API>";

        /// <summary>
        /// Returns the path of the new per-run folder. The caller must be in a context where a
        /// transaction can be started on the schedule's document, because the temp data-only copy
        /// is built inside one. An empty or whitespace debugFolder falls back to the shared
        /// snapshot dumps directory.
        /// </summary>
        public string ExportDiagnostics(ViewSchedule schedule, string debugFolder)
        {
            // A null schedule is rejected before any folder is created.
            if (schedule == null)
            {
                throw new ArgumentNullException(nameof(schedule));
            }

            // Ensure DeliverPaths is initialized before using paths.
            DeliverPaths.EnsureInitialized();

            var root = string.IsNullOrWhiteSpace(debugFolder)
                ? DeliverPaths.SnapshotOperationDumpsDirectory
                : debugFolder;

            // CreateDirectory does nothing when the folder already exists, so repeated runs share
            // the root and only the timestamped subfolder is new.
            Directory.CreateDirectory(root);

            // The folder name starts with a millisecond timestamp, so two runs on the same
            // schedule get separate folders unless they start in the same millisecond.
            var folderName = BuildFolderName(schedule);
            var outputDir = Path.Combine(root, folderName);
            Directory.CreateDirectory(outputDir);

            // Work from here on sits inside the try so that a failure while reading or writing
            // leaves saved_snapshot_error.txt next to any files already written; failures while
            // creating the folders above propagate without that file.
            try
            {
                // The visible table is the display-order row list whose SourceSection and
                // SourceSectionRowIndex are later joined to the classifier's rows in
                // BuildClassifiedTable.
                var visibleReader = new ScheduleVisibleTableReader();
                var visibleTable = visibleReader.ReadVisibleTable(schedule);
                // Used here only for its Classify call with debug diagnostics enabled; the A4
                // portrait format and the DebugDump caller context are the same for every
                // diagnostic run.
                var classifier = new DLVRSnapshotBuildService(null, null, null, null, null, null);
                var diagnostics = classifier.Classify(
                    schedule.Document,
                    schedule,
                    new ScheduleClassificationOptions
                    {
                        PrintFormat = "A4",
                        Orientation = DLVROrientation.Portrait,
                        CallerContext = ScheduleClassificationCallerContext.DebugDump,
                        IncludeDebugDiagnostics = true
                    });

                // The classified table feeds the blank-row inference, while the API probe and the
                // temp copy work on the live schedule independently of the classification.
                var classifiedTable = BuildClassifiedTable(visibleTable, diagnostics);
                // Uses the classified kinds, so a visible row the classifier did not match is
                // Unknown and can never count as the first Data row.
                var blankRowInference = InferBlankRowBeforeDataFromVisibleTable(classifiedTable);
                // Runs before the temp copy is built, so it reflects over the original schedule's
                // objects.
                var blankRowApiDetection = ProbeBlankRowBeforeDataApi(schedule);
                // Opens and rolls back its own transaction, so the document is unchanged when this
                // returns.
                var tempDataOnlyDiagnostics = BuildForcedVisibleTempDataOnlyDiagnostics(schedule);
                // A null Rows collection from the classifier becomes an empty list, so the
                // row-role exports still write their headers.
                var snapshotRows = diagnostics.Rows != null
                    ? diagnostics.Rows.ToList()
                    : new List<DLVRExportSnapshotRow>();
                // Files are written in this fixed order; if one throws, the files before it stay
                // on disk and the later ones are not written.
                ExportVisibleScheduleTable(
                    classifiedTable,
                    Path.Combine(outputDir, "saved_snapshot_visible_table.tsv"));

                ExportSnapshotRowRoleClassification(
                    snapshotRows,
                    diagnostics,
                    Path.Combine(outputDir, "saved_snapshot_row_role_classification.tsv"));

                ExportSnapshotRowRoleClassificationJson(
                    snapshotRows,
                    diagnostics,
                    Path.Combine(outputDir, "saved_snapshot_row_role_classification.json"));

                ExportTempDataOnlySchedule(
                    tempDataOnlyDiagnostics,
                    Path.Combine(outputDir, "saved_snapshot_temp_data_only_schedule.tsv"));

                // Reads the original schedule, because the temp copy no longer exists once its
                // transaction is rolled back.
                ExportResolvedElementsWithValues(
                    schedule,
                    Path.Combine(outputDir, "saved_snapshot_resolved_elements_all_real_fields.tsv"));

                // The settings file combines four sources: the original schedule, the temp-copy
                // diagnostics, the API probe and the visible-table inference.
                ExportScheduleSettings(
                    schedule,
                    tempDataOnlyDiagnostics,
                    blankRowApiDetection,
                    blankRowInference,
                    Path.Combine(outputDir, "saved_snapshot_schedule_settings.tsv"));

                return outputDir;
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes into the folder; the
                // bare throw keeps the original stack for the caller.
                WriteUtf8NoBom(
                    Path.Combine(outputDir, "saved_snapshot_error.txt"),
                    ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds a throwaway duplicate of the schedule and strips it to an itemized body with
        /// every field shown. It reads field diagnostics and raw body cells from it, then rolls the
        /// transaction back so the document is left unchanged. Hidden state is captured from the
        /// original definition before the transaction starts, because the forced-visible copy can
        /// no longer report it.
        /// </summary>
        private static TempDataOnlyDiagnostics BuildForcedVisibleTempDataOnlyDiagnostics(ViewSchedule originalSchedule)
        {
            var document = originalSchedule?.Document;
            if (document == null)
            {
                throw new InvalidOperationException("Schedule document is not available.");
            }

            var diagnostics = new TempDataOnlyDiagnostics();
            // Keyed by field id integer value; BuildFieldVisibilityDiagnostics looks up temp
            // fields by the same value, and a temp field whose id is not in this map reports
            // IsHiddenInOriginal as null.
            var hiddenStateByFieldIndex = CaptureOriginalHiddenState(originalSchedule?.Definition);

            // Transaction.Start throws when the document cannot be modified in the current
            // context; the using block disposes the transaction on every path.
            using (var tx = new Transaction(document, DLVRTransactionNames.SnapshotDiagnosticsTempSchedule()))
            {
                tx.Start();

                try
                {
                    // Duplicate adds a new view element to the document, which exists only until
                    // the rollback below.
                    var duplicateId = originalSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                    if (!(document.GetElement(duplicateId) is ViewSchedule tempSchedule))
                    {
                        throw new InvalidOperationException("Temporary schedule copy could not be created.");
                    }

                    var definition = tempSchedule.Definition;
                    if (definition == null)
                    {
                        throw new InvalidOperationException("Temporary schedule definition is not available.");
                    }

                    // Order matters here. The copy first becomes itemized with no sorting,
                    // grouping, header or footer rows, and then a family-and-type field is
                    // ensured. Fields are forced visible both before and after StripNonDataRows,
                    // so the visibility read below is the forced state whatever that call changed.
                    ConfigureTempScheduleAsDataOnly(tempSchedule);
                    EnsureFamilyAndTypeForDiagnostics(definition);
                    ForceAllFieldsVisible(definition);
                    ScheduleDataOnlyExtractionService.StripNonDataRows(tempSchedule);
                    ForceAllFieldsVisible(definition);

                    // All reads happen before the rollback, since the temp schedule and its
                    // definition are gone once the transaction is rolled back.
                    diagnostics.Fields = BuildFieldVisibilityDiagnostics(tempSchedule, hiddenStateByFieldIndex);
                    // Body rows are read after forcing visibility, so the columns include fields
                    // that were hidden in the original.
                    diagnostics.Rows = ReadBodyRowsRaw(tempSchedule, out var columnCount);
                    diagnostics.TempColumnCount = columnCount;
                    // Compares the field count with the body column count actually read; see
                    // BuildForcedVisibilityWarnings.
                    diagnostics.Warnings = BuildForcedVisibilityWarnings(diagnostics.Fields, diagnostics.TempColumnCount);

                    // Diagnostics must not leave a temp schedule object behind in the document.
                    tx.RollBack();
                }
                catch
                {
                    // Rolls back only a transaction that is still Started, then rethrows so
                    // ExportDiagnostics records the error file.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

                    throw;
                }
            }

            return diagnostics;
        }

        /// <summary>
        /// Turns the temp copy into a plain itemized list. Each change is attempted separately and
        /// its failure swallowed, so one rejected setting does not stop the others. A null schedule
        /// or definition makes this a no-op.
        /// </summary>
        private static void ConfigureTempScheduleAsDataOnly(ViewSchedule tempSchedule)
        {
            var definition = tempSchedule?.Definition;
            if (definition == null)
            {
                return;
            }

            try
            {
                // A fixed name; if setting it throws, the copy keeps the name Duplicate gave it.
                tempSchedule.Name = "__DeliverSnapshotDiagnosticTemp";
            }
            catch
            {
                // name might conflict in some edge cases; non-fatal for diagnostics export
            }

            try
            {
                // Itemized with no sort/group fields means one body row per element and no group
                // header or footer rows.
                definition.IsItemized = true;
            }
            catch
            {
                // ignore
            }

            try
            {
                definition.ClearSortGroupFields();
            }
            catch
            {
                // ignore
            }

            // Set through reflection: a property that does not exist, is not bool or cannot be
            // written is silently skipped.
            SetBooleanProperty(definition, "ShowTitle", false);
            SetBooleanProperty(definition, "ShowHeaders", false);
            SetBooleanProperty(definition, "ShowGrandTotal", false);
            SetBooleanProperty(definition, "ShowGrandTotalCount", false);
            SetBooleanProperty(definition, "ShowGrandTotalTitle", false);
            SetBooleanProperty(definition, "ShowBlankLine", false);
            SetBooleanProperty(definition, "ShowFooter", false);
            SetBooleanProperty(definition, "ShowFooterCount", false);
            SetBooleanProperty(definition, "ShowFooterTitle", false);
        }

        /// <summary>
        /// Makes sure the temp copy has a field whose parameter id is in the preferred list. It
        /// returns at once if such a field is already in the field order. Otherwise it tries, in
        /// list order, to insert a matching schedulable field at position 0. If none is inserted,
        /// it tries AddField with each id as an instance field. If every attempt fails, the
        /// definition is left unchanged.
        /// </summary>
        private static void EnsureFamilyAndTypeForDiagnostics(ScheduleDefinition definition)
        {
            if (definition == null)
            {
                return;
            }

            // The order of this array is the preference order used by both insertion loops below.
            var familyAndTypePreferredParameterIds = new[]
            {
                -1002052L,
                -1002003L,
                -1012017L,
                -1139998L,
                -1012106L
            };

            // A null field order is treated as empty, so the method goes straight to the insertion
            // attempts.
            var existingFieldOrder = definition.GetFieldOrder() ?? new List<ScheduleFieldId>();
            foreach (var id in existingFieldOrder)
            {
                var field = SafeGetField(definition, id);
                if (field == null)
                {
                    continue;
                }

                // A field without a parameter id gets long.MinValue, which never matches the list.
                var paramId = field.ParameterId?.Value ?? long.MinValue;
                if (familyAndTypePreferredParameterIds.Contains(paramId))
                {
                    return;
                }
            }

            // Only parameters the definition reports as schedulable are tried in this first loop.
            var schedulableFields = definition.GetSchedulableFields() ?? new List<SchedulableField>();
            var candidates = schedulableFields;

            foreach (var parameterId in familyAndTypePreferredParameterIds)
            {
                // FirstOrDefault takes the first schedulable field with this parameter id; null
                // entries are skipped by the null-conditional access.
                var match = candidates.FirstOrDefault(s => s?.ParameterId?.Value == parameterId);
                if (match == null)
                {
                    continue;
                }

                try
                {
                    // Insertion at index 0 puts the field first in the temp copy's column order.
                    // An exception moves on to the next id. A null result still reaches the return
                    // below and ends the search.
                    var inserted = definition.InsertField(match, 0);
                    if (inserted != null)
                    {
                        // The new field is made visible so that it appears as a body column.
                        inserted.IsHidden = false;
                    }
                }
                catch
                {
                    // try next preferred parameter
                    continue;
                }

                return;
            }

            // Reached only when no schedulable field matched or every insertion threw; each id is
            // tried as an instance field, and a null result or an exception moves on to the next
            // id.
            foreach (var parameterId in familyAndTypePreferredParameterIds)
            {
                try
                {
                    var added = definition.AddField(ScheduleFieldType.Instance, new ElementId(parameterId));
                    if (added != null)
                    {
                        added.IsHidden = false;
                        return;
                    }
                }
                catch
                {
                    // try next preferred parameter
                }
            }
        }

        /// <summary>
        /// Copies every visible row and overlays the classifier's row kind, signature, matched
        /// data-only row index and reason when a classifier row has the same source section and row
        /// index. A visible row with no classifier match keeps its own signature and reason and
        /// gets kind Unknown. Merge descriptors become new CellMerge objects; other properties are
        /// assigned from the visible row.
        /// </summary>
        private static FormattedScheduleTable BuildClassifiedTable(
            FormattedScheduleTable visibleTable,
            ScheduleClassificationResult classification)
        {
            var classificationRows = classification?.Rows ?? Array.Empty<DLVRExportSnapshotRow>();
            // The key joins the section text and row index with a bar, for example "Body|3". When
            // several classifier rows share a key, only the first is kept, so ToDictionary cannot
            // throw on duplicates.
            var rowBySourceKey = classificationRows
                .Where(row => row != null)
                .GroupBy(row => (row.SourceSection ?? string.Empty) + "|" + row.SourceSectionRowIndex.ToString())
                .ToDictionary(group => group.Key, group => group.First());

            // The output has exactly as many rows as the visible table, in the same order.
            var classifiedRows = new List<FormattedScheduleRow>(visibleTable?.Rows?.Count ?? 0);
            foreach (var visibleRow in visibleTable?.Rows ?? new List<FormattedScheduleRow>())
            {
                // Built the same way as the classifier key, so a null SourceSection matches a
                // classifier row whose section is null or empty.
                var sourceKey = (visibleRow.SourceSection ?? string.Empty) + "|" + visibleRow.SourceSectionRowIndex.ToString();
                rowBySourceKey.TryGetValue(sourceKey, out var classificationRow);

                var classifiedRow = new FormattedScheduleRow(
                    visibleRow.Cells,
                    classificationRow != null
                        ? MapRowKind(classificationRow.RowKind)
                        : FormattedScheduleRowKind.Unknown
                )
                {
                    SourceSection = visibleRow.SourceSection,
                    SourceSectionRowIndex = visibleRow.SourceSectionRowIndex,
                    NormalizedSignature = classificationRow?.DisplaySignature ?? visibleRow.NormalizedSignature,
                    MatchedDataOnlyRowIndex = classificationRow?.MatchedTempDataRowIndex,
                    ClassificationReason = classificationRow?.RowClassificationReason ?? visibleRow.ClassificationReason,
                    RawCellsJoined = visibleRow.RawCellsJoined,
                    ContainsHorizontalMergedCells = visibleRow.ContainsHorizontalMergedCells,
                    ContainsVerticalMergedCells = visibleRow.ContainsVerticalMergedCells,
                    HeaderLevel = visibleRow.HeaderLevel,
                    Merges = visibleRow.Merges?.Select(merge => new CellMerge
                    {
                        SectionColIndex = merge.SectionColIndex,
                        RowSpan = merge.RowSpan,
                        ColSpan = merge.ColSpan
                    }).ToList() ?? new List<CellMerge>(),
                    DebugIsEmptyRow = visibleRow.DebugIsEmptyRow,
                    DebugIsHeaderSectionRow = visibleRow.DebugIsHeaderSectionRow,
                    DebugIsBodySectionRow = visibleRow.DebugIsBodySectionRow,
                    DebugMatchedDataSignature = visibleRow.DebugMatchedDataSignature,
                    DebugHeaderCursor = visibleRow.DebugHeaderCursor,
                    DebugShowTitle = visibleRow.DebugShowTitle,
                    DebugShowHeaders = visibleRow.DebugShowHeaders,
                    DebugDecisionBranch = visibleRow.DebugDecisionBranch,
                    DebugMergedRanges = visibleRow.DebugMergedRanges,
                    DebugHasGroupHeader = visibleRow.DebugHasGroupHeader,
                    DebugHasGroupBlankLine = visibleRow.DebugHasGroupBlankLine,
                    DebugFirstDataBodyRow = visibleRow.DebugFirstDataBodyRow,
                    DebugFirstGroupHeaderBodyRow = visibleRow.DebugFirstGroupHeaderBodyRow,
                    DebugLastTableHeaderBodyRow = visibleRow.DebugLastTableHeaderBodyRow
                };

                classifiedRows.Add(classifiedRow);
            }

            // Keeps the visible table's name and column count; a null visibleTable yields an empty
            // table with name "" and zero columns.
            return new FormattedScheduleTable(
                visibleTable?.ScheduleName ?? string.Empty,
                visibleTable?.ColumnCount ?? 0,
                classifiedRows
            );
        }

        /// <summary>
        /// Translates classifier row kinds into the formatted-table kinds used by the TSV export
        /// and the blank-row inference. BlankRow becomes Empty, TableTitle becomes Title, and any
        /// value not listed falls to Unknown.
        /// </summary>
        private static FormattedScheduleRowKind MapRowKind(DLVRExportSnapshotRowKind kind)
        {
            switch (kind)
            {
                case DLVRExportSnapshotRowKind.Data:
                    return FormattedScheduleRowKind.Data;
                case DLVRExportSnapshotRowKind.GroupHeader:
                    return FormattedScheduleRowKind.GroupHeader;
                case DLVRExportSnapshotRowKind.GroupFooter:
                    return FormattedScheduleRowKind.GroupFooter;
                case DLVRExportSnapshotRowKind.BlankRow:
                    return FormattedScheduleRowKind.Empty;
                case DLVRExportSnapshotRowKind.TableHeader:
                    return FormattedScheduleRowKind.TableHeader;
                case DLVRExportSnapshotRowKind.TableTitle:
                    return FormattedScheduleRowKind.Title;
                case DLVRExportSnapshotRowKind.TableFooter:
                    return FormattedScheduleRowKind.TableFooter;
                case DLVRExportSnapshotRowKind.Unknown:
                default:
                    return FormattedScheduleRowKind.Unknown;
            }
        }

        /// <summary>
        /// Sets IsHidden to false on every field in field order. A field that cannot be fetched, or
        /// that rejects the change, is skipped so that the remaining fields are still shown.
        /// </summary>
        private static void ForceAllFieldsVisible(ScheduleDefinition definition)
        {
            if (definition == null)
            {
                return;
            }

            var fieldOrder = definition.GetFieldOrder() ?? new List<ScheduleFieldId>();
            foreach (var id in fieldOrder)
            {
                var field = SafeGetField(definition, id);
                if (field == null)
                {
                    continue;
                }

                try
                {
                    field.IsHidden = false;
                }
                catch
                {
                    // field cannot be shown (some internal/hidden fields may reject this)
                }
            }
        }

        /// <summary>
        /// Records each field's IsHidden by field id integer value. Fields that cannot be fetched
        /// or have no id are left out, and an IsHidden read that throws is stored as false.
        /// </summary>
        private static Dictionary<int, bool> CaptureOriginalHiddenState(ScheduleDefinition definition)
        {
            var result = new Dictionary<int, bool>();
            var fieldOrder = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();

            foreach (var id in fieldOrder)
            {
                var field = SafeGetField(definition, id);
                if (field == null)
                {
                    continue;
                }

                // int.MinValue marks a missing FieldId, so such fields are skipped instead of
                // sharing one key.
                var fieldIdValue = field.FieldId?.IntegerValue ?? int.MinValue;
                if (fieldIdValue == int.MinValue)
                {
                    continue;
                }

                var hidden = ReadBoolOrDefault(() => field.IsHidden);
                result[fieldIdValue] = hidden;
            }

            return result;
        }

        /// <summary>
        /// Produces one diagnostic per readable field of the temp copy, in field order. Type
        /// information comes from the flow-logic extraction, matched by field id. When a field has
        /// no extraction descriptor, all type flags are false and StorageType is the placeholder.
        /// </summary>
        private static List<FieldVisibilityDiagnostic> BuildFieldVisibilityDiagnostics(
            ViewSchedule tempSchedule,
            Dictionary<int, bool> originalHiddenByFieldId)
        {
            var definition = tempSchedule?.Definition;
            var rows = new List<FieldVisibilityDiagnostic>();
            var fieldOrder = definition?.GetFieldOrder() ?? new List<ScheduleFieldId>();

            var extractionOptions = new ScheduleExtractionOptions
            {
                IncludeHiddenFields = true,
                IncludeVirtualFields = true,
                ForSnapshotIdentity = true
            };
            // Hidden and virtual fields are included so that every temp field can find its
            // descriptor.
            var flowFields = ScheduleElementFieldExtractionService
                .ExtractUsingFlowLogic(tempSchedule, extractionOptions)?
                .Fields ?? new List<ScheduleResolvedFieldDescriptor>();
            // Duplicate field ids keep only the first descriptor.
            var byFieldId = flowFields
                .Where(item => item != null)
                .GroupBy(item => item.FieldId)
                .ToDictionary(group => group.Key, group => group.First());

            // Index is the position in the field order, so skipped unreadable fields leave gaps in
            // the Index sequence; BuildForcedVisibilityWarnings reads this list by list position,
            // not by Index.
            for (var i = 0; i < fieldOrder.Count; i++)
            {
                var field = SafeGetField(definition, fieldOrder[i]);
                if (field == null)
                {
                    continue;
                }

                var fieldIdValue = field.FieldId?.IntegerValue ?? int.MinValue;
                // A null map or a missing id gives null rather than false, which keeps "unknown"
                // distinct from "shown".
                var hiddenOriginal = originalHiddenByFieldId != null && originalHiddenByFieldId.TryGetValue(fieldIdValue, out var hiddenFromMap)
                    ? hiddenFromMap
                    : (bool?)null;

                byFieldId.TryGetValue(fieldIdValue, out var resolvedDescriptor);
                // IsCalculated is true only for a virtual descriptor whose type name equals the
                // Formula enum name. IsFormula checks only the name, so a non-virtual formula
                // field has IsFormula true and IsCalculated false.
                var isCalculated = resolvedDescriptor?.IsVirtualField == true
                    && string.Equals(resolvedDescriptor.FieldTypeName, ScheduleFieldType.Formula.ToString(), StringComparison.Ordinal);
                var isCombined = string.Equals(resolvedDescriptor?.FieldTypeName, ScheduleFieldType.CombinedParameter.ToString(), StringComparison.Ordinal);
                var isFormula = string.Equals(resolvedDescriptor?.FieldTypeName, ScheduleFieldType.Formula.ToString(), StringComparison.Ordinal);
                var isPercentage = string.Equals(resolvedDescriptor?.FieldTypeName, ScheduleFieldType.Percentage.ToString(), StringComparison.Ordinal);
                var isCount = string.Equals(resolvedDescriptor?.FieldTypeName, ScheduleFieldType.Count.ToString(), StringComparison.Ordinal);
                var parameterIdValue = ReadNullableLong(() => field.ParameterId?.Value);
                // True only when a valid parameter id exists and the field type is none of
                // CombinedParameter, Formula, Percentage or Count; for example, a Count field that
                // has a parameter id still gives false.
                var canResolveToRealParameter = parameterIdValue.HasValue
                    && parameterIdValue.Value != ElementId.InvalidElementId.Value
                    && !isCombined
                    && !isFormula
                    && !isPercentage
                    && !isCount;
                // The placeholder is used when the descriptor is missing or its storage type name
                // is blank.
                var storageType = !string.IsNullOrWhiteSpace(resolvedDescriptor?.StorageTypeName)
                    ? resolvedDescriptor.StorageTypeName
                    : NotAvailable;

                // FieldName and GetNameResult are both read from GetName, and each is empty if
                // that call throws.
                rows.Add(new FieldVisibilityDiagnostic
                {
                    Index = i,
                    FieldId = fieldIdValue,
                    FieldName = ReadValueOrEmpty(() => field.GetName()),
                    ParameterId = parameterIdValue,
                    IsHiddenInOriginal = hiddenOriginal,
                    IsHiddenInTempAfterForceVisible = ReadBoolOrDefault(() => field.IsHidden),
                    IsCalculated = isCalculated,
                    IsCombined = isCombined,
                    IsFormula = isFormula,
                    IsPercentage = isPercentage,
                    CanResolveToRealParameter = canResolveToRealParameter,
                    StorageType = storageType,
                    ColumnHeading = ReadValueOrEmpty(() => field.ColumnHeading),
                    GetNameResult = ReadValueOrEmpty(() => field.GetName())
                });
            }

            return rows;
        }

        /// <summary>
        /// Reads every body cell of the schedule as text, refreshing stale data first. The out
        /// parameter is the body's column count, or 0 when the body cannot be read. Each row has
        /// exactly columnCount entries, and a cell whose read throws becomes an empty string.
        /// </summary>
        private static List<IReadOnlyList<string>> ReadBodyRowsRaw(ViewSchedule schedule, out int columnCount)
        {
            columnCount = 0;
            var rows = new List<IReadOnlyList<string>>();
            if (schedule == null)
            {
                return rows;
            }

            try
            {
                // A failed refresh is ignored, so the current body is still read even if it is
                // stale.
                if (schedule.IsDataOutOfDate())
                {
                    schedule.RefreshData();
                }
            }
            catch
            {
                // read fallback keeps using the current section if possible
            }

            TableSectionData section;
            try
            {
                // An exception while getting the section, or a null section, returns an empty list
                // with columnCount 0.
                section = schedule.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch
            {
                return rows;
            }

            if (section == null)
            {
                return rows;
            }

            // Max with 0 keeps a negative count from breaking the loops or the list capacity.
            columnCount = Math.Max(0, section.NumberOfColumns);
            var rowCount = Math.Max(0, section.NumberOfRows);
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var cells = new List<string>(columnCount);
                for (var colIndex = 0; colIndex < columnCount; colIndex++)
                {
                    string text;
                    try
                    {
                        text = schedule.GetCellText(SectionType.Body, rowIndex, colIndex) ?? string.Empty;
                    }
                    catch
                    {
                        text = string.Empty;
                    }

                    cells.Add(text);
                }

                rows.Add(cells);
            }

            return rows;
        }

        /// <summary>
        /// Emits one warning per field whose list position is at or beyond the temp body's column
        /// count; positions are compared directly with column indexes, so fields and columns are
        /// matched by order. Example: 5 field diagnostics and 3 body columns give warnings for
        /// positions 3 and 4, while 3 fields and 3 columns give none.
        /// </summary>
        private static List<string> BuildForcedVisibilityWarnings(
            IReadOnlyList<FieldVisibilityDiagnostic> fields,
            int tempColumnCount)
        {
            var warnings = new List<string>();
            var fieldCount = fields?.Count ?? 0;
            // No warnings when the body has at least as many columns as there are field
            // diagnostics.
            if (fieldCount <= tempColumnCount)
            {
                return warnings;
            }

            for (var i = tempColumnCount; i < fieldCount; i++)
            {
                var field = i < fieldCount ? fields[i] : null;
                var fieldDescription = field == null
                    ? $"Index={i}"
                    : $"Index={field.Index}, FieldId={field.FieldId}, FieldName='{field.FieldName}'";
                warnings.Add(
                    "Field was forced IsHidden=false but did not appear in temp table output. " + fieldDescription);
            }

            return warnings;
        }

        private static void ExportVisibleScheduleTable(
            FormattedScheduleTable classifiedTable,
            string outputPath)
        {
            // The width is the widest row's cell count. DefaultIfEmpty keeps Max from throwing on
            // an empty row list, so an empty table writes only the five fixed header columns.
            var maxColumns = classifiedTable?.Rows?.Select(row => row?.Cells?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0;

            var sb = new StringBuilder();
            sb.Append("row_index\tsource_section\tsource_section_row\trow_kind\tclassification_reason");
            for (var col = 0; col < maxColumns; col++)
            {
                sb.Append("\tcol_").Append(col + 1);
            }
            sb.AppendLine();

            // row_index is the position in the classified table. Shorter rows are padded with
            // empty cells so every line has the same column count, and a null row writes -1 as its
            // source row.
            for (var rowIndex = 0; rowIndex < (classifiedTable?.Rows?.Count ?? 0); rowIndex++)
            {
                var row = classifiedTable.Rows[rowIndex];
                sb.Append(rowIndex)
                    .Append('\t').Append(ToTsvCell(row?.SourceSection))
                    .Append('\t').Append(row?.SourceSectionRowIndex ?? -1)
                    .Append('\t').Append(ToTsvCell(row?.Kind.ToString()))
                    .Append('\t').Append(ToTsvCell(row?.ClassificationReason));

                for (var col = 0; col < maxColumns; col++)
                {
                    var cell = col < (row?.Cells?.Count ?? 0) ? row.Cells[col] : string.Empty;
                    sb.Append('\t').Append(ToTsvCell(cell));
                }

                sb.AppendLine();
            }

            WriteUtf8NoBom(outputPath, sb.ToString());
        }

        private static void ExportTempDataOnlySchedule(
            TempDataOnlyDiagnostics tempDiagnostics,
            string outputPath)
        {
            // Same width rule as the visible export: the widest raw row decides how many col_N
            // headers are written.
            var maxColumns = tempDiagnostics?.Rows?
                .Select(row => row?.Count ?? 0)
                .DefaultIfEmpty(0)
                .Max() ?? 0;

            var sb = new StringBuilder();
            sb.Append("row_index");
            for (var col = 0; col < maxColumns; col++)
            {
                sb.Append("\tcol_").Append(col + 1);
            }
            sb.AppendLine();

            for (var rowIndex = 0; rowIndex < (tempDiagnostics?.Rows?.Count ?? 0); rowIndex++)
            {
                // A null row is written as a row of empty cells.
                var row = tempDiagnostics.Rows[rowIndex] ?? Array.Empty<string>();
                sb.Append(rowIndex);
                for (var col = 0; col < maxColumns; col++)
                {
                    var cell = col < row.Count ? row[col] : string.Empty;
                    sb.Append('\t').Append(ToTsvCell(cell));
                }

                sb.AppendLine();
            }

            // Warnings follow the table after a blank line and a "warnings" marker line, one per
            // line, so anything reading only table rows has to stop at the blank line.
            if ((tempDiagnostics?.Warnings?.Count ?? 0) > 0)
            {
                sb.AppendLine();
                sb.AppendLine("warnings");
                foreach (var warning in tempDiagnostics.Warnings)
                {
                    sb.AppendLine(ToTsvCell(warning));
                }
            }

            WriteUtf8NoBom(outputPath, sb.ToString());
        }

        /// <summary>
        /// Writes three blocks into one file, separated by blank lines. First comes the per-row
        /// table, then "calculated_data_groups" with one line per group, then "debug_trace" with
        /// the classifier's debug lines. The per-row table has 22 fixed columns followed by col_N
        /// columns for the visible cell texts, padded to the widest row.
        /// </summary>
        private static void ExportSnapshotRowRoleClassification(
            IReadOnlyList<DLVRExportSnapshotRow> rows,
            ScheduleClassificationResult diagnostics,
            string outputPath)
        {
            var consumedRows = rows ?? new List<DLVRExportSnapshotRow>();
            // Rows with null VisibleCellTexts count as width 0.
            var maxColumns = consumedRows.Select(row => row?.VisibleCellTexts?.Count ?? 0).DefaultIfEmpty(0).Max();

            var sb = new StringBuilder();
            sb.Append("global_visible_row_index\tsource_section\tsource_section_row\tmatched_temp_data_row_index\tfinal_role\tstructural_section\tstructural_slot_index\texpected_role\treason\tgroup_level\tgroup_field_name\tgroup_old_value\tgroup_new_value\tgroup_id\tgroup_key\tprevious_group_key\tnext_group_key\tchanged_group_level\tis_empty\tprotected_from_blank\tfull_temp_row_with_hidden_fields\tprojected_temp_row_used_for_matching");
            for (var col = 0; col < maxColumns; col++)
            {
                sb.Append("\tcol_").Append(col + 1);
            }
            sb.AppendLine();

            foreach (var row in (rows ?? new List<DLVRExportSnapshotRow>()))
            {
                // Lists inside a cell are joined with "|", so group key values A and B become
                // "A|B". Absent nullable numbers become empty text, and a null row writes -1 as
                // its index.
                sb.Append(row?.RowIndex ?? -1)
                    .Append('\t').Append(ToTsvCell(row?.SourceSection ?? string.Empty))
                    .Append('\t').Append(row?.SourceSectionRowIndex.ToString() ?? string.Empty)
                    .Append('\t').Append(row?.MatchedTempDataRowIndex?.ToString() ?? string.Empty)
                    .Append('\t').Append(ToTsvCell(row?.RowKind.ToString() ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.StructuralSection ?? string.Empty))
                    .Append('\t').Append(row?.StructuralSlotIndex?.ToString() ?? string.Empty)
                    .Append('\t').Append(ToTsvCell(row?.ExpectedRole ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.RowClassificationReason ?? string.Empty))
                    .Append('\t').Append(row?.GroupLevel?.ToString() ?? string.Empty)
                    .Append('\t').Append(ToTsvCell(row?.GroupFieldName ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.GroupOldValue ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.GroupNewValue ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.GroupId ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(string.Join("|", row?.GroupKeyValues ?? new List<string>())))
                    .Append('\t').Append(ToTsvCell(row?.PreviousGroupKey ?? string.Empty))
                    .Append('\t').Append(ToTsvCell(row?.NextGroupKey ?? string.Empty))
                    .Append('\t').Append(row?.ChangedGroupLevel?.ToString() ?? string.Empty)
                    .Append('\t').Append(row?.IsEmptyVisibleRow.ToString() ?? string.Empty)
                    .Append('\t').Append(row?.ProtectedFromBlankRowDetection.ToString() ?? string.Empty)
                    .Append('\t').Append(ToTsvCell(string.Join("|", row?.DataOnlyCellTexts ?? new List<string>())))
                    .Append('\t').Append(ToTsvCell(string.Join("|", row?.DataOnlyProjectedVisibleCellTexts ?? new List<string>())));

                for (var col = 0; col < maxColumns; col++)
                {
                    var cell = col < (row?.VisibleCellTexts?.Count ?? 0)
                        ? row.VisibleCellTexts[col]
                        : string.Empty;
                    sb.Append('\t').Append(ToTsvCell(cell));
                }

                sb.AppendLine();
            }

            sb.AppendLine();
            // The group block has its own header line with six columns, unrelated to the per-row
            // header above.
            sb.AppendLine("calculated_data_groups");
            sb.AppendLine("group_id\tgroup_key_values\tdata_row_indexes\theader_row_indexes\tfooter_row_indexes\tleading_blank_row_index");
            foreach (var group in (diagnostics?.DataGroups ?? new List<ScheduleDataGroup>()))
            {
                // Row index lists here are joined with commas, unlike the bar used for key values;
                // for example, data rows 4, 5 and 6 become "4,5,6".
                sb.Append(ToTsvCell(group.GroupId))
                    .Append('\t').Append(ToTsvCell(string.Join("|", group.GroupKeyValues ?? new List<string>())))
                    .Append('\t').Append(ToTsvCell(string.Join(",", group.DataRowIndexes ?? new List<int>())))
                    .Append('\t').Append(ToTsvCell(string.Join(",", group.HeaderRowIndexes ?? new List<int>())))
                    .Append('\t').Append(ToTsvCell(string.Join(",", group.FooterRowIndexes ?? new List<int>())))
                    .Append('\t').Append(group.LeadingBlankRowIndex?.ToString() ?? string.Empty)
                    .AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("debug_trace");
            foreach (var line in (diagnostics?.DebugLines ?? new List<string>()))
            {
                sb.AppendLine(ToTsvCell(line));
            }

            WriteUtf8NoBom(outputPath, sb.ToString());
        }

        /// <summary>
        /// Writes the same rows, groups and debug trace as the TSV as one indented JSON document
        /// with top-level rows, calculatedDataGroups and debugTrace. Each row carries only a subset
        /// of the TSV columns: the group old/new values, neighbour group keys, changed group level
        /// and temp-row texts are not included. Absent nullable numbers are written as JSON null
        /// and absent strings as "".
        /// </summary>
        private static void ExportSnapshotRowRoleClassificationJson(
            IReadOnlyList<DLVRExportSnapshotRow> rows,
            ScheduleClassificationResult diagnostics,
            string outputPath)
        {
            var rowModels = new List<object>();
            foreach (var row in (rows ?? new List<DLVRExportSnapshotRow>()))
            {
                // The anonymous objects fix the JSON property names exactly as written here, since
                // the options set no naming policy.
                rowModels.Add(new
                {
                    globalVisibleRowIndex = row?.RowIndex ?? -1,
                    sourceSection = row?.SourceSection ?? string.Empty,
                    sourceSectionRow = row?.SourceSectionRowIndex ?? -1,
                    matchedTempDataRowIndex = row?.MatchedTempDataRowIndex,
                    finalRole = row?.RowKind.ToString() ?? string.Empty,
                    reason = row?.RowClassificationReason ?? string.Empty,
                    structuralSection = row?.StructuralSection ?? string.Empty,
                    structuralSlotIndex = row?.StructuralSlotIndex,
                    expectedRole = row?.ExpectedRole ?? string.Empty,
                    groupDiagnostics = new
                    {
                        level = row?.GroupLevel,
                        fieldName = row?.GroupFieldName ?? string.Empty,
                        groupId = row?.GroupId ?? string.Empty,
                        groupKeyValues = row?.GroupKeyValues ?? new List<string>()
                    },
                    dataMatchDiagnostics = new
                    {
                        isEmpty = row?.IsEmptyVisibleRow ?? false,
                        protectedFromBlank = row?.ProtectedFromBlankRowDetection ?? false
                    },
                    visibleCellTexts = row?.VisibleCellTexts ?? new List<string>()
                });
            }

            var groups = new List<object>();
            // A null group entry still produces an object with empty values, because each property
            // is read through a null-conditional.
            foreach (var group in (diagnostics?.DataGroups ?? new List<ScheduleDataGroup>()))
            {
                groups.Add(new
                {
                    groupId = group?.GroupId ?? string.Empty,
                    groupKeyValues = group?.GroupKeyValues ?? new List<string>(),
                    dataRowIndexes = group?.DataRowIndexes ?? new List<int>(),
                    headerRowIndexes = group?.HeaderRowIndexes ?? new List<int>(),
                    footerRowIndexes = group?.FooterRowIndexes ?? new List<int>(),
                    leadingBlankRowIndex = group?.LeadingBlankRowIndex
                });
            }

            var payload = new
            {
                rows = rowModels,
                calculatedDataGroups = groups,
                debugTrace = diagnostics?.DebugLines ?? new List<string>()
            };

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // Anonymous types are serialized through their public properties, and the nested
            // objects become nested JSON objects.
            string json = JsonSerializer.Serialize(payload, options);
            WriteUtf8NoBom(outputPath, json);
        }

        /// <summary>
        /// Writes one line per element per field, so an element in a schedule with 10 fields yields
        /// 10 lines that repeat its id, category and family/type columns. Values are matched to
        /// fields by position in ValuesByField and ValueSourcesByField; a position past the end of
        /// either list is written as empty.
        /// </summary>
        private static void ExportResolvedElementsWithValues(
            ViewSchedule schedule,
            string outputPath)
        {
            // Without a document or definition, only a three-column header is written, which
            // differs from the full header below.
            if (schedule?.Document == null || schedule.Definition == null)
            {
                WriteUtf8NoBom(outputPath, "element_id\tunique_id\tresolution_source\n");
                return;
            }

            var extractionOptions = new ScheduleExtractionOptions
            {
                IncludeHiddenFields = true,
                IncludeVirtualFields = true,
                IncludeFamilyAndType = true,
                ForSnapshotIdentity = true
            };
            // Family-and-type inclusion and augmentation are applied before the lookups below,
            // which search these fields for the family, type and combined values.
            var extractionResult = ScheduleElementFieldExtractionService.EnsureFamilyAndTypeAugmented(
                ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule, extractionOptions));
            // Null Fields or Rows become empty lists, so an empty extraction writes only the
            // header line.
            var fields = extractionResult?.Fields != null
                ? extractionResult.Fields.ToList()
                : new List<ScheduleResolvedFieldDescriptor>();
            var rows = extractionResult?.Rows != null
                ? extractionResult.Rows.ToList()
                : new List<ScheduleResolvedElementRow>();

            // Each set holds the parameter ids that ResolveValueByParameterPreference searches for
            // one column; the third set holds the same ids as the list in
            // EnsureFamilyAndTypeForDiagnostics.
            var familyParameterIds = new HashSet<long>(new[] { -1002051L, -1002002L });
            var typeParameterIds = new HashSet<long>(new[] { -1002050L, -1002001L });
            var familyAndTypeParameterIds = new HashSet<long>(new[]
            {
                -1002052L,
                -1002003L,
                -1012017L,
                -1139998L,
                -1012106L
            });

            var sb = new StringBuilder();
            sb.AppendLine("element_id\tunique_id\tcategory\tfamily_name\ttype_name\tfamily_and_type\tfield_order\tfield_id\tfield_name\tfield_heading\tfield_type\tparameter_id\tis_hidden\tis_virtual_or_skipped\tresolution_source\tvalue");

            foreach (var row in rows)
            {
                var preferredFamilyValue = ResolveValueByParameterPreference(fields, row, familyParameterIds);
                var preferredTypeValue = ResolveValueByParameterPreference(fields, row, typeParameterIds);
                var preferredFamilyAndTypeValue = ResolveValueByParameterPreference(fields, row, familyAndTypeParameterIds);
                // When no combined value is found, one is composed from the separate values:
                // family "A" and type "B" give "A : B". If only one of them is present it is used
                // alone, and if neither is present the column is empty.
                if (string.IsNullOrWhiteSpace(preferredFamilyAndTypeValue))
                {
                    var composite = (preferredFamilyValue ?? string.Empty).Trim();
                    var typeText = (preferredTypeValue ?? string.Empty).Trim();
                    preferredFamilyAndTypeValue = composite.Length == 0
                        ? typeText
                        : typeText.Length == 0
                            ? composite
                            : composite + " : " + typeText;
                }

                // The inner loop writes the fields in extraction order for the current element.
                for (var i = 0; i < fields.Count; i++)
                {
                    var field = fields[i];
                    var value = i < (row.ValuesByField?.Count ?? 0)
                        ? (row.ValuesByField[i] ?? string.Empty)
                        : string.Empty;
                    var source = i < (row.ValueSourcesByField?.Count ?? 0)
                        ? (row.ValueSourcesByField[i] ?? string.Empty)
                        : string.Empty;

                    // The parameter id column shows the placeholder when the id equals the invalid
                    // element id value.
                    sb.Append(row.ElementId)
                        .Append('\t').Append(ToTsvCell(row.ElementUniqueId))
                        .Append('\t').Append(ToTsvCell(row.ElementCategoryName))
                        .Append('\t').Append(ToTsvCell(preferredFamilyValue))
                        .Append('\t').Append(ToTsvCell(preferredTypeValue))
                        .Append('\t').Append(ToTsvCell(preferredFamilyAndTypeValue))
                        .Append('\t').Append(field.OrderIndex)
                        .Append('\t').Append(field.FieldId)
                        .Append('\t').Append(ToTsvCell(field.Name))
                        .Append('\t').Append(ToTsvCell(field.Heading))
                        .Append('\t').Append(ToTsvCell(field.FieldTypeName))
                        .Append('\t').Append(field.ParameterElementId != ElementId.InvalidElementId.Value ? field.ParameterElementId.ToString() : NotAvailable)
                        .Append('\t').Append(field.IsHidden ? "true" : "false")
                        .Append('\t').Append(field.IsVirtualField ? "true" : "false")
                        .Append('\t').Append(ToTsvCell(source))
                        .Append('\t').Append(ToTsvCell(value))
                        .AppendLine();
                }
            }

            WriteUtf8NoBom(outputPath, sb.ToString());
        }

        /// <summary>
        /// Writes a long key-value TSV with the columns section, index, property and value.
        /// Sections appear in a fixed order: schedule, appearance, one sort_group block per
        /// sort/group field, one field block per temp field diagnostic, one api_member block per
        /// probed member, then warnings. The index column is empty for schedule, appearance and
        /// warning lines.
        /// </summary>
        private static void ExportScheduleSettings(
            ViewSchedule schedule,
            TempDataOnlyDiagnostics tempDiagnostics,
            BlankRowApiDetectionResult blankRowApi,
            BlankRowInferenceResult inference,
            string outputPath)
        {
            var definition = schedule?.Definition;
            var sb = new StringBuilder();
            sb.AppendLine("section\tindex\tproperty\tvalue");

            sb.AppendLine("schedule\t\tScheduleName\t" + ToTsvCell(schedule?.Name ?? string.Empty));
            sb.AppendLine("schedule\t\tScheduleId\t" + ToTsvCell(schedule?.Id?.Value.ToString() ?? string.Empty));
            // If definition is null, the lambda throws and the helper writes the placeholder
            // instead.
            sb.AppendLine("schedule\t\tIsItemized\t" + ToTsvCell(ReadValueOrNotAvailable(() => definition.IsItemized.ToString())));

            // Each ApiValue line is read by reflection from the original definition and followed
            // by a fixed Source line naming the property it came from.
            sb.AppendLine("appearance\t\tShowTitle.ApiValue\t" + ToTsvCell(GetPropertyValueOrNotAvailable(definition, "ShowTitle")));
            sb.AppendLine("appearance\t\tShowTitle.Source\tScheduleDefinition.ShowTitle");
            sb.AppendLine("appearance\t\tShowHeaders.ApiValue\t" + ToTsvCell(GetPropertyValueOrNotAvailable(definition, "ShowHeaders")));
            sb.AppendLine("appearance\t\tShowHeaders.Source\tScheduleDefinition.ShowHeaders");
            // The API value and source come from the probe and the inferred lines come from the
            // visible-table inference, so both views of the same setting sit side by side.
            sb.AppendLine("appearance\t\tShowEmptyRowBeforeDataApiValue\t" + ToTsvCell(blankRowApi?.ApiValue ?? NotAvailableBlankRowApi));
            sb.AppendLine("appearance\t\tShowEmptyRowBeforeDataApiSource\t" + ToTsvCell(blankRowApi?.ApiSource ?? "No matching readable public API property found"));
            sb.AppendLine("appearance\t\tShowEmptyRowBeforeDataInferredFromVisibleTable\t" + ToTsvCell(ToNullableBooleanText(inference?.InferredValue)));
            sb.AppendLine("appearance\t\tShowEmptyRowBeforeDataInferenceConfidence\t" + ToTsvCell(inference?.Confidence ?? "unknown"));
            sb.AppendLine("appearance\t\tShowEmptyRowBeforeDataInferenceReason\t" + ToTsvCell(inference?.Reason ?? "Could not evaluate inference."));
            // TableFooterShow is filled from the ShowGrandTotal property.
            sb.AppendLine("appearance\t\tTableFooterShow\t" + ToTsvCell(GetPropertyValueOrNotAvailable(definition, "ShowGrandTotal")));

            // A count read that throws gives 0, which skips the sort_group block entirely.
            var sortGroupFieldCount = ReadIntOrDefault(() => definition.GetSortGroupFieldCount());
            for (var i = 0; i < sortGroupFieldCount; i++)
            {
                // sortGroup and sortField stay null on failure; the lambdas below then throw on
                // the null, and each line falls back to the placeholder instead of aborting the
                // block.
                ScheduleSortGroupField sortGroup = null;
                try
                {
                    sortGroup = definition.GetSortGroupField(i);
                }
                catch
                {
                    // continue with nulls
                }

                ScheduleField sortField = null;
                try
                {
                    sortField = sortGroup != null ? definition.GetField(sortGroup.FieldId) : null;
                }
                catch
                {
                    // continue with nulls
                }

                // Each sort/group field writes eight lines that share its index.
                sb.AppendLine("sort_group\t" + i + "\tGroupIndex\t" + i);
                sb.AppendLine("sort_group\t" + i + "\tFieldId\t" + ToTsvCell(ReadValueOrNotAvailable(() => sortGroup.FieldId.IntegerValue.ToString())));
                sb.AppendLine("sort_group\t" + i + "\tFieldName\t" + ToTsvCell(ReadValueOrNotAvailable(() => sortField.GetName() ?? string.Empty)));
                sb.AppendLine("sort_group\t" + i + "\tParameterId\t" + ToTsvCell(ReadValueOrNotAvailable(() => sortField.ParameterId?.Value.ToString() ?? string.Empty)));
                // Sort order and the three group toggles are read by reflection, so a missing
                // property also yields the placeholder.
                sb.AppendLine("sort_group\t" + i + "\tSortGroupOrder\t" + ToTsvCell(GetPropertyValueOrNotAvailable(sortGroup, "SortOrder")));
                sb.AppendLine("sort_group\t" + i + "\tGroupTitleShow\t" + ToTsvCell(GetPropertyValueOrNotAvailable(sortGroup, "ShowHeader")));
                sb.AppendLine("sort_group\t" + i + "\tGroupEmptyRowBetweenGroups\t" + ToTsvCell(GetPropertyValueOrNotAvailable(sortGroup, "ShowBlankLine")));
                sb.AppendLine("sort_group\t" + i + "\tGroupFooterShow\t" + ToTsvCell(GetPropertyValueOrNotAvailable(sortGroup, "ShowFooter")));
            }

            // Field lines describe the temp copy's diagnostics rather than the original
            // definition; IsHiddenInOriginal comes from the captured map.
            foreach (var field in tempDiagnostics?.Fields ?? new List<FieldVisibilityDiagnostic>())
            {
                var index = field?.Index ?? -1;
                sb.AppendLine("field\t" + index + "\tFieldIndex\t" + index);
                sb.AppendLine("field\t" + index + "\tFieldId\t" + ToTsvCell(field?.FieldId.ToString() ?? NotAvailable));
                sb.AppendLine("field\t" + index + "\tFieldName\t" + ToTsvCell(field?.FieldName ?? string.Empty));
                sb.AppendLine("field\t" + index + "\tParameterId\t" + ToTsvCell(field?.ParameterId?.ToString() ?? NotAvailable));
                sb.AppendLine("field\t" + index + "\tIsHiddenInOriginal\t" + ToTsvCell(ToNullableBooleanText(field?.IsHiddenInOriginal)));
                sb.AppendLine("field\t" + index + "\tIsHiddenInTempAfterForceVisible\t" + ToTsvCell(ToNullableBooleanText(field?.IsHiddenInTempAfterForceVisible)));
                sb.AppendLine("field\t" + index + "\tIsCalculated\t" + ToTsvCell((field?.IsCalculated ?? false).ToString()));
                sb.AppendLine("field\t" + index + "\tIsCombined\t" + ToTsvCell((field?.IsCombined ?? false).ToString()));
                sb.AppendLine("field\t" + index + "\tIsFormula\t" + ToTsvCell((field?.IsFormula ?? false).ToString()));
                sb.AppendLine("field\t" + index + "\tIsPercentage\t" + ToTsvCell((field?.IsPercentage ?? false).ToString()));
                sb.AppendLine("field\t" + index + "\tCanResolveToRealParameter\t" + ToTsvCell((field?.CanResolveToRealParameter ?? false).ToString()));
                sb.AppendLine("field\t" + index + "\tStorageType\t" + ToTsvCell(field?.StorageType ?? NotAvailable));
                sb.AppendLine("field\t" + index + "\tColumnHeading\t" + ToTsvCell(field?.ColumnHeading ?? string.Empty));
                sb.AppendLine("field\t" + index + "\tGetNameResult\t" + ToTsvCell(field?.GetNameResult ?? string.Empty));
            }

            // Lists every probed member, whether or not its name was a direct match.
            for (var i = 0; i < (blankRowApi?.PossibleMembers?.Count ?? 0); i++)
            {
                var member = blankRowApi.PossibleMembers[i];
                sb.AppendLine("api_member\t" + i + "\tDeclaringType\t" + ToTsvCell(member?.DeclaringType ?? string.Empty));
                sb.AppendLine("api_member\t" + i + "\tMemberName\t" + ToTsvCell(member?.MemberName ?? string.Empty));
                sb.AppendLine("api_member\t" + i + "\tMemberType\t" + ToTsvCell(member?.MemberType ?? string.Empty));
                sb.AppendLine("api_member\t" + i + "\tReturnType\t" + ToTsvCell(member?.ReturnType ?? string.Empty));
                sb.AppendLine("api_member\t" + i + "\tValue\t" + ToTsvCell(member?.Value ?? NotAvailable));
                sb.AppendLine("api_member\t" + i + "\tException\t" + ToTsvCell(member?.Exception ?? string.Empty));
            }

            foreach (var warning in tempDiagnostics?.Warnings ?? new List<string>())
            {
                sb.AppendLine("warning\t\tMessage\t" + ToTsvCell(warning));
            }

            WriteUtf8NoBom(outputPath, sb.ToString());
        }

        /// <summary>
        /// Infers the blank-row-before-data setting from the classified visible table by finding
        /// the first Data row and checking whether the row just above it is blank. Example: a first
        /// Data row at position 3 with row 2 all whitespace gives true and "probable". A first Data
        /// row at position 0 gives false, and no Data row at all gives null and "unknown".
        /// </summary>
        private static BlankRowInferenceResult InferBlankRowBeforeDataFromVisibleTable(
            FormattedScheduleTable visibleTable)
        {
            if (visibleTable?.Rows == null || visibleTable.Rows.Count == 0)
            {
                return new BlankRowInferenceResult
                {
                    InferredValue = null,
                    Confidence = "unknown",
                    Reason = "Visible table has no rows."
                };
            }

            // Casting to int? lets FirstOrDefault return null when no Data row exists, which then
            // becomes -1.
            var firstDataIndex = visibleTable.Rows
                .Select((row, idx) => new { row, idx })
                .Where(x => x.row != null && x.row.Kind == FormattedScheduleRowKind.Data)
                .Select(x => (int?)x.idx)
                .FirstOrDefault() ?? -1;

            // Position 0 means the first visible row is data, which rules out a blank row before
            // it; -1 means no row was classified as Data.
            if (firstDataIndex <= 0)
            {
                return new BlankRowInferenceResult
                {
                    InferredValue = firstDataIndex == 0 ? false : (bool?)null,
                    Confidence = firstDataIndex == 0 ? "probable" : "unknown",
                    Reason = firstDataIndex == 0
                        ? "First data row is the first visible row; no separator blank row before it."
                        : "Could not reliably locate first data row."
                };
            }

            // Only the immediately preceding row is checked, so a blank row further up does not
            // count.
            var beforeRow = visibleTable.Rows[firstDataIndex - 1];
            var isBlank = IsBlankRow(beforeRow);

            return new BlankRowInferenceResult
            {
                InferredValue = isBlank,
                Confidence = "probable",
                Reason = isBlank
                    ? "Detected blank visible row immediately before first data row"
                    : "No blank visible row detected immediately before first data row"
            };
        }

        /// <summary>
        /// Reflects over the schedule definition, the schedule, its table data and the body
        /// section, collecting every public readable member whose name matches the search words. If
        /// the first member named exactly like a blank-row-before-data setting was read without
        /// error, its value and source replace the defaults; otherwise the defaults stay.
        /// </summary>
        private static BlankRowApiDetectionResult ProbeBlankRowBeforeDataApi(ViewSchedule schedule)
        {
            var result = new BlankRowApiDetectionResult
            {
                ApiValue = NotAvailableBlankRowApi,
                ApiSource = "No matching readable public API property found"
            };

            if (schedule == null)
            {
                return result;
            }

            ScheduleDefinition definitionCandidate = null;
            TableData tableDataCandidate = null;
            TableSectionData bodySectionCandidate = null;

            // Each candidate is fetched separately, so a failure on one still lets the others be
            // probed.
            try
            {
                definitionCandidate = schedule.Definition;
            }
            catch
            {
                // continue probing available candidates
            }

            try
            {
                tableDataCandidate = schedule.GetTableData();
            }
            catch
            {
                // continue probing available candidates
            }

            try
            {
                bodySectionCandidate = tableDataCandidate?.GetSectionData(SectionType.Body);
            }
            catch
            {
                // continue probing available candidates
            }

            // The schedule is listed under both ViewSchedule and View. Each probe uses the key
            // type's public members, so an inherited member can appear once per type with a
            // different DeclaringType label.
            var probeTargets = new Dictionary<Type, object>
            {
                [typeof(ScheduleDefinition)] = definitionCandidate,
                [typeof(ViewSchedule)] = schedule,
                [typeof(TableData)] = tableDataCandidate,
                [typeof(TableSectionData)] = bodySectionCandidate,
                [typeof(View)] = schedule
            };

            foreach (var kvp in probeTargets)
            {
                if (kvp.Value == null)
                {
                    continue;
                }

                // ProbeMembers is lazy, so its property reads and method calls run as this loop
                // enumerates it.
                foreach (var probe in ProbeMembers(kvp.Key, kvp.Value))
                {
                    result.PossibleMembers.Add(probe);
                }
            }

            // Only the first direct match is considered; if reading it threw, the defaults are
            // kept even when a later probe also matched.
            var direct = result.PossibleMembers.FirstOrDefault(IsDirectBlankRowBeforeDataMember);
            if (direct != null && string.IsNullOrWhiteSpace(direct.Exception))
            {
                result.ApiValue = direct.Value ?? NotAvailableBlankRowApi;
                result.ApiSource = direct.DeclaringType + "." + direct.MemberName;
            }

            return result;
        }

        /// <summary>
        /// Yields one probe for each public instance property that is readable and not indexed, and
        /// for each public parameterless non-void method, whose name passes
        /// MemberNameMatchesBlankRowSearch. Each value is obtained by reading the property or
        /// invoking the method on the instance, so every matching method runs. When the read
        /// throws, the exception message is stored instead of a value.
        /// </summary>
        private static IEnumerable<ApiMemberProbe> ProbeMembers(Type type, object instance)
        {
            if (type == null || instance == null)
            {
                yield break;
            }

            // Only public instance members are searched; static and non-public members are
            // ignored.
            var flags = BindingFlags.Instance | BindingFlags.Public;

            foreach (var property in type.GetProperties(flags))
            {
                if (property == null || property.GetIndexParameters().Length != 0 || !property.CanRead)
                {
                    continue;
                }

                if (!MemberNameMatchesBlankRowSearch(property.Name))
                {
                    continue;
                }

                var probe = new ApiMemberProbe
                {
                    DeclaringType = type.Name,
                    MemberName = property.Name,
                    MemberType = "Property",
                    ReturnType = property.PropertyType?.Name ?? string.Empty
                };

                try
                {
                    // Reflection wraps an exception thrown by the getter in
                    // TargetInvocationException, so the stored message is the wrapper's message.
                    var value = property.GetValue(instance);
                    probe.Value = value?.ToString() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    probe.Exception = ex.Message;
                }

                yield return probe;
            }

            foreach (var method in type.GetMethods(flags))
            {
                // Methods that take arguments or return void are skipped, since they cannot be
                // called without arguments or give no value to record.
                if (method == null
                    || method.GetParameters().Length != 0
                    || method.ReturnType == typeof(void)
                    || !MemberNameMatchesBlankRowSearch(method.Name))
                {
                    continue;
                }

                var probe = new ApiMemberProbe
                {
                    DeclaringType = type.Name,
                    MemberName = method.Name,
                    MemberType = "Method",
                    ReturnType = method.ReturnType?.Name ?? string.Empty
                };

                try
                {
                    var value = method.Invoke(instance, null);
                    probe.Value = value?.ToString() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    probe.Exception = ex.Message;
                }

                yield return probe;
            }
        }

        /// <summary>
        /// Case-insensitive substring search. Broad words such as "row" and "data" match many
        /// members, for example NumberOfRows.
        /// </summary>
        private static bool MemberNameMatchesBlankRowSearch(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            var lower = memberName.ToLowerInvariant();
            return lower.Contains("blank")
                || lower.Contains("empty")
                || lower.Contains("row")
                || lower.Contains("data")
                || lower.Contains("before")
                || lower.Contains("appearance");
        }

        /// <summary>
        /// An exact, case-insensitive name match against three spellings; substrings do not count.
        /// </summary>
        private static bool IsDirectBlankRowBeforeDataMember(ApiMemberProbe probe)
        {
            if (probe == null)
            {
                return false;
            }

            var name = (probe.MemberName ?? string.Empty).ToLowerInvariant();
            return name == "showemptyrowbeforedata"
                || name == "showblankrowbeforedata"
                || name == "blankrowbeforedata";
        }

        /// <summary>
        /// A null row is not blank. A row with null Cells, or with only null or whitespace cells,
        /// is blank, since All is true on an empty list.
        /// </summary>
        private static bool IsBlankRow(FormattedScheduleRow row)
        {
            return row != null && (row.Cells ?? new List<string>()).All(string.IsNullOrWhiteSpace);
        }

        /// <summary>
        /// Scans the fields in order and returns the first non-whitespace value among those whose
        /// parameter id is in the set; fields beyond the row's value list are skipped. Returns ""
        /// when nothing matches, when any input is null or when the set is empty.
        /// </summary>
        private static string ResolveValueByParameterPreference(
            IReadOnlyList<ScheduleResolvedFieldDescriptor> fields,
            ScheduleResolvedElementRow row,
            HashSet<long> preferredParameterIds)
        {
            if (fields == null || row?.ValuesByField == null || preferredParameterIds == null || preferredParameterIds.Count == 0)
            {
                return string.Empty;
            }

            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (field == null)
                {
                    continue;
                }

                var parameterValue = field.ParameterElementId;
                if (!preferredParameterIds.Contains(parameterValue))
                {
                    continue;
                }

                if (i >= row.ValuesByField.Count)
                {
                    continue;
                }

                var candidate = row.ValuesByField[i] ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Wraps GetField so that an id that throws, or a null definition, gives null, which every
        /// caller skips.
        /// </summary>
        private static ScheduleField SafeGetField(ScheduleDefinition definition, ScheduleFieldId fieldId)
        {
            try
            {
                return definition?.GetField(fieldId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Filled inside the rolled-back transaction and read afterwards by the temp-table and
        /// settings exports. Rows hold raw body cell text, and TempColumnCount is the body column
        /// count.
        /// </summary>
        private sealed class TempDataOnlyDiagnostics
        {
            public int TempColumnCount { get; set; }

            /// <summary>
            /// Each inner list is one body row with TempColumnCount entries.
            /// </summary>
            public List<IReadOnlyList<string>> Rows { get; set; } = new List<IReadOnlyList<string>>();

            public List<FieldVisibilityDiagnostic> Fields { get; set; } = new List<FieldVisibilityDiagnostic>();

            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// One entry per readable temp field; IsHiddenInOriginal is null when the field's id was
        /// not found in the original definition.
        /// </summary>
        private sealed class FieldVisibilityDiagnostic
        {
            public int Index { get; set; }
            public int FieldId { get; set; }
            public string FieldName { get; set; } = string.Empty;
            public long? ParameterId { get; set; }
            public bool? IsHiddenInOriginal { get; set; }
            public bool? IsHiddenInTempAfterForceVisible { get; set; }
            public bool IsCalculated { get; set; }
            public bool IsCombined { get; set; }
            public bool IsFormula { get; set; }
            public bool IsPercentage { get; set; }
            public bool CanResolveToRealParameter { get; set; }
            /// <summary>
            /// Defaults to the placeholder, so an entry built without a descriptor still prints it.
            /// </summary>
            public string StorageType { get; set; } = NotAvailable;
            public string ColumnHeading { get; set; } = string.Empty;
            public string GetNameResult { get; set; } = string.Empty;
        }

        /// <summary>
        /// Starts with the placeholder value and source; PossibleMembers is filled by
        /// ProbeBlankRowBeforeDataApi whether or not a direct match is found.
        /// </summary>
        private sealed class BlankRowApiDetectionResult
        {
            public string ApiValue { get; set; } = NotAvailableBlankRowApi;
            public string ApiSource { get; set; } = "No matching readable public API property found";
            public List<ApiMemberProbe> PossibleMembers { get; } = new List<ApiMemberProbe>();
        }

        /// <summary>
        /// One reflected member and the result of reading it; Exception stays empty when the read
        /// succeeded.
        /// </summary>
        private sealed class ApiMemberProbe
        {
            public string DeclaringType { get; set; } = string.Empty;
            public string MemberName { get; set; } = string.Empty;
            public string MemberType { get; set; } = string.Empty;
            public string ReturnType { get; set; } = string.Empty;
            public string Value { get; set; } = string.Empty;
            public string Exception { get; set; } = string.Empty;
        }

        /// <summary>
        /// Confidence is "unknown" or "probable"; a null InferredValue means the table gave no
        /// answer.
        /// </summary>
        private sealed class BlankRowInferenceResult
        {
            public bool? InferredValue { get; set; }
            public string Confidence { get; set; } = "unknown";
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Local time formatted as year, month and day, underscore, hours, minutes and seconds,
        /// underscore, milliseconds, followed by the sanitized schedule name, so sorting folder
        /// names by text sorts runs by time.
        /// </summary>
        private static string BuildFolderName(ViewSchedule schedule)
        {
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var scheduleName = schedule?.Name ?? "schedule";
            // A null schedule or name uses "schedule" as the name part.
            var sanitized = DLVRDebugSnapshotDumpService.SanitizePathPart(scheduleName);
            return timestamp + "_" + sanitized;
        }

        /// <summary>
        /// UTF8Encoding with false omits the byte order mark; File.WriteAllText replaces any
        /// existing file, and null content writes an empty file.
        /// </summary>
        private static void WriteUtf8NoBom(string path, string content)
        {
            File.WriteAllText(path, content ?? string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// Tabs become spaces so a cell cannot shift columns, and CRLF and lone CR both become LF;
        /// for example "a\tb\r\nc" becomes "a b", then LF, then "c". A null value gives "".
        /// </summary>
        private static string ToTsvCell(string value)
        {
            var safe = value ?? string.Empty;
            return safe.Replace("\t", " ").Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Null prints "null"; otherwise bool.ToString gives "True" or "False".
        /// </summary>
        private static string ToNullableBooleanText(bool? value)
        {
            return value.HasValue ? value.Value.ToString() : "null";
        }

        /// <summary>
        /// Gives three kinds of result: the placeholder when the target is null, the property does
        /// not exist or reading it throws; empty text when the property value is null; otherwise
        /// the value's ToString.
        /// </summary>
        private static string GetPropertyValueOrNotAvailable(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return NotAvailable;
            }

            try
            {
                // The lookup uses the runtime type, so properties of the actual object are found
                // even though the parameter is typed as object.
                var property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                {
                    return NotAvailable;
                }

                var value = property.GetValue(target);
                return value?.ToString() ?? string.Empty;
            }
            catch
            {
                return NotAvailable;
            }
        }

        /// <summary>
        /// Best-effort write used on the temp copy's definition.
        /// </summary>
        private static void SetBooleanProperty(object target, string propertyName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                var property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                // The property must be public, instance, exactly bool and writable; otherwise
                // nothing is written.
                if (property != null && property.PropertyType == typeof(bool) && property.CanWrite)
                {
                    property.SetValue(target, value, null);
                }
            }
            catch
            {
                // Best-effort only: some Revit versions may not expose these toggles.
            }
        }

        /// <summary>
        /// Returns the placeholder on any exception, including a NullReferenceException from a
        /// lambda that dereferences a null object; a null result becomes "".
        /// </summary>
        private static string ReadValueOrNotAvailable(Func<string> getter)
        {
            try
            {
                return getter?.Invoke() ?? string.Empty;
            }
            catch
            {
                return NotAvailable;
            }
        }

        /// <summary>
        /// Same as ReadValueOrNotAvailable, but an exception gives "", so a failed read cannot be
        /// told apart from an empty value.
        /// </summary>
        private static string ReadValueOrEmpty(Func<string> getter)
        {
            try
            {
                return getter?.Invoke() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An exception gives 0.
        /// </summary>
        private static int ReadIntOrDefault(Func<int> getter)
        {
            try
            {
                return getter?.Invoke() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// An exception gives false, so a failed read reports the field as not hidden.
        /// </summary>
        private static bool ReadBoolOrDefault(Func<bool> getter)
        {
            try
            {
                return getter?.Invoke() == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An exception gives null, the same result as a missing parameter id.
        /// </summary>
        private static long? ReadNullableLong(Func<long?> getter)
        {
            try
            {
                return getter?.Invoke();
            }
            catch
            {
                return null;
            }
        }
    }
}
