/*
 * Two kinds of snapshot identity: element id (0) or non-itemized row id (1).
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal enum SnapshotIdentityKind
    {
        ElementId = 0,
        NonItemizedRowId = 1
    }
}
