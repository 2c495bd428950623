// Stand-in of Microsoft.WindowsAPICodePack.Dialogs (folder picker) for building AlnoRex where that
// package is not served: the members AlnoRex calls, over WPF's OpenFolderDialog.
using System;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public sealed class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }

        public string? Title { get; set; }

        public string? InitialDirectory { get; set; }

        public string? FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var dialog = new OpenFolderDialog
            {
                Title = Title ?? string.Empty,
                InitialDirectory = InitialDirectory ?? string.Empty
            };

            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;

            FileName = dialog.FolderName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }
}
