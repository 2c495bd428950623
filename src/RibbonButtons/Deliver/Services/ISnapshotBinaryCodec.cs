/*
 * Contract for turning a snapshot into bytes and back.
 */
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public interface ISnapshotBinaryCodec
    {
        byte[] Encode(DLVRExportSnapshot payload);
        DLVRExportSnapshot Decode(byte[] bytes);
    }
}
