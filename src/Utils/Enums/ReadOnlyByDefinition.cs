/*
 * Pins two members to fixed negative integers, so casts yield those numbers.
 */
namespace AlnoRex.Utils.Enums
{
    public enum ReadOnlyByDefinition
    {
        Family = -1002051,
        FamilyAndType = -1002052
    }
}
