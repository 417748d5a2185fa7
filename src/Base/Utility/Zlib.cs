/*
 * Compresses and decompresses byte blocks in the zlib format, working entirely in memory.
 */
using System.IO.Compression;

namespace Shared.Base.Utility;

public static class Zlib
{
    public static byte[] Pack(ReadOnlySpan<byte> data)
    {
        using var packed = new MemoryStream();
        // The inner block closes the zlib stream before ToArray, which writes its final block and
        // checksum into packed.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            zlib.Write(data);
        return packed.ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException when the data is not zlib.
    /// </summary>
    public static byte[] Unpack(byte[] data, int offset, int length)
    {
        using var zlib = new ZLibStream(new MemoryStream(data, offset, length), CompressionMode.Decompress);
        using var unpacked = new MemoryStream();
        zlib.CopyTo(unpacked);
        return unpacked.ToArray();
    }
}
