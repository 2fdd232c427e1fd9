using System.IO.Compression;

namespace DicomCore;

/// <summary>Inflates raw DEFLATE data (RFC 1951, no zlib header), as used by the Deflated Explicit VR Little Endian transfer syntax.</summary>
internal static class RawInflate
{
    /// <summary>The inflated bytes, or null when the data does not inflate.</summary>
    internal static byte[]? Inflate(ReadOnlySpan<byte> data)
    {
        try
        {
            using var input = new MemoryStream(data.ToArray());
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
