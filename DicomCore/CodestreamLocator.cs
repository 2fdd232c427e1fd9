/*
 * Finds the half-open byte range of a JPEG 2000 codestream inside a fragment. Data that starts
 * with the SOC and SIZ markers is taken as the codestream itself, while a JP2 file is walked box
 * by box to the first codestream box. Any other layout, or a JP2 walk that finds no usable box,
 * raises a decode error.
 */
using System.Buffers.Binary;

namespace DicomCore;

internal static class CodestreamLocator
{
    private static long Be32(byte[] b, long p)
        => ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3];

    /// <summary>Locates the contiguous codestream in an encapsulated fragment (raw codestream or JP2 box file).</summary>
    internal static (int Offset, int End) CodestreamRange(byte[] b)
    {
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0x4F && b[2] == 0xFF && b[3] == 0x51)
            return (0, b.Length);
        // JP2 box file: jP signature, ftyp, then jp2c boxes
        if (b.Length >= 12 && Be32(b, 4) == 0x6A502020)
        {
            long pos = 0;
            while (pos + 8 <= b.Length)
            {
                long len = Be32(b, pos);
                long type = Be32(b, pos + 4);
                long hdr = 8;
                // Length 1 means a 64-bit length follows the type; rejecting high words of 2^16 or
                // more keeps len below 2^48, so pos + len cannot overflow.
                if (len == 1)
                {
                    if (pos + 16 > b.Length) break;
                    long hi = Be32(b, pos + 8);
                    long lo = Be32(b, pos + 12);
                    if (hi >= (1L << 16)) break;
                    len = (hi << 32) | lo;
                    hdr = 16;
                }
                else if (len == 0)
                {
                    // Length 0 means the box runs to the end of the data.
                    len = b.Length - pos;
                }
                if (len < hdr) break;
                if (type == 0x6A703263) // jp2c
                {
                    long cs = pos + hdr;
                    long end = Math.Min(b.Length, pos + len);
                    if (cs + 4 > end || b[cs] != 0xFF || b[cs + 1] != 0x4F) break;
                    return ((int)cs, (int)end);
                }
                pos += len;
            }
            throw Jpeg2000Math.Error("JP2 file without a valid codestream box");
        }
        throw Jpeg2000Math.Error("unrecognized JPEG 2000 data");
    }
}
