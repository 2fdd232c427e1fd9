/*
 * Decodes the coefficient bits of one JPEG 2000 code-block from its compressed segments.
 * BlockDecoder owns pinned buffers for magnitudes, signs, neighbour states and visit flags, clears
 * them for each block, and hands raw pointers to a CodeBlockState that runs the coding passes.
 * Decode walks the segments and their passes in the cycle cleanup, significance, refinement, and
 * lowers the bit-plane after each cleanup. All passes of a segment share the same MQ or raw bit
 * reader. Magnitudes and Signs stay readable through the decoder's pointers after Decode returns,
 * until the next call overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DicomCore;

// Context indices: 0-8 significance, 9-13 sign, 14-16 refinement, 17-18 run/uniform.

// Per-code-block working state for the coding passes.
internal struct CodeBlockState
{
    /// <summary>
    /// All buffers share one layout of Height + 2 rows of Stride = Width + 2 entries. Coefficient
    /// (x, y) sits at (y + 1) * Stride + x + 1, so every offset of ±1 and ±Stride lands inside the
    /// zeroed margin.
    /// </summary>
    public unsafe int* Magnitudes;
    /// <summary>
    /// Bit 7 marks a significant coefficient. The low seven bits add up neighbour counts: +1 per
    /// significant horizontal, +4 per vertical and +16 per diagonal neighbour, at most 74 in all.
    /// The whole byte indexes the zero-coding table.
    /// </summary>
    public unsafe byte* NeighborStates;
    /// <summary>
    /// Bit 0 marks a coefficient visited by the significance pass in the current plane and is
    /// cleared by the cleanup pass. Bit 1 marks a coefficient refined at least once and stays set
    /// for the rest of the block.
    /// </summary>
    public unsafe byte* VisitFlags;
    public unsafe byte* Signs;
    /// <summary>
    /// Points at the 19 adaptive context states, which the MQ decoder updates in place.
    /// </summary>
    public unsafe byte* Ctx;
    public unsafe byte* ZeroCodingContexts;
    public unsafe byte* SignTable;
    public int Width;
    public int Height;
    public int Stride;
    /// <summary>
    /// When set, a coefficient in the first row of a stripe does not update the row above it. A
    /// coefficient in the fourth row ignores the row below when its sign is coded.
    /// </summary>
    public bool Causal;

    /// <summary>
    /// Gives +1 for a significant positive neighbour, -1 for a significant negative one and 0
    /// otherwise. Margin cells never get bit 7, so they always count as 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private readonly unsafe int Contribution(int k) =>
        (NeighborStates[k] & 128) == 0 ? 0 : Signs[k] == 0 ? 1 : -1;

    /// <summary>
    /// The table entry packs the sign context itself (9 to 13) in its upper bits and an XOR bit in
    /// bit 0 that flips the decoded sign.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private readonly unsafe int DecodeSign(ref MqDecoder mq, int idx, bool lastRow)
    {
        // Example: a positive left and a negative right neighbour give h = 0, while two positive
        // neighbours give 2, which is saturated to 1 below.
        var h = Contribution(idx - 1) + Contribution(idx + 1);
        var v = Contribution(idx - Stride) + (lastRow ? 0 : Contribution(idx + Stride));
        h = h < -1 ? -1 : h > 1 ? 1 : h;  // Saturate to +-1
        v = v < -1 ? -1 : v > 1 ? 1 : v;
        // The 3 × 3 table is indexed by the clamped pair, so h = 1 and v = -1 select entry 6.
        var lookup = SignTable[(h + 1) * 3 + v + 1];
        return mq.Decode(Ctx + (lookup >> 1)) ^ (lookup & 1);
    }

    /// <summary>
    /// Marks idx significant and adds its weight to all eight neighbours. Some of these may be
    /// margin cells, which are never visited as coefficients.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private readonly unsafe void SetSignificant(int idx, bool skipAbove)
    {
        var s = Stride;
        var ns = NeighborStates;
        ns[idx] |= 128;
        ns[idx - 1] += 1; ns[idx + 1] += 1;  // Horizontal neighbors: +1
        if (!skipAbove)
        {
            ns[idx - s - 1] += 16; ns[idx - s] += 4; ns[idx - s + 1] += 16;  // Row above: +16, +4, +16
        }
        ns[idx + s - 1] += 16; ns[idx + s] += 4; ns[idx + s + 1] += 16;
    }

    // Significance pass over insignificant coefficients that have a significant neighbour.
    public readonly unsafe void SignificancePass(ref MqDecoder mqState, ref RawBitReader rawState, bool useRaw, int plane)
    {
        // The reader states are copied to locals and stored back after the loops, so the ref
        // arguments carry every bit the pass consumed.
        var mq = mqState;
        var raw = rawState;
        var stride = Stride;
        // A newly significant coefficient starts at 3 << plane, so at plane 2 it becomes 12.
        var half = (int)(3L << plane);
        var ns = NeighborStates;
        var fl = VisitFlags;
        var sgn = Signs;
        var ctx = Ctx;
        var zc = ZeroCodingContexts;
        var mag = Magnitudes;

        // Coefficients are scanned in stripes of four rows, column by column within each stripe,
        // and the last stripe may be shorter.
        for (var y = 0; y < Height; y += 4)
        {
            var rows = Math.Min(4, Height - y);
            // x0 is the buffer index of the stripe's top coefficient in the current column.
            var x0 = (y + 1) * stride + 1;
            for (var x = 0; x < Width; x++)
            {
                var idx = x0;
                for (var r = 0; r < rows; r++, idx += stride)
                {
                    var state = ns[idx];
                    // Only insignificant coefficients with at least one significant neighbour are
                    // coded here, and state 0 means no neighbour is significant yet.
                    if (state == 0 || (state & 128) != 0)
                    {
                        continue;
                    }
                    if ((useRaw ? raw.Bit() : mq.Decode(ctx + zc[state])) != 0)  // Newly significant
                    {
                        var sign = useRaw ? raw.Bit() : DecodeSign(ref mq, idx, Causal && r == 3);
                        mag[idx] = half;
                        sgn[idx] = (byte)sign;
                        SetSignificant(idx, Causal && r == 0);
                    }
                    // RefinementPass skips coefficients carrying this bit, and CleanupPass clears
                    // it instead of coding them again.
                    fl[idx] |= 1;  // Processed this pass regardless of outcome
                }
                x0++;
            }
        }
        mqState = mq;
        rawState = raw;
    }

    // Refinement pass, every coefficient significant before this plane.
    public readonly unsafe void RefinementPass(ref MqDecoder mqState, ref RawBitReader rawState, bool useRaw, int plane)
    {
        var mq = mqState;
        var raw = rawState;
        var stride = Stride;
        var bit = (int)(1L << plane);
        var ns = NeighborStates;
        var fl = VisitFlags;
        var ctx = Ctx;
        var mag = Magnitudes;

        for (var y = 0; y < Height; y += 4)
        {
            var rows = Math.Min(4, Height - y);
            var x0 = (y + 1) * stride + 1;
            for (var x = 0; x < Width; x++)
            {
                var idx = x0;
                for (var r = 0; r < rows; r++, idx += stride)
                {
                    var state = ns[idx];
                    if ((state & 128) == 0)
                    {
                        continue;
                    }
                    var flags = fl[idx];
                    if ((flags & 1) != 0)  // Newly significant in significance pass this plane
                    {
                        continue;
                    }
                    // Uses context 16 for a coefficient refined in an earlier plane. Otherwise it
                    // uses 14 when no neighbour is significant and 15 when one is, with bit 7
                    // masked off so that only the neighbour counts decide.
                    var b = useRaw ? raw.Bit() : mq.Decode(ctx + ((flags & 2) != 0 ? 16 : ((state & 127) == 0 ? 14 : 15)));
                    // Each bit moves the magnitude by 1 << plane: a value of 12 refined at plane 1
                    // becomes 14 for a 1 bit and 10 for a 0.
                    mag[idx] = b != 0 ? mag[idx] + bit : mag[idx] - bit;
                    // Setting bit 1 switches this coefficient to context 16 for every later plane.
                    fl[idx] = (byte)(flags | 2);
                }
                x0++;
            }
        }
        mqState = mq;
        rawState = raw;
    }

    // Cleanup pass: column runs, else per coefficient.
    public readonly unsafe void CleanupPass(ref MqDecoder mqState, int plane)
    {
        var mq = mqState;
        var stride = Stride;
        var half = (int)(3L << plane);
        var ns = NeighborStates;
        var fl = VisitFlags;
        var sgn = Signs;
        var ctx = Ctx;
        var zc = ZeroCodingContexts;
        var mag = Magnitudes;

        for (var y = 0; y < Height; y += 4)
        {
            var rows = Math.Min(4, Height - y);
            var x0 = (y + 1) * stride + 1;
            for (var x = 0; x < Width; x++)
            {
                var from = 0;
                // Run mode needs a full four-row column with every state at zero. Because states
                // only grow, this also means none of the four was visited by this plane's
                // significance pass.
                if (rows == 4 && ns[x0] == 0 && ns[x0 + stride] == 0 && ns[x0 + 2 * stride] == 0 && ns[x0 + 3 * stride] == 0)
                {
                    // A zero run-length symbol means all four coefficients stay insignificant, so
                    // the column is skipped.
                    if (mq.Decode(ctx + ContextTables.CtxRunLength) == 0)
                    {
                        ++x0;
                        continue;
                    }
                    // Two uniform symbols give the row of the first significant coefficient.
                    var j = mq.Decode(ctx + ContextTables.CtxUniform) << 1;
                    j |= mq.Decode(ctx + ContextTables.CtxUniform);
                    // j is 0 to 3, and the coefficient at row j is significant without a
                    // zero-coding decision. Only its sign is decoded, and scanning resumes at row
                    // j + 1.
                    var idx = x0 + j * stride;
                    var sign = DecodeSign(ref mq, idx, Causal && j == 3);
                    mag[idx] = half;
                    sgn[idx] = (byte)sign;
                    SetSignificant(idx, Causal && j == 0);
                    from = j + 1;
                }
                var p = x0 + from * stride;
                while (from < rows)
                {
                    var flags = fl[p];
                    // Coefficients coded by the significance pass in this plane are skipped here,
                    // and their flag is cleared for the next plane.
                    if ((flags & 1) != 0)
                    {
                        fl[p] = (byte)(flags & ~1);
                    }
                    else
                    {
                        var state = ns[p];
                        // Coefficients that are already significant are skipped. All others,
                        // including those with no significant neighbour, get a zero-coding
                        // decision.
                        if ((state & 128) == 0 && mq.Decode(ctx + zc[state]) != 0)
                        {
                            var sign = DecodeSign(ref mq, p, Causal && from == 3);
                            mag[p] = half;
                            sgn[p] = (byte)sign;
                            SetSignificant(p, Causal && from == 0);
                        }
                    }
                    from++;
                    p += stride;
                }
                x0++;
            }
        }
        mqState = mq;
    }
}

// Coefficient bit modelling for one code-block, single quality layer.
internal sealed class BlockDecoder
{
    /// <summary>
    /// The managed arrays are kept in fields so that the pinned memory behind the pointers stays
    /// alive.
    /// </summary>
    private int[] magArray;
    private byte[] sgnArray;
    private byte[] nsArray;
    private byte[] flArray;

    private unsafe byte* ns;
    private unsafe byte* fl;
    /// <summary>
    /// This is the element count of each of the four coefficient buffers.
    /// </summary>
    private int capacity;
    private byte[] dataArray;
    private int dataCapacity;

    private readonly byte[] ctxArray;
    private readonly unsafe byte* ctx;
    private readonly uint[] mqTableArray;
    private readonly unsafe uint* mqTable;
    private readonly byte[] zcTableArray;
    private readonly unsafe byte* zcTable;
    private readonly byte[] signTableArray;
    private readonly unsafe byte* signTable;
    public unsafe int* Magnitudes { get; private set; }
    public unsafe byte* Signs { get; private set; }
    public unsafe byte* Data { get; private set; }

    /// <summary>
    /// Allocates on the pinned object heap, so the pointer stays valid while the array is
    /// referenced. At least one element is allocated so that a[0] exists even for n = 0.
    /// </summary>
    private static unsafe T[] Pinned<T>(int n, out T* ptr) where T : unmanaged
    {
        var a = GC.AllocateArray<T>(Math.Max(n, 1), pinned: true);
        ptr = (T*)Unsafe.AsPointer(ref a[0]);
        return a;
    }

    public unsafe BlockDecoder()
    {
        // 66 × 66 = 4096 + 260, the padded size of a 64 × 64 block, so any block whose padded area
        // fits needs no reallocation.
        Allocate(4096 + 260);
        dataCapacity = 65536;
        dataArray = Pinned<byte>(dataCapacity, out var d);
        Data = d;
        // The tables are copied into pinned arrays so that the passes can index them through
        // pointers.
        ctxArray = Pinned<byte>(19, out ctx);
        mqTableArray = Pinned<uint>(ContextTables.MQTable.Length, out mqTable);
        ContextTables.MQTable.CopyTo(mqTableArray, 0);
        zcTableArray = Pinned<byte>(ContextTables.ZeroCodingTable.Length, out zcTable);
        ContextTables.ZeroCodingTable.CopyTo(zcTableArray, 0);
        signTableArray = Pinned<byte>(ContextTables.SignTable.Length, out signTable);
        ContextTables.SignTable.CopyTo(signTableArray, 0);
    }

    private unsafe void Allocate(int n)
    {
        capacity = n;
        magArray = Pinned<int>(n, out var m);
        Magnitudes = m;
        sgnArray = Pinned<byte>(n, out var s);
        Signs = s;
        nsArray = Pinned<byte>(n, out ns);
        flArray = Pinned<byte>(n, out fl);
    }

    /// <summary>
    /// Grows the buffer to at least double its old capacity. The old contents are not carried over
    /// and Data then points to a new buffer, so callers must write the data after reserving and
    /// re-read Data.
    /// </summary>
    public unsafe void ReserveData(int n)
    {
        if (n <= dataCapacity)
        {
            return;
        }
        dataCapacity = Math.Max(n, dataCapacity * 2);
        dataArray = Pinned<byte>(dataCapacity, out var d);
        Data = d;
    }

    /// <summary>
    /// As with ReserveData, reallocation discards the contents, and Decode clears the area it uses
    /// anyway.
    /// </summary>
    private void Reserve(int n)
    {
        if (n > capacity)
        {
            Allocate(n);
        }
    }

    /// <summary>
    /// All 19 contexts restart at zero except context 0, the run-length context and the uniform
    /// context, which get their own initial states.
    /// </summary>
    private unsafe void ResetContexts()
    {
        new Span<byte>(ctx, 19).Clear();
        *ctx = 8;
        ctx[ContextTables.CtxRunLength] = 6;
        ctx[ContextTables.CtxUniform] = 92;
    }

    /// <summary>
    /// segEnds holds the end offset in Data of each segment, and segPasses holds the number of
    /// passes coded in it. planes is the number of bit-planes to decode, orientation picks the
    /// zero-coding table, and style is a bit set of coding options.
    /// </summary>
    public unsafe void Decode(List<int> segEnds, List<int> segPasses, int w, int h, int planes, int orientation, int style)
    {
        var stride = w + 2;
        var marginRows = h + 2;
        Reserve(stride * marginRows);
        // The whole padded area is cleared, margins included, because the passes rely on zero
        // margin states.
        new Span<int>(Magnitudes, stride * marginRows).Clear();
        new Span<byte>(Signs, stride * marginRows).Clear();
        new Span<byte>(ns, stride * marginRows).Clear();
        new Span<byte>(fl, stride * marginRows).Clear();
        ResetContexts();

        // Each orientation selects its own 128-entry slice of the zero-coding table, and style bit
        // 8 turns on causal mode.
        var c = new CodeBlockState
        {
            Magnitudes = Magnitudes,
            NeighborStates = ns,
            VisitFlags = fl,
            Signs = Signs,
            Ctx = ctx,
            ZeroCodingContexts = zcTable + orientation * 128,
            SignTable = signTable,
            Width = w,
            Height = h,
            Stride = stride,
            Causal = (style & 8) != 0
        };
        // Style bit 2 resets all contexts after every pass. Bit 32 reads four segmentation symbols
        // after each cleanup pass.
        var reset = (style & 2) != 0;
        var segment = (style & 32) != 0;
        var mq = mqTable;
        var data = Data;
        // Decoding starts at the top plane with a cleanup pass, since pass 2 is cleanup. The cycle
        // then runs significance, refinement and cleanup.
        var plane = planes - 1;
        var pass = 2;
        var sinceRaw = 0;
        var start = 0;

        var segments = Math.Min(segEnds.Count, segPasses.Count);
        for (var s = 0; s < segments; s++)
        {
            // The end offset is clamped so a segment never runs backwards or past the data buffer.
            var stop = Math.Min(Math.Max(segEnds[s], start), dataCapacity);
            // sinceRaw counts the passes already decoded, and the choice is made once per segment.
            // With style bit 1, a segment starting at pass 10 or later is read raw unless it
            // starts with a cleanup: sinceRaw 10 and 11 give raw, 12 does not.
            var raw = (style & 1) != 0 && sinceRaw >= 10 && (sinceRaw - 10) % 3 != 2;
            // Both readers cover the same byte range. raw decides which one the significance and
            // refinement passes use, while cleanup always uses the MQ decoder.
            var mqState = new MqDecoder(data, start, stop, mq);
            var rawState = new RawBitReader(data, start, stop);

            for (var passes = segPasses[s]; --passes >= 0; pass = pass == 2 ? 0 : pass + 1)
            {
                // Passes beyond the last plane end the decode.
                if (plane < 0)
                {
                    return;
                }

                if (pass == 0)
                {
                    c.SignificancePass(ref mqState, ref rawState, raw, plane);
                }
                else if (pass == 1)
                {
                    c.RefinementPass(ref mqState, ref rawState, raw, plane);
                }
                else
                {
                    c.CleanupPass(ref mqState, plane);
                    if (segment)
                    {
                        for (var i = 0; i < 4; i++)
                        {
                            mqState.Decode(ctx + ContextTables.CtxUniform);  // Segmentation symbols
                        }
                    }
                }

                if (reset)
                {
                    ResetContexts();
                }
                sinceRaw++;
                if (pass == 2)
                {
                    // Only a cleanup pass completes a plane.
                    --plane;
                }
            }
            // The next segment begins where this one ended.
            start = stop;
        }
    }
}
