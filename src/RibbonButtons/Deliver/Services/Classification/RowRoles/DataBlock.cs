/*
 * Holds the first and last data-row indices of one block.
 */
namespace AlnoRex.RibbonButtons.Deliver.Services.Classification.RowRoles
{
    internal sealed class DataBlock
    {
        public int FirstDataRowIndex { get; set; }
        public int LastDataRowIndex { get; set; }
    }
}
