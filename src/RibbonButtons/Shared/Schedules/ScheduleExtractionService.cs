/*
 * Single entry point for schedule extraction. It runs the Flow-based field and element extraction
 * and can optionally add the family-and-type field. When asked, it also reads the raw body text of
 * a stripped temporary copy through ScheduleDataOnlyExtractionService, passing ReadBodyRowsRaw as
 * the reader. Both outputs go into one result whose warnings list is always empty.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Shared.Schedules
{
    /// <summary>
    /// One-point schedule extraction bridge.
    /// </summary>
    internal sealed class ScheduleExtractionService : IScheduleExtractionService
    {
        public ScheduleExtractionResult Extract(Document document, ViewSchedule schedule, ScheduleExtractionOptions options)
        {
            if (schedule == null) throw new ArgumentNullException(nameof(schedule));
            // A null options object means defaults: hidden fields included, no family-and-type
            // augmentation and no data-only rows.
            options ??= new ScheduleExtractionOptions();

            // Reuse the Flow parser as canonical element extraction path.
            ScheduleElementFieldExtractionResult resolvedFromDefinition =
                ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule, options);

            // Augment Flow output with FAMILY_AND_TYPE when requested.
            if (options.IncludeFamilyAndType)
            {
                resolvedFromDefinition = ScheduleElementFieldExtractionService.EnsureFamilyAndTypeAugmented(resolvedFromDefinition);
            }

            var dataOnlyRows = new List<IReadOnlyList<string>>();

            // The temporary-copy path runs only when requested, and ForSnapshotIdentity only
            // changes the transaction label here.
            if (options.BuildDataOnlyRows)
            {
                dataOnlyRows = ScheduleDataOnlyExtractionService.BuildDataOnlyRows(
                    schedule,
                    ReadBodyRowsRaw,
                    options.ForSnapshotIdentity
                        ? "Shared extraction temporary schedule (snapshot)"
                        : "Shared extraction temporary schedule");
            }

            return new ScheduleExtractionResult
            {
                Fields = resolvedFromDefinition.Fields,
                ElementRows = resolvedFromDefinition.Rows,
                DataOnlyRows = dataOnlyRows,
                Warnings = Array.Empty<string>()
            };
        }

        /// <summary>
        /// Reads the body section cell by cell over its inclusive row and column bounds, so a body
        /// spanning rows 0..2 and columns 0..3 gives 3 lists of 4 strings. A missing schedule or
        /// body yields an empty list. An unreadable or null cell becomes an empty string, so every
        /// row keeps the same width.
        /// </summary>
        private static List<IReadOnlyList<string>> ReadBodyRowsRaw(ViewSchedule schedule)
        {
            var rows = new List<IReadOnlyList<string>>();
            if (schedule == null) return rows;

            TableSectionData body = null;
            try { body = schedule.GetTableData()?.GetSectionData(SectionType.Body); }
            catch { body = null; }
            if (body == null) return rows;

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;
            int firstCol = body.FirstColumnNumber;
            int lastCol = body.LastColumnNumber;

            for (int r = firstRow; r <= lastRow; r++)
            {
                var cells = new List<string>();
                for (int c = firstCol; c <= lastCol; c++)
                {
                    string value;
                    try { value = schedule.GetCellText(SectionType.Body, r, c) ?? string.Empty; }
                    catch { value = string.Empty; }
                    cells.Add(value);
                }
                rows.Add(cells);
            }

            return rows;
        }
    }
}
