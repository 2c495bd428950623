/*
 * Compresses and decompresses byte arrays with Brotli, reporting "brotli" as its name. A null
 * input is treated as an empty array in both directions.
 */
using System.IO;
using System.IO.Compression;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal sealed class DLVRSnapshotCompressor : ISnapshotCompressor
    {
        public string Name => "brotli";

        public byte[] Compress(byte[] raw)
        {
            if (raw == null) raw = System.Array.Empty<byte>();
            using (var outStream = new MemoryStream())
            {
                // The BrotliStream must be disposed before ToArray so its final block is flushed.
                // leaveOpen keeps the MemoryStream readable after that disposal.
                using (var brotli = new BrotliStream(outStream, CompressionLevel.SmallestSize, leaveOpen: true))
                {
                    brotli.Write(raw, 0, raw.Length);
                }
                return outStream.ToArray();
            }
        }

        public byte[] Decompress(byte[] compressed)
        {
            if (compressed == null) compressed = System.Array.Empty<byte>();
            using (var inStream = new MemoryStream(compressed))
            using (var brotli = new BrotliStream(inStream, CompressionMode.Decompress))
            using (var outStream = new MemoryStream())
            {
                brotli.CopyTo(outStream);
                return outStream.ToArray();
            }
        }
    }
}
