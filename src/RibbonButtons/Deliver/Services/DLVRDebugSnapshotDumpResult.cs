using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// What a debug dump wrote: the folder, every file written and the errors met on the way.
    /// </summary>
    public sealed class DLVRDebugSnapshotDumpResult
    {
        public string FolderPath { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> FilesWritten { get; set; } = new List<string>();
    }
}
