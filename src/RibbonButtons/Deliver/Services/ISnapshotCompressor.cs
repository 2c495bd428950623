/*
 * Named byte-array compressor contract for snapshot data, with matching decompression.
 */
namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public interface ISnapshotCompressor
    {
        string Name { get; }
        byte[] Compress(byte[] raw);
        byte[] Decompress(byte[] compressed);
    }
}
