/*
 * Pins three names to fixed negative integers, so a cast yields those exact numbers.
 */
namespace AlnoRex.Utils.Enums
{
    public enum AsStringParameters
    {
        Category = -1140362,
        Workset = -1002053,
        Function = -1001006
    }
}
