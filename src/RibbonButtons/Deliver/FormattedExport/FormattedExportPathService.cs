/*
 * Chooses and builds export file paths. It resolves a default folder through a fallback chain,
 * shows save and folder dialogs that remember the chosen folder in FlowSettings, names debug
 * workbooks inside a fixed temp folder, finds collision-free names, and sanitizes file names.
 * Dialog and temp-path calls have side effects: they create folders and update settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.Utils;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    internal static class FormattedExportPathService
    {
        /// <summary>
        /// Tries three places in order: the saved directory, used only if it still exists, then the
        /// desktop, then the process's current directory.
        /// </summary>
        public static string GetDefaultExportDirectory()
        {
            var savedDirectory = FlowSettings.Instance?.DefaultSaveDirectory ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(savedDirectory) && Directory.Exists(savedDirectory))
                return savedDirectory;

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (!string.IsNullOrWhiteSpace(desktop))
                return desktop;

            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Both name parts pass through SanitizeFileName, so a label such as "A/B" becomes "A_B"
        /// and a blank label becomes "Schedule". The UTC timestamp down to milliseconds keeps
        /// repeated calls from colliding.
        /// </summary>
        public static string BuildDebugWorkbookPath(string mainWorkbookPath, string label)
        {
            var tempDirectory = GetDebugWorkbookTempDirectory();
            var mainFileName = SanitizeFileName(Path.GetFileNameWithoutExtension(mainWorkbookPath));
            var safeLabel = SanitizeFileName(label);
            if (string.IsNullOrWhiteSpace(safeLabel))
                safeLabel = "debug";

            return Path.Combine(tempDirectory, $"{mainFileName}_{safeLabel}_debug_{DateTime.UtcNow:yyyyMMdd_HHmmssfff}.tmp.xlsx");
        }

        /// <summary>
        /// Returns the technical AlnoRex temp directory for DLVR debug workbooks.
        /// Debug workbooks must not be generated next to the formatted export target
        /// because briefly-open/cloud-sync-related folders may slow down or block the
        /// final Excel auto-open step.
        /// </summary>
        public static string GetDebugWorkbookTempDirectory()
        {
            var directory = Path.Combine(
                Path.GetTempPath(),
                "AlnoRex",
                "Deliver",
                "FormattedExportDebug");

            // CreateDirectory does nothing if the folder exists. Calling it on every use recreates
            // the folder if the temp area was cleaned.
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Returns null on cancel. On OK, the chosen folder becomes the new default directory
        /// before the path is returned. WPF's ShowDialog returns a nullable bool, hence the
        /// comparison with true.
        /// </summary>
        public static string AskForOutputPath(string scheduleName, FlowLocalization localization)
        {
            var safeBaseName = SanitizeFileName(scheduleName);

            var dialog = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = safeBaseName + ".xlsx",
                Title = localization?.T("feature.formatted_export.save_title", "Save formatted schedule export"),
                InitialDirectory = GetDefaultExportDirectory()
            };

            var result = dialog.ShowDialog();
            if (result == true)
            {
                var folder = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(folder))
                    FlowSettings.Instance.DefaultSaveDirectory = folder;
                return dialog.FileName;
            }

            return null;
        }

        /// <summary>
        /// Returns the selected folder from FileName, or null on cancel, and saves the folder as
        /// the default. The using statement disposes the dialog on every path.
        /// </summary>
        public static string AskForOutputFolder(FlowLocalization localization)
        {
            using var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = localization?.T("feature.formatted_export.folder_title", "Select folder for export files"),
                InitialDirectory = GetDefaultExportDirectory()
            };

            var result = dialog.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                if (!string.IsNullOrWhiteSpace(dialog.FileName))
                    FlowSettings.Instance.DefaultSaveDirectory = dialog.FileName;
                return dialog.FileName;
            }

            return null;
        }

        /// <summary>
        /// The lookups lowercase each candidate, so usedPaths must hold lowercased paths. The
        /// method does not add the returned path to the set; the caller has to do that. If
        /// "Doors.xlsx" is taken, it tries "Doors_2.xlsx", "Doors_3.xlsx" and so on up to "_9998".
        /// If all are taken, the original path comes back unchanged.
        /// </summary>
        public static string EnsureUniqueFilePath(string filePath, HashSet<string> usedPaths)
        {
            if (!usedPaths.Contains(filePath.ToLowerInvariant()) && !File.Exists(filePath))
                return filePath;

            var directory = Path.GetDirectoryName(filePath);
            var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);

            for (int i = 2; i < 9999; i++)
            {
                var candidate = Path.Combine(directory, $"{nameWithoutExt}_{i}{extension}");
                if (!usedPaths.Contains(candidate.ToLowerInvariant()) && !File.Exists(candidate))
                    return candidate;
            }

            return filePath;
        }

        /// <summary>
        /// Trims the value and replaces every invalid file-name character with '_'. For example, "
        /// A:B " becomes "A_B". Blank input gives "Schedule".
        /// </summary>
        public static string SanitizeFileName(string value)
        {
            var result = string.IsNullOrWhiteSpace(value) ? "Schedule" : value.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
                result = result.Replace(ch, '_');

            return string.IsNullOrWhiteSpace(result) ? "Schedule" : result;
        }
    }
}
