/*
 * Outcomes of matching a field value between a schedule row and an element; they are unnumbered,
 * so they take 0 to 8 in the order written.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
// revit-api-ignore: namespace match
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
#pragma warning disable RVTX002
    internal enum DLVRFieldValueMatchKind
    {
        ExactText,
        ExactNormalizedText,
        NumericUnitAware,
        EmptyBoth,
        EmptyMismatch,
        TextMismatch,
        NumericMismatch,
        MissingFieldOnElement,
        MissingFieldOnRow
    }
#pragma warning restore RVTX002
}
