/*
 * Data types for pairing rows of an itemized temporary schedule with elements.
 * ItemizedPairingOptions is the input, and ItemizedPairingResult returns one ItemizedRowIdentity
 * per row with stats and debug lines. Each row identity records its row indices, the element
 * chosen, how and why it was chosen, a score, and counts of exact, tolerance-based, mismatched and
 * missing field comparisons.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlnoRex.RibbonButtons.Deliver.Services;
#region Data / Comparable Models

internal sealed class ItemizedPairingOptions
{
    public bool AllowFlowOrderFallback { get; set; }
    public bool DebugMode { get; set; }
    public IReadOnlyList <string> TempScheduleDebugLines { get; set; }
        = System.Array.Empty <string>();
    /// <summary>
    /// Unlike the other list properties, this one has no default and stays null unless the caller
    /// sets it.
    /// </summary>
    public IReadOnlyList <TempRowComparableSignature> TempUnorderedRows { get; set; }
}
internal sealed class ItemizedPairingResult
{
    public List <ItemizedRowIdentity> Rows { get; set; }
        = new List <ItemizedRowIdentity>();
    public AlnoRex.RibbonButtons.Deliver.Models.DLVRIdentityResolutionStats Stats { get; set; }
        = new AlnoRex.RibbonButtons.Deliver.Models.DLVRIdentityResolutionStats();
    public List <string> DebugLines { get; set; }
        = new List <string>();
}
internal sealed class ItemizedRowIdentity
{
    /// <summary>
    /// -1 in either index means no row position was assigned.
    /// </summary>
    public int TempRowIndex { get; set; } = -1;
    public int VisibleRowIndex { get; set; } = -1;
    public ElementId ElementId { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public string FamilyAndType { get; set; } = string.Empty;
    public string IdentityMethod { get; set; } = string.Empty;
    public string IdentityReason { get; set; } = string.Empty;
    public double MatchScore { get; set; }
    public int ExactMatchCount { get; set; }
    public int NumericToleranceMatchCount { get; set; }
    public int MismatchCount { get; set; }
    public int MissingFieldCount { get; set; }
    /// <summary>
    /// Defaults to an empty array, so callers can loop over it without a null check.
    /// </summary>
    public IReadOnlyList <string> FieldDiagnostics { get; set; }
        = System.Array.Empty <string>();
}
#endregion
