using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using AlnoRex.Utils.Retrievers;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Enums;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Flow.Excel
{
    public class ExcelExporter
    {
        private const string FlowListsSheetName = "_FLOW_LISTS";
        private const string FlowLevelsNamedRange = "FLOW_LEVELS";
        private const string FlowMaterialsNamedRange = "FLOW_MATERIALS";
        private const string FlowPhasesNamedRange = "FLOW_PHASES";
        private const string FlowWorksetsNamedRange = "FLOW_WORKSETS";
        private const string FunctionsNamedRangePrefix = "FLOW_FUNCTIONS_CAT_";
        private const string LevelsListKey = "LEVELS";
        private const string MaterialsListKey = "MATERIALS";
        private const string PhasesListKey = "PHASES";
        private const string WorksetsListKey = "WORKSETS";
        private const string FunctionListKeyPrefix = "FUNCTIONS_CAT_";
        private const string IfcToggleNamedRange = "FLOW_IFC_TOGGLE";
        private const string IfcToggleListKey = "IFC_TOGGLE";
        private const int CommentApplyBudgetMs = 15000;
        private readonly Document _document;
        private readonly FlowLocalization _loc;
        /// <summary>
        /// Prebuilt multi-line comment text listing all FunctionsList entries with their
        /// localized descriptions. It does not depend on the table, so it is built once
        /// per exporter instead of once per table.
        /// </summary>
        private readonly string _functionsCommentText;

        public event Action<ExcelWriteProgressInfo> WriteProgressChanged;

        private Func<bool> _isCancellationRequested = () => false;

        public ExcelExporter(Document document, FlowLocale locale = FlowLocale.English)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document), "Document cannot be null");
            _loc = FlowLocalization.Load(locale);
            // Computed once here, NOT per table: the functions comment is table-independent.
            _functionsCommentText = EnumConverter.EnumToMultiLineString<FunctionsList>(true);
        }

        public string DefaultFileName { get; private set; }

        public string DefaultFilePath { get; private set; }

        public void SetCancellationProbe(Func<bool> cancellationProbe)
        {
            _isCancellationRequested = cancellationProbe ?? (() => false);
        }

        private void AddContent(IXLWorksheet worksheet, Table table, bool failReport)
        {
            var totalSw = Stopwatch.StartNew();
            ArcLogger.Action($"Flow excel phase start: raw-write, table='{table?.Name}'.");
            EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.raw_write", "Excel: data", 0, 0, table?.Name);
            // The written cells carry no formulas, so automatic recalculation is switched off.
            worksheet.Workbook.CalculateMode = XLCalculateMode.Manual;

            var commentBatcher = new CommentBatcher();
            commentBatcher.Start();
            var activeStyleRunByColumn = new Dictionary<int, StyleRun>();
            var styleRunsByColumn = new Dictionary<int, List<StyleRun>>();
            // Comment text depends only on the cell type, so resolve each type once per table
            // instead of once per cell.
            var cellTypeCommentCache = BuildCellTypeCommentCache();

            for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                if (_isCancellationRequested()) { ArcLogger.Action($"Flow excel cancel observed during raw-write, elapsedMs={totalSw.ElapsedMilliseconds}."); return; }
                var row = table.Rows[rowIndex];
                foreach (var cell in row.Cells)
                {
                    if (_isCancellationRequested()) { ArcLogger.Action($"Flow excel cancel observed during raw-write(cell-loop), elapsedMs={totalSw.ElapsedMilliseconds}."); return; }
                    var xlCell = worksheet.Cell(row.Id, cell.Id);
                    var content = cell.Content ?? string.Empty;
                    if (content.Length > 0)
                    {
                        xlCell.Value = content;
                    }
                    else
                    {
                        xlCell.Clear(XLClearOptions.Contents);
                    }

                    TrackStyleRun(styleRunsByColumn, activeStyleRunByColumn, row.Id, cell.Id, cell.CellType);
                    if (cellTypeCommentCache.TryGetValue(cell.CellType, out var comment) && !string.IsNullOrWhiteSpace(comment))
                    {
                        commentBatcher.Add(xlCell, comment);
                    }
                }
            }
            ClosePendingStyleRuns(styleRunsByColumn, activeStyleRunByColumn);
            ArcLogger.Action($"Flow excel phase end: raw-write, elapsedMs={totalSw.ElapsedMilliseconds}.");
            if (_isCancellationRequested()) return;

            ArcLogger.Action($"Flow excel phase start: styles, elapsedMs={totalSw.ElapsedMilliseconds}.");
            EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.styles", "Excel: styles", 0, 0, table?.Name);
            ApplyStyleRuns(worksheet, styleRunsByColumn);
            if (_isCancellationRequested()) return;
            ApplyTypeIdentityColumnStyle(worksheet, table, commentBatcher);
            ArcLogger.Action($"Flow excel phase end: styles, elapsedMs={totalSw.ElapsedMilliseconds}.");
            if (_isCancellationRequested()) return;

            ArcLogger.Action($"Flow excel phase start: validations, elapsedMs={totalSw.ElapsedMilliseconds}.");
            EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.validations", "Excel: validations", 0, 0, table?.Name);
            if (!failReport)
                AddDropdownValidationLists(worksheet.Workbook, worksheet, table);
            ArcLogger.Action($"Flow excel phase end: validations, elapsedMs={totalSw.ElapsedMilliseconds}.");
            if (_isCancellationRequested()) return;

            ArcLogger.Action($"Flow excel phase start: comments, elapsedMs={totalSw.ElapsedMilliseconds}.");
            EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.comments", "Excel: comments", 0, 0, table?.Name);
            AddFunctionsList(worksheet, table, commentBatcher);
            var minRowsForFlush = FlowSettingsStore.GetMinCommentRowsForFlush();
            commentBatcher.FlushWithTimeLimit(CommentApplyBudgetMs, _isCancellationRequested, minRowsForFlush);
            ArcLogger.Action($"Flow excel phase end: comments, elapsedMs={totalSw.ElapsedMilliseconds}.");
            if (_isCancellationRequested()) return;

            ArcLogger.Action($"Flow excel phase start: final-styling, elapsedMs={totalSw.ElapsedMilliseconds}.");
            EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.finalizing", "Excel: finalize", 0, 0, table?.Name);
            RowColumnStyling(worksheet, failReport);
            ArcLogger.Action($"Flow excel phase end: final-styling, elapsedMs={totalSw.ElapsedMilliseconds}.");
        }

        private void EmitWritePhaseProgress(
            Table table,
            string messageKey,
            string fallbackMessage,
            int current = 0,
            int total = 0,
            string detail = null)
        {
            WriteProgressChanged?.Invoke(new ExcelWriteProgressInfo(table?.Name, current, total, messageKey, fallbackMessage, detail));
        }

        private void ApplyTypeIdentityColumnStyle(IXLWorksheet worksheet, Table table, CommentBatcher commentBatcher)
        {
            if (worksheet == null || table?.Fields == null || table.Rows == null || table.Rows.Count < 3)
            {
                return;
            }

            const int firstDataRow = 3;
            var lastDataRow = table.Rows.Count;
            var typeIdentityCommentText = _loc.T(
                "excel.comment.type_identity_edit_hint",
                "Přepsáním těchto buněk se změní název typu v Revitu při importu.");

            for (var fieldIndex = 0; fieldIndex < table.Fields.Count; fieldIndex++)
            {
                var field = table.Fields[fieldIndex];
                if (field?.ParameterId == null)
                {
                    continue;
                }

                var columnNumber = fieldIndex + 1;
                var range = worksheet.Range(firstDataRow, columnNumber, lastDataRow, columnNumber);

                var fieldId = field.ParameterId.Value;
                if (fieldId == -1002002L)
                {
                    range.Style.Fill.BackgroundColor = IdentityFamilyFillColor;
                    range.Style.Font.FontColor = IdentityFamilyFontColor;
                    QueueColumnComments(worksheet, columnNumber, firstDataRow, lastDataRow, typeIdentityCommentText, commentBatcher);
                }
                else if (fieldId == -1002050L)
                {
                    range.Style.Fill.BackgroundColor = IdentityTypeFillColor;
                    range.Style.Font.FontColor = IdentityTypeFontColor;
                    QueueColumnComments(worksheet, columnNumber, firstDataRow, lastDataRow, typeIdentityCommentText, commentBatcher);
                }
                else if (fieldId == -1002052L)
                {
                    range.Style.Fill.BackgroundColor = IdentityCombinedFillColor;
                    range.Style.Font.FontColor = IdentityCombinedFontColor;
                    QueueColumnComments(worksheet, columnNumber, firstDataRow, lastDataRow, typeIdentityCommentText, commentBatcher);
                }
                else if (fieldId == -1140355L &&
                         table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
                {
                    range.Style.Fill.BackgroundColor = IdentityCombinedFillColor;
                    range.Style.Font.FontColor = IdentityCombinedFontColor;
                    QueueColumnComments(worksheet, columnNumber, firstDataRow, lastDataRow, typeIdentityCommentText, commentBatcher);
                }
            }
        }

        private void QueueColumnComments(
            IXLWorksheet worksheet,
            int column,
            int startRow,
            int endRow,
            string comment,
            CommentBatcher commentBatcher)
        {
            for (var rowNumber = startRow; rowNumber <= endRow; rowNumber++)
            {
                commentBatcher.Add(worksheet.Cell(rowNumber, column), comment);
            }
        }

        private void AddDropdownValidationLists(XLWorkbook workbook, IXLWorksheet worksheet, Table table)
        {
            if (_isCancellationRequested()) { return; }
            if (table.Rows.Count < 3)
                return;

            var createdHelperSheet = false;
            var listSheet = workbook.Worksheets.FirstOrDefault(ws => ws.Name == FlowListsSheetName);
            if (listSheet == null)
            {
                listSheet = workbook.Worksheets.Add(FlowListsSheetName);
                createdHelperSheet = true;
            }

            if (createdHelperSheet)
            {
                // Hidden sheet layout: KEY, VALUE (display name), ID (Revit id).
                listSheet.Cell(1, 1).Value = "KEY";
                listSheet.Cell(1, 2).Value = "VALUE";
                listSheet.Cell(1, 3).Value = "ID";
            }
            var nextListRow = (listSheet.LastRowUsed()?.RowNumber() ?? 1) + 1;

            var dataStartRow = 3;
            // Table.Rows.Count = real data rows + 2 label rows; data occupies [3 .. Rows.Count].
            var dataEndRow = table.Rows.Count;

            var worksetsColumns = GetColumnNumbersByParameter(table, -1002053L);
            var materialsColumns = GetMaterialColumnNumbers(table);
            var levelColumns = GetLevelColumnNumbers(table);
            var phaseColumns = GetPhaseColumnNumbers(table);
            var functionsColumns = GetColumnNumbersByParameter(table, -1001006L);
            var ifcToggleColumns = GetIfcToggleColumnNumbers(table);
            var yesNoColumns = GetYesNoColumnNumbers(table);
            LogValidationAssignments(
                table,
                worksetsColumns,
                materialsColumns,
                levelColumns,
                phaseColumns,
                functionsColumns,
                yesNoColumns,
                ifcToggleColumns);

            var worksets = GetUserWorksets();
            if (_isCancellationRequested()) { return; }
            var worksetsNamedRange = AddNamedList(listSheet, workbook, FlowWorksetsNamedRange, WorksetsListKey, worksets, ref nextListRow);
            if (!string.IsNullOrWhiteSpace(worksetsNamedRange))
            {
                ApplyListValidationForColumns(worksheet, worksetsColumns, dataStartRow, dataEndRow, worksetsNamedRange);
            }

            var materials = GetProjectMaterials();
            if (_isCancellationRequested()) { return; }
            var materialsNamedRange = AddNamedList(listSheet, workbook, FlowMaterialsNamedRange, MaterialsListKey, materials, ref nextListRow);
            if (!string.IsNullOrWhiteSpace(materialsNamedRange))
            {
                ApplyListValidationForColumns(worksheet, materialsColumns, dataStartRow, dataEndRow, materialsNamedRange);
            }

            var levels = GetProjectLevels();
            if (_isCancellationRequested()) { return; }
            var levelsNamedRange = AddNamedList(listSheet, workbook, FlowLevelsNamedRange, LevelsListKey, levels, ref nextListRow);
            if (!string.IsNullOrWhiteSpace(levelsNamedRange))
            {
                ApplyListValidationForColumns(worksheet, levelColumns, dataStartRow, dataEndRow, levelsNamedRange);
            }

            var phases = GetProjectPhases();
            if (_isCancellationRequested()) { return; }
            var phasesNamedRange = AddNamedList(listSheet, workbook, FlowPhasesNamedRange, PhasesListKey, phases, ref nextListRow);
            if (!string.IsNullOrWhiteSpace(phasesNamedRange))
            {
                ApplyListValidationForColumns(worksheet, phaseColumns, dataStartRow, dataEndRow, phasesNamedRange);
            }

            if (functionsColumns.Count > 0 && table.TableElements.Count > 0)
            {
                ApplyFunctionValidationByCategory(listSheet, workbook, worksheet, table, functionsColumns, ref nextListRow);
            }

                var yesNoOptions = GetYesNoOptions();
                if (yesNoColumns.Count > 0 && yesNoOptions.Count > 0)
                {
                    if (_isCancellationRequested()) { return; }
                    var yesNoNamedRange = AddNamedList(
                        listSheet,
                        workbook,
                        "FLOW_YESNO",
                        "YESNO",
                        yesNoOptions,
                        ref nextListRow);
                    if (!string.IsNullOrWhiteSpace(yesNoNamedRange))
                    {
                        ApplyListValidationForColumns(worksheet, yesNoColumns, dataStartRow, dataEndRow, yesNoNamedRange);
                    }
                }

            if (_isCancellationRequested()) { return; }
            ApplyIfcToggleValidation(listSheet, workbook, worksheet, table, ifcToggleColumns, ref nextListRow);
            listSheet.Visibility = XLWorksheetVisibility.VeryHidden;
        }

        private void LogValidationAssignments(
            Table table,
            IList<int> worksetColumnNumbers,
            IList<int> materialColumnNumbers,
            IList<int> levelColumnNumbers,
            IList<int> phaseColumnNumbers,
            IList<int> functionColumnNumbers,
            IList<int> yesNoColumnNumbers,
            IList<int> ifcToggleColumns)
        {
            if (table?.Fields == null)
            {
                return;
            }

            var worksetColumns = new HashSet<int>(worksetColumnNumbers ?? Array.Empty<int>());
            var materialColumns = new HashSet<int>(materialColumnNumbers ?? Array.Empty<int>());
            var levelColumns = new HashSet<int>(levelColumnNumbers ?? Array.Empty<int>());
            var phaseColumns = new HashSet<int>(phaseColumnNumbers ?? Array.Empty<int>());
            var functionColumns = new HashSet<int>(functionColumnNumbers ?? Array.Empty<int>());
            var ifcToggleColumnSet = new HashSet<int>(ifcToggleColumns ?? Array.Empty<int>());
            var yesNoColumns = new HashSet<int>(yesNoColumnNumbers ?? Array.Empty<int>());

            for (var fieldIndex = 0; fieldIndex < table.Fields.Count; fieldIndex++)
            {
                var field = table.Fields[fieldIndex];
                if (field == null)
                {
                    continue;
                }

                var columnNumber = fieldIndex + 1;
                var columnType = materialColumns.Contains(columnNumber)
                    ? "materials"
                    : levelColumns.Contains(columnNumber)
                        ? "levels"
                        : phaseColumns.Contains(columnNumber)
                            ? "phases"
                            : worksetColumns.Contains(columnNumber)
                                ? "worksets"
                                : functionColumns.Contains(columnNumber)
                                    ? "functions"
                                    : yesNoColumns.Contains(columnNumber)
                                        ? "yesno"
                                        : ifcToggleColumnSet.Contains(columnNumber)
                                            ? "ifc-toggle"
                                            : "none";

                var storageType = ResolveFieldStorageType(table, field);
                ArcLogger.Action(
                    $"Flow validation audit: field='{field.DisplayName ?? field.Name}', owner={field.ParameterSource}, valueKind={field.ValueKind}, " +
                    $"storageType={storageType}, validation={columnType}.");
            }
        }

        private string ResolveFieldStorageType(Table table, TableField field)
        {
            if (field == null)
            {
                return "Unknown";
            }

            if (field.ParameterSource == FlowParameterSource.PairComputed)
            {
                return StorageType.Double.ToString();
            }

            var maxElements = Math.Min(table?.TableElements?.Count ?? 0, 200);
            for (int elementIndex = 0; elementIndex < maxElements; elementIndex++)
            {
                var element = table.TableElements[elementIndex]?.RevitElement;
                var material = table.TableElements[elementIndex]?.RevitMaterial;
                if (element == null)
                {
                    continue;
                }

                var parameter = ResolveParameter(element, material, field);
                if (parameter != null)
                {
                    return parameter.StorageType.ToString();
                }
            }

            return field.ValueKind switch
            {
                FlowParameterValueKind.Text => StorageType.String.ToString(),
                FlowParameterValueKind.Integer => StorageType.Integer.ToString(),
                FlowParameterValueKind.Double => StorageType.Double.ToString(),
                FlowParameterValueKind.YesNo => StorageType.Integer.ToString(),
                FlowParameterValueKind.MaterialReference => StorageType.ElementId.ToString(),
                FlowParameterValueKind.LevelReference => StorageType.ElementId.ToString(),
                FlowParameterValueKind.PhaseReference => StorageType.ElementId.ToString(),
                FlowParameterValueKind.WorksetReference => StorageType.Integer.ToString(),
                FlowParameterValueKind.ElementReference => StorageType.ElementId.ToString(),
                _ => StorageType.None.ToString()
            };
        }

        private void ApplyIfcToggleValidation(
            IXLWorksheet listSheet,
            XLWorkbook workbook,
            IXLWorksheet worksheet,
            Table table,
            IList<int> ifcToggleColumns,
            ref int cursorRow)
        {
            if (ifcToggleColumns == null || ifcToggleColumns.Count == 0)
            {
                return;
            }

            const int firstDataRow = 3;
            var lastDataRow = table.Rows.Count;
            var options = IfcToggleValueConverter.InvariantOptions.ToList();
            var namedRange = AddNamedList(
                listSheet,
                workbook,
                IfcToggleNamedRange,
                IfcToggleListKey,
                options,
                ref cursorRow);
            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return;
            }

            foreach (var column in ifcToggleColumns.Distinct().OrderBy(x => x))
            {
                if (_isCancellationRequested()) { return; }
                ApplyListValidationForColumns(
                    worksheet,
                    new List<int> { column },
                    firstDataRow,
                    lastDataRow,
                    namedRange);
            }
        }

        private string AddNamedList(
            IXLWorksheet listSheet,
            XLWorkbook workbook,
            string namedRange,
            string key,
            IList<(string Value, int Id)> values,
            ref int cursorRow)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }

            if (workbook.DefinedNames.Any(name => string.Equals(name.Name, namedRange, StringComparison.OrdinalIgnoreCase)))
            {
                return namedRange;
            }

            var startRow = cursorRow;
            foreach (var v in values)
            {
                if (_isCancellationRequested()) { return null; }
                listSheet.Cell(cursorRow, 1).Value = key;
                listSheet.Cell(cursorRow, 2).Value = v.Value;
                listSheet.Cell(cursorRow, 3).Value = v.Id;
                cursorRow++;
            }
            var rangeToBind = listSheet.Range(startRow, 2, cursorRow - 1, 2);
            workbook.DefinedNames.Add(namedRange, rangeToBind);
            return namedRange;
        }

        private void ApplyListValidationForColumns(
            IXLWorksheet worksheet,
            IList<int> columnNumbers,
            int startRow,
            int endRow,
            string namedRange)
        {
            if (columnNumbers == null || columnNumbers.Count == 0 || startRow > endRow || string.IsNullOrWhiteSpace(namedRange))
            {
                return;
            }

            foreach (var columnNumber in columnNumbers)
            {
                if (_isCancellationRequested()) { return; }
                var dv = worksheet.Range(startRow, columnNumber, endRow, columnNumber).CreateDataValidation();
                dv.IgnoreBlanks = true;
                dv.InCellDropdown = true;
                dv.List("=" + namedRange);
            }
        }

        private void ApplyFunctionValidationByCategory(
            IXLWorksheet listSheet,
            XLWorkbook workbook,
            IXLWorksheet worksheet,
            Table table,
            IList<int> functionColumnNumbers,
            ref int cursorRow)
        {
            var functionNamedRangeByCategory = new Dictionary<int, string>();
            var elementCount = Math.Min(table.TableElements.Count, table.Rows.Count - 2);

            for (int elementIndex = 0; elementIndex < elementCount; elementIndex++)
            {
                if ((elementIndex & 0x1F) == 0 && _isCancellationRequested()) { return; }
                var element = table.TableElements[elementIndex]?.RevitElement;
                var categoryId = element?.Category?.Id != null ? ToIntId(element.Category.Id) : int.MinValue;
                if (functionNamedRangeByCategory.ContainsKey(categoryId))
                {
                    continue;
                }

                var options = FunctionParameterPolicy.GetAllowedFunctionsForCategory(categoryId)
                    .Select(value => (value.ToString(), (int)value))
                    .ToList();
                var namedRange = FunctionsNamedRangePrefix + ToNamedRangeSuffix(categoryId);
                var key = $"{FunctionListKeyPrefix}{categoryId}";
                var createdRange = AddNamedList(listSheet, workbook, namedRange, key, options, ref cursorRow);
                if (!string.IsNullOrWhiteSpace(createdRange))
                {
                    functionNamedRangeByCategory[categoryId] = createdRange;
                }
            }

            var rowsByCategory = new Dictionary<int, List<int>>();
            for (int elementIndex = 0; elementIndex < elementCount; elementIndex++)
            {
                if ((elementIndex & 0x1F) == 0 && _isCancellationRequested()) { return; }
                var element = table.TableElements[elementIndex]?.RevitElement;
                var categoryId = element?.Category?.Id != null ? ToIntId(element.Category.Id) : int.MinValue;
                if (!rowsByCategory.TryGetValue(categoryId, out var rows))
                {
                    rows = new List<int>();
                    rowsByCategory[categoryId] = rows;
                }

                // Data starts at row 3, after the 2 label rows.
                var excelRowNumber = elementIndex + 3;
                rows.Add(excelRowNumber);
            }

            foreach (var categoryGroup in rowsByCategory)
            {
                if (_isCancellationRequested()) { return; }
                if (!functionNamedRangeByCategory.TryGetValue(categoryGroup.Key, out var namedRange))
                {
                    continue;
                }

                foreach (var functionColumn in functionColumnNumbers)
                {
                    if (_isCancellationRequested()) { return; }
                    ApplyListValidationForRows(worksheet, functionColumn, categoryGroup.Value, namedRange);
                }
            }
        }

        private string ToNamedRangeSuffix(int categoryId)
        {
            return categoryId < 0 ? $"N{Math.Abs(categoryId)}" : $"P{categoryId}";
        }

        private IList<int> GetColumnNumbersByParameter(Table table, long parameterId)
        {
            return table.Fields
                .Select((field, index) => new { field, index })
                .Where(x => x.field != null && !x.field.IsReadOnly && x.field?.ParameterId != null && x.field.ParameterId != ElementId.InvalidElementId && x.field.ParameterId.Value == parameterId)
                .Select(x => x.index + 1)
                .ToList();
        }

        private IList<int> GetIfcToggleColumnNumbers(Table table)
        {
            if (table?.Fields == null)
            {
                return new List<int>();
            }

            return table.Fields
                .Select((field, index) => new { field, index })
                .Where(x => x.field != null && !x.field.IsReadOnly && x.field.ParameterId != null && x.field.ParameterId != ElementId.InvalidElementId)
                .Where(x => ParameterTypeChecker.IsIfcToggleParameterId(x.field.ParameterId.Value))
                .Select(x => x.index + 1)
                .ToList();
        }

        private IList<int> GetMaterialColumnNumbers(Table table)
        {
            var columnNumbers = new List<int>();
            var fieldCount = table.Fields.Count;
            for (var fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                var tableField = table.Fields[fieldIndex];
                if (tableField?.ParameterId == null || tableField.ParameterId == ElementId.InvalidElementId || tableField.IsReadOnly)
                {
                    continue;
                }

                if (IsMaterialReferenceField(table, tableField))
                {
                    columnNumbers.Add(fieldIndex + 1);
                }
            }

            return columnNumbers.OrderBy(value => value).ToList();
        }

        private bool IsMaterialReferenceField(Table table, TableField field)
        {
            if (table == null || field == null)
            {
                return false;
            }

            var maxElements = Math.Min(table.TableElements.Count, 200);
            for (int elementIndex = 0; elementIndex < maxElements; elementIndex++)
            {
                var element = table.TableElements[elementIndex]?.RevitElement;
                var material = table.TableElements[elementIndex]?.RevitMaterial;
                if (element == null)
                {
                    continue;
                }

                var parameter = ResolveParameter(element, material, field);
                if (parameter != null &&
                    parameter.StorageType == StorageType.ElementId &&
                    ParameterTypeChecker.GetFlowParameterValueKind(parameter, _document) == FlowParameterValueKind.MaterialReference)
                {
                    ArcLogger.Action(
                        $"Flow validation classification: field='{field.DisplayName ?? field.Name}', owner={field.ParameterSource}, valueKind=MaterialReference, storageType={parameter.StorageType}, validation=materials.");
                    return true;
                }
            }

            return false;
        }

        private IList<int> GetLevelColumnNumbers(Table table)
        {
            var columnNumbers = new List<int>();
            var fieldCount = table.Fields.Count;
            for (var fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                var tableField = table.Fields[fieldIndex];
                if (tableField?.ParameterId == null || tableField.ParameterId == ElementId.InvalidElementId || tableField.IsReadOnly)
                {
                    continue;
                }

                if (IsLevelField(table, tableField))
                {
                    columnNumbers.Add(fieldIndex + 1);
                }
            }

            return columnNumbers;
        }

        private IList<int> GetPhaseColumnNumbers(Table table)
        {
            var columnNumbers = new List<int>();
            var fieldCount = table.Fields.Count;
            for (var fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                var tableField = table.Fields[fieldIndex];
                if (tableField?.ParameterId == null || tableField.ParameterId == ElementId.InvalidElementId || tableField.IsReadOnly)
                {
                    continue;
                }

                if (IsPhaseField(table, tableField))
                {
                    columnNumbers.Add(fieldIndex + 1);
                }
            }

            return columnNumbers;
        }

        private bool IsLevelField(Table table, TableField field)
        {
            var maxElements = Math.Min(table.TableElements.Count, 200);
            for (int elementIndex = 0; elementIndex < maxElements; elementIndex++)
            {
                var element = table.TableElements[elementIndex]?.RevitElement;
                var material = table.TableElements[elementIndex]?.RevitMaterial;
                if (element == null)
                {
                    continue;
                }

                var parameter = ResolveParameter(element, material, field);
                if (parameter == null)
                {
                    continue;
                }

                if (parameter.StorageType == StorageType.ElementId &&
                    ParameterTypeChecker.GetFlowParameterValueKind(parameter, _document) == FlowParameterValueKind.LevelReference)
                {
                    var referenceElement = parameter.AsElementId() is { } id && id != ElementId.InvalidElementId
                        ? _document.GetElement(id)
                        : null;
                    if (referenceElement is Level)
                    {
                        return true;
                    }

                    var name = parameter.Definition?.Name ?? string.Empty;
                    if (name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("úroveň", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsPhaseField(Table table, TableField field)
        {
            var maxElements = Math.Min(table.TableElements.Count, 200);
            for (int elementIndex = 0; elementIndex < maxElements; elementIndex++)
            {
                var element = table.TableElements[elementIndex]?.RevitElement;
                var material = table.TableElements[elementIndex]?.RevitMaterial;
                if (element == null)
                {
                    continue;
                }

                var parameter = ResolveParameter(element, material, field);
                if (parameter == null)
                {
                    continue;
                }

                if (parameter.StorageType == StorageType.ElementId &&
                    ParameterTypeChecker.GetFlowParameterValueKind(parameter, _document) == FlowParameterValueKind.PhaseReference)
                {
                    return true;
                }
            }

            return false;
        }

        private Parameter ResolveParameter(Element element, Material material, TableField field)
        {
            var parameterId = field.ParameterId;
            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                return null;
            }

            if (field.ParameterSource == FlowParameterSource.Material)
            {
                return material != null
                    ? ParameterRetriever.IdToParameter(parameterId, material, _document)
                    : null;
            }

            var candidate = field.ParameterSource == FlowParameterSource.Type || ParameterTypeChecker.IsType(parameterId, element)
                ? element.ToType()
                : element;
            if (candidate == null)
            {
                return null;
            }

            return ParameterRetriever.IdToParameter(parameterId, candidate, field.FieldType, _document);
        }

        private IList<(string Value, int Id)> GetUserWorksets()
        {
            return new FilteredWorksetCollector(_document)
                .OfKind(WorksetKind.UserWorkset)
                .Cast<Workset>()
                .Where(ws => !string.IsNullOrWhiteSpace(ws.Name))
                .OrderBy(ws => ws.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(ws => (ws.Name, ws.Id.IntegerValue))
                .ToList();
        }

        private IList<(string Value, int Id)> GetProjectMaterials()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Where(material => material != null && !string.IsNullOrWhiteSpace(material.Name))
                .OrderBy(material => material.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(material => (material.Name, ToIntId(material.Id)))
                .ToList();
        }

        private IList<(string Value, int Id)> GetProjectLevels()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(level => level != null && !string.IsNullOrWhiteSpace(level.Name))
                // Order by Elevation first, then by Name.
                .OrderBy(level => level.Elevation)
                .ThenBy(level => level.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(level => (level.Name, ToIntId(level.Id)))
                .ToList();
        }

        private IList<(string Value, int Id)> GetProjectPhases()
        {
            return _document.Phases
                .Cast<Phase>()
                .Where(phase => phase != null && !string.IsNullOrWhiteSpace(phase.Name))
                .Select(phase => (phase.Name, ToIntId(phase.Id)))
                .ToList();
        }

        private static int ToIntId(ElementId id) => (int)id.Value;

        private void AddFunctionsList(IXLWorksheet worksheet, Table table, CommentBatcher commentBatcher)
        {
            if (table?.Fields == null || table.Rows == null || table.Rows.Count < 3)
            {
                return;
            }

            var functionColumns = GetColumnNumbersByParameter(table, -1001006L);
            if (functionColumns == null || functionColumns.Count == 0)
            {
                return;
            }

            const int firstDataRow = 3;
            var lastDataRow = table.Rows.Count;

            foreach (var column in functionColumns.Distinct())
            {
                for (int rowNumber = firstDataRow; rowNumber <= lastDataRow; rowNumber++)
                {
                    var templateCell = worksheet.Cell(rowNumber, column);
                    commentBatcher.Add(templateCell, _functionsCommentText);
                }
            }
        }

        private IList<int> GetYesNoColumnNumbers(Table table)
        {
            var columnNumbers = new List<int>();
            var fieldCount = table.Fields.Count;
            for (var fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                var tableField = table.Fields[fieldIndex];
                if (tableField?.ParameterId == null || tableField.ParameterId == ElementId.InvalidElementId || tableField.IsReadOnly)
                {
                    continue;
                }

                if (tableField?.ValueKind != FlowParameterValueKind.YesNo)
                {
                    continue;
                }

                columnNumbers.Add(fieldIndex + 1);
            }

            return columnNumbers.OrderBy(value => value).ToList();
        }

        private IList<(string Value, int Id)> GetYesNoOptions()
        {
            return new List<(string Value, int Id)>
            {
                ("Yes", 1),
                ("No", 0)
            };
        }

        private string GetCellTypeCommentText(TableCellTypes cellType)
        {
            var numericHint = _loc.T("excel.comment.bool_hint", "1 = Yes / 0 = No");
            switch (cellType)
            {
                case TableCellTypes.System:
                    return _loc.T("excel.comment.system_cell", "System cell. Do not edit.");
                case TableCellTypes.ReadOnly:
                    return _loc.T("excel.instructions.cell_type.read_only", "Read Only");
                case TableCellTypes.TypeBool:
                    return _loc.T("excel.instructions.cell_type.type_bool", "Type Boolean") + " " + numericHint;
                case TableCellTypes.TypeDecimalNumber:
                case TableCellTypes.TypeIntegerNumber:
                    return _loc.T("excel.instructions.cell_type.type_number", "Type Number");
                case TableCellTypes.TypeText:
                    return _loc.T("excel.instructions.cell_type.type_text", "Type Text");
                case TableCellTypes.InstanceBool:
                    return _loc.T("excel.instructions.cell_type.instance_bool", "Instance Boolean") + " " + numericHint;
                case TableCellTypes.InstanceDecimalNumber:
                case TableCellTypes.InstanceIntegerNumber:
                    return _loc.T("excel.instructions.cell_type.instance_number", "Instance Number");
                case TableCellTypes.InstanceText:
                    return _loc.T("excel.instructions.cell_type.instance_text", "Instance Text");
                case TableCellTypes.TypeSelectableList:
                    return _loc.T("excel.comment.selectable_list_type_value", "Selectable list value (Type)");
                case TableCellTypes.InstanceSelectableList:
                    return _loc.T("excel.comment.selectable_list_instance_value", "Selectable list value (Instance)");
                case TableCellTypes.SelectableList:
                    return _loc.T("excel.comment.selectable_list_value", "Selectable list value");
                case TableCellTypes.MaterialType:
                    return _loc.T("excel.instructions.cell_type.type_material", "Type Material");
                case TableCellTypes.MaterialInstance:
                    return _loc.T("excel.instructions.cell_type.instance_material", "Instance Material");
                default:
                    return cellType.ToString();
            }
        }

        private Dictionary<TableCellTypes, string> BuildCellTypeCommentCache()
        {
            var cache = new Dictionary<TableCellTypes, string>();
            foreach (TableCellTypes type in Enum.GetValues(typeof(TableCellTypes)))
            {
                var text = GetCellTypeCommentText(type);
                if (!string.IsNullOrWhiteSpace(text))
                    cache[type] = text;
            }
            return cache;
        }

        private sealed class CommentBatcher
        {
            private readonly List<(IXLCell Cell, string Text)> _queue = new List<(IXLCell Cell, string Text)>();
            private readonly Stopwatch _sw = new Stopwatch();

            public void Start()
            {
                _sw.Start();
            }

            public void Add(IXLCell cell, string text)
            {
                if (cell == null || string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                _queue.Add((cell, text));
            }

            public void FlushWithTimeLimit(int maxMs, Func<bool> isCancellationRequested, int minimumRowsToApply = 0)
            {
                // Optional minimum-coverage threshold: keep applying comments past the time
                // budget until at least N distinct rows carry a comment. Set to 0 to always
                // respect the budget.
                var rowsTouched = minimumRowsToApply > 0 ? new HashSet<string>(StringComparer.Ordinal) : null;

                foreach (var item in _queue)
                {
                    if (isCancellationRequested != null && isCancellationRequested())
                    {
                        return;
                    }

                    var mustIgnoreBudget = rowsTouched != null && rowsTouched.Count < minimumRowsToApply;
                    if (!mustIgnoreBudget && maxMs > 0 && _sw.ElapsedMilliseconds > maxMs)
                    {
                        // Time budget exhausted and minimum-rows threshold satisfied — the
                        // remaining comments are dropped.
                        return;
                    }

                    if (item.Cell.HasComment)
                    {
                        item.Cell.GetComment().ClearText().AddText(item.Text);
                    }
                    else
                    {
                        item.Cell.CreateComment().AddText(item.Text);
                    }

                    if (rowsTouched != null)
                    {
                        var rowKey = (item.Cell.Worksheet?.Name ?? string.Empty) + ":" + item.Cell.Address.RowNumber;
                        rowsTouched.Add(rowKey);
                    }
                }
            }
        }

        private sealed class StyleRun
        {
            public StyleRun(int startRow, int endRow, CellStyleSpec styleSpec)
            {
                StartRow = startRow;
                EndRow = endRow;
                StyleSpec = styleSpec;
            }

            public int StartRow { get; }

            public int EndRow { get; set; }

            public CellStyleSpec StyleSpec { get; }
        }

        private readonly struct CellStyleSpec : IEquatable<CellStyleSpec>
        {
            public CellStyleSpec(XLColor fillColor, XLColor fontColor, XLAlignmentHorizontalValues horizontal, bool bold)
            {
                FillColor = fillColor;
                FontColor = fontColor;
                Horizontal = horizontal;
                Bold = bold;
            }

            public XLColor FillColor { get; }

            public XLColor FontColor { get; }

            public XLAlignmentHorizontalValues Horizontal { get; }

            public bool Bold { get; }

            public bool Equals(CellStyleSpec other)
            {
                return Equals(FillColor, other.FillColor)
                    && Equals(FontColor, other.FontColor)
                    && Horizontal == other.Horizontal
                    && Bold == other.Bold;
            }
        }

        private void TrackStyleRun(
            IDictionary<int, List<StyleRun>> styleRunsByColumn,
            IDictionary<int, StyleRun> activeStyleRunByColumn,
            int row,
            int column,
            TableCellTypes cellType)
        {
            var styleSpec = ResolveStyleSpec(cellType);
            if (!activeStyleRunByColumn.TryGetValue(column, out var activeRun))
            {
                activeStyleRunByColumn[column] = new StyleRun(row, row, styleSpec);
                return;
            }

            if (activeRun.StyleSpec.Equals(styleSpec) && activeRun.EndRow + 1 == row)
            {
                activeRun.EndRow = row;
                return;
            }

            AddStyleRun(styleRunsByColumn, column, activeRun);
            activeStyleRunByColumn[column] = new StyleRun(row, row, styleSpec);
        }

        private static void ClosePendingStyleRuns(
            IDictionary<int, List<StyleRun>> styleRunsByColumn,
            IDictionary<int, StyleRun> activeStyleRunByColumn)
        {
            foreach (var activeRun in activeStyleRunByColumn)
            {
                AddStyleRun(styleRunsByColumn, activeRun.Key, activeRun.Value);
            }

            activeStyleRunByColumn.Clear();
        }

        private static void AddStyleRun(
            IDictionary<int, List<StyleRun>> styleRunsByColumn,
            int column,
            StyleRun run)
        {
            if (!styleRunsByColumn.TryGetValue(column, out var runs))
            {
                runs = new List<StyleRun>();
                styleRunsByColumn[column] = runs;
            }

            runs.Add(run);
        }

        private void ApplyStyleRuns(
            IXLWorksheet worksheet,
            IDictionary<int, List<StyleRun>> styleRunsByColumn)
        {
            foreach (var styleRunsByCol in styleRunsByColumn)
            {
                var column = styleRunsByCol.Key;
                foreach (var run in styleRunsByCol.Value)
                {
                    var range = worksheet.Range(run.StartRow, column, run.EndRow, column);
                    range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    range.Style.Alignment.Horizontal = run.StyleSpec.Horizontal;
                    range.Style.Font.Bold = run.StyleSpec.Bold;
                    if (run.StyleSpec.FillColor != null)
                    {
                        range.Style.Fill.BackgroundColor = run.StyleSpec.FillColor;
                    }

                    if (run.StyleSpec.FontColor != null)
                    {
                        range.Style.Font.FontColor = run.StyleSpec.FontColor;
                    }
                }
            }
        }

        private CellStyleSpec ResolveStyleSpec(TableCellTypes cellType)
        {
            switch (cellType)
            {
                case TableCellTypes.ReadOnly:
                    return new CellStyleSpec(ReadOnlyFillColor, ReadOnlyFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.System:
                    return new CellStyleSpec(fillColor: null, fontColor: HiddenSystemElementsFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.HeaderText:
                    return new CellStyleSpec(HeaderFillColor, HeaderFontColor, XLAlignmentHorizontalValues.Center, true);
                case TableCellTypes.TypeBool:
                    return new CellStyleSpec(TypeBoolFillColor, TypeBoolFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.TypeDecimalNumber:
                case TableCellTypes.TypeIntegerNumber:
                    return new CellStyleSpec(TypeNumberFillColor, TypeNumberFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.TypeText:
                    return new CellStyleSpec(TypeTextFillColor, TypeTextFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.InstanceBool:
                    return new CellStyleSpec(InstanceBoolFillColor, InstanceBoolFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.InstanceDecimalNumber:
                case TableCellTypes.InstanceIntegerNumber:
                    return new CellStyleSpec(InstanceNumberFillColor, InstanceNumberFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.InstanceText:
                    return new CellStyleSpec(InstanceTextFillColor, InstanceTextFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.SelectableList:
                    return new CellStyleSpec(SelectableListFillColor, SelectableListFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.TypeSelectableList:
                    return new CellStyleSpec(TypeSelectableListFillColor, TypeSelectableListFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.InstanceSelectableList:
                    return new CellStyleSpec(InstanceSelectableListFillColor, InstanceSelectableListFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.MaterialType:
                    return new CellStyleSpec(TypeMaterialFillColor, TypeMaterialFontColor, XLAlignmentHorizontalValues.Left, false);
                case TableCellTypes.MaterialInstance:
                    return new CellStyleSpec(InstanceMaterialFillColor, InstanceMaterialFontColor, XLAlignmentHorizontalValues.Left, false);
                default:
                    return new CellStyleSpec(null, null, XLAlignmentHorizontalValues.Left, false);
            }
        }

        private readonly XLColor HeaderFillColor = XLColor.FromHtml("#B0C4DE");
        private readonly XLColor HeaderFontColor = XLColor.FromHtml("#1F4E79");

        private readonly XLColor HiddenSystemElementsFontColor = XLColor.FromHtml("#FFFFFF");
        private readonly XLColor InstanceBoolFillColor = XLColor.FromHtml("#FDEDEC");
        private readonly XLColor InstanceBoolFontColor = XLColor.FromHtml("#CB4335");
        private readonly XLColor InstanceMaterialFillColor = XLColor.FromHtml("#B2DFDB");
        private readonly XLColor InstanceMaterialFontColor = XLColor.FromHtml("#004D40");
        private readonly XLColor InstanceNumberFillColor = XLColor.FromHtml("#D0EFFF");
        private readonly XLColor InstanceNumberFontColor = XLColor.FromHtml("#007B80");
        private readonly XLColor InstanceTextFillColor = XLColor.FromHtml("#DFF0D8");
        private readonly XLColor InstanceTextFontColor = XLColor.FromHtml("#3A6F41");
        private readonly XLColor SelectableListFillColor = XLColor.FromHtml("#F3E8FF");
        private readonly XLColor SelectableListFontColor = XLColor.FromHtml("#5B2C6F");
        private readonly XLColor TypeSelectableListFillColor = XLColor.FromHtml("#EDE5FF");
        private readonly XLColor TypeSelectableListFontColor = XLColor.FromHtml("#4B2A76");
        private readonly XLColor InstanceSelectableListFillColor = XLColor.FromHtml("#E7F9F2");
        private readonly XLColor InstanceSelectableListFontColor = XLColor.FromHtml("#0F6A4C");
        private readonly XLColor ReadOnlyFillColor = XLColor.FromHtml("#E6E6E6");
        private readonly XLColor ReadOnlyFontColor = XLColor.FromHtml("#666666");
        private readonly XLColor TypeBoolFillColor = XLColor.FromHtml("#EAD1DC");
        private readonly XLColor TypeBoolFontColor = XLColor.FromHtml("#5C3D5E");
        private readonly XLColor TypeMaterialFillColor = XLColor.FromHtml("#E0F7FA");
        private readonly XLColor TypeMaterialFontColor = XLColor.FromHtml("#1C5D99");
        private readonly XLColor TypeNumberFillColor = XLColor.FromHtml("#FFFACD");
        private readonly XLColor TypeNumberFontColor = XLColor.FromHtml("#B7950B");
        private readonly XLColor TypeTextFillColor = XLColor.FromHtml("#FCE4D6");
        private readonly XLColor TypeTextFontColor = XLColor.FromHtml("#7F6000");
        private readonly XLColor IdentityFamilyFillColor = XLColor.FromHtml("#D9F2E6");
        private readonly XLColor IdentityFamilyFontColor = XLColor.FromHtml("#1C5E3B");
        private readonly XLColor IdentityTypeFillColor = XLColor.FromHtml("#DDEBFF");
        private readonly XLColor IdentityTypeFontColor = XLColor.FromHtml("#1E4E8C");
        private readonly XLColor IdentityCombinedFillColor = XLColor.FromHtml("#FDEBD0");
        private readonly XLColor IdentityCombinedFontColor = XLColor.FromHtml("#7F4F24");

        private void ApplyListValidationForRows(IXLWorksheet worksheet, int columnNumber, IList<int> rows, string namedRange)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            var sortedRows = rows.Distinct().OrderBy(r => r).ToList();
            var start = sortedRows[0];
            var end = start;
            for (int i = 1; i < sortedRows.Count; i++)
            {
                if ((i & 0x1F) == 0 && _isCancellationRequested()) { return; }
                var current = sortedRows[i];
                if (current == end + 1)
                {
                    end = current;
                }
                else
                {
                    ApplyListValidationForColumns(worksheet, new List<int> { columnNumber }, start, end, namedRange);
                    start = current;
                    end = current;
                }
            }

            ApplyListValidationForColumns(worksheet, new List<int> { columnNumber }, start, end, namedRange);
        }

        private void RowColumnStyling(IXLWorksheet worksheet, bool failReport)
        {
            var lastColumn = worksheet.Row(1).LastCellUsed().Address.ColumnNumber;
            if (!failReport)
            {
                worksheet.Row(1).Hide(); // hrany
                worksheet.Column(1).Hide(); // RevitID
                worksheet.SheetView.FreezeRows(2); //hlavička
                worksheet.Range(2, 1, 2, lastColumn).SetAutoFilter(); //filter
            }
            else
            {
                worksheet.SheetView.FreezeRows(1);
                worksheet.Range(1, 1, 1, lastColumn).SetAutoFilter();
            }

            var columns = worksheet.ColumnsUsed(XLCellsUsedOptions.AllContents).ToList();
            foreach (var column in columns)
            {
                column.AdjustToContents();
                column.Style.Alignment.WrapText = true;
                column.Style.NumberFormat.Format = "@";
            }
        }

        private static string ResolveDefaultDir(string documentFallback)
        {
            var defaultSaveDirectory = AlnoRex.Utils.FlowSettings.Instance.DefaultSaveDirectory;
            if (!string.IsNullOrWhiteSpace(defaultSaveDirectory) && Directory.Exists(defaultSaveDirectory))
            {
                return defaultSaveDirectory;
            }

            var lastUsedFolder = AlnoRex.Utils.FlowSettings.Instance.LastUsedFolder;
            if (!string.IsNullOrWhiteSpace(lastUsedFolder))
            {
                return lastUsedFolder;
            }

            return documentFallback ?? string.Empty;
        }

        private void SetPathAndName(string scheduleName)
        {
            var docPath = _document.PathName;
            var fileName = AlnoRex.Utils.FileName.CleanFileName(docPath) + "_" + scheduleName;
            var dir = ResolveDefaultDir(AlnoRex.Utils.FileName.FileDir(docPath));
            DefaultFileName = fileName;
            DefaultFilePath = dir;
        }

        private static string BuildSheetName(string scheduleName, ISet<string> usedSheetNames)
        {
            var baseSheetName = SanitizeSheetName(string.IsNullOrWhiteSpace(scheduleName) ? "Schedule" : scheduleName.Trim());
            if (string.IsNullOrWhiteSpace(baseSheetName))
            {
                baseSheetName = "Schedule";
            }

            var sheetName = baseSheetName;
            var suffix = 1;
            while (usedSheetNames.Contains(sheetName))
            {
                var suffixText = "_" + suffix;
                var maxBaseLength = 31 - suffixText.Length;
                sheetName = (baseSheetName.Length > maxBaseLength ? baseSheetName.Substring(0, maxBaseLength) : baseSheetName) + suffixText;
                suffix++;
            }

            usedSheetNames.Add(sheetName);
            return sheetName;
        }

        private static string SanitizeSheetName(string sheetName)
        {
            var invalidChars = new[] { ':', '\\', '/', '?', '*', '[', ']' };
            var sanitized = sheetName;
            foreach (var invalidChar in invalidChars)
            {
                sanitized = sanitized.Replace(invalidChar, '_');
            }

            if (sanitized.Length > 31)
            {
                sanitized = sanitized.Substring(0, 31);
            }

            return sanitized;
        }

        public void ExportSchedulesToSeparateFiles(IList<Table> tables, bool failReport = false)
        {
            if (tables == null || tables.Count == 0)
            {
                return;
            }

            var initialDir = ResolveDefaultDir(AlnoRex.Utils.FileName.FileDir(_document.PathName));
            var dlg = new OpenFileDialog
            {
                Title = _loc.T("excel.export.select_folder_title", "Vyberte složku pro export výkazů"),
                InitialDirectory = initialDir,
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = _loc.T("excel.export.select_folder_placeholder", "Vyberte složku a potvrďte")
            };

            var result = dlg.ShowDialog();
            if (!result.GetValueOrDefault())
            {
                return;
            }

            var folderPath = Path.GetDirectoryName(dlg.FileName);
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                System.Windows.MessageBox.Show(
                    _loc.T("excel.export.invalid_folder", "Vybraná složka není platná."),
                    _loc.T("excel.export.error_title", "Chyba exportu"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            var exportedFiles = 0;
            foreach (var table in tables.Where(x => x != null))
            {
                if (_isCancellationRequested()) { return; }
                try
                {
                    var fileName = AlnoRex.Utils.FileName.CleanFileName(AlnoRex.Utils.FileName.CleanFileName(_document.PathName) + "_" + (table.Name ?? "Schedule"));
                    var savePath = EnsureUniqueFilePath(folderPath, fileName, "xlsx");
                    using (var workbook = new XLWorkbook())
                    {
                        var sheetName = BuildSheetName(table.Name, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        var ws = workbook.Worksheets.Add(sheetName);
                        AddContent(ws, table, failReport);
                        FlowWorkbookMetadata.WriteWorksheetMetadata(workbook, ws.Name, BuildWorksheetMetadata(table));
                        if (!failReport)
                        {
                            InstructionSheet(workbook, new List<Table> { table });
                        }
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.saving", "Excel: saving", 0, 0, savePath);
                        workbook.SaveAs(savePath);
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.saved", "Excel: saved", 0, 0, savePath);
                    }

                    exportedFiles++;
                    EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.opening", "Excel: opening", 0, 0, savePath);
                    Process.Start(new ProcessStartInfo(savePath) { UseShellExecute = true });
                    EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.opened", "Excel: opened", 0, 0, savePath);
                }
                catch
                {
                    System.Windows.MessageBox.Show(
                        $"Soubor pro výkaz '{table.Name}' se nepodařilo uložit.",
                        _loc.T("excel.export.error_title", "Chyba exportu"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }

            AlnoRex.Utils.FlowSettings.Instance.LastUsedFolder = folderPath;
            AlnoRex.Utils.FlowSettings.Instance.Save();

            if (exportedFiles > 0)
            {
                Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
            }
        }

        public void ExportSchedulesToSingleWorkbook(IList<Table> tables, bool failReport = false)
        {
            if (tables == null || tables.Count == 0)
            {
                return;
            }

            SetPathAndName("MultiSchedules");

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                DefaultExt = "xlsx",
                InitialDirectory = DefaultFilePath,
                FileName = DefaultFileName
            };

            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                string selectedDir;
                using (var workbook = new XLWorkbook())
                {
                    var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var sheetNamePlanner = new ScheduleSheetNamePlanner();
                    var tableList = tables.Where(x => x != null).ToList();
                    var preferredSheetBases = sheetNamePlanner.BuildPreferredSheetBases(tableList.Select(table => table.Name).ToList());

                    for (var i = 0; i < tableList.Count; i++)
                    {
                        if (_isCancellationRequested()) { return; }
                        var table = tableList[i];
                        var baseSheetName = preferredSheetBases[i];
                        var sheetName = BuildSheetName(baseSheetName, usedSheetNames);
                        var ws = workbook.Worksheets.Add(sheetName);
                        AddContent(ws, table, failReport);
                        FlowWorkbookMetadata.WriteWorksheetMetadata(workbook, ws.Name, BuildWorksheetMetadata(table));
                    }

                    if (!failReport)
                    {
                        InstructionSheet(workbook, tableList);
                    }

                    EmitWritePhaseProgress(null, "feature.progress.export.excel_phase.saving", "Excel: saving", 0, 0, saveFileDialog.FileName);
                    workbook.SaveAs(saveFileDialog.FileName);
                    EmitWritePhaseProgress(null, "feature.progress.export.excel_phase.saved", "Excel: saved", 0, 0, saveFileDialog.FileName);
                }

                selectedDir = Path.GetDirectoryName(saveFileDialog.FileName);
                AlnoRex.Utils.FlowSettings.Instance.LastUsedFolder = selectedDir;
                AlnoRex.Utils.FlowSettings.Instance.Save();

                EmitWritePhaseProgress(null, "feature.progress.export.excel_phase.opening", "Excel: opening", 0, 0, saveFileDialog.FileName);
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                EmitWritePhaseProgress(null, "feature.progress.export.excel_phase.opened", "Excel: opened", 0, 0, saveFileDialog.FileName);
            }
            catch
            {
                System.Windows.MessageBox.Show(
                    "Soubor se nepodařilo uložit. Zvolte jiné umístění nebo název.",
                    "Chyba uložení",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private static string EnsureUniqueFilePath(string folderPath, string baseName, string extension)
        {
            var candidate = Path.Combine(folderPath, baseName + "." + extension);
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            var suffix = 1;
            while (true)
            {
                var indexedCandidate = Path.Combine(folderPath, $"{baseName}_{suffix}.{extension}");
                if (!File.Exists(indexedCandidate))
                {
                    return indexedCandidate;
                }

                suffix++;
            }
        }

        public void ExportSchedule(Table table, bool failReport = false)
        {
            var sheetName = !failReport ? table.Name : "FailReport";
            if (!failReport && sheetName.Length > 31)
                sheetName = sheetName.Substring(sheetName.Length - 31);
            sheetName = SanitizeSheetName(sheetName);
            SetPathAndName(!failReport ? table.Name : table.Name + sheetName);
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*", // Specify file types
                DefaultExt = "xlsx", // Default file extension
                InitialDirectory = DefaultFilePath, // Initial directory
                FileName = DefaultFileName // Default file name
            };

            using (var workbook = new XLWorkbook())
            {
                var ws = workbook.Worksheets.Add(sheetName);
                AddContent(ws, table, failReport);
                FlowWorkbookMetadata.WriteWorksheetMetadata(workbook, ws.Name, BuildWorksheetMetadata(table));
                if (!failReport)
                {
                    InstructionSheet(workbook, new List<Table> { table });
                }
                var success = false;
                while (!success)
                {
                    if (_isCancellationRequested()) { return; }
                    if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                    {
                        break; // the dialog was cancelled
                    }

                    try
                    {
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.saving", "Excel: saving", 0, 0, saveFileDialog.FileName);
                        workbook.SaveAs(saveFileDialog.FileName);
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.saved", "Excel: saved", 0, 0, saveFileDialog.FileName);

                        var selectedDir = Path.GetDirectoryName(saveFileDialog.FileName);
                        AlnoRex.Utils.FlowSettings.Instance.LastUsedFolder = selectedDir;
                        AlnoRex.Utils.FlowSettings.Instance.Save();

                        success = true;
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.opening", "Excel: opening", 0, 0, saveFileDialog.FileName);
                        Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                        EmitWritePhaseProgress(table, "feature.progress.export.excel_phase.opened", "Excel: opened", 0, 0, saveFileDialog.FileName);
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show(
                            "The file could not be saved. Please choose a different file Name or location.",
                            "Save Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                }
            }
        }

        private string GetInstructionsSheetName()
        {
            return _loc.T("excel.instructions.sheet_name", "Instructions");
        }

        private string[] GetInstructionLines(IList<Table> tables)
        {
            var lines = new List<string>
            {
                _loc.T("excel.instructions.line_1", "How to edit:"),
                _loc.T("excel.instructions.line_2", "1) Edit only colored cells in data rows."),
                _loc.T("excel.instructions.line_3", "2) Do not modify or delete hidden row 1 and the header row."),
                _loc.T("excel.instructions.line_4", "3) Do not change table structure (columns/rows) unless required."),
                _loc.T("excel.instructions.line_5", "4) Save the file and run Import in Flow."),
                _loc.T("excel.instructions.line_6", "5) You can sort elements as needed, but always sort the full data range across all columns."),
                _loc.T("excel.instructions.line_7", "6) You can delete or reorder columns from C onward when needed."),
                _loc.T("excel.instructions.line_8", "7) When moving/reordering columns, move all rows together including hidden row 1."),
                _loc.T("excel.instructions.line_9", "8) Do not delete hidden column A."),
            };

            var hasTypeSchedule = tables != null && tables.Any(IsTypeExportTable);
            var hasMaterialTakeoffExport = tables != null && tables.Any(IsMaterialExportTable);
            var hasMaterialTakeoffWithoutMaterialExport = tables != null && tables.Any(t =>
                t?.ScheduleMode == FlowScheduleMode.MaterialTakeoff && !IsMaterialExportTable(t));
            var hasItemizedExportWithTypeParameters = tables != null && tables.Any(t =>
                !IsTypeExportTable(t) && HasTypeOwnedFields(t));
            if (hasTypeSchedule)
            {
                lines.Add(_loc.T(
                    "excel.instructions.note.type_rename",
                    "Type export: Family/Type identity columns are editable. Changing them renames Revit families/types during import."));
                lines.Add(_loc.T(
                    "excel.instructions.note.type_instance_readonly",
                    "Type export: instance-origin values are informational/read-only and not every per-instance value is visible in one aggregated row."));
            }
            if (hasMaterialTakeoffExport)
            {
                lines.Add(_loc.T(
                    "excel.instructions.note.material_rename",
                    "Material export: Material Name column is editable. Changing it renames Revit materials during import."));
                lines.Add(_loc.T(
                    "excel.instructions.note.material_instance_readonly",
                    "Material export: element/instance-origin values are informational/read-only and not every per-instance value is visible in one aggregated row."));
            }
            if (hasMaterialTakeoffWithoutMaterialExport)
            {
                lines.Add(_loc.T(
                    "excel.instructions.note.material_takeoff_itemized",
                    "Material Takeoff without Material export: to safely edit material parameters, either use Material export mode or update all rows/fields that reference the same material."));
            }
            if (hasItemizedExportWithTypeParameters)
            {
                lines.Add(_loc.T(
                    "excel.instructions.note.type_itemized",
                    "Itemized export with type parameters: if you change a type parameter, keep changes consistent across all rows of that type."));
            }

            return lines.ToArray();
        }

        private (string, string, string, string) GetInstructionTableHeaders()
        {
            return (
                _loc.T("excel.instructions.header.description", "Color Description"),
                _loc.T("excel.instructions.header.background", "Background Color"),
                _loc.T("excel.instructions.header.font", "Font Color"),
                _loc.T("excel.instructions.sample_text", "Sample Text"));
        }

        private IEnumerable<(string Label, XLColor Fill, XLColor Font)> GetInstructionColorDescriptions()
        {
            return new[]
            {
                (_loc.T("excel.instructions.cell_type.header", "Header"), HeaderFillColor, HeaderFontColor),
                (_loc.T("excel.instructions.cell_type.hidden_system", "Hidden System Elements"), HeaderFillColor, HiddenSystemElementsFontColor),
                (_loc.T("excel.instructions.cell_type.instance_bool", "Instance Boolean"), InstanceBoolFillColor, InstanceBoolFontColor),
                (_loc.T("excel.instructions.cell_type.instance_material", "Instance Material"), InstanceMaterialFillColor, InstanceMaterialFontColor),
                (_loc.T("excel.instructions.cell_type.instance_number", "Instance Number"), InstanceNumberFillColor, InstanceNumberFontColor),
                (_loc.T("excel.instructions.cell_type.instance_text", "Instance Text"), InstanceTextFillColor, InstanceTextFontColor),
                (_loc.T("excel.instructions.cell_type.selectable_list_type", "Type Selectable List (Workset/Material/Level/Phase)"), TypeSelectableListFillColor, TypeSelectableListFontColor),
                (_loc.T("excel.instructions.cell_type.selectable_list_instance", "Instance Selectable List (Workset/Material/Level/Phase)"), InstanceSelectableListFillColor, InstanceSelectableListFontColor),
                (_loc.T("excel.instructions.cell_type.read_only", "Read Only"), ReadOnlyFillColor, ReadOnlyFontColor),
                (_loc.T("excel.instructions.cell_type.type_bool", "Type Boolean"), TypeBoolFillColor, TypeBoolFontColor),
                (_loc.T("excel.instructions.cell_type.type_material", "Type Material"), TypeMaterialFillColor, TypeMaterialFontColor),
                (_loc.T("excel.instructions.cell_type.type_number", "Type Number"), TypeNumberFillColor, TypeNumberFontColor),
                (_loc.T("excel.instructions.cell_type.type_text", "Type Text"), TypeTextFillColor, TypeTextFontColor)
            };
        }

        /// <summary>
        /// Adds the Instructions sheet: the editing rules followed by a colour legend table.
        /// </summary>
        private void InstructionSheet(XLWorkbook workbook, IList<Table> tables)
        {
            var usedSheetNames = new HashSet<string>(workbook.Worksheets.Select(ws => ws.Name), StringComparer.OrdinalIgnoreCase);
            var sheetName = BuildSheetName(GetInstructionsSheetName(), usedSheetNames);
            var ws = workbook.Worksheets.Add(sheetName);

            var instructionLines = GetInstructionLines(tables);
            var currentRow = 1;
            foreach (var line in instructionLines)
            {
                ws.Cell(currentRow, 1).Value = line;
                if (currentRow == 1) { ws.Cell(currentRow, 1).Style.Font.Bold = true; }
                currentRow++;
            }

            var headerRow = currentRow + 1; // blank spacer
            var headers = GetInstructionTableHeaders();
            ws.Cell(headerRow, 1).Value = headers.Item1;
            ws.Cell(headerRow, 2).Value = headers.Item2;
            ws.Cell(headerRow, 3).Value = headers.Item3;
            ws.Range(headerRow, 1, headerRow, 3).Style.Font.Bold = true;

            var colorRow = headerRow + 1;
            foreach (var description in GetInstructionColorDescriptions())
            {
                ws.Cell(colorRow, 1).Value = description.Label;
                ws.Cell(colorRow, 2).Style.Fill.BackgroundColor = description.Fill;
                ws.Cell(colorRow, 3).Style.Font.FontColor = description.Font;
                ws.Cell(colorRow, 3).Value = headers.Item4;
                colorRow++;
            }

            ws.Columns().AdjustToContents();
        }

        private static bool IsTypeExportTable(Table table)
        {
            if (table?.Fields == null || table.Fields.Count < 4)
            {
                return false;
            }

            var firstField = table.Fields[2];
            var secondField = table.Fields[3];
            if (firstField == null ||
                firstField.ParameterId == null ||
                firstField.ParameterId.Value != -1002002L ||
                !string.Equals(firstField.Name, "FamilyName", StringComparison.Ordinal))
            {
                return false;
            }

            return secondField != null &&
                secondField.ParameterId != null &&
                secondField.ParameterId.Value == -1002050L &&
                string.Equals(secondField.Name, "TypeName", StringComparison.Ordinal);
        }

        private static bool IsMaterialExportTable(Table table)
        {
            if (table?.ScheduleMode != FlowScheduleMode.MaterialTakeoff ||
                table.Fields == null ||
                table.Fields.Count < 3)
            {
                return false;
            }

            var materialField = table.Fields[2];
            return materialField?.ParameterId?.Value == -1140355L &&
                   string.Equals(materialField.Name, "MaterialName", StringComparison.Ordinal);
        }

        private static bool HasTypeOwnedFields(Table table)
        {
            if (table?.Fields == null)
            {
                return false;
            }

            return table.Fields
                .Skip(2)
                .Any(field => field?.ParameterSource == FlowParameterSource.Type);
        }

        private static FlowWorksheetMetadata BuildWorksheetMetadata(Table table)
        {
            if (table == null)
            {
                return FlowWorksheetMetadata.Default;
            }

            var isTypeTable = IsTypeExportTable(table);
            var isMaterialTable = IsMaterialExportTable(table);
            var aggregationMode = FlowExportAggregationMode.Itemized;
            if (isMaterialTable)
            {
                aggregationMode = FlowExportAggregationMode.MaterialAggregated;
            }
            else if (isTypeTable)
            {
                aggregationMode = FlowExportAggregationMode.TypeAggregated;
            }

            return new FlowWorksheetMetadata
            {
                ScheduleMode = table.ScheduleMode,
                ExportTypeMode = table.ExportTypeMode || isTypeTable,
                ExportMaterialMode = table.ExportMaterialMode || isMaterialTable,
                ExportAggregationMode = table.ExportAggregationMode != FlowExportAggregationMode.Itemized
                    ? table.ExportAggregationMode
                    : aggregationMode,
                Version = 2
            };
        }
    }
}
