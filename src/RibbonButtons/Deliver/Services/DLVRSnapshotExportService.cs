/*
 * Renders a saved schedule snapshot as an Excel workbook and writes it to disk. The output is
 * either a bare workbook or a zip holding the workbook and a JSON copy of the snapshot with its
 * list metadata. BuildTable checks the snapshot rows, orders them and turns them into a
 * FormattedScheduleTable. Export feeds that table, with styles and options from the style
 * settings, into the exporter in memory. It then writes a temporary file beside the target and
 * swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services;

internal sealed class DLVRSnapshotExportService
{
    /// <summary>
    /// Rows are sorted by RowIndex, not by list order. The table width is the longest row's cell
    /// count, so rows with 3, 5 and 4 cells give 5 columns. InvalidDataException is thrown for a
    /// null snapshot, a null or empty row list, any null row, or rows that all hold zero cells.
    /// </summary>
    internal static FormattedScheduleTable BuildTable(DLVRExportSnapshot snapshot)
    {
        if (snapshot?.Rows == null
            || snapshot.Rows.Count == 0
            || snapshot.Rows.Any(row => row == null))
        {
            throw new InvalidDataException("Snapshot neobsahuje platné řádky výkazu.");
        }

        var rows = snapshot.Rows
            .OrderBy(row => row.RowIndex)
            .Select(row => new FormattedScheduleRow(
                row.VisibleCellTexts,
                FormattedExportController.MapRowKind(row.RowKind))
            {
                SourceSection = row.SourceSection,
                SourceSectionRowIndex = row.SourceSectionRowIndex,
                ClassificationReason = row.RowClassificationReason
            })
            .ToList();
        var maximumCellCount = rows.Max(row => row.Cells.Count);
        if (maximumCellCount == 0)
        {
            throw new InvalidDataException("Snapshot neobsahuje uložené hodnoty buněk.");
        }

        return new FormattedScheduleTable(snapshot.ScheduleName, maximumCellCount, rows);
    }

    public void Export(
        DLVRExportSnapshot snapshot,
        DLVRSnapshotListItem metadata,
        DeliverFormattedExportStyleSettings settings,
        string path,
        bool archive)
    {
        var table = BuildTable(snapshot);
        var options = settings.ToRuntimeOptions();
        // Paper format and orientation are overwritten with the values stored in the snapshot,
        // whatever the style settings produced.
        options.RequestedPaperFormatId = snapshot.PrintFormat;
        options.RequestedOrientation = snapshot.Orientation;
        options.AutoFitColumns = true;
        options.ExportEmptyRows = true;

        // Writing goes to a unique sibling file first, so a failed export leaves an existing
        // target as it was. FileMode.CreateNew below fails rather than overwriting if that name
        // already exists.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (FormattedExportFileHelper.IsFileLocked(path))
            {
                throw new IOException("Cílový soubor je otevřený nebo není dostupný pro zápis.");
            }

            using (var workbookStream = new MemoryStream())
            {
                new FormattedScheduleExcelExporter().WriteSnapshotWorkbook(
                    workbookStream,
                    table,
                    settings.ToRuntimeStyles(),
                    options);
                workbookStream.Position = 0L;

                using (var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write))
                {
                    if (archive)
                    {
                        // leaveOpen is true, so disposing the archive writes its central directory
                        // into output without closing it. The outer using then closes output.
                        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
                        // In Create mode only one entry can be written at a time, so this entry
                        // stream must be disposed before the metadata entry is created.
                        using (var workbookEntry = zip.CreateEntry("vykaz.xlsx").Open())
                        {
                            workbookStream.CopyTo(workbookEntry);
                        }

                        using var metadataEntry = zip.CreateEntry("snapshot.json").Open();
                        using var writer = new StreamWriter(metadataEntry, new UTF8Encoding(false));
                        writer.Write(JsonSerializer.Serialize(
                            new { metadata, snapshot },
                            new JsonSerializerOptions { WriteIndented = true }));
                    }
                    else
                    {
                        workbookStream.CopyTo(output);
                    }
                }
            }

            // File.Replace needs an existing destination, so a target that does not exist yet is
            // created with File.Move instead.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
                return;
            }

            File.Move(temporaryPath, path);
        }
        finally
        {
            // After a successful replace or move the temporary file is gone, so this cleanup only
            // matters when an earlier step threw.
            FormattedExportFileHelper.TryDeleteFile(temporaryPath, out _);
        }
    }
}
