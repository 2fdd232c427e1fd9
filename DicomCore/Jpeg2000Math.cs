/*
 * Integer helpers for codestream geometry and error construction, including the pass limit of one
 * code-block segment.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DicomCore;

internal static class Jpeg2000Math
{
    internal static DicomException Error(string message) =>
        DicomException.DecodeFailed("JPEG 2000: " + message);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long CeilDiv(long a, long b) => a < 0 ? -(-a / b) : (a + b - 1) / b;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long FloorDiv(long a, long b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int FloorLog2(long v) => v > 1 ? 63 - BitOperations.LeadingZeroCount((ulong)v) : 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int MaxPasses(int segment, int style)
    {
        if ((style & 0x04) != 0) // termination on each coding pass
            return 1;
        if ((style & 0x01) != 0) // selective arithmetic bypass active on this segment
            return segment == 0 ? 10 : (segment & 1) == 1 ? 2 : 1;
        return 1 << 20; // one segment carries all passes
    }
}
