/*
 * Lets the user pick one or more .xlsx files and turns each worksheet whose first row mentions
 * "ParameterId" into a Table. ImportExcelTables shows the file dialog and remembers the chosen
 * folder. BuildImportPlans then opens every workbook once to list the qualifying sheets, and
 * ImportWorksheet reopens the workbook for each planned sheet. For each sheet it reads the
 * worksheet metadata, parses the rows, attaches the "_FLOW_LISTS" lookup and infers the export
 * modes. In each sheet, the first used row defines the fields, the second used row is kept but
 * yields no element, and every later row is identified by its first two cells. Progress goes to an
 * optional callback, and cancellation is polled between files, sheets and rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using ClosedXML.Excel;
using AlnoRex.Utils;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.Utils.Converters;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Flow.Excel
{
    public class ExcelImporter
    {
        private readonly Document _document;
        /// <summary>
        /// Optional; when null, ReportProgress does nothing.
        /// </summary>
        private readonly Action<FlowOperationProgress> _progressCallback;
        /// <summary>
        /// Defaults to a delegate that never requests cancellation, so the checks below can call it
        /// without a null test.
        /// </summary>
        private readonly Func<bool> _isCancellationRequested;
        public ExcelImporter(Document document, Action<FlowOperationProgress> progressCallback = null, Func<bool> isCancellationRequested = null)
        {
            _document = document;
            _progressCallback = progressCallback;
            _isCancellationRequested = isCancellationRequested ?? (() => false);
            // Runs in the constructor so DefaultDirPath is ready before ImportExcelTables builds
            // the dialog; it reads _document.PathName, so the document must not be null.
            SetPathAndName();
        }

        private void SetPathAndName()
        {
            var documentPath = _document.PathName;
            // Takes the text after the last backslash as the document name, for example
            // "C:\Proj\a.rvt" gives "a.rvt", and removing that name gives the folder "C:\Proj".
            var documentName = documentPath.Substring(documentPath.LastIndexOf('\\') + 1);
            var documentDirPath = string.IsNullOrEmpty(documentName)
                ? documentPath.TrimEnd('\\')
                : documentPath.Replace(documentName, string.Empty).TrimEnd('\\');
            var configuredSaveDirectory = FlowSettings.Instance.DefaultSaveDirectory;

            // Picks the folder in priority order: the configured save directory if it is set and
            // exists, then the stored last used folder as it is, then the document's own folder.
            DefaultDirPath = !string.IsNullOrWhiteSpace(configuredSaveDirectory) && Directory.Exists(configuredSaveDirectory)
                ? configuredSaveDirectory
                : !string.IsNullOrWhiteSpace(FlowSettings.Instance.LastUsedFolder)
                    ? FlowSettings.Instance.LastUsedFolder
                    : documentDirPath;
        }
        
        /// <summary>
        /// Reads the first valid worksheet from a user-selected Excel package.
        /// </summary>
        public Table ImportExcel()
        {
            // Returns the first imported table, or a new empty Table when nothing was imported or
            // the user cancelled.
            return ImportExcelTables().FirstOrDefault() ?? new Table();
        }

        /// <summary>
        /// Reads all valid worksheets from the Excel files selected by the user.
        /// </summary>
        public IList<Table> ImportExcelTables()
        {
            ReportProgress("feature.progress.import.selecting_files", "Vyberte soubory pro import...", total: 1);

            // A cancellation requested before the dialog opens returns an empty list without
            // showing it.
            if (_isCancellationRequested())
            {
                return new List<Table>();
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                DefaultExt = "xlsx",
                InitialDirectory = DefaultDirPath,
                Multiselect = true
            };

            // Parents the dialog to the visible, active window of the current WPF application,
            // falling back to its main window; with neither, the dialog opens without an owner.
            var ownerWindow = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(window => window != null && window.IsVisible && window.IsActive);
            ownerWindow ??= Application.Current?.MainWindow;

            var dialogResult = ownerWindow != null
                ? openFileDialog.ShowDialog(ownerWindow)
                : openFileDialog.ShowDialog();

            // ShowDialog returns a nullable bool, so both false and null count as a cancelled
            // selection.
            if (dialogResult != true)
            {
                ReportProgress("feature.progress.import.cancelled", "Import byl zrušen.", isTerminal: true);
                return new List<Table>();
            }

            var files = openFileDialog.FileNames ?? Array.Empty<string>();

            if (files.Length == 0)
            {
                ReportProgress("feature.progress.import.cancelled", "Import byl zrušen.", isTerminal: true);
                return new List<Table>();
            }

            // The folder of the first selected file is saved before any parsing, so it is
            // remembered even when the import finds no data.
            var selectedFolder = Path.GetDirectoryName(files[0]);
            FlowSettings.Instance.LastUsedFolder = selectedFolder;
            FlowSettings.Instance.Save();

            ReportProgress("feature.progress.import.scanning", "Analyzuji vybrané soubory...", total: 1);

            // Passes true, so every qualifying sheet of every file is planned, not just the first
            // one.
            var importPlans = BuildImportPlans(files, true);
            var elementTables = new List<Table>();

            foreach (var importPlan in importPlans)
            {
                // Cancelling between sheets returns the tables read so far and reports no terminal
                // progress.
                if (_isCancellationRequested())
                {
                    return elementTables;
                }

                ImportWorksheet(importPlan, elementTables);
            }

            // The information box appears only when the loop finished without adding a table, for
            // example when every file failed to open or no sheet qualified.
            if (elementTables.Count == 0)
            {
                MessageBox.Show(
                    "Nebyla nalezena žádná validní data pro import.",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                ReportProgress("feature.progress.import.no_data", "Nebyla nalezena žádná validní data pro import.");
            }

            return elementTables;
        }

        /// <summary>
        /// Opens each workbook only to list its qualifying sheets, producing one plan per sheet
        /// with 1-based file and sheet positions for the progress texts. Any exception while
        /// opening or scanning a file drops that file from the plans, and the remaining files are
        /// still scanned.
        /// </summary>
        private List<WorksheetImportPlan> BuildImportPlans(IList<string> selectedFiles, bool importAllWorksheets)
        {
            var importPlans = new List<WorksheetImportPlan>();
            var fileTotal = selectedFiles.Count;

            for (var fileIndex = 0; fileIndex < fileTotal; fileIndex++)
            {
                if (_isCancellationRequested())
                {
                    break;
                }

                var filePath = selectedFiles[fileIndex];
                var fileName = Path.GetFileName(filePath) ?? filePath;

                try
                {
                    using var workbook = new XLWorkbook(filePath);
                    var validWorksheets = workbook.Worksheets.Where(IsLikelyFlowDataSheet).ToList();

                    if (validWorksheets.Count == 0)
                    {
                        continue;
                    }

                    // With importAllWorksheets false, only the first qualifying sheet of each file
                    // is planned.
                    var worksheets = importAllWorksheets
                        ? validWorksheets
                        : new List<IXLWorksheet> { validWorksheets[0] };
                    var sheetTotal = worksheets.Count;
                    // The sheet name is added to the table name only when one file holds more than
                    // one qualifying sheet; a file with a single data sheet gives a table named
                    // after the file alone.
                    var includeSheetNameInTableName = importAllWorksheets && validWorksheets.Count > 1;

                    for (var sheetIndex = 0; sheetIndex < sheetTotal; sheetIndex++)
                    {
                        var worksheet = worksheets[sheetIndex];
                        var dataRowCount = CountElementRows(worksheet);

                        importPlans.Add(new WorksheetImportPlan
                        {
                            FilePath = filePath,
                            FileName = fileName,
                            WorksheetName = worksheet.Name,
                            FileIndex = fileIndex + 1,
                            FileTotal = fileTotal,
                            SheetIndex = sheetIndex + 1,
                            SheetTotal = sheetTotal,
                            DataRowCount = dataRowCount,
                            IncludeSheetNameInTableName = includeSheetNameInTableName
                        });
                    }
                }
                catch
                {
                }
            }

            return importPlans;
        }

        /// <summary>
        /// Subtracts the header row and the second row from the used row count, for example 10 used
        /// rows give 8 element rows and 1 used row gives 0 through the Math.Max clamp.
        /// </summary>
        private static int CountElementRows(IXLWorksheet worksheet)
        {
            if (worksheet == null)
            {
                return 0;
            }

            var usedRowCount = worksheet.RowsUsed().Count();
            return Math.Max(0, usedRowCount - 2);
        }

        /// <summary>
        /// Reopens the workbook from the plan's path and rechecks the named sheet before parsing
        /// it. Each known exception type is shown in its own message box and is not rethrown, so
        /// the caller's loop continues with the next plan.
        /// </summary>
        private void ImportWorksheet(WorksheetImportPlan plan, IList<Table> elementTables)
        {
            if (_isCancellationRequested())
            {
                return;
            }

            try
            {
                ReportProgress(
                    "feature.progress.import.reading_file",
                    "Načítám soubor {0}/{1}: {2}",
                    plan.FileIndex,
                    plan.FileTotal,
                    plan.FileName);

                using var workbook = new XLWorkbook(plan.FilePath);
                var worksheet = workbook.Worksheet(plan.WorksheetName);
                if (worksheet == null || !IsLikelyFlowDataSheet(worksheet))
                {
                    return;
                }

                ReportProgress(
                    "feature.progress.import.reading_sheet",
                    "Načítám list {0}/{1}: {2}",
                    plan.SheetIndex,
                    plan.SheetTotal,
                    plan.WorksheetName);

                // The metadata is looked up by worksheet name; when it is null, ParseWorksheet
                // falls back to default modes.
                var workbookMetadata = FlowWorkbookMetadata.ReadWorksheetMetadata(workbook, worksheet.Name);
                var elementTable = ParseWorksheet(plan.FilePath, worksheet, plan.IncludeSheetNameInTableName, workbookMetadata);
                // The lookup is built from the same open workbook, before the emptiness check that
                // may discard the table.
                elementTable.ImportLookup = BuildImportLookup(workbook);

                // Rows also holds the header row, so a sheet with only a header still passes this
                // check as long as it defined fields.
                if (elementTable.Rows.Count <= 0 || elementTable.Fields.Count <= 0)
                {
                    return;
                }

                // Shape-based mode detection runs only on tables that are kept, after the fields
                // have been parsed.
                ApplyMetadataFallbacks(elementTable);
                elementTables.Add(elementTable);
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show(
                    "Zadaný soubor nebyl nalezen.",
                    "Soubor nenalezen", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (IOException)
            {
                MessageBox.Show(
                    "Problém při přístupu k souboru. Ověřte, že soubor není otevřen v jiné aplikaci.", 
                    "Chyba přístupu", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(
                    "Nemáte oprávnění k tomuto souboru.",
                    "Přístup odepřen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (FormatException)
            {
                MessageBox.Show(
                    "Chyba formátu dat. Zkontrolujte strukturu exportního souboru.", 
                    "Chyba formátu", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (TargetException)
            {
                MessageBox.Show(
                    "Chyba mapování hodnot. Zkontrolujte strukturu exportního souboru.",
                    "Chyba mapování",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Neočekávaná chyba importu: {ex.Message}",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A sheet qualifies when any used cell in row 1 contains "ParameterId" in any letter case,
        /// for example a header cell "ParameterId: 5" qualifies.
        /// </summary>
        private static bool IsLikelyFlowDataSheet(IXLWorksheet worksheet)
        {
            var firstRow = worksheet.Row(1);
            if (firstRow == null)
            {
                return false;
            }

            foreach (var cell in firstRow.CellsUsed())
            {
                if (cell.GetString().IndexOf("ParameterId", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the "_FLOW_LISTS" sheet, matched by name in any letter case, skipping its first
        /// used row. Each later row gives a parameter name, a value and an option index from
        /// columns 1 to 3, and rows whose third cell is not an integer are skipped. A workbook
        /// without that sheet gets an empty lookup.
        /// </summary>
        private static FlowImportLookup BuildImportLookup(XLWorkbook workbook)
        {
            var lookup = new FlowImportLookup();
            if (workbook == null)
            {
                return lookup;
            }

            var sheet = workbook.Worksheets.FirstOrDefault(worksheet => string.Equals(worksheet.Name, "_FLOW_LISTS", StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                return lookup;
            }

            foreach (var row in sheet.RowsUsed().Skip(1))
            {
                var parameterName = row.Cell(1).GetString();
                var value = row.Cell(2).GetString();
                if (int.TryParse(row.Cell(3).GetString(), out var optionIndex))
                {
                    lookup.Add(parameterName, value, optionIndex);
                }
            }

            return lookup;
        }
        
        /// <summary>
        /// Parses information about elements in the Excel spreadsheet.
        /// </summary>
        /// <param name="filePath">Physical path to the .xlsx workbook currently being read.</param>
        /// <param name="worksheet">Worksheet currently being read.</param>
        /// <param name="includeSheetNameInTableName">Appends the worksheet name to the table name.</param>
        /// <returns>Document element type recognized as a FlowTable.Table.</returns>
        private Table ParseWorksheet(string filePath, IXLWorksheet worksheet, bool includeSheetNameInTableName, FlowWorksheetMetadata metadata, Action<int, int> onElementRowRead = null)
        {
            var elementTable = new Table();
            elementTable.Name = BuildTableName(filePath, worksheet.Name, includeSheetNameInTableName);
            // Each mode falls back to its default when the metadata is null or the value is
            // missing.
            elementTable.ScheduleMode = metadata?.ScheduleMode ?? FlowScheduleMode.NormalSchedule;
            elementTable.ExportTypeMode = metadata?.ExportTypeMode ?? false;
            elementTable.ExportMaterialMode = metadata?.ExportMaterialMode ?? false;
            elementTable.ExportAggregationMode =
                metadata?.ExportAggregationMode ?? FlowExportAggregationMode.Itemized;

            int rowIndex = 0;
            // The table width is fixed by the number of used cells in the header row; with 5 used
            // header cells, columns 1 to 5 are read on every row.
            var columnsInRowCount = worksheet.Row(1).CellsUsed().Count();
            var elementRowsProcessed = 0;
            var elementRowTotal = CountElementRows(worksheet);

            // RowsUsed skips blank rows, so rowIndex counts used rows, not sheet row numbers.
            foreach (IXLRow row in worksheet.RowsUsed())
            {
                if (_isCancellationRequested())
                {
                    break;
                }

                try
                {
                    var tableRow = new TableRow(rowIndex);

                    for (int columnIndex = 0; columnIndex < columnsInRowCount; columnIndex++)
                    {
                        var cell = row.Cell(columnIndex + 1);
                        var tableCell = new TableCell(columnIndex + 1, rowIndex)
                        {
                            Content = cell.GetString() ?? string.Empty,
                            TableRow = tableRow
                        };

                        // Header cells become fields in column order, so Fields[i] lines up with
                        // Cells[i] of every row.
                        if (rowIndex == 0)
                        {
                            CreateField(elementTable, tableCell.Content);
                        }

                        tableRow.Cells.Add(tableCell);
                    }

                    // The second used row (rowIndex 1) is stored but yields no element; each later
                    // row with at least two cells gives an element from its first cell (unique id)
                    // and second cell (element id text).
                    if (rowIndex > 1 && tableRow.Cells.Count > 1)
                    {
                        CreateTableElement(elementTable, tableRow.Cells[0].Content, tableRow.Cells[1].Content, rowIndex);
                        elementRowsProcessed++;
                        onElementRowRead?.Invoke(elementRowsProcessed, elementRowTotal);
                    }

                    elementTable.Rows.Add(tableRow);
                    // The index advances only when the whole row succeeded, so a row that throws
                    // is dropped and the next row takes its index.
                    rowIndex++;
                }
                catch
                {
                    // Skip problematic rows and continue
                }
            }

            return elementTable;
        }

        /// <summary>
        /// Keeps any mode flag that is already true and replaces a false one with the result of the
        /// column-shape checks. Aggregation is changed only from Itemized, and material mode takes
        /// precedence over type mode; for example, a table detected as both becomes
        /// MaterialAggregated.
        /// </summary>
        private static void ApplyMetadataFallbacks(Table table)
        {
            if (table == null)
            {
                return;
            }

            var looksLikeTypeSchedule = IsTypeExportTable(table);
            var looksLikeMaterialSchedule = IsMaterialExportTable(table);

            if (!table.ExportTypeMode)
            {
                table.ExportTypeMode = looksLikeTypeSchedule;
            }

            if (!table.ExportMaterialMode)
            {
                table.ExportMaterialMode = looksLikeMaterialSchedule;
            }

            if (table.ExportAggregationMode == FlowExportAggregationMode.Itemized)
            {
                if (table.ExportMaterialMode)
                {
                    table.ExportAggregationMode = FlowExportAggregationMode.MaterialAggregated;
                }
                else if (table.ExportTypeMode)
                {
                    table.ExportAggregationMode = FlowExportAggregationMode.TypeAggregated;
                }
            }
        }

        /// <summary>
        /// Requires at least four fields; the fields at index 2 and 3 (the third and fourth
        /// columns) must carry the given ParameterId values and the exact names "FamilyName" and
        /// "TypeName".
        /// </summary>
        private static bool IsTypeExportTable(Table table)
        {
            if (table?.Fields == null || table.Fields.Count < 4)
            {
                return false;
            }

            var secondField = table.Fields[2];
            var thirdField = table.Fields[3];
            return secondField?.ParameterId?.Value == -1002002L
                && string.Equals(secondField.Name, "FamilyName", StringComparison.Ordinal)
                && thirdField?.ParameterId?.Value == -1002050L
                && string.Equals(thirdField.Name, "TypeName", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only tables in MaterialTakeoff mode with at least three fields qualify, and the field at
        /// index 2 must carry the given ParameterId and the exact name "MaterialName".
        /// </summary>
        private static bool IsMaterialExportTable(Table table)
        {
            if (table?.ScheduleMode != FlowScheduleMode.MaterialTakeoff || table.Fields == null || table.Fields.Count < 3)
            {
                return false;
            }

            var materialField = table.Fields[2];
            return materialField?.ParameterId?.Value == -1140355L
                && string.Equals(materialField.Name, "MaterialName", StringComparison.Ordinal);
        }
        
        /// <summary>
        /// For example "C:\x\Walls.xlsx" with sheet "Doors" gives "Walls_Doors" when the sheet name
        /// is included and "Walls" otherwise.
        /// </summary>
        private static string BuildTableName(string filePath, string worksheetName, bool includeSheetName)
        {
            var fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(filePath) ?? string.Empty) ?? "Import";
            if (!includeSheetName)
            {
                return fileName;
            }

            return $"{fileName}_{worksheetName}";
        }

        /// <summary>
        /// This method creates a field and adds it to the TableFields.
        /// </summary>
        /// <param name="table">Table</param>
        /// <param name="cellValue">Cell.Value</param>
        private void CreateField(Table table, string cellValue)
        {
            var tableField = new TableField();

            // A header cell holds one "Property: value" pair per line; CR and LF both split lines,
            // and empty lines are dropped.
            var propArr = cellValue.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var prop in propArr)
            {
                try
                {
                    var delimiterIndex = prop.IndexOf(':');
                    // Lines without a colon, or starting with one, are skipped; the split is at
                    // the first colon, so "Name: a:b" sets Name to "a:b".
                    if (delimiterIndex <= 0)
                    {
                        continue;
                    }

                    var propertyName = prop.Substring(0, delimiterIndex).Trim();
                    var propertyValue = prop.Substring(delimiterIndex + 1).Trim();
                    // A failing line is skipped on its own, so one bad property does not lose the
                    // rest of the field.
                    SetFieldProperty(tableField, propertyName, propertyValue);
                }
                catch
                {
                    // Skip invalid property and continue processing other properties
                }
            }

            // Check if it's read only
            if (!tableField.IsReadOnly && tableField.ParameterId != null)
            {
                // Fields not already marked read-only are checked against the ReadOnlyByDefinition
                // list using their parameter id text.
                if (IsReadOnly(tableField.ParameterId.Value.ToString()))
                    tableField.IsReadOnly = true;
            }

            table.Fields.Add(tableField);
        }

        /// <summary>
        /// Finds a public property by its exact, case-sensitive name and converts the text to its
        /// type. Unknown or read-only properties are ignored, bool and int values that fail to
        /// parse leave the property unchanged, and enums are parsed ignoring case. An unknown enum
        /// name throws, and CreateField's catch then drops that line only.
        /// </summary>
        private static void SetFieldProperty(TableField tableField, string propertyName, string propertyValue)
        {
            var property = typeof(TableField).GetProperty(propertyName);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            if (property.PropertyType == typeof(ElementId))
            {
                property.SetValue(tableField, StringToElementId(propertyValue));
                return;
            }

            if (property.PropertyType == typeof(string))
            {
                property.SetValue(tableField, propertyValue);
                return;
            }

            if (property.PropertyType == typeof(bool) && bool.TryParse(propertyValue, out var boolValue))
            {
                property.SetValue(tableField, boolValue);
                return;
            }

            if (property.PropertyType == typeof(int) && int.TryParse(propertyValue, out var intValue))
            {
                property.SetValue(tableField, intValue);
                return;
            }

            if (property.PropertyType.IsEnum)
            {
                var enumValue = Enum.Parse(property.PropertyType, propertyValue, true);
                property.SetValue(tableField, enumValue);
            }
        }

        /// <summary>
        /// Method takes value of cell and test this value against list
        /// of parameters which should be read only.
        /// </summary>
        /// <param name="value">String value which is inside cell in Excel table</param>
        /// <returns>True if value is readonly</returns>
        private bool IsReadOnly(string value)
        {
            // Saves value of enums to list
            var arr = EnumConverter.EnumToList<Utils.Enums.ReadOnlyByDefinition>(true);
            
            if (arr == null || arr.Count == 0)
            {
                return false;
            }

            foreach (var a in arr)
            {
                // This is a substring test, so an id matches any list entry whose text contains
                // it, not only an equal entry.
                if (a.Contains(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method converts string into ElementId.
        /// </summary>
        /// <param name="elementIdString"></param>
        /// <returns>ElementId of the given string</returns>
        private static ElementId StringToElementId(string elementIdString)
        {
            // Parsing goes through int and is then widened to long, so any text outside the int
            // range or not a whole number gives InvalidElementId.
            if (int.TryParse(elementIdString, out int intValue))
            {
                return new ElementId((long)intValue);
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Method creates and adds element of the table to the list TableElements.
        /// Lists TableElements and Cells are synchronized.
        /// </summary>
        private static void CreateTableElement(Table table, string uniqueId, string elementIdString, int sourceRowIndex)
        {
            // Rows whose identity cannot be parsed for the table's schedule mode are skipped
            // without any message.
            if (!FlowRowIdentity.TryParse(table.ScheduleMode, uniqueId, elementIdString, out var rowIdentity))
            {
                return;
            }

            // SourceRowIndex keeps the used-row index from ParseWorksheet, which ties the element
            // to its entry in Rows.
            var tableElement = new TableElement(uniqueId, rowIdentity.ElementId, false)
            {
                SourceRowIndex = sourceRowIndex,
                RowIdentity = rowIdentity,
                UniqueId = uniqueId
            };

            if (table.ScheduleMode == FlowScheduleMode.MaterialTakeoff)
            {
                // In material takeoff tables the raw unique id is replaced by the key built from
                // the full row identity.
                tableElement.UniqueId = rowIdentity.ToUniqueKey();
            }

            table.TableElements.Add(tableElement);
        }

        /// <summary>
        /// Set by the constructor and used as the dialog's initial folder; callers can overwrite it
        /// before calling ImportExcelTables.
        /// </summary>
        public string DefaultDirPath { get; set; }

        private void ReportProgress(
            string messageKey,
            string fallbackMessage,
            int current = 0,
            int total = 0,
            string detail = null,
            bool isIndeterminate = false,
            bool isTerminal = false)
        {
            // Every report is tagged as an Import operation; current and total default to 0 unless
            // the caller passes them.
            _progressCallback?.Invoke(new FlowOperationProgress(
                FlowOperationKind.Import,
                messageKey,
                fallbackMessage,
                current: current,
                total: total,
                detail: detail,
                isIndeterminate: isIndeterminate,
                isTerminal: isTerminal));
        }

        /// <summary>
        /// Carries what ImportWorksheet needs to reopen one sheet, plus 1-based file and sheet
        /// positions and totals for the progress texts.
        /// </summary>
        private sealed class WorksheetImportPlan
        {
            public string FilePath { get; set; }
            public string FileName { get; set; }
            public string WorksheetName { get; set; }
            public int FileIndex { get; set; }
            public int FileTotal { get; set; }
            public int SheetIndex { get; set; }
            public int SheetTotal { get; set; }
            public int DataRowCount { get; set; }
            public bool IncludeSheetNameInTableName { get; set; }
        }
    }
}
