using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DicomCore;

// Reads the sample format of component 0 from the SIZ marker of the main header.
internal static class J2K
{
    /// <summary>Ssiz byte of component 0, or null if there is no SIZ.</summary>
    private static byte? Ssiz(ReadOnlySpan<byte> data)
    {
        // Only the first 4096 bytes are scanned, which is enough because SIZ directly follows SOC
        // in the main header.
        int limit = Math.Min(data.Length, 4096);
        ReadOnlySpan<byte> head = data[..limit];
        for (int i = 0; i + 1 < head.Length; i++)
        {
            // 0xFF51 is the SIZ marker; the first match is taken, even one that occurs by chance
            // inside other data.
            if (head[i] != 0xFF || head[i + 1] != 0x51)
                continue;
            // Lsiz, Rsiz, eight 32-bit size/offset words and Csiz precede Ssiz
            int p = i + 2 + (2 + 2 + 32 + 2);
            // A SIZ that is cut off before Ssiz counts as having no SIZ.
            if (p >= head.Length)
                return null;
            return head[p];
        }
        return null;
    }

    /// <summary>True/false from Ssiz; null if there is no SIZ.</summary>
    internal static bool? IsSigned(ReadOnlySpan<byte> data)
        => Ssiz(data) is { } ss ? (ss & 0x80) != 0 : null;

    /// <summary>
    /// Ssiz stores the bit depth minus one in its low seven bits, so 0x0F gives 16 and 0x07 gives
    /// 8.
    /// </summary>
    internal static int? Precision(ReadOnlySpan<byte> data)
        => Ssiz(data) is { } ss ? (ss & 0x7F) + 1 : null;
}
