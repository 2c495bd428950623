/*
 * Border styles for formatted delivery export, from None (0) to Dashed (4).
 */
namespace AlnoRex.RibbonButtons.Deliver.Services
{
#pragma warning disable RVTX002
    public enum DeliverFormattedBorderStyle
    {
        None = 0,
        ThinSolid = 1,
        MediumSolid = 2,
        ThickSolid = 3,
        Dashed = 4
    }
#pragma warning restore RVTX002
}
