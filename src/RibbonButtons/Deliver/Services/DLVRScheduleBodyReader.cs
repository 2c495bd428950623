/*
 * Turns a Revit ViewSchedule's rendered table into plain row models by reading the text Revit
 * displays in each cell, not the definition's fields. ReadBodyRows reads the Header section, but
 * only when the definition's ShowTitle reads true, and then the Body section, both through
 * AppendSectionRows. AppendSectionRows appends to one shared list and raises a shared maxColumns
 * counter. NormalizeRowWidths then pads every row to that width and recomputes its row hash and
 * signature. Each cell and each row is hashed with SHA-256 through Hash, which the fingerprint
 * service also uses. ReadBodyCellRows is a lighter path that returns only body cell texts.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Revit-side body reader. Converts visible rendered cells into plain models only.
    /// Ignores ColumnHeaderData.
    /// </summary>
    public sealed class DLVRScheduleBodyReader
    {
        /// <summary>
        /// Reads rendered header and body rows from a ViewSchedule through its table data.
        /// Returns plain models only.
        /// </summary>
        public List<DLVRExportSnapshotRow> ReadBodyRows(ViewSchedule schedule)
        {
            // Only a null schedule throws here; the later table and cell reads are wrapped, so a
            // section that cannot be read is skipped and a cell that cannot be read becomes empty
            // text.
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));

            var rows = new List<DLVRExportSnapshotRow>();
            // Widest column count seen across all appended sections. Header and body can differ in
            // width, so padding waits until both have been read.
            int maxColumns = 0;
            bool headerVisible = false;

            try
            {
                // A missing Definition counts as a hidden title, so the header section is not
                // read.
                headerVisible = schedule.Definition?.ShowTitle ?? false;
            }
            catch
            {
                // Title visibility unknown; the header section is skipped.
            }

            if (headerVisible)
                AppendSectionRows(schedule, SectionType.Header, rows, ref maxColumns);

            AppendSectionRows(schedule, SectionType.Body, rows, ref maxColumns);
            // Runs after both sections, so a 1-column header row is padded with empty cells up to,
            // say, a 6-column body width, and every row ends with the same cell count.
            NormalizeRowWidths(rows, maxColumns);
            return rows;
        }

        /// <summary>
        /// Appends one row model per rendered row of the given section and raises maxColumns to
        /// this section's column count. If the table data cannot be read, the section adds nothing.
        /// </summary>
        private static void AppendSectionRows(
            ViewSchedule schedule,
            SectionType sectionType,
            IList<DLVRExportSnapshotRow> rows,
            ref int maxColumns)
        {
            TableSectionData sectionData;
            try
            {
                sectionData = schedule.GetTableData()?.GetSectionData(sectionType);
            }
            catch
            {
                return;
            }

            if (sectionData == null)
                return;

            // Clamping to zero keeps the loops from running on a negative count.
            int rowCount = Math.Max(0, sectionData.NumberOfRows);
            int columnCount = Math.Max(0, sectionData.NumberOfColumns);
            maxColumns = Math.Max(maxColumns, columnCount);

            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var cells = new List<string>(columnCount);
                var hashes = new List<string>(columnCount);
                for (int col = 0; col < columnCount; col++)
                {
                    string text;
                    try
                    {
                        // A null or throwing cell read becomes an empty string, so every row keeps
                        // exactly columnCount cells and each hash sits at the same index as its
                        // text.
                        text = schedule.GetCellText(sectionType, rowIndex, col) ?? string.Empty;
                    }
                    catch
                    {
                        text = string.Empty;
                    }

                    cells.Add(text);
                    hashes.Add(Hash(text));
                }

                rows.Add(new DLVRExportSnapshotRow
                {
                    RowIndex = rows.Count,
                    SourceSection = sectionType.ToString(),
                    SourceSectionRowIndex = rowIndex,
                    RowKind = DLVRExportSnapshotRowKind.Unknown,
                    SectionKind = DLVRSectionRowKind.None,
                    IsEmptyVisibleRow = IsEmpty(cells),
                    DisplaySignature = BuildDisplaySignature(cells),
                    VisibleCellTexts = cells,
                    VisibleCellHashes = hashes,
                    VisibleRowHash = Hash(string.Join("\u001F", cells)),
                    CompareConfidence = DLVRCompareConfidence.NotComparable,
                });
            }


        }

        /// <summary>
        /// True when every column with a non-blank label has a cell equal to that label after
        /// Normalize. Blank labels are skipped, and only the first min(cells, labels) positions are
        /// compared. Example: labels ["Mark","","Level"] and cells [" mark ","x","LEVEL"] give 2
        /// labeled and 2 matches, so true. All-blank labels give labeledCount 0, so false.
        /// </summary>
        private static bool IsHeaderRow(IList<string> cells, IList<string> visibleColumnLabels)
        {
            if (cells == null || visibleColumnLabels == null)
                return false;

            int compareCount = Math.Min(cells.Count, visibleColumnLabels.Count);
            int matchCount = 0;
            int labeledCount = 0;
            for (int i = 0; i < compareCount; i++)
            {
                string label = Normalize(visibleColumnLabels[i]);
                if (string.IsNullOrWhiteSpace(label))
                    continue;

                labeledCount++;
                if (string.Equals(Normalize(cells[i]), label, StringComparison.Ordinal))
                    matchCount++;
            }

            return labeledCount > 0 && matchCount == labeledCount;
        }

        /// <summary>
        /// Returns the raw body cell texts row by row, without hashes, header rows or width
        /// padding. A null schedule or unreadable table data gives an empty list instead of
        /// throwing, unlike ReadBodyRows.
        /// </summary>
        public List<IReadOnlyList<string>> ReadBodyCellRows(ViewSchedule schedule)
        {
            var rows = new List<IReadOnlyList<string>>();
            TableSectionData sectionData;
            try
            {
                sectionData = schedule?.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch
            {
                return rows;
            }

            if (sectionData == null)
                return rows;

            int rowCount = Math.Max(0, sectionData.NumberOfRows);
            int columnCount = Math.Max(0, sectionData.NumberOfColumns);
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var cells = new List<string>(columnCount);
                for (int col = 0; col < columnCount; col++)
                {
                    try
                    {
                        cells.Add(schedule.GetCellText(SectionType.Body, rowIndex, col) ?? string.Empty);
                    }
                    catch
                    {
                        cells.Add(string.Empty);
                    }
                }
                rows.Add(cells);
            }

            return rows;
        }

        private static void NormalizeRowWidths(IList<DLVRExportSnapshotRow> rows, int maxColumns)
        {
            if (rows == null || maxColumns <= 0)
                return;

            foreach (var row in rows)
            {
                while ((row.VisibleCellTexts ?? new List<string>()).Count < maxColumns)
                    row.VisibleCellTexts.Add(string.Empty);

                while ((row.VisibleCellHashes ?? new List<string>()).Count < maxColumns)
                    row.VisibleCellHashes.Add(Hash(string.Empty));

                row.VisibleRowHash = Hash(string.Join("\u001F", row.VisibleCellTexts ?? new List<string>()));
                row.DisplaySignature = BuildDisplaySignature(row.VisibleCellTexts);
            }
        }

        /// <summary>
        /// A row with no cells, or whose cells are all null, empty or whitespace, counts as an
        /// empty visible row.
        /// </summary>
        private static bool IsEmpty(IList<string> cells)
        {
            if (cells == null || cells.Count == 0)
                return true;

            foreach (var cell in cells)
            {
                if (!string.IsNullOrWhiteSpace(cell))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one label per non-hidden field in the definition's field order, using the column
        /// heading and falling back to the field name when the heading is blank. A field that
        /// cannot be fetched is skipped. A field with neither heading nor name still adds an empty
        /// label, so there is one entry per visible field. columnCount only sets the initial list
        /// capacity.
        /// </summary>
        private static List<string> GetVisibleColumnLabels(ViewSchedule schedule, int columnCount)
        {
            var labels = new List<string>(Math.Max(0, columnCount));
            var definition = schedule?.Definition;
            if (definition == null)
                return labels;

            foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
            {
                ScheduleField field = null;
                try
                {
                    field = definition.GetField(fieldId);
                }
                catch
                {
                }

                if (field == null || field.IsHidden)
                    continue;

                string label = string.Empty;
                try
                {
                    label = field.ColumnHeading ?? string.Empty;
                }
                catch
                {
                    label = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(label))
                {
                    try
                    {
                        label = field.GetName() ?? string.Empty;
                    }
                    catch
                    {
                        label = string.Empty;
                    }
                }

                labels.Add(label);
            }

            return labels;
        }

        /// <summary>
        /// Trims first, then turns CRLF and lone CR into LF, then upper-cases with the invariant
        /// culture. So " Door\r\nTag " and "DOOR\nTAG" compare equal.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty)
                .Trim()
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .ToUpperInvariant();
        }

        /// <summary>
        /// Joins the normalized cells with pipes, e.g. [" a ", "B"] gives "A|B". Unlike the row
        /// hash, the signature ignores case and edge whitespace.
        /// </summary>
        private static string BuildDisplaySignature(IList<string> cells)
        {
            if (cells == null || cells.Count == 0)
                return string.Empty;

            var parts = new List<string>(cells.Count);
            foreach (var cell in cells)
                parts.Add(Normalize(cell));
            return string.Join("|", parts);
        }

        /// <summary>
        /// Returns the lower-case hex of the SHA-256 digest of the UTF-8 bytes, always 64
        /// characters; null hashes the same as an empty string. It is internal so the fingerprint
        /// service produces the same digest format.
        /// </summary>
        internal static string Hash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new System.Text.StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
