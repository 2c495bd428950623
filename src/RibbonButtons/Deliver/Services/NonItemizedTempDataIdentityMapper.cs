/*
 * Holds the data shapes for mapping non-itemized schedule rows to identities: each temporary data
 * row's cell texts, key parts, key and id, plus sort/group field descriptors tied to temporary
 * columns. All of these are gathered with debug lines in one result.
 */
using System.Collections.Generic;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class NonItemizedTempDataRow
{
    /// <summary>
    /// The default of -1 marks a row not yet tied to a temporary data row.
    /// </summary>
    public int TempDataRowIndex { get; set; } = -1;

    public List<string> TempCellTexts { get; set; } = new List<string>();

    public List<string> KeyParts { get; set; } = new List<string>();

    public string RowKey { get; set; } = string.Empty;

    public string RowId { get; set; } = string.Empty;
}

public sealed class NonItemizedSortGroupFieldDescriptor
{
    public int SortIndex { get; set; }

    public string FieldId { get; set; } = string.Empty;

    public string FieldName { get; set; } = string.Empty;

    public int TempColumnIndex { get; set; } = -1;

    public bool IsHiddenOriginal { get; set; }

    /// <summary>
    /// A field counts as mapped once its column index is 0 or more; the default of -1 leaves it
    /// unmapped.
    /// </summary>
    public bool IsMapped => TempColumnIndex >= 0;
}

public sealed class NonItemizedTempDataIdentityResult
{
    public List<NonItemizedTempDataRow> TempRows { get; set; } = new List<NonItemizedTempDataRow>();

    public List<NonItemizedSortGroupFieldDescriptor> SortGroupFields { get; set; } = new List<NonItemizedSortGroupFieldDescriptor>();

    public List<string> DebugLines { get; set; } = new List<string>();
}
