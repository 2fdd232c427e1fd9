/*
 * Rebuilds tile samples in place from their wavelet subbands, one resolution level at a time.
 * InverseDWT53 and InverseDWT97 share one scheme. For each level after the first, they gather
 * every row and then every column from its low and high halves into a line buffer with four spare
 * samples on each side. They run Lift53 or Lift97 on the line and write the result back. Mirror
 * supplies the symmetric extension that the lifting steps read beyond both ends of a line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DicomCore;

// Reversible 5/3 and irreversible 9/7 synthesis filter banks (T.800 Annex F.3.8), 1-D buffers of margin 4.
internal static class Wavelet
{
    /// <summary>
    /// Reflects i into 0..n-1 about both ends without repeating the end samples, with period 2(n -
    /// 1). For n = 4, -1 maps to 1 and 4 maps to 2. n must be at least 2, which is why the lifting
    /// functions handle n = 1 before calling it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Mirror(int i, int n)
    {
        var c = 2 * (n - 1);
        var m = i % c;
        if (m < 0)
        {
            m += c;
        }
        return m < n ? m : c - m;
    }

    // Reversible lifting shifts towards negative infinity.
    private static unsafe void Lift53(int* x, int n, int parity)
    {
        if (n == 1)  // Single-sample tiles only halve
        {
            if (parity == 1)
            {
                *x /= 2;
            }
            return;
        }
        // Two extension samples per side cover the two lifting steps, each of which reads one
        // neighbour on either side.
        for (var j = 1; j <= 2; j++)
        {
            x[-j] = x[Mirror(-j, n)];
            x[n - 1 + j] = x[Mirror(n - 1 + j, n)];
        }
        // This step also updates positions -1 and n, so the next step sees updated neighbours at
        // both ends. >> on a negative sum rounds down: (-3 + 2) >> 2 is -1.
        for (var i = parity == 0 ? 0 : -1; i <= n; i += 2)
        {
            x[i] -= x[i - 1] + x[i + 1] + 2 >> 2;
        }
        // With parity 0 the even positions hold low-band samples, so the odd ones are updated
        // here, and parity 1 swaps the roles.
        for (var i = parity == 0 ? 1 : 0; i < n; i += 2)
        {
            x[i] += x[i - 1] + x[i + 1] >> 1;
        }
    }

    // Irreversible lifting constants (T.800 Table F.4).
    private static unsafe void Lift97(float* x, int n, int parity)
    {
        if (n == 1)
        {
            if (parity == 1)
            {
                *x *= 0.5f;
            }
            return;
        }
        // Four lifting steps each reach one sample further out, so four extension samples per side
        // are filled.
        for (var j = 1; j <= 4; j++)
        {
            x[-j] = x[Mirror(-j, n)];
            x[n - 1 + j] = x[Mirror(n - 1 + j, n)];
        }
        int e = parity, o = 1 - parity;
        const float K = 1.230174104914f;
        const float C = 0.8128662f, Delta = 0.44350687f, Gamma = 0.8829111f, Beta = -0.052980117f, Alpha = -1.586134342059924f;
        // Positions congruent to parity modulo 2 hold low-band samples and are scaled by K. The
        // other positions are scaled by C.
        for (var i = -4 + e; i <= n + 3; i += 2)
        {
            x[i] *= K;
        }
        for (var i = -4 + o; i <= n + 3; i += 2)
        {
            x[i] *= C;
        }
        // Each later step covers one sample fewer at each end, so every step reads neighbours the
        // previous step already updated, and the last step spans exactly 0..n-1.
        for (var i = parity == 0 ? -2 : -3; i <= n + 2; i += 2)
        {
            x[i] -= Delta * (x[i - 1] + x[i + 1]);
        }
        for (var i = parity == 0 ? -1 : -2; i <= n + 1; i += 2)
        {
            x[i] -= Gamma * (x[i - 1] + x[i + 1]);
        }
        for (var i = parity == 0 ? 0 : -1; i <= n; i += 2)
        {
            x[i] -= Beta * (x[i - 1] + x[i + 1]);
        }
        for (var i = parity == 0 ? 1 : 0; i < n; i += 2)
        {
            x[i] -= Alpha * (x[i - 1] + x[i + 1]);
        }
    }

    /// <summary>
    /// resolutions[0] is the lowest level and is left as it is. Each later level is rebuilt in the
    /// top-left of buf from the rebuilt level below and its high bands, so the list order matters
    /// and stride must cover the widest level.
    /// </summary>
    internal static unsafe void InverseDWT53(int* buf, int stride, List<Resolution> resolutions)
    {
        if (resolutions.Count <= 1)
        {
            return;
        }
        var full = resolutions[^1];
        // One line buffer with four margin samples at each end serves both rows and columns, so it
        // is sized by the larger side of the full resolution.
        var maxSize = (int)Math.Max(Math.Max(full.TileResX1 - full.TileResX0, full.TileResY1 - full.TileResY0), 1);
        var line = new int[maxSize + 8];
        fixed (int* ln = line)
        {
            var x = ln + 4;
            for (var i = 1; i < resolutions.Count; i++)
            {
                var c = resolutions[i];
                var w = (int)(c.TileResX1 - c.TileResX0);
                var h = (int)(c.TileResY1 - c.TileResY0);
                if (w <= 0 || h <= 0)
                {
                    continue;
                }

                // The parity of the level's origin decides whether the first sample of a line is
                // low-band or high-band.
                var px = (int)(c.TileResX0 & 1);
                var py = (int)(c.TileResY0 & 1);
                // Example: w = 5 gives lw = 3 for an even origin and 2 for an odd one.
                var lw = px == 0 ? w + 1 >> 1 : w >> 1;  // Low-band source start
                var lh = py == 0 ? h + 1 >> 1 : h >> 1;
                for (var j = 0; j < h; j++)
                {
                    var r = buf + (long)j * stride;
                    for (var k = 0; k < w; k++)
                    {
                        x[k] = (k + px & 1) == 0 ? r[k >> 1] : r[lw + (k >> 1)];  // Interleave
                    }
                    Lift53(x, w, px);
                    // All rows are finished before any column, so the column pass works on
                    // horizontally rebuilt data.
                    Buffer.MemoryCopy(x, r, w * 4L, w * 4L);
                }
                for (var j = 0; j < w; j++)
                {
                    var col = buf + j;
                    for (var k = 0; k < h; k++)
                    {
                        x[k] = (k + py & 1) == 0 ? col[(long)(k >> 1) * stride] : col[(long)(lh + (k >> 1)) * stride];
                    }
                    Lift53(x, h, py);
                    for (var k = 0; k < h; k++)
                    {
                        col[(long)k * stride] = x[k];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Follows the same scheme as InverseDWT53 on float samples, using Lift97.
    /// </summary>
    internal static unsafe void InverseDWT97(float* buf, int stride, List<Resolution> resolutions)
    {
        if (resolutions.Count <= 1)
        {
            return;
        }
        var full = resolutions[^1];
        var maxSize = (int)Math.Max(Math.Max(full.TileResX1 - full.TileResX0, full.TileResY1 - full.TileResY0), 1);
        var line = new float[maxSize + 8];
        fixed (float* ln = line)
        {
            var x = ln + 4;
            for (var i = 1; i < resolutions.Count; i++)
            {
                var c = resolutions[i];
                var w = (int)(c.TileResX1 - c.TileResX0);
                var h = (int)(c.TileResY1 - c.TileResY0);
                if (w <= 0 || h <= 0)
                {
                    continue;
                }

                var px = (int)(c.TileResX0 & 1);
                var py = (int)(c.TileResY0 & 1);
                var lw = px == 0 ? w + 1 >> 1 : w >> 1;
                var lh = py == 0 ? h + 1 >> 1 : h >> 1;
                for (var j = 0; j < h; j++)
                {
                    var r = buf + (long)j * stride;
                    for (var k = 0; k < w; k++)
                    {
                        x[k] = (k + px & 1) == 0 ? r[k >> 1] : r[lw + (k >> 1)];
                    }
                    Lift97(x, w, px);
                    // Copies w * 4 bytes, the size of w floats.
                    Buffer.MemoryCopy(x, r, w * 4L, w * 4L);
                }
                for (var j = 0; j < w; j++)
                {
                    var col = buf + j;
                    for (var k = 0; k < h; k++)
                    {
                        x[k] = (k + py & 1) == 0 ? col[(long)(k >> 1) * stride] : col[(long)(lh + (k >> 1)) * stride];
                    }
                    Lift97(x, h, py);
                    for (var k = 0; k < h; k++)
                    {
                        col[(long)k * stride] = x[k];
                    }
                }
            }
        }
    }
}
