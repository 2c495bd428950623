/*
 * Enums for export snapshots: page orientation, itemized or not, and the kinds of snapshot and
 * section rows.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Models
{
    public enum DLVROrientation
    {
        Portrait = 0,
        Landscape = 1
    }

    public enum DLVRSnapshotMode
    {
        Itemized = 0,
        NotItemized = 1
    }

    public enum DLVRExportSnapshotRowKind
    {
        Data = 0,
        GroupHeader = 1,
        GroupFooter = 2,
        BlankRow = 3,
        TableHeader = 4,
        Unknown = 5,
        /// <summary>
        /// Numbered after Unknown (5), so numeric order differs from table order.
        /// </summary>
        TableTitle = 6,
        TableFooter = 7
    }

    public enum DLVRSectionRowKind
    {
        None = 0,
        Header = 1,
        Footer = 2,
        Blank = 3,
        NonData = 4
    }
}
