/*
 * Lays out a Table as rows of cells once its fields and table elements are filled. Row 1 is a
 * system row carrying each field's info string, row 2 is a header row of display names, and each
 * table element then gets one data row. Process runs the three builders in that order and checks
 * the cancellation callback between them and inside every loop. A row is added to table.Rows only
 * after all its cells are built, so a cancelled run never leaves a half-filled row. A data cell's
 * type comes from the matching field's read-only flag first and from SetCellType otherwise.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;
using System;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    /// <summary>
    /// Process table rows
    /// </summary>
    public class TableRowProcessor
    {

        /// <summary>
        /// Create new instance of table row processor
        /// </summary>
        public TableRowProcessor()
        {

        }

        /// <summary>
        /// Process table rows with cells
        /// </summary>
        /// <param name="table">Table</param>
        public void Process(Table table, Func<bool> isCancellationRequested = null)
        {
            if (isCancellationRequested == null)
                isCancellationRequested = () => false;

            if (isCancellationRequested())
                return;

            // The two header rows are built first because CreateDataRows numbers its rows from the
            // current row count.
            CreateFirstRow(table, isCancellationRequested);

            if (isCancellationRequested())
                return;

            CreateSecondRow(table, isCancellationRequested);

            if (isCancellationRequested())
                return;

            CreateDataRows(table, isCancellationRequested);
        }

        /// <summary>
        /// Create first row
        /// </summary>
        /// <param name="table">Table</param>
        private void CreateFirstRow(Table table, Func<bool> isCancellationRequested)
        {
            // The index is fixed at 1 rather than read from table.Rows, so the table is expected
            // to start with no rows.
            int rowIndex = 1;
            int fieldCount = table.Fields.Count;

            var firstRow = new TableRow(
                index: rowIndex,
                tableRowType: TableRowTypes.System
                );

            for (int i = 0; i < fieldCount; i++)
            {
                if (isCancellationRequested())
                    return;

                // Cell indices are 1-based: the cell for field 0 gets index 1.
                var cell = new TableCell(
                    index: i + 1,
                    rowIndex: rowIndex)
                {
                    CellType = TableCellTypes.System,
                    Content = table.Fields[i].GetInfo(),
                    TableRow = firstRow
                };

                firstRow.Cells.Add(cell);
            }

            // Reached only when every cell was built; a cancellation in the loop returns before
            // the row is added.
            table.Rows.Add(firstRow);
        }

        /// <summary>
        /// Create second row
        /// </summary>
        /// <param name="table">Table</param>
        private void CreateSecondRow(Table table, Func<bool> isCancellationRequested)
        {
            int rowIndex = 2;
            int fieldCount = table.Fields.Count;

            var secondRow = new TableRow(
                index: rowIndex,
                tableRowType: TableRowTypes.Header
            );

            for (int i = 0; i < fieldCount; i++)
            {
                if (isCancellationRequested())
                    return;

                // DisplayName is the value TableFieldProcessor takes from the schedule column
                // heading.
                var cell = new TableCell(index: i + 1, rowIndex: rowIndex)
                {
                    CellType = TableCellTypes.HeaderText,
                    Content = table.Fields[i].DisplayName,
                    TableRow = secondRow
                };

                secondRow.Cells.Add(cell);
            }

            table.Rows.Add(secondRow);
        }

        /// <summary>
        /// Create data rows with cells and parameters
        /// </summary>
        /// <param name="table">Table</param>
        private void CreateDataRows(Table table, Func<bool> isCancellationRequested)
        {
            var tableElements = table.TableElements;
            int elementsCount = tableElements.Count;

            // With the two header rows present, Rows.Count is 2, so element i gets row index i + 3
            // and the first data row is row 3.
            int firstDataRowIndex = table.Rows.Count + 1;

            for (int i = 0; i < elementsCount; i++)
            {
                if (isCancellationRequested())
                    return;

                int rowIndex = i + firstDataRowIndex;

                var row = new TableRow(
                    index: rowIndex,
                    tableRowType: TableRowTypes.Data
                );

                var tableElement = tableElements[i];
                // Cells follow the element's parameter list, not the field list, so a row can have
                // more or fewer cells than there are fields.
                int parametersCount = tableElement.TableParameters.Count;

                for (int j = 0; j < parametersCount; j++)
                {
                    if (isCancellationRequested())
                        return;

                    var tableElementParameter = tableElement.TableParameters[j];

                    var content = tableElementParameter.Value;

                    // The parameter at position j is matched to the field at position j; a
                    // parameter past the last field, or a null field, counts as not read-only.
                    bool isFieldReadOnly = j < table.Fields.Count
                        && table.Fields[j]?.IsReadOnly == true;

                    // The first cell is always Default; for example, a read-only field at j = 2
                    // makes that cell ReadOnly without looking at the parameter, while an editable
                    // field defers to SetCellType.
                    TableCellTypes cellType = j == 0
                        ? TableCellTypes.Default
                        : isFieldReadOnly
                            ? TableCellTypes.ReadOnly
                            : SetCellType(tableElementParameter);

                    var cell = new TableCell(index: j + 1, rowIndex: rowIndex)
                    {
                        Content = content,
                        CellType = cellType,
                        TableRow = row
                    };

                    row.Cells.Add(cell);
                }

                // A cancelled inner loop returns before this line, which discards the partly built
                // row.
                table.Rows.Add(row);
            }
        }

        // Vrací CellType na základě @IsType i @StorageType parametru buňky
        private TableCellTypes SetCellType(TableElementParameter parameter)
        {
            // Flags are checked before storage type and the first match wins: read-only,
            // selectable list, yes/no, then material. For example, an editable instance parameter
            // flagged yes/no returns InstanceBool even though its storage is Integer, and an
            // editable type parameter with Double storage and no flags returns TypeDecimalNumber.
            bool isType = parameter.IsType;
            StorageType storageType = parameter.StorageType;

            if (parameter.IsReadOnly)
                return TableCellTypes.ReadOnly;

            if (parameter.IsSelectableList)
                return isType ? TableCellTypes.TypeSelectableList : TableCellTypes.InstanceSelectableList;

            if (parameter.IsYesNo)
                return isType ? TableCellTypes.TypeBool : TableCellTypes.InstanceBool;

            if (parameter.IsMaterial)
                return isType ? TableCellTypes.MaterialType : TableCellTypes.MaterialInstance;

            switch (storageType)
            {
                case StorageType.Integer:
                    return isType ? TableCellTypes.TypeIntegerNumber : TableCellTypes.InstanceIntegerNumber;
                case StorageType.Double:
                    return isType ? TableCellTypes.TypeDecimalNumber : TableCellTypes.InstanceDecimalNumber;
                case StorageType.String:
                    return isType ? TableCellTypes.TypeText : TableCellTypes.InstanceText;
                case StorageType.ElementId:
                    return isType ? TableCellTypes.ElementIdType : TableCellTypes.ElementIdInstance;
                // Storage types outside the four listed, such as None, give Default.
                default:
                    return TableCellTypes.Default;
            }
        }
    }
}
