/*
 * Writes values from an imported flow table back into a Revit document and collects each value
 * that could not be set. Process runs the steps in a fixed order. It first offers family/type
 * renames and then material renames found in the table, each through a warning dialog the user can
 * cancel. Only then does it walk each table element and field to write parameter values. Values
 * for type parameters, and for material parameters in itemized material takeoffs, are gathered per
 * target and parameter during the walk and resolved after it, with a conflict dialog when rows
 * disagree. Failed writes accumulate in a FailReportTable that the user may export to Excel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Flow.Excel;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.FailReporter;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.UI;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Retrievers;


namespace AlnoRex.RibbonButtons.Flow.Processing;

/// <summary>
/// Processes and adds parameter values to Revit elements from a FlowTable structure.
/// </summary>
public class ImportParametersProcessor
{
    /// <summary>
    /// Keys of the lists in Table.ImportLookup that map an imported display text to an integer id;
    /// TryResolveListReferencedId picks the list by parameter kind.
    /// </summary>
    private const string WorksetsListKey = "WORKSETS";
    private const string MaterialsListKey = "MATERIALS";
    private const string LevelsListKey = "LEVELS";
    private const string PhasesListKey = "PHASES";
    private const string YesNoListKey = "YESNO";
    private const string IfcToggleListKey = "IFC_TOGGLE";
    /// <summary>
    /// Prefix of the per-category function lists; the element's category id is appended to form the
    /// full key.
    /// </summary>
    private const string FunctionListKeyPrefix = "FUNCTIONS_CAT_";
    /// <summary>
    /// Parameter ids compared with TableField.ParameterId.Value and Parameter.Id.Value. The three
    /// name ids mark identity columns that the rename steps handle, and the write loop skips them.
    /// </summary>
    private const long FamilyNameParameterId = -1002002L;
    private const long TypeNameParameterId = -1002050L;
    private const long FamilyAndTypeParameterId = -1002052L;
    private const long WorksetParameterId = -1002053L;
    private const long MaterialNameParameterId = -1140355L;
    private readonly Document _document;
    private readonly FlowLocalization _loc;
    /// <summary>
    /// Created on the first report request and reused for later ones.
    /// </summary>
    private ExcelExporter? _excelExporter;
    /// <summary>
    /// Polled before each element and each field of the write loop; returning true ends the walk
    /// early.
    /// </summary>
    private readonly Func<bool> _isCancellationRequested;

    /// <summary>
    /// A null cancellation delegate is replaced by one that never cancels, so callers need not pass
    /// one.
    /// </summary>
    public ImportParametersProcessor(Document document, Func<bool>? isCancellationRequested = null)
    {
        _document = document;
        _isCancellationRequested = isCancellationRequested ?? (() => false);
        // The Revit application's UI language picks the localization used by the dialogs; with a
        // null document or application the language enum's default value is used.
        FlowLocale locale = FlowLocaleResolver.FromRevitLanguage((_document?.Application?.Language).GetValueOrDefault());
        _loc = FlowLocalization.Load(locale);
    }

    /// <summary>
    /// Runs the full import for one table. A cancelled rename dialog or a cancelled conflict dialog
    /// returns without offering a report. The callback receives the 1-based count of processed
    /// elements, the total, and a short label of the element. Renames and parameter writes change
    /// the model, so Revit requires the caller to have a transaction open.
    /// </summary>
    public void Process(Table table, Action<int, int, string>? onElementProcessed = null)
    {
        // An already requested cancellation stops before any dialog is shown.
        if (_isCancellationRequested())
            return;

        string tableName = table.Name;
        ArcLogger.Action($"Import started: table='{tableName}', elements={table.TableElements?.Count ?? 0}");
        // Renames are settled before any parameter write, so a cancel here leaves all parameters
        // untouched.
        if (!HandleTypeIdentityRenames(table))
        {
            ArcLogger.Action($"Import cancelled by user: table='{tableName}'");
            return;
        }

        // A cancel here returns after any accepted type renames have already been applied to the
        // model.
        if (!HandleMaterialIdentityRenames(table))
        {
            ArcLogger.Action($"Import cancelled by user during material rename review: table='{tableName}'");
            return;
        }

        // cancelledByUser is true only when a deferred conflict dialog was cancelled. Direct
        // writes made during the walk stay in the model.
        var reportTable = AddParameters(table, onElementProcessed, out bool cancelledByUser);
        if (cancelledByUser)
        {
            ArcLogger.Action($"Import cancelled by user in deferred-parameter conflict dialog: table='{tableName}'");
            return;
        }
        // The failure count is one less than the row count. A table with a single row logs zero
        // failures and, by the check below, offers no report.
        int failureCount = reportTable?.Rows.Count > 0 ? reportTable.Rows.Count - 1 : 0;
        ArcLogger.Action($"Import complete: table='{tableName}', failures={failureCount}");
        if (failureCount > 0)
            ArcLogger.Warn($"Import '{tableName}' had {failureCount} failed parameter(s)");
        if (reportTable == null || reportTable.Rows.Count < 2)
            return;

        // Names the report after the imported table before it is exported.
        reportTable.Name = tableName;

        RequestReport(reportTable);
    }

    /// <summary>
    /// Walks each table element, matches it to a Revit element, and writes each writable field from
    /// that element's data row. Instance writes happen at once. Writes aimed at element types, and
    /// at materials when deferral applies, are queued in the two dictionaries and applied after the
    /// walk, so that several rows sharing one target are resolved together. Returns the fail
    /// report, or null when it has no rows.
    /// </summary>
    private FailReportTable? AddParameters(Table table, Action<int, int, string>? onElementProcessed, out bool cancelledByUser)
    {
        cancelledByUser = false;
        var fields = table.Fields;
        var tableElements = table.TableElements;
        var failReportTable = new FailReportTable { Name = table.Name };
        // Keyed by the strings from BuildTypeParameterKey and BuildMaterialParameterKey; ordinal
        // comparison matches their numeric format exactly.
        Dictionary<string, DeferredTypeParameterWrite> deferredTypeWrites = new(StringComparer.Ordinal);
        Dictionary<string, DeferredMaterialParameterWrite> deferredMaterialWrites = new(StringComparer.Ordinal);
        // Decided once per table, since it depends only on the table's schedule and export modes.
        bool deferMaterialParameters = ShouldDeferMaterialParameterWrites(table);

        for (int elementIndex = 0; elementIndex < tableElements.Count; elementIndex++)
        {
            // Breaking here still falls through to the deferred-write stage below, so values
            // queued before the cancel are still resolved and applied.
            if (_isCancellationRequested())
                break;

            TableElement? tableElement = tableElements[elementIndex];
            // Row index into table.Rows; for example the third element, at index 2 and without a
            // source row, maps to row 4.
            int dataRowIndex = ResolveDataRowIndex(tableElement, elementIndex);

            // A missing element or a UniqueId mismatch gives null, which is recorded as an
            // invalid-element report row. Progress is still reported so that the count reaches the
            // total.
            Element? revitElement = TableToRevitElement(tableElement, _document);
            if (revitElement == null)
            {
                AddInvalidElementReportRow(failReportTable, tableElement);
                onElementProcessed?.Invoke(elementIndex + 1, tableElements.Count, BuildElementProgressDetail(tableElement, null));
                continue;
            }
            // Stored on the table element so ResolveMaterial, called next, can use it as a direct
            // material.
            tableElement.RevitElement = revitElement;
            Material? revitMaterial = ResolveMaterial(tableElement);
            tableElement.RevitMaterial = revitMaterial;


            // Elements without ParameterIds get no writes but still count toward progress.
            if (tableElement.ParameterIds == null)
            {
                onElementProcessed?.Invoke(elementIndex + 1, tableElements.Count, BuildElementProgressDetail(tableElement, revitElement));
                continue;
            }
            



            for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
            {
                if (_isCancellationRequested())
                    break;

                TableField field = fields[fieldIndex];
                // Skips fields with no usable parameter id, read-only fields and computed pair
                // fields, none of which this loop writes.
                if (field.ParameterId == ElementId.InvalidElementId
                    || field.ParameterId == null
                    || field.IsReadOnly
                    || field.ParameterSource == FlowParameterSource.PairComputed)
                {
                    continue;
                }

                // Family and type name columns are left to HandleTypeIdentityRenames, which has
                // already run in Process.
                if (field.ParameterId.Value == FamilyNameParameterId
                    || field.ParameterId.Value == TypeNameParameterId
                    || field.ParameterId.Value == FamilyAndTypeParameterId)
                    continue;


            
                // A material name field is not written as a parameter here; renaming is done by
                // HandleMaterialIdentityRenames.
                bool treatAsMaterialParameter = ShouldTreatAsMaterialParameterField(table, field, revitMaterial);
                if (treatAsMaterialParameter && IsMaterialNameField(field))
                    continue;
                // Material-bound fields write to the row's material. Other fields go by the
                // field's source: the element itself, its type or its material.
                Element? target = treatAsMaterialParameter
                    ? revitMaterial
                    : ResolveParameterTarget(revitElement, revitMaterial, field);

                // There is no target for PairComputed fields, or when the type or material cannot
                // be resolved.
                if (target == null)
                    continue;
                
                // When the target is a type but the field is not type-sourced, the write goes
                // ahead only if the parameter id is a type parameter of the row's element.
                if (target is ElementType
                    && field.ParameterSource != FlowParameterSource.Type &&
                    !ParameterTypeChecker.IsType(field.ParameterId, revitElement))
                    continue;

                // The workset parameter is never written on a type.
                if (target is ElementType
                    && field.ParameterId.Value == WorksetParameterId)
                    continue;
                
                // For type-sourced fields the row's element is the context, so GetParameter checks
                // type membership against the instance and then reads the parameter from its type.
                Parameter? parameter = GetParameter(
                    target,
                    field.ParameterId,
                    field.ParameterSource == FlowParameterSource.Type ? revitElement : target);
                if (parameter is null)
                    continue;

                // ElementId parameters are written only when they reference a material, a level or
                // a phase, which are the three ElementId lookups in TryResolveListReferencedId.
                // Every other storage type is written from text.
                bool isRevitMaterialParameter = parameter.StorageType == StorageType.ElementId
                    && ParameterTypeChecker.IsMaterial(parameter, _document);
                bool isRevitLevelParameter = parameter.StorageType == StorageType.ElementId
                    && IsLevelParameter(parameter);
                bool isRevitPhaseParameter = parameter.StorageType == StorageType.ElementId
                    && ParameterTypeChecker.IsPhaseReferenceParameter(parameter, _document);
                if (parameter.StorageType != StorageType.ElementId
                    || isRevitMaterialParameter
                    || isRevitLevelParameter
                    || isRevitPhaseParameter)
                {
                     // Rows or cells outside the table are skipped without a report. Cells are
                     // indexed by the 0-based field index, so field order and cell order must
                     // match.
                     if (dataRowIndex < 0
                        || dataRowIndex >= table.Rows.Count
                        || fieldIndex < 0
                        || fieldIndex >= table.Rows[dataRowIndex].Cells.Count)
                        continue;

                    // The raw cell text is kept as the display value for the conflict dialogs; the
                    // normalized value is what gets written.
                    string importInternalValue = table.Rows[dataRowIndex].Cells[fieldIndex].Content;
                    string importInternalNormalized = NormalizeImportValueForParameter(
                        table,
                        field,
                        parameter,
                        revitElement,
                        importInternalValue);
                    
                    // Type writes are never made here. Instances of one type can carry different
                    // values, so QueueDeferredTypeParameterWrite merges them per type and
                    // parameter.
                    if (target is ElementType elementType)
                    {
                        QueueDeferredTypeParameterWrite(
                            deferredTypeWrites,
                            elementType,
                            parameter,
                            field,
                            importInternalNormalized,
                            importInternalValue);
                        continue;
                    }

                    // Material writes are deferred only in itemized material takeoffs (see
                    // ShouldDeferMaterialParameterWrites); otherwise they are written at once like
                    // instance values.
                    if (deferMaterialParameters && target is Material material && treatAsMaterialParameter)
                    {
                        QueueDeferredMaterialParameterWrite(
                            deferredMaterialWrites,
                            material,
                            parameter,
                            field,
                            importInternalNormalized,
                            importInternalValue);
                        continue;
                    }
                    // A returned row with cells marks a failed write.
                    var failReporterRow = AlnoRex.Utils.ParameterSetter.SetParameterWithReport(parameter, importInternalNormalized);
                    if (failReporterRow != null && failReporterRow.Cells != null && failReporterRow.Cells.Count > 0)
                    {
                        // Rows are numbered 1, 2, 3 in the order they are added.
                        failReporterRow.Id = failReportTable.Rows.Count + 1;
                        failReportTable.Rows.Add(failReporterRow);
                    };
                }
            }
            onElementProcessed?.Invoke(elementIndex + 1, tableElements.Count, BuildElementProgressDetail(tableElement, revitElement));
        }

        // Type writes are resolved before material writes. A cancel in the type dialog skips the
        // material stage entirely; a cancel in the material dialog comes after the type values
        // were already applied.
        if (!ApplyDeferredTypeParameterWrites(deferredTypeWrites.Values.ToList(), failReportTable, out cancelledByUser))
            return failReportTable.Rows.Count > 0 ? failReportTable : null;

        if (!ApplyDeferredMaterialParameterWrites(deferredMaterialWrites.Values.ToList(), failReportTable, out cancelledByUser))
            return failReportTable.Rows.Count > 0 ? failReportTable : null;

        return failReportTable.Rows.Count > 0 ? failReportTable : null;
    }


    /// <summary>
    /// Records one row's value for a type parameter. The first call per key snapshots the
    /// parameter's current value, and every later call compares its value with that snapshot rather
    /// than with anything written since. A value equal to the current one, as text ignoring case or
    /// as the same number, only sets SawCurrentValue. Example: with current value 12.5, rows
    /// holding 12.50 and 13 set SawCurrentValue and add the comparable 13.
    /// </summary>
    private void QueueDeferredTypeParameterWrite(
        IDictionary<string, DeferredTypeParameterWrite> map,
        ElementType elementType,
        Parameter parameter,
        TableField field,
        string importInternalValue,
        string importDisplayValue)
    {
        if (map == null || elementType == null || parameter == null)
            return;

        // One entry per type and parameter, however many instance rows point at that type.
        string key = BuildTypeParameterKey(elementType, parameter);
        if (!map.TryGetValue(key, out DeferredTypeParameterWrite? deferred))
        {
            string currentInternal = GetComparableParameterValue(parameter);
            string currentDisplay = GetVisibleParameterValue(parameter);
            deferred = new DeferredTypeParameterWrite
            {
                Key = key,
                ElementType = elementType,
                Parameter = parameter,
                Field = field,
                FamilyName = elementType.FamilyName ?? string.Empty,
                TypeName = elementType.Name ?? string.Empty,
                ParameterName = parameter.Definition?.Name ?? field?.DisplayName ?? field?.Name ?? "<parametr>",
                CurrentInternalValue = currentInternal,
                CurrentDisplayValue = currentDisplay
            };
            map[key] = deferred;
        }

        // Both the normalized value and the raw cell text are trimmed, and whitespace-only text
        // becomes empty.
        string importInternalNormalized = NormalizeDisplayValue(importInternalValue);
        string importDisplayNormalized = NormalizeDisplayValue(importDisplayValue);
        string currentConflictComparable = GetComparableConflictValue(deferred.CurrentInternalValue);
        string importConflictComparable = GetComparableConflictValue(importInternalNormalized);

        if (string.Equals(currentConflictComparable, importConflictComparable, StringComparison.OrdinalIgnoreCase) ||
            AreEquivalentComparableValues(deferred.CurrentInternalValue, importInternalNormalized))
        {
            deferred.SawCurrentValue = true;
            return;
        }

        // Values that differ only by case or by numeric form, such as 13 and 13.0, share one
        // comparable key and count as one changed value. The first raw and display text seen for
        // that key is the one kept.
        string comparable = importConflictComparable;
        deferred.ChangedComparableValues.Add(comparable);
        if (!deferred.ChangedApplyByComparable.ContainsKey(comparable))
            deferred.ChangedApplyByComparable[comparable] = importInternalNormalized;

        if (!deferred.ChangedDisplayByComparable.ContainsKey(comparable))
            deferred.ChangedDisplayByComparable[comparable] = importDisplayNormalized;
    }

    /// <summary>
    /// Splits the queued type writes into three groups. Exactly one changed value with no row
    /// keeping the current value is applied without asking. One changed value while some rows kept
    /// the current value becomes a not-all-changed conflict. Two or more different changed values
    /// become an inconsistent conflict. All conflicts go to one dialog, and nothing from this batch
    /// is written if the user cancels it. Returns false only on that cancel.
    /// </summary>
    private bool ApplyDeferredTypeParameterWrites(
        IList<DeferredTypeParameterWrite> deferredWrites,
        FailReportTable reportTable,
        out bool cancelledByUser)
    {
        cancelledByUser = false;
        if (deferredWrites == null || deferredWrites.Count == 0)
            return true;

        List<(DeferredTypeParameterWrite Deferred, string ValueToApply)> immediateApply = new();
        List<TypeParameterConflictItem> resolvableConflicts = new();
        List<TypeParameterConflictItem> inconsistentConflicts = new();

        foreach (DeferredTypeParameterWrite? deferred in deferredWrites)
        {
            if (deferred is null || deferred.Parameter is null)
                continue;

            // Drops empty values and any that equal the snapshot, so an empty cell never clears a
            // type parameter through this path.
            List<string> changedComparableValues = deferred.ChangedComparableValues
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .Where(value => !AreEquivalentComparableValues(value, deferred.CurrentInternalValue))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (changedComparableValues.Count == 0)
                continue;

            // Maps each comparable back to the first raw text queued for it, with the comparable
            // itself as the fallback.
            List<string> applyAll = changedComparableValues
                .Select(value => deferred.ChangedApplyByComparable.TryGetValue(value, out string? raw) ? raw : value)
                .ToList();
            List<string> displayAll = changedComparableValues
                .Select(value => deferred.ChangedDisplayByComparable.TryGetValue(value, out string? display) ? display : value)
                .ToList();

            if (applyAll.Count == 1)
            {
                string applyValue = applyAll[0];
                string displayValue = displayAll[0];
                if (deferred.SawCurrentValue)
                {
                        resolvableConflicts.Add(TypeParameterConflictItem.CreateNotAllChanged(
                            deferred.Key,
                            deferred.FamilyName,
                            deferred.TypeName,
                            deferred.ParameterName,
                            deferred.CurrentDisplayValue,
                            deferred.CurrentInternalValue,
                            displayValue,
                            applyValue));
                    continue;
                }

                immediateApply.Add((deferred, applyValue));
                continue;
            }

            inconsistentConflicts.Add(TypeParameterConflictItem.CreateInconsistent(
                deferred.Key,
                deferred.FamilyName,
                deferred.TypeName,
                deferred.ParameterName,
                deferred.CurrentDisplayValue,
                deferred.CurrentInternalValue,
                displayAll,
                applyAll));
        }

        // Keyed by the deferred key; it stays empty when there was nothing to ask.
        Dictionary<string, string> selectedOverrides = new(StringComparer.Ordinal);
        if (resolvableConflicts.Count > 0 || inconsistentConflicts.Count > 0)
        {
            if (!TypeParameterConflictResolutionDialog.TryResolve(
                    _loc,
                    resolvableConflicts,
                    inconsistentConflicts,
                    out selectedOverrides))
            {
                cancelledByUser = true;
                return false;
            }
        }

        // Immediate writes wait until after the dialog, so a cancel also discards them.
        foreach ((DeferredTypeParameterWrite deferred, string valueToApply) in immediateApply)
            ApplyDeferredTypeParameterValue(deferred, valueToApply, reportTable);

        // Only keys the dialog returned are written, and a chosen value equal to the current one
        // is skipped rather than rewritten.
        foreach (DeferredTypeParameterWrite? deferred in deferredWrites)
        {
            if (deferred is not null &&
                selectedOverrides.TryGetValue(deferred.Key, out string? selectedValue) &&
                !AreEquivalentComparableValues(selectedValue, deferred.CurrentInternalValue))
            {
                ApplyDeferredTypeParameterValue(deferred, selectedValue, reportTable);
            }
        }

        return true;
    }

    /// <summary>
    /// Same merge as QueueDeferredTypeParameterWrite, but keyed per material and parameter. Rows of
    /// an itemized takeoff that share a material are therefore compared against that material's
    /// current value.
    /// </summary>
    private void QueueDeferredMaterialParameterWrite(
        IDictionary<string, DeferredMaterialParameterWrite> map,
        Material material,
        Parameter parameter,
        TableField field,
        string importInternalValue,
        string importDisplayValue)
    {
        if (map == null || material == null || parameter == null)
            return;

        string key = BuildMaterialParameterKey(material, parameter);
        if (!map.TryGetValue(key, out DeferredMaterialParameterWrite? deferred))
        {
            string currentInternal = GetComparableParameterValue(parameter);
            string currentDisplay = GetVisibleParameterValue(parameter);
            deferred = new DeferredMaterialParameterWrite
            {
                Key = key,
                Material = material,
                Parameter = parameter,
                Field = field,
                MaterialName = material.Name ?? string.Empty,
                ParameterName = parameter.Definition?.Name ?? field?.DisplayName ?? field?.Name ?? "<parametr>",
                CurrentInternalValue = currentInternal,
                CurrentDisplayValue = currentDisplay
            };
            map[key] = deferred;
        }

        string importInternalNormalized = NormalizeDisplayValue(importInternalValue);
        string importDisplayNormalized = NormalizeDisplayValue(importDisplayValue);
        string currentConflictComparable = GetComparableConflictValue(deferred.CurrentInternalValue);
        string importConflictComparable = GetComparableConflictValue(importInternalNormalized);

        if (string.Equals(currentConflictComparable, importConflictComparable, StringComparison.OrdinalIgnoreCase) ||
            AreEquivalentComparableValues(deferred.CurrentInternalValue, importInternalNormalized))
        {
            deferred.SawCurrentValue = true;
            return;
        }

        string comparable = importConflictComparable;
        deferred.ChangedComparableValues.Add(comparable);
        if (!deferred.ChangedApplyByComparable.ContainsKey(comparable))
            deferred.ChangedApplyByComparable[comparable] = importInternalNormalized;

        if (!deferred.ChangedDisplayByComparable.ContainsKey(comparable))
            deferred.ChangedDisplayByComparable[comparable] = importDisplayNormalized;
    }

    /// <summary>
    /// Same grouping and cancel rule as ApplyDeferredTypeParameterWrites. Its items carry the
    /// material name in place of the family name, an empty type name, and an EntityLabel set to the
    /// material name, and they are shown through the material variant of the dialog.
    /// </summary>
    private bool ApplyDeferredMaterialParameterWrites(
        IList<DeferredMaterialParameterWrite> deferredWrites,
        FailReportTable reportTable,
        out bool cancelledByUser)
    {
        cancelledByUser = false;
        if (deferredWrites == null || deferredWrites.Count == 0)
            return true;

        List<(DeferredMaterialParameterWrite Deferred, string ValueToApply)> immediateApply = new();
        List<TypeParameterConflictItem> resolvableConflicts = new();
        List<TypeParameterConflictItem> inconsistentConflicts = new();

        foreach (DeferredMaterialParameterWrite? deferred in deferredWrites)
        {
            if (deferred is null || deferred.Parameter is null)
                continue;

            List<string> changedComparableValues = deferred.ChangedComparableValues
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .Where(value => !AreEquivalentComparableValues(value, deferred.CurrentInternalValue))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (changedComparableValues.Count == 0)
                continue;

            List<string> applyAll = changedComparableValues
                .Select(value => deferred.ChangedApplyByComparable.TryGetValue(value, out string? raw) ? raw : value)
                .ToList();
            List<string> displayAll = changedComparableValues
                .Select(value => deferred.ChangedDisplayByComparable.TryGetValue(value, out string? display) ? display : value)
                .ToList();

            if (applyAll.Count == 1)
            {
                string applyValue = applyAll[0];
                string displayValue = displayAll[0];
                if (deferred.SawCurrentValue)
                {
                    TypeParameterConflictItem item = TypeParameterConflictItem.CreateNotAllChanged(
                        deferred.Key,
                        deferred.MaterialName,
                        string.Empty,
                        deferred.ParameterName,
                        deferred.CurrentDisplayValue,
                        deferred.CurrentInternalValue,
                        displayValue,
                        applyValue);
                    item.EntityLabel = deferred.MaterialName;
                    resolvableConflicts.Add(item);
                    continue;
                }

                immediateApply.Add((deferred, applyValue));
                continue;
            }

            TypeParameterConflictItem inconsistent = TypeParameterConflictItem.CreateInconsistent(
                deferred.Key,
                deferred.MaterialName,
                string.Empty,
                deferred.ParameterName,
                deferred.CurrentDisplayValue,
                deferred.CurrentInternalValue,
                displayAll,
                applyAll);
            inconsistent.EntityLabel = deferred.MaterialName;
            inconsistentConflicts.Add(inconsistent);
        }

        Dictionary<string, string> selectedOverrides = new(StringComparer.Ordinal);
        if (resolvableConflicts.Count > 0 || inconsistentConflicts.Count > 0)
        {
            if (!TypeParameterConflictResolutionDialog.TryResolveMaterial(
                    _loc,
                    resolvableConflicts,
                    inconsistentConflicts,
                    out selectedOverrides))
            {
                cancelledByUser = true;
                return false;
            }
        }

        foreach ((DeferredMaterialParameterWrite deferred, string valueToApply) in immediateApply)
            ApplyDeferredMaterialParameterValue(deferred, valueToApply, reportTable);

        foreach (DeferredMaterialParameterWrite? deferred in deferredWrites)
        {
            if (deferred is not null &&
                selectedOverrides.TryGetValue(deferred.Key, out string? selectedValue) &&
                !AreEquivalentComparableValues(selectedValue, deferred.CurrentInternalValue))
            {
                ApplyDeferredMaterialParameterValue(deferred, selectedValue, reportTable);
            }
        }

        return true;
    }

    /// <summary>
    /// Writes one resolved value and appends a numbered fail row when the setter reports a problem.
    /// </summary>
    private static void ApplyDeferredMaterialParameterValue(
        DeferredMaterialParameterWrite deferred,
        string value,
        FailReportTable reportTable)
    {
        if (deferred?.Parameter is null || reportTable is null)
            return;

        TableRow failReporterRow = ParameterSetter.SetParameterWithReport(deferred.Parameter, value);
        if (failReporterRow?.Cells == null || failReporterRow.Cells.Count == 0)
            return;

        failReporterRow.Id = reportTable.Rows.Count + 1;
        reportTable.Rows.Add(failReporterRow);
    }

    /// <summary>
    /// Type counterpart of ApplyDeferredMaterialParameterValue, with the same numbering of fail
    /// rows.
    /// </summary>
    private static void ApplyDeferredTypeParameterValue(
        DeferredTypeParameterWrite deferred,
        string value,
        FailReportTable reportTable)
    {
        if (deferred?.Parameter is null || reportTable is null)
            return;

        TableRow failReporterRow = ParameterSetter.SetParameterWithReport(deferred.Parameter, value);
        if (failReporterRow?.Cells == null || failReporterRow.Cells.Count == 0)
            return;

        failReporterRow.Id = reportTable.Rows.Count + 1;
        reportTable.Rows.Add(failReporterRow);
    }

    /// <summary>
    /// Key of the form typeId:parameterId, for example 123:456; a missing id becomes -1.
    /// </summary>
    private static string BuildTypeParameterKey(ElementType elementType, Parameter parameter)
    {
        long typeId = elementType?.Id?.Value ?? -1;
        long parameterId = parameter?.Id?.Value ?? -1;
        return $"{typeId}:{parameterId}";
    }

    /// <summary>
    /// The MAT: prefix keeps material keys apart from type keys, for example MAT:77:456.
    /// </summary>
    private static string BuildMaterialParameterKey(Material material, Parameter parameter)
    {
        long materialId = material?.Id?.Value ?? -1;
        long parameterId = parameter?.Id?.Value ?? -1;
        return $"MAT:{materialId}:{parameterId}";
    }

    /// <summary>
    /// Deferral applies only to itemized material takeoffs that are not in material export mode; in
    /// that layout several rows can share one material.
    /// </summary>
    private static bool ShouldDeferMaterialParameterWrites(Table table)
    {
        if (table == null)
            return false;

        return table.ScheduleMode == FlowScheduleMode.MaterialTakeoff
            && !table.ExportMaterialMode
            && table.ExportAggregationMode == FlowExportAggregationMode.Itemized;
    }

    /// <summary>
    /// Snapshot text for conflict comparison. Strings are used as they are, integers as digits, and
    /// doubles by their formatted text, with the raw number in invariant culture as the fallback.
    /// Other storage uses the formatted text or ParameterValueRetriever. The result is always
    /// trimmed, and it is empty rather than null.
    /// </summary>
    private static string GetComparableParameterValue(Parameter parameter)
    {
        if (parameter == null)
            return string.Empty;

        if (parameter.StorageType == StorageType.String)
            return NormalizeDisplayValue(parameter.AsString());

        if (parameter.StorageType == StorageType.Integer)
            return NormalizeDisplayValue(parameter.AsInteger().ToString());

        if (parameter.StorageType == StorageType.Double)
        {
            string valueStringDouble = parameter.AsValueString();
            if (!String.IsNullOrWhiteSpace(valueStringDouble))
                return NormalizeDisplayValue(valueStringDouble);

            return NormalizeDisplayValue(parameter.AsDouble().ToString(CultureInfo.InvariantCulture));
        }

        string valueString = parameter.AsValueString();
        if (!string.IsNullOrWhiteSpace(valueString))
            return NormalizeDisplayValue(valueString);

        object? valueObject = ParameterValueRetriever.GetValueObject(parameter);
        return NormalizeDisplayValue(valueObject?.ToString());
    }

    /// <summary>
    /// Text shown to the user as the current value. It prefers Revit's formatted value, then the
    /// raw string, then the comparable form.
    /// </summary>
    private static string GetVisibleParameterValue(Parameter parameter)
    {
        if (parameter == null)
            return string.Empty;

        string valueString = parameter.AsValueString();
        if (!string.IsNullOrWhiteSpace(valueString))
            return NormalizeDisplayValue(valueString);

        if (parameter.StorageType == StorageType.String)
            return NormalizeDisplayValue(parameter.AsString());

        return GetComparableParameterValue(parameter);
    }

    /// <summary>
    /// Trims, and turns null or whitespace-only text into an empty string, so callers never get
    /// null.
    /// </summary>
    private static string NormalizeDisplayValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Trim();
    }

    /// <summary>
    /// Equal when the trimmed texts match ignoring case, or when both parse to the same decimal,
    /// for example 1.0 and 1.
    /// </summary>
    private static bool AreEquivalentComparableValues(string? left, string? right)
    {
        string normalizedLeft = NormalizeDisplayValue(left);
        string normalizedRight = NormalizeDisplayValue(right);

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            return true;

        return TryParseFlexibleDecimal(normalizedLeft, out decimal leftNumber) &&
               TryParseFlexibleDecimal(normalizedRight, out decimal rightNumber) &&
               leftNumber == rightNumber;
    }

    /// <summary>
    /// Canonical form used as a dictionary key. Numbers are rewritten with G29 in invariant
    /// culture, which drops trailing zeros (2.500 gives 2.5); other text is only trimmed.
    /// </summary>
    private static string GetComparableConflictValue(string? value)
    {
        string normalized = NormalizeDisplayValue(value);
        if (TryParseFlexibleDecimal(normalized, out decimal number))
            return number.ToString("G29", CultureInfo.InvariantCulture);

        return normalized;
    }

    /// <summary>
    /// Tries several readings in turn and returns the first that succeeds, so the result depends on
    /// the order. The order is invariant culture, the current culture, Czech culture, and then each
    /// of the two with the decimal mark swapped. Spaces and non-breaking spaces are removed first,
    /// so 1 000.5 reads as 1000.5.
    /// </summary>
    private static bool TryParseFlexibleDecimal(string value, out decimal parsed)
    {
        parsed = default;
        if (String.IsNullOrWhiteSpace(value))
            return false;

        string normalized = value.Trim()
            .Replace(" ", string.Empty)
            .Replace("\u00A0", string.Empty);

        if (decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return true;
        }

        if (decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out parsed))
        {
            return true;
        }

        if (decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.GetCultureInfo("cs-CZ"),
                out parsed))
        {
            return true;
        }

        if (decimal.TryParse(
                normalized.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return true;
        }

        if (decimal.TryParse(
                normalized.Replace('.', ','),
                NumberStyles.Number,
                CultureInfo.GetCultureInfo("cs-CZ"),
                out parsed))
        {
            return true;
        }

        return false;
    }

    private static string NormalizeImportValueForParameter(
        Table table,
        TableField field,
        Parameter parameter,
        Element? revitElement,
        string? importValue)
    {
        // Empty input stays empty and is written as an empty value.
        string normalized = NormalizeDisplayValue(importValue);
        if (string.IsNullOrEmpty(normalized) || parameter == null)
            return normalized;

        // Display text found in a lookup list becomes that list's id in invariant digits.
        if (TryResolveListReferencedId(table, field, parameter, revitElement, normalized, out int referencedId))
            return referencedId.ToString(CultureInfo.InvariantCulture);

        // Integer text is rewritten in invariant form; for example +007 becomes 7.
        if (parameter.StorageType == StorageType.Integer &&
            int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numericValue))
        {
            return numericValue.ToString(CultureInfo.InvariantCulture);
        }

        return normalized;
    }

    /// <summary>
    /// Maps a display text to an id through the table's import lookup lists, choosing the list by
    /// the parameter's storage type and kind. Integer parameters try the workset, IFC toggle,
    /// function and yes/no lists in that order. ElementId parameters pick the material, level or
    /// phase list by the field's value kind. Returns false with resolvedId 0 when no list matches.
    /// </summary>
    private static bool TryResolveListReferencedId(
        Table table,
        TableField field,
        Parameter parameter,
        Element? revitElement,
        string importValue,
        out int resolvedId)
    {
        resolvedId = 0;
        if (table?.ImportLookup == null || String.IsNullOrWhiteSpace(importValue) || parameter == null)
            return false;

        if (parameter.StorageType == StorageType.Integer)
        {
            if (parameter.Id?.Value == WorksetParameterId &&
                table.ImportLookup.TryGetId(WorksetsListKey, importValue, out resolvedId))
            {
                return true;
            }

            if (ParameterTypeChecker.IsIfcToggleParameter(parameter) &&
                table.ImportLookup.TryGetId(IfcToggleListKey, importValue, out resolvedId))
            {
                return true;
            }

            // Function values are looked up first in the list for the element's own category
            // (category id -5 gives FUNCTIONS_CAT_-5), then in any list whose key starts with the
            // prefix.
            if (ParameterTypeChecker.IsFunctionParameter(parameter))
            {
                int? categoryId = revitElement?.Category?.Id != null
                    ? (int?)revitElement.Category.Id.Value
                    : null;
                if (categoryId != null)
                {
                    string categoryListKey = $"{FunctionListKeyPrefix}{categoryId.Value}";
                    if (table.ImportLookup.TryGetId(categoryListKey, importValue, out resolvedId))
                        return true;
                }

                if (table.ImportLookup.TryGetIdByKeyPrefix(FunctionListKeyPrefix, importValue, out resolvedId))
                    return true;
            }

            if (ParameterTypeChecker.IsYesNo(parameter) &&
                table.ImportLookup.TryGetId(YesNoListKey, importValue, out resolvedId))
            {
                return true;
            }

            return false;
        }

        if (parameter.StorageType == StorageType.ElementId)
        {
            FlowParameterValueKind valueKind = field?.ValueKind ?? FlowParameterValueKind.Unknown;
            if (valueKind == FlowParameterValueKind.MaterialReference &&
                table.ImportLookup.TryGetId(MaterialsListKey, importValue, out resolvedId))
            {
                return true;
            }

            if (valueKind == FlowParameterValueKind.LevelReference &&
                table.ImportLookup.TryGetId(LevelsListKey, importValue, out resolvedId))
            {
                return true;
            }

            if (valueKind == FlowParameterValueKind.PhaseReference &&
                table.ImportLookup.TryGetId(PhasesListKey, importValue, out resolvedId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles type name and family name changes in the import overview.
    /// Returns false only when user explicitly cancels the import.
    /// </summary>
    private bool HandleTypeIdentityRenames(Table table)
    {
        // Missing fields, rows or elements mean there is nothing to rename, which is not a cancel.
        if (table?.Fields == null || table.Rows == null || table.TableElements == null)
            return true;

        // Column indexes are 1-based, with -1 for a missing column, so a value of 0 or less means
        // the column is absent.
        int familyColumn = FindFieldColumnIndex(table, FamilyNameParameterId);
        int typeColumn = FindFieldColumnIndex(table, TypeNameParameterId);
        int combinedColumn = FindFieldColumnIndex(table, FamilyAndTypeParameterId);
        if (familyColumn <= 0 && typeColumn <= 0 && combinedColumn <= 0)
            return true;

        List<TypeIdentityChange> changes = CollectTypeIdentityChanges(
            table,
            familyColumn,
            typeColumn,
            combinedColumn);
        if (changes.Count == 0)
            return true;

        string summary = BuildChangesSummary(changes);
        TypeRenameImportDecision decision = TypeRenameImportWarningDialog.ShowDialog(_loc, summary);
        if (decision == TypeRenameImportDecision.Cancel)
            return false;

        // Apply renames the types in the model, and Reject writes the current names back into the
        // table cells. Any other decision leaves both as they are.
        if (decision == TypeRenameImportDecision.Apply)
            ApplyTypeIdentityChanges(changes);

        if (decision == TypeRenameImportDecision.Reject)
            RejectTypeIdentityChangesInTable(table, familyColumn, typeColumn, combinedColumn, changes);

        return true;
    }

    /// <summary>
    /// Lists at most 12 changes, one line each, labelled by what changed. For 15 changes it shows
    /// 12 lines and then "... and 3 more".
    /// </summary>
    private static string BuildChangesSummary(IList<TypeIdentityChange> changes)
    {
        StringBuilder sb = new();
        int showCount = Math.Min(changes.Count, 12);
        for (int i = 0; i < showCount; i++)
        {
            TypeIdentityChange change = changes[i];
            if (change.FamilyChanged && change.TypeChanged)
            {
                sb.AppendLine($"  Family: \"{change.OldFamilyName}\" → \"{change.NewFamilyName}\"  |  Type: \"{change.OldTypeName}\" → \"{change.NewTypeName}\"");
            }
            else if (change.FamilyChanged)
            {
                sb.AppendLine($"  Family: \"{change.OldFamilyName}\" → \"{change.NewFamilyName}\"  (type unchanged: \"{change.OldTypeName}\")");
            }
            else
            {
                sb.AppendLine($"  Type: \"{change.OldTypeName}\" → \"{change.NewTypeName}\"  (family unchanged: \"{change.OldFamilyName}\")");
            }
        }

        if (changes.Count > showCount)
            sb.AppendLine($"  ... and {changes.Count - showCount} more");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Handles material name changes in material takeoff imports.
    /// Returns false only when user explicitly cancels the import.
    /// </summary>
    private bool HandleMaterialIdentityRenames(Table table)
    {
        // Only material takeoffs are checked for material renames.
        if (table?.ScheduleMode != FlowScheduleMode.MaterialTakeoff ||
            table.Fields == null ||
            table.Rows == null ||
            table.TableElements == null)
            return true;

        int materialNameColumn = FindMaterialNameColumnIndex(table);
        if (materialNameColumn <= 0)
            return true;

        IList<MaterialIdentityChange> changes = CollectMaterialIdentityChanges(table, materialNameColumn);
        if (changes.Count == 0)
            return true;

        string summary = BuildMaterialChangesSummary(changes);
        TypeRenameImportDecision decision = TypeRenameImportWarningDialog.ShowDialog(_loc, summary);
        if (decision == TypeRenameImportDecision.Cancel)
            return false;

        if (decision == TypeRenameImportDecision.Apply)
            ApplyMaterialIdentityChanges(changes);

        if (decision == TypeRenameImportDecision.Reject)
            RejectMaterialIdentityChangesInTable(table, materialNameColumn, changes);

        return true;
    }

    /// <summary>
    /// Returns the 1-based column of the first field with that parameter id, or -1.
    /// </summary>
    private static int FindFieldColumnIndex(Table table, long parameterId)
    {
        for (int i = 0; i < table.Fields.Count; i++)
        {
            if (table.Fields[i]?.ParameterId?.Value == parameterId)
                return i + 1; // 1-based column index
        }

        return -1;
    }

    /// <summary>
    /// Returns the 1-based column of the first material name field, or -1.
    /// </summary>
    private static int FindMaterialNameColumnIndex(Table table)
    {
        for (int i = 0; i < table.Fields.Count; i++)
        {
            if (IsMaterialNameField(table.Fields[i]))
                return i + 1; // 1-based column index
        }

        return -1;
    }

    /// <summary>
    /// One pending material rename, holding the name read from the model and the name from the
    /// table.
    /// </summary>
    private sealed class MaterialIdentityChange
    {
        public Material Material { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }
    }

    /// <summary>
    /// One pending type rename. The flags compare old and new names ordinally, so a difference only
    /// in case counts as a change.
    /// </summary>
    private sealed class TypeIdentityChange
    {
        public ElementType ElementType { get; set; }
        public string OldFamilyName { get; set; }
        public string NewFamilyName { get; set; }
        public string OldTypeName { get; set; }
        public string NewTypeName { get; set; }

        public bool FamilyChanged =>
            !String.Equals(OldFamilyName, NewFamilyName, StringComparison.Ordinal);

        public bool TypeChanged =>
            !String.Equals(OldTypeName, NewTypeName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accumulator for one type and parameter, built during the walk. The current values are
    /// snapshots from the first row that touched the key. SawCurrentValue is set when any row kept
    /// the current value. The three collections hold the distinct changed values, keyed by
    /// comparable form ignoring case, with the first raw and display text for each.
    /// </summary>
    private sealed class DeferredTypeParameterWrite
    {
        public string Key { get; set; } = string.Empty;
        public ElementType ElementType { get; set; } = null!;
        public Parameter Parameter { get; set; } = null!;
        public TableField Field { get; set; } = null!;
        public string FamilyName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        public string CurrentInternalValue { get; set; } = string.Empty;
        public string CurrentDisplayValue { get; set; } = string.Empty;

        public bool SawCurrentValue { get; set; }
        public HashSet<string> ChangedComparableValues { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ChangedApplyByComparable { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ChangedDisplayByComparable { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Material counterpart of DeferredTypeParameterWrite, carrying the material name instead of
    /// family and type names.
    /// </summary>
    private sealed class DeferredMaterialParameterWrite
    {
        public string Key { get; set; } = string.Empty;
        public Material Material { get; set; } = null!;
        public Parameter Parameter { get; set; } = null!;
        public TableField Field { get; set; } = null!;
        public string MaterialName { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        public string CurrentInternalValue { get; set; } = string.Empty;
        public string CurrentDisplayValue { get; set; } = string.Empty;

        public bool SawCurrentValue { get; set; }
        public HashSet<string> ChangedComparableValues { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ChangedApplyByComparable { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ChangedDisplayByComparable { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the material name cell of each row that has a material and records a rename when the
    /// cell is non-empty and differs ordinally from the material's name. Only the first differing
    /// row per material id is kept; later rows of that material are ignored even if they propose
    /// another name.
    /// </summary>
    private IList<MaterialIdentityChange> CollectMaterialIdentityChanges(Table table, int materialNameColumn)
    {
        Dictionary<long, MaterialIdentityChange> changesByMaterialId = new();

        for (int elementIndex = 0; elementIndex < table.TableElements.Count; elementIndex++)
        {
            TableElement tableElement = table.TableElements[elementIndex];
            Material? material = ResolveMaterial(tableElement);
            if (material == null)
                continue;

            int dataRowIndex = ResolveDataRowIndex(tableElement, elementIndex);
            // Rows past the table's end are skipped.
            if (dataRowIndex >= table.Rows.Count)
                continue;

            string importName = ReadCellContent(table, dataRowIndex, materialNameColumn)?.Trim() ?? string.Empty;
            string currentName = material.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(importName) ||
                string.Equals(importName, currentName, StringComparison.Ordinal))
            {
                continue;
            }

            if (changesByMaterialId.ContainsKey(material.Id.Value))
                continue;

            changesByMaterialId[material.Id.Value] = new MaterialIdentityChange
            {
                Material = material,
                OldName = currentName,
                NewName = importName
            };
        }

        return changesByMaterialId.Values.ToList();
    }

    /// <summary>
    /// Same 12-line limit and overflow line as BuildChangesSummary.
    /// </summary>
    private static string BuildMaterialChangesSummary(IList<MaterialIdentityChange> changes)
    {
        StringBuilder sb = new();
        int showCount = Math.Min(changes.Count, 12);
        for (int i = 0; i < showCount; i++)
        {
            MaterialIdentityChange change = changes[i];
            sb.AppendLine($"  Material: \"{change.OldName}\" → \"{change.NewName}\"");
        }

        if (changes.Count > showCount)
            sb.AppendLine($"  ... and {changes.Count - showCount} more");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Renames materials one by one while tracking taken names, ignoring case. A new name that is
    /// already taken is skipped unless it differs from the old name only by case, so Concrete to
    /// concrete is allowed. The set is updated after each rename, so when two changes target one
    /// new name only the first goes through. A failure is logged and does not stop the rest.
    /// </summary>
    private void ApplyMaterialIdentityChanges(IList<MaterialIdentityChange> changes)
    {
        HashSet<string> materialNames = new(
            new FilteredElementCollector(_document)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Where(material => material != null)
                .Select(material => material.Name ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        foreach (MaterialIdentityChange change in changes ?? Array.Empty<MaterialIdentityChange>())
        {
            try
            {
                if (change?.Material == null || string.IsNullOrWhiteSpace(change.NewName))
                    continue;

                if (materialNames.Contains(change.NewName) &&
                    !string.Equals(change.OldName, change.NewName, StringComparison.OrdinalIgnoreCase))
                {
                    ArcLogger.Warn($"Material rename skipped due to duplicate target name: '{change.NewName}'.");
                    continue;
                }

                change.Material.Name = change.NewName;
                materialNames.Remove(change.OldName);
                materialNames.Add(change.NewName);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Material rename skipped for ElementId={change?.Material?.Id?.Value}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Writes each material's current name back into the name cell of every row of that material,
    /// so the table matches the model after a reject. Dictionary keys are unique because
    /// CollectMaterialIdentityChanges keeps one change per material id.
    /// </summary>
    private void RejectMaterialIdentityChangesInTable(
        Table table,
        int materialNameColumn,
        IList<MaterialIdentityChange> changes)
    {
        Dictionary<long, MaterialIdentityChange> byMaterialId = changes
            .Where(change => change?.Material != null)
            .ToDictionary(change => change.Material.Id.Value, change => change);

        for (int i = 0; i < table.TableElements.Count; i++)
        {
            TableElement tableElement = table.TableElements[i];
            Material? material = ResolveMaterial(tableElement);
            if (material == null || !byMaterialId.TryGetValue(material.Id.Value, out MaterialIdentityChange? change))
                continue;

            int dataRowIndex = ResolveDataRowIndex(tableElement, i);
            if (dataRowIndex >= table.Rows.Count)
                continue;

            SetCellContent(table, dataRowIndex, materialNameColumn, change.OldName);
        }
    }

    /// <summary>
    /// Compares each row's family and type names with its element type. The names come from their
    /// own columns, and a blank one is filled from the combined column. Blank cells keep the
    /// current name, and types that are not FamilySymbol keep their family name. One change is
    /// added per differing row, so a type can appear several times.
    /// </summary>
    private List<TypeIdentityChange> CollectTypeIdentityChanges(
        Table table,
        int familyColumn,
        int typeColumn,
        int combinedColumn)
    {
        List<TypeIdentityChange> changes = new();
        int count = table.TableElements.Count;
        int rowCount = table.Rows.Count;
        for (int i = 0; i < count; i++)
        {
            int dataRowIndex = ResolveDataRowIndex(table.TableElements[i], i);
            // Ends the scan at the first row index past the table's rows.
            if (dataRowIndex >= rowCount)
                break;

            ElementType? elementType = ResolveElementTypeForIdentityComparison(table.TableElements[i]);
            if (elementType == null)
                continue;

            string importFamily = ReadCellContent(table, dataRowIndex, familyColumn);
            string importType = ReadCellContent(table, dataRowIndex, typeColumn);
            if ((String.IsNullOrWhiteSpace(importFamily) || String.IsNullOrWhiteSpace(importType)) && combinedColumn > 0)
            {
                string combined = ReadCellContent(table, dataRowIndex, combinedColumn);
                ParseFamilyAndType(combined, out string parsedFamily, out string parsedType);
                if (String.IsNullOrWhiteSpace(importFamily))
                    importFamily = parsedFamily;
                if (String.IsNullOrWhiteSpace(importType))
                    importType = parsedType;
            }

            string currentFamily = elementType.FamilyName ?? string.Empty;
            string currentType = elementType.Name ?? string.Empty;
            string targetFamily = String.IsNullOrWhiteSpace(importFamily) ? currentFamily : importFamily.Trim();
            string targetType = String.IsNullOrWhiteSpace(importType) ? currentType : importType.Trim();
            if (!CanRenameFamilyName(elementType))
                targetFamily = currentFamily;

            if (String.Equals(currentFamily, targetFamily, StringComparison.Ordinal) &&
                String.Equals(currentType, targetType, StringComparison.Ordinal))
            {
                continue;
            }

            changes.Add(new TypeIdentityChange
            {
                ElementType = elementType,
                OldFamilyName = currentFamily,
                NewFamilyName = targetFamily,
                OldTypeName = currentType,
                NewTypeName = targetType
            });
        }

        return changes;
    }

    /// <summary>
    /// Uses the element already stored on the table element when it is a type. Otherwise it fetches
    /// the element by id and UniqueId and converts an instance to its type; null when neither step
    /// yields a type.
    /// </summary>
    private ElementType? ResolveElementTypeForIdentityComparison(TableElement tableElement)
    {
        if (tableElement == null || _document == null)
            return null;

        if (tableElement.RevitElement is ElementType elementType)
            return elementType;

        Element? element = TableToRevitElement(tableElement, _document);
        if (element is ElementType resolvedType)
            return resolvedType;
        if (element == null)
            return null;

        return InstanceToTypeConverter.ToType(element);
    }

    /// <summary>
    /// Only a FamilySymbol exposes a Family whose name is set here.
    /// </summary>
    private static bool CanRenameFamilyName(ElementType elementType)
    {
        return elementType is FamilySymbol;
    }

    /// <summary>
    /// Applies each change in list order, each inside its own try block, so a failed rename is
    /// logged and the rest continue. When several changes belong to one type, the last to run
    /// leaves its names. The type name goes through the writable type name parameter when one is
    /// present, otherwise through the Name property.
    /// </summary>
    private void ApplyTypeIdentityChanges(IList<TypeIdentityChange> changes)
    {
        foreach (TypeIdentityChange change in changes ?? Array.Empty<TypeIdentityChange>())
        {
            try
            {
                ElementType? elementType = change.ElementType;
                if (elementType == null)
                    continue;

                if (change.TypeChanged && !String.IsNullOrWhiteSpace(change.NewTypeName))
                {
                    Parameter? symbolNameParam = elementType.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                    if (symbolNameParam != null && !symbolNameParam.IsReadOnly)
                        symbolNameParam.Set(change.NewTypeName);
                    else
                        elementType.Name = change.NewTypeName;
                }

                if (change.FamilyChanged &&
                    !String.IsNullOrWhiteSpace(change.NewFamilyName) &&
                    CanRenameFamilyName(elementType))
                {
                    if (elementType is FamilySymbol familySymbol)
                        familySymbol.Family.Name = change.NewFamilyName;
                }
            }
            catch (Exception ex)
            {
                ArcLogger.Warn($"Type rename skipped for ElementId={change?.ElementType?.Id?.Value}: {ex.Message}");
            }
        }
    }

    private void RejectTypeIdentityChangesInTable(
        Table table,
        int familyColumn,
        int typeColumn,
        int combinedColumn,
        IList<TypeIdentityChange> changes)
    {
        // Several rows of one type can each add a change. They all share the same old names, so
        // the first change per type id is kept.
        Dictionary<long, TypeIdentityChange> byTypeId = changes
            .Where(x => x?.ElementType != null)
            .GroupBy(x => x.ElementType.Id.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // Every row of a changed type gets its old names back in each identity column present; the
        // combined column is rebuilt as family, colon, type.
        int elementCount = table.TableElements.Count;
        for (int i = 0; i < elementCount; i++)
        {
            ElementType? rowType = ResolveElementTypeForIdentityComparison(table.TableElements[i]);
            if (rowType == null || !byTypeId.TryGetValue(rowType.Id.Value, out TypeIdentityChange? change))
                continue;

            int dataRowIndex = ResolveDataRowIndex(table.TableElements[i], i);
            if (dataRowIndex >= table.Rows.Count)
                continue;

            if (familyColumn > 0)
                SetCellContent(table, dataRowIndex, familyColumn, change.OldFamilyName);
            if (typeColumn > 0)
                SetCellContent(table, dataRowIndex, typeColumn, change.OldTypeName);
            if (combinedColumn > 0)
                SetCellContent(table, dataRowIndex, combinedColumn, change.OldFamilyName + ": " + change.OldTypeName);
        }
    }

    /// <summary>
    /// Splits at the first colon: "Door: 900" gives family Door and type 900. Text without a colon
    /// is all type, and a trailing colon gives an empty type.
    /// </summary>
    private static void ParseFamilyAndType(string? combined, out string family, out string type)
    {
        family = string.Empty;
        type = string.Empty;
        if (String.IsNullOrWhiteSpace(combined))
            return;

        string value = combined.Trim();
        int separatorIndex = value.IndexOf(':');
        if (separatorIndex < 0)
        {
            type = value;
            return;
        }

        family = value.Substring(0, separatorIndex).Trim();
        type = separatorIndex + 1 < value.Length
            ? value.Substring(separatorIndex + 1).Trim()
            : string.Empty;
    }

    /// <summary>
    /// Takes a 0-based row and a 1-based column; out-of-range positions and null content read as
    /// empty.
    /// </summary>
    private static string ReadCellContent(Table table, int rowIndex, int columnIndex)
    {
        if (columnIndex <= 0 || rowIndex < 0 || rowIndex >= table.Rows.Count)
            return string.Empty;

        if (columnIndex > table.Rows[rowIndex].Cells.Count)
            return string.Empty;

        return table.Rows[rowIndex].Cells[columnIndex - 1].Content ?? string.Empty;
    }

    /// <summary>
    /// Same indexing as ReadCellContent. Writes outside the table are ignored, and null is stored
    /// as empty.
    /// </summary>
    private static void SetCellContent(Table table, int rowIndex, int columnIndex, string value)
    {
        if (columnIndex <= 0 || rowIndex < 0 || rowIndex >= table.Rows.Count)
            return;

        if (columnIndex > table.Rows[rowIndex].Cells.Count)
            return;

        table.Rows[rowIndex].Cells[columnIndex - 1].Content = value ?? string.Empty;
    }

    /// <summary>
    /// Progress label. It gives the name and id of a found element, otherwise the table element's
    /// id and UniqueId, with placeholders for missing values.
    /// </summary>
    private static string BuildElementProgressDetail(TableElement tableElement, Element revitElement)
    {
        if (revitElement != null)
        {
            string name = String.IsNullOrWhiteSpace(revitElement.Name) ? "<bez názvu>" : revitElement.Name;
            return $"{name} | Id: {revitElement.Id?.Value ?? -1}";
        }

        if (tableElement == null)
            return "Element: <null>";

        string uid = String.IsNullOrWhiteSpace(tableElement.UniqueId) ? "<bez UniqueId>" : tableElement.UniqueId;
        return $"Nenalezen | Id: {tableElement.ElementId?.Value ?? -1} | {uid}";
    }

    /// <summary>
    /// Data rows start at index 2, so a source row below 2 counts as absent; for example element
    /// index 0 falls back to row 2.
    /// </summary>
    private static int ResolveDataRowIndex(TableElement tableElement, int fallbackElementIndex)
    {
        if (tableElement != null && tableElement.SourceRowIndex >= 2)
            return tableElement.SourceRowIndex;

        // Backward-compatible fallback for older data lacking SourceRowIndex.
        return fallbackElementIndex + 2;
    }

    /// <summary>
    /// Appends a numbered report row for an element that could not be matched.
    /// </summary>
    private void AddInvalidElementReportRow(FailReportTable reportTable, TableElement tableElement)
    {
        var failReporterRow = ReportInvalidElement(tableElement);
        failReporterRow.Id = reportTable.Rows.Count + 1;
        reportTable.Rows.Add(failReporterRow);
    }

    private Parameter? GetParameter(Element element, ElementId parameterId, Element? contextElement = null)
    {   
        // Prefer the instance row's own type when applying type parameters.
        Element context = contextElement ?? element;
        // When the parameter id is a type parameter of the context, it is read from the type: the
        // element itself if it is a type, else the type converted from it. Otherwise it is read
        // from the element directly.
        if (context != null && ParameterTypeChecker.IsType(parameterId, context))
        {
             ElementType? type = element is ElementType ? element as ElementType : element == null ? null : InstanceToTypeConverter.ToType(element);
            return ParameterRetriever.IdToParameter(parameterId, type, _document);
        }
        return ParameterRetriever.IdToParameter(parameterId, element, _document);
    }

    /// <summary>
    /// Chooses where a field writes: the row element's type for type fields, the row's material for
    /// material fields, nothing for computed pair fields, and the element itself otherwise. The
    /// type or material may be null, which AddParameters treats as nothing to write.
    /// </summary>
    private Element ResolveParameterTarget(Element revitElement, Material? revitMaterial, TableField field)
    {
        if (field == null)
            return null;

        switch (field.ParameterSource)
        {
            case FlowParameterSource.Type:
                return revitElement is ElementType
                    ? revitElement
                    : InstanceToTypeConverter.ToType(revitElement)!;

            case FlowParameterSource.Material:
                return revitMaterial!;

            case FlowParameterSource.PairComputed:
                return null!;

            default:
                return revitElement;
        }
    }

    /// <summary>
    /// A field counts as material-bound when its source is Material. In a material takeoff row with
    /// a resolved material, it also counts when the material has the parameter and the field
    /// carries a material prefix, is a material reference, or is the material name field.
    /// </summary>
    private bool ShouldTreatAsMaterialParameterField(Table table, TableField field, Material? revitMaterial)
    {
        if (field is null)
            return false;

        if (field.ParameterSource == FlowParameterSource.Material)
            return true;

        if (table?.ScheduleMode != FlowScheduleMode.MaterialTakeoff ||
            revitMaterial == null ||
            field.ParameterId == null ||
            field.ParameterId == ElementId.InvalidElementId)
        {
            return false;
        }

        if (ParameterRetriever.IdToParameter(field.ParameterId, revitMaterial, _document) == null)
            return false;

        return LooksLikeMaterialQualifiedField(field)
               || field.ValueKind == FlowParameterValueKind.MaterialReference
               || IsMaterialNameField(field);
    }

    /// <summary>
    /// True when the display name or the name starts with a material: prefix in English, Czech or
    /// Russian spelling, ignoring case.
    /// </summary>
    private static bool LooksLikeMaterialQualifiedField(TableField field)
    {
        string displayName = field?.DisplayName?.Trim() ?? string.Empty;
        string name = field?.Name?.Trim() ?? string.Empty;

        return displayName.StartsWith("material:", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("material:", StringComparison.OrdinalIgnoreCase)
            || displayName.StartsWith("materiál:", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("materiál:", StringComparison.OrdinalIgnoreCase)
            || displayName.StartsWith("материал:", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("материал:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries, in order, the material id in the row identity, a material stored as the row's
    /// element, and the row's element id if that element is a material. Returns null when none of
    /// these is a material.
    /// </summary>
    private Material? ResolveMaterial(TableElement tableElement)
    {
        if (tableElement?.RowIdentity?.MaterialElementId != null
            && tableElement.RowIdentity.MaterialElementId != ElementId.InvalidElementId)
        {
            return _document.GetElement(tableElement.RowIdentity.MaterialElementId) as Material;
        }

        if (tableElement?.RevitElement is Material directMaterial)
            return directMaterial;

        if (tableElement?.ElementId != null && tableElement.ElementId != ElementId.InvalidElementId)
            return _document.GetElement(tableElement.ElementId) as Material;

        return null;
    }


    /// <summary>
    /// Counts a parameter as a level reference when its current value is a Level, or when its
    /// definition name contains either of the two level words checked below, ignoring case.
    /// </summary>
    private bool IsLevelParameter(Parameter parameter)
    {
        if (parameter == null || parameter.StorageType != StorageType.ElementId)
            return false;

        ElementId valueId = parameter.AsElementId();
        if (valueId != null && valueId != ElementId.InvalidElementId)
        {
            if (_document.GetElement(valueId) is Autodesk.Revit.DB.Level)
                return true;
        }

        string name = parameter.Definition?.Name ?? string.Empty;
        if (name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("úroveň", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts a TableElement to a Revit Element by its ElementId and checks that the UniqueId matches.
    /// </summary>
    /// <param name="tableElement">The TableElement with ElementId and UniqueId</param>
    /// <param name="document">The active Revit document</param>
    /// <returns>The Revit Element, or null if not found</returns>
    private Element TableToRevitElement(TableElement tableElement, Document document)
    {
        if (tableElement == null || document == null || tableElement.ElementId == null || tableElement.ElementId == ElementId.InvalidElementId)
            return null;

        ElementId elementId = tableElement.ElementId;
        Element element = document.GetElement(elementId);
        if (element == null)
            return null;

        // The row identity's UniqueId takes precedence over the table element's own. An empty
        // expected UniqueId skips the check, so the id alone decides.
        string expectedUid = tableElement.RowIdentity?.ElementUniqueId ?? tableElement.UniqueId;
        if (!string.IsNullOrWhiteSpace(expectedUid) && !string.Equals(element.UniqueId, expectedUid, StringComparison.Ordinal))
            return null;

        return element;
    }


    /// <summary>
    /// Asks with a Yes/No box and exports only on Yes. The exporter is created once with the
    /// English locale, whatever locale the dialogs use.
    /// </summary>
    private void RequestReport(FlowTable.Table table)
    {

        if (MessageBox.Show("Generate Error report?", "FailReport", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes){
            return;
        }

        if (_excelExporter == null)
        {
            _excelExporter = new ExcelExporter(_document, FlowLocale.English);
        }
        _excelExporter.ExportSchedule(table, failReport: true);
    }
    /// <summary>
    /// Builds a report row naming the element id and UniqueId, with &lt;null&gt; for missing ones;
    /// the remaining four cells are empty.
    /// </summary>
    private FailReportRow ReportInvalidElement(TableElement tableElement)
    {
        string elementId = tableElement?.ElementId?.ToString() ?? "<null>";
        string uniqueId = tableElement?.UniqueId ?? "<null>";
        string reason = $"There is no TableElement with ElementId '{elementId}' and UniqueId '{uniqueId}' in this file. Please check the integrity of the imported Excel file.";

        return new FailReportRow(elementId, reason, "", "", "", "");
    }

    /// <summary>
    /// Matches by the material name parameter id, or by the phrase "material name" in English or
    /// Czech anywhere in the joined display name and name, ignoring case.
    /// </summary>
    private static bool IsMaterialNameField(TableField field)
    {
        if (field == null)
            return false;

        if (field.ParameterId?.Value == MaterialNameParameterId)
            return true;

        string labels = $"{field.DisplayName} {field.Name}";
        return labels.IndexOf("material name", StringComparison.OrdinalIgnoreCase) >= 0 ||
               labels.IndexOf("název materiálu", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
