/*
 * Numbers every cell type explicitly from 0 to 18, so int casts stay stable. Type and instance
 * variants come in paired groups for text, numbers, bool, material and element id.
 */
namespace AlnoRex.Utils.Enums
{
    public enum TableCellTypes
    {
        Default = 0,
        System = 1,
        HeaderText = 2,
        ReadOnly = 3,
        TypeText = 4,
        TypeDecimalNumber = 5,
        TypeIntegerNumber = 6,
        TypeBool = 7,
        InstanceText = 8,
        InstanceDecimalNumber = 9,
        InstanceIntegerNumber = 10,
        InstanceBool = 11,
        MaterialType = 12, 
        MaterialInstance = 13,
        ElementIdType = 14,
        ElementIdInstance = 15,
        /// <summary>
        /// SelectableList has no Type or Instance prefix, unlike 17 and 18 after it.
        /// </summary>
        SelectableList = 16,
        TypeSelectableList = 17,
        InstanceSelectableList = 18,
    }
}
