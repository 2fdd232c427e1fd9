/*
 * Decodes a JPEG-LS codestream into one flat integer sample array, interleaved by component. The
 * marker loop moves past SOI and walks the segments. SOF55 checks the frame and allocates the
 * buffer, LSE overrides the preset coding parameters, DRI sets the restart interval, and each SOS
 * builds an LSScan that decodes its components into the shared buffer. Each scan returns the byte
 * position where its entropy data stopped, and the loop resumes there. LSScan holds the adaptive
 * regular-mode and run-mode statistics and reads bits through LSBitReader, which strips the
 * stuffed bit after 0xFF and stops at markers. A frame header must come before any scan.
 */
using System;
using System.Numerics;

namespace DicomCore
{
    /// <summary>JPEG-LS (ISO 14495-1) decode for 1.2.840.10008.1.2.4.80/.81.</summary>
    internal static class JPEGLSDecoder
    {
        // Run-order table (spec J), used with run lengths.
        private static readonly int[] J = {0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4,4,5,5,6,6,7,7,8,9,10,11,12,13,14,15};

        /// <summary>
        /// Caps width × height × components at 2^28 (268,435,456) before the sample buffer is
        /// allocated, so oversized headers are refused instead of allocating huge arrays.
        /// </summary>
        private const long MaxSamples = 1L << 28;
        /// <summary>
        /// Upper bound on a context's accumulated magnitude. A stream that pushes a context past
        /// 2^30 is reported as corrupt before the int statistics can overflow.
        /// </summary>
        private const int MaxContextA = 1 << 30;

        internal static unsafe CodecImage Decode(byte[] data)
        {
            if (data.Length <= 4) throw DicomException.DecodeFailed("Empty JPEG-LS");
            // Pins the array so the pointer-based overload can index it directly. The pointer is
            // valid only inside the fixed statement, so decoding must finish before this returns.
            fixed (byte* p = data) return Decode(p, data.Length);
        }

        private static unsafe CodecImage Decode(byte* data, int dataCount)
        {
            JPEGFrameInfo? frame = null;
            Params presetParams = Params.Default;
            bool hasPreset = false;
            int restart = 0;
            int[]? samples = null;

            // Skips forward to SOI (FF D8) and steps past it. Without an SOI, i ends at dataCount
            // + 1, the segment loop never runs, and the method throws "No JPEG-LS frame".
            int i = 0;
            while (i + 1 < dataCount && (data[i] != 0xFF || data[i + 1] != 0xD8)) i++;
            i += 2;
            while (i + 3 < dataCount)
            {
                // Stray non-0xFF bytes between segments are skipped one at a time. Repeated 0xFF
                // bytes are fill before the real marker code.
                if (data[i] != 0xFF) { i++; continue; }
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD9) break;
                // RSTn markers have no length field, so only their two marker bytes are skipped.
                if (marker is >= 0xD0 and <= 0xD7) { i += 2; continue; }
                // The big-endian length counts its own two bytes, so the payload is length − 2
                // bytes starting at payload. A segment that runs past the buffer ends parsing.
                int length = (data[i + 2] << 8) | data[i + 3];
                int payload = i + 4;
                // Reads a big-endian 16-bit field at offset o inside the current payload.
                int U16(int o) => (data[payload + o] << 8) | data[payload + o + 1];
                if (payload + length - 2 > dataCount) break;
                switch (marker)
                {
                    case 0xF7: // SOF55
                        {
                            var f = JPEGDecoder.ParseFrame(data, payload, marker);
                            if (f.Height <= 0) throw DicomException.DecodeFailed("JPEG-LS without height");
                            if (f.Precision < 2 || f.Precision > 16 || f.Width <= 0 || f.Components.Length == 0 ||
                                (long)f.Width * f.Height * f.Components.Length > MaxSamples)
                                throw DicomException.DecodeFailed("Invalid JPEG-LS frame header");
                            frame = f;
                            // Sample (x, y, component c) is stored at (y * Width + x) * components
                            // + c. Every scan writes into this one buffer.
                            samples = new int[f.Width * f.Height * f.Components.Length];
                            break;
                        }
                    case 0xF8: // LSE
                        // LSE id 1 carries MAXVAL, T1, T2, T3 and RESET as five 16-bit fields
                        // after the id byte, which is 2 + 1 + 10 = 13 bytes of segment. Any other
                        // id is refused. An id 1 segment that is too short is ignored.
                        if (data[payload] == 1 && length >= 13)
                        {
                            presetParams.MaxVal = U16(1);
                            presetParams.T1 = U16(3);
                            presetParams.T2 = U16(5);
                            presetParams.T3 = U16(7);
                            presetParams.Reset = U16(9);
                            hasPreset = true;
                        }
                        else if (data[payload] != 1)
                            throw DicomException.DecodeFailed("JPEG-LS mapping tables not supported");
                        break;
                    case 0xDD:
                        // The restart interval; LSScan counts it in lines.
                        restart = U16(0);
                        break;
                    case 0xDA:
                        {
                            if (frame == null) throw DicomException.DecodeFailed("SOS before SOF");
                            // The segment must hold Ns, a pair per component, NEAR, ILV and Al/Ah: Ls = 6 + 2 * Ns.
                            if (length < 6 || length < 6 + data[payload] * 2) throw DicomException.DecodeFailed("Invalid JPEG-LS scan header");
                            int ns = data[payload];
                            var compIdx = new int[ns];
                            for (int k = 0; k < ns; k++)
                            {
                                int id = data[payload + 1 + k * 2];
                                int idx = frame.IndexOfComponent(id);
                                if (idx < 0) throw DicomException.DecodeFailed("Unknown component in scan");
                                compIdx[k] = idx;
                            }
                            int near = data[payload + 1 + ns * 2];
                            int ilv = data[payload + 2 + ns * 2];
                            // Presets from an earlier LSE apply to this scan. A zero field, as in
                            // Params.Default, makes LSScan derive that parameter itself.
                            var prms = hasPreset ? presetParams : Params.Default;
                            // Each scan gets a fresh LSScan, so context statistics never carry
                            // over from one scan to the next.
                            var scan = new LSScan(frame.Width, frame.Height, frame.Precision, near, prms, frame.Components.Length);
                            if (ilv == 2 && ns > 1) throw DicomException.DecodeFailed("JPEG-LS sample interleaving not supported");
                            // Decode returns the byte position where the bit reader stopped.
                            // Parsing resumes there, and continue skips the generic advance by
                            // segment length.
                            i = scan.Decode(data, dataCount, payload + length - 2, compIdx, restart, samples!);
                            continue;
                        }
                }
                // Other segments, such as APPn or COM, are skipped by their declared length.
                i = payload + length - 2;
            }
            if (frame == null) throw DicomException.DecodeFailed("No JPEG-LS frame");
            // samples is non-null here because it is assigned in the same SOF branch that sets
            // frame.
            return new CodecImage(frame.Width, frame.Height, frame.Components.Length, frame.Precision, samples!);
        }

        /// <summary>
        /// LSE preset parameters. A value of 0 means "derive it from precision and NEAR"; Default
        /// only fixes RESET at 64.
        /// </summary>
        private struct Params
        {
            internal int MaxVal;
            internal int T1, T2, T3;
            internal int Reset;
            internal static Params Default => new() { Reset = 64 };
        }

        /// <summary>
        /// Regular-mode statistics for one quantized-gradient context: the sum of error magnitudes,
        /// the accumulated bias, a prediction correction kept in [-128, 127], and a sample count
        /// that starts at 1.
        /// </summary>
        struct Context { internal int AccumulatedMagnitude, BiasSum, Correction, SampleCount;
            internal Context(int a) { AccumulatedMagnitude = a; BiasSum = 0; Correction = 0; SampleCount = 1; } }
        /// <summary>
        /// Run-interruption statistics. RiType 1 is used when the pixel above is within NEAR of Ra,
        /// and RiType 0 otherwise. NegativeErrorCount steers the sign mapping.
        /// </summary>
        struct RunContext { internal int AccumulatedMagnitude, SampleCount, NegativeErrorCount; internal readonly int RiType;
            internal RunContext(int a, int riType) { AccumulatedMagnitude = a; SampleCount = 1; NegativeErrorCount = 0; RiType = riType; } }

        /// <summary>
        /// Decodes one scan. It owns the adaptive state, which ResetState rebuilds at construction
        /// and at each restart interval.
        /// </summary>
        private sealed class LSScan
        {
            private readonly int width, height, near, maxVal;
            private readonly int t1, t2, t3, reset, range, qbpp, limit;
            private readonly long maxMErr;
            private readonly int componentCount;
            private readonly int initialA;
            private Context[] contexts = Array.Empty<Context>();
            private RunContext[] runContexts = Array.Empty<RunContext>();
            private int[] runIndex = Array.Empty<int>();

            internal LSScan(int width, int height, int precision, int near, Params prms, int componentCount)
            {
                this.width = width; this.height = height; this.componentCount = componentCount;
                this.near = near;
                // MAXVAL defaults to 2^precision − 1; for example, precision 12 gives 4095.
                long maxv = prms.MaxVal > 0 ? prms.MaxVal : (1L << precision) - 1;
                maxVal = (int)maxv;
                // RANGE = (MAXVAL + 2·NEAR) / (2·NEAR + 1) + 1. With MAXVAL 4095, NEAR 0 gives
                // 4096 and NEAR 2 gives 4099 / 5 + 1 = 820.
                long rng = (maxv + 2L * near) / (2L * near + 1) + 1;
                range = (int)rng;
                // qbpp is the number of bits needed for a value below RANGE; RANGE 4096 gives 12.
                // It sets the width of the escape code.
                qbpp = Log2Ceil(rng);
                int bpp = Math.Max(2, Log2Ceil(maxv + 1));
                // LIMIT caps the length of a Golomb code. For example, 12-bit data gives bpp 12
                // and LIMIT 2·(12 + 12) = 48, while 8-bit data gives 2·(8 + 8) = 32.
                limit = 2 * (bpp + Math.Max(8, bpp));
                // Any decoded mapped error above 2·RANGE + 1 is treated as a corrupt stream.
                maxMErr = 2 * rng + 1;
                reset = prms.Reset > 0 ? prms.Reset : 64;
                long t1d, t2d, t3d;
                // Default gradient thresholds, scaled from MAXVAL capped at 4095. For MAXVAL 255
                // and NEAR 0, f = 383 / 256 = 1, giving 3, 7 and 21. For 4095, f = 16, giving 18,
                // 67 and 276.
                if (maxv >= 128)
                {
                    long f = (Math.Min(maxv, 4095) + 128) / 256;
                    t1d = ClampThreshold(f + 2 + 3 * near, near + 1);
                    t2d = ClampThreshold(f * 4 + 3 + 5 * near, t1d);
                    t3d = ClampThreshold(f * 17 + 4 + 7 * near, t2d);
                }
                else
                {
                    // Small sample ranges divide the base thresholds instead. MAXVAL 15 gives f =
                    // 16, and the Max floors yield 2, 3 and 4.
                    long f = 256 / (maxv + 1);
                    t1d = ClampThreshold(Math.Max(2, 3 / f + 3 * near), near + 1);
                    t2d = ClampThreshold(Math.Max(3, 7 / f + 5 * near), t1d);
                    t3d = ClampThreshold(Math.Max(4, 21 / f + 7 * near), t2d);
                }
                // Thresholds given explicitly in an LSE segment replace the derived ones.
                t1 = (int)(prms.T1 > 0 ? prms.T1 : t1d);
                t2 = (int)(prms.T2 > 0 ? prms.T2 : t2d);
                t3 = (int)(prms.T3 > 0 ? prms.T3 : t3d);
                // The starting magnitude for every context: max(2, (RANGE + 32) / 64). RANGE 4096
                // gives 64, and RANGE 256 gives 4.
                initialA = (int)Math.Max(2, (rng + 32) / 64);
                ResetState();

                // Keeps a candidate threshold only if it lies between the lower bound j and
                // MAXVAL; otherwise j is used, so the thresholds never decrease.
                long ClampThreshold(long i, long j) => i <= maxv && i >= j ? i : j;
            }

            private void ResetState()
            {
                // After sign folding the context index is 0..364, since (4·9 + 4)·9 + 4 = 364.
                // Index 0 is never used for regular decoding because q = 0 goes to run mode.
                contexts = new Context[365];
                for (int k = 0; k < contexts.Length; k++) contexts[k] = new Context(initialA);
                // Two run-interruption contexts, indexed by RiType.
                runContexts = new[] { new RunContext(initialA, 0), new RunContext(initialA, 1) };
                // Each component in an interleaved scan keeps its own run index; single-component
                // scans use slot 0.
                runIndex = new int[Math.Max(componentCount, 1)];
            }

            private static int Log2Ceil(long v)
            {
                int r = 0;
                while (SaturatingMath.ShlI64(1L, r) < v) r++;
                return r;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private int Quantize(int d)
            {
                if (d <= -t3) return -4;
                if (d <= -t2) return -3;
                if (d <= -t1) return -2;
                if (d < -near) return -1;
                if (d <= near) return 0;
                if (d < t1) return 1;
                if (d < t2) return 2;
                if (d < t3) return 3;
                return 4;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private int Fix(int v)
            {
                // Wraps a reconstructed value back by RANGE·(2·NEAR + 1) and then clamps it to [0,
                // MAXVAL]. In lossless 8-bit data, −3 becomes 253 and 260 becomes 4.
                int rangeValue = range * (2 * near + 1);
                if (v < -near) v += rangeValue; else if (v > maxVal + near) v -= rangeValue;
                return Math.Min(Math.Max(v, 0), maxVal);
            }

            internal unsafe int Decode(byte* data, int dataCount, int start, int[] comps, int restartInterval, int[] samples)
            {
                // The reader starts at the first entropy-coded byte after the SOS header.
                var r = new LSBitReader(data, dataCount, start);
                int w = width;
                var prev = new int[comps.Length][];
                var cur = new int[comps.Length][];
                // Rows have one pad entry on each side, so pixel x sits at index x + 1. Index 0
                // supplies the left neighbour of the first pixel, and index w + 1 the upper-right
                // neighbour of the last.
                for (int k = 0; k < comps.Length; k++) { prev[k] = new int[w + 2]; cur[k] = new int[w + 2]; }
                int nc = componentCount;
                int restartCount = 0;
                for (int y = 0; y < height; y++)
                {
                    // After restartInterval lines the reader moves past the next RST marker, the
                    // contexts are rebuilt, and the previous rows are zeroed, so the next line is
                    // predicted as if it were the first.
                    if (restartInterval > 0 && restartCount == restartInterval)
                    {
                        r.Restart();
                        ResetState();
                        for (int k = 0; k < comps.Length; k++) for (int j = 0; j < w + 2; j++) prev[k][j] = 0;
                        restartCount = 0;
                    }
                    for (int k = 0; k < comps.Length; k++)
                    {
                        int c = comps[k];
                        // Components of an interleaved scan each get their own run index. A
                        // single-component scan uses slot 0.
                        int slot = comps.Length > 1 ? k : 0;
                        // The upper-right neighbour of the last pixel repeats that row's last
                        // sample. The left neighbour of the first pixel is the sample above it.
                        // prev[0] still holds the value copied there one line earlier, and it
                        // serves as the upper-left neighbour.
                        prev[k][w + 1] = prev[k][w];
                        cur[k][0] = prev[k][1];
                        DecodeLine(ref r, prev[k], cur[k], slot);
                        int baseIdx = y * w * nc + c;
                        var row = cur[k];
                        // Copies the line into the interleaved buffer. The two rows are then
                        // swapped so this line becomes the previous row for the next line.
                        for (int x = 0; x < w; x++) samples[baseIdx + x * nc] = row[x + 1];
                        (prev[k], cur[k]) = (cur[k], prev[k]);
                    }
                    restartCount++;
                }
                // The byte position the reader reached; the marker loop resumes scanning from
                // here.
                return r.Position;
            }

            private void DecodeLine(ref LSBitReader r, int[] prev, int[] cur, int runSlot)
            {
                int w = width;
                int index = 1;
                // Each pass decodes either one regular pixel or a whole run plus its interruption
                // sample, so index may advance by more than one.
                while (index <= w)
                {
                    int a = cur[index - 1];
                    int b = prev[index];
                    int c = prev[index - 1];
                    int d = prev[index + 1];
                    // The three neighbour gradients D−B, B−C and C−A are quantized and combined in
                    // base 9 into a context in −364..364. Zero means a flat neighbourhood and
                    // switches to run mode.
                    int q1 = Quantize(d - b);
                    int q2 = Quantize(b - c);
                    int q3 = Quantize(c - a);
                    int q = (q1 * 9 + q2) * 9 + q3;
                    if (q != 0)
                    {
                        cur[index] = DecodeRegular(ref r, q, a, b, c);
                        index++;
                    }
                    else
                    {
                        index += DecodeRun(ref r, a, prev, cur, index, runSlot);
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private int DecodeRegular(ref LSBitReader r, int qs, int ra, int rb, int rc)
            {
                // Negative contexts fold onto their positive mirror, and the sign is applied again
                // to the correction and to the error.
                int sign = qs < 0 ? -1 : 1;
                int q = qs * sign;
                ref var ctx = ref contexts[q];
                int px;
                // Edge-detecting predictor. With a = 10, b = 20, c = 25, c ≥ max(a, b), so the
                // prediction is min = 10. With a = 10, b = 20, c = 15, it is a + b − c = 15.
                if (rc >= Math.Max(ra, rb)) px = Math.Min(ra, rb);
                else if (rc <= Math.Min(ra, rb)) px = Math.Max(ra, rb);
                else px = ra + rb - rc;
                px += sign * ctx.Correction;
                px = Math.Min(Math.Max(px, 0), maxVal);
                int k;
                // The Golomb parameter k is the smallest value with N·2^k ≥ A. With N = 1 and A =
                // 64, k = 6.
                for (k = 0; (ctx.SampleCount << k) < ctx.AccumulatedMagnitude; k++) { }
                int mapped = r.DecodeValue(k, limit, qbpp, maxMErr);
                // Unfolds the mapped value: even m gives m/2, and odd m gives −(m + 1)/2. So 0, 1,
                // 2, 3 map to 0, −1, 1, −2.
                int errVal = (mapped & 1) == 1 ? -((mapped + 1) >> 1) : (mapped >> 1);
                // In lossless mode with k = 0 and a negative running bias, the error mapping is
                // mirrored; it must match how the stream was encoded.
                if (k == 0 && near == 0 && 2 * ctx.BiasSum + ctx.SampleCount - 1 < 0) errVal = -errVal - 1;
                ctx.BiasSum += errVal * (2 * near + 1);
                ctx.AccumulatedMagnitude += Math.Abs(errVal);
                if (ctx.AccumulatedMagnitude > MaxContextA) throw DicomException.DecodeFailed("Invalid JPEG-LS stream");
                // When N reaches RESET, A, B and N are halved. A negative B is halved with −((1 −
                // B) >> 1), so −3 becomes −2.
                if (ctx.SampleCount == reset) { ctx.AccumulatedMagnitude >>= 1; ctx.BiasSum = ctx.BiasSum >= 0 ? ctx.BiasSum >> 1 : -((1 - ctx.BiasSum) >> 1); ctx.SampleCount >>= 1; }
                ctx.SampleCount++;
                // Bias cancellation keeps B in (−N, 0]. It moves the correction by one step each
                // time, within [−128, 127].
                if (ctx.BiasSum <= -ctx.SampleCount)
                {
                    ctx.BiasSum += ctx.SampleCount;
                    if (ctx.Correction > -128) ctx.Correction--;
                    if (ctx.BiasSum <= -ctx.SampleCount) ctx.BiasSum = -ctx.SampleCount + 1;
                }
                else if (ctx.BiasSum > 0)
                {
                    ctx.BiasSum -= ctx.SampleCount;
                    if (ctx.Correction < 127) ctx.Correction++;
                    if (ctx.BiasSum > 0) ctx.BiasSum = 0;
                }
                // The error is scaled by 2·NEAR + 1 and added in the context's sign direction; Fix
                // brings the result back into range.
                return Fix(px + sign * errVal * (2 * near + 1));
            }

            private int DecodeRun(ref LSBitReader r, int ra, int[] prev, int[] cur, int start, int runSlot)
            {
                int w = width;
                // The number of pixels left in the line, counting the current one.
                int rem = w - start + 1;
                int run = 0;
                // Each 1 bit adds a chunk of 2^J[index] pixels, cut short at the line end. Only a
                // full-size chunk advances the run index. Reaching the line end stops reading
                // without a terminating 0 bit.
                while (r.ReadBit() == 1)
                {
                    int count = Math.Min(1 << J[runIndex[runSlot]], rem - run);
                    run += count;
                    if (count == (1 << J[runIndex[runSlot]]) && runIndex[runSlot] < 31) runIndex[runSlot]++;
                    if (run == rem) break;
                }
                // After a 0 bit, J[index] more bits give the rest of the run length, which is
                // shorter than one full chunk.
                if (run != rem)
                {
                    int j = J[runIndex[runSlot]];
                    if (j > 0) run += (int)r.ReadBits(j);
                }
                if (run > rem) throw DicomException.DecodeFailed("JPEG-LS run overflow");
                // Run pixels all repeat Ra.
                for (int i = 0; i < run; i++) cur[start + i] = ra;
                // A run that fills the line has no interruption sample.
                if (run == rem) return run;
                int pos = start + run;
                int rb = prev[pos];
                int rx;
                // The interruption sample is predicted from Ra with context 1 when the pixel above
                // is within NEAR of Ra. Otherwise it is predicted from Rb with context 0, and the
                // error sign follows the direction of Rb − Ra.
                if (Math.Abs(ra - rb) <= near)
                {
                    int err = DecodeRIError(ref r, 1, runSlot);
                    rx = Fix(ra + err * (2 * near + 1));
                }
                else
                {
                    int err = DecodeRIError(ref r, 0, runSlot);
                    int sign = (rb - ra) >= 0 ? 1 : -1;
                    rx = Fix(rb + sign * err * (2 * near + 1));
                }
                cur[pos] = rx;
                // Each interruption lowers the run index by one, which shortens the chunks for
                // later runs.
                if (runIndex[runSlot] > 0) runIndex[runSlot]--;
                // Pixels consumed: the run plus the interruption sample.
                return run + 1;
            }

            private int DecodeRIError(ref LSBitReader r, int slot, int runSlot)
            {
                ref var ctx = ref runContexts[slot];
                // The reference for k adds N/2 for RiType 1, which makes k larger for that context
                // than A alone would give.
                int kref = ctx.RiType == 0 ? ctx.AccumulatedMagnitude : ctx.AccumulatedMagnitude + (ctx.SampleCount >> 1);
                int k;
                for (k = 0; (ctx.SampleCount << k) < kref; k++) { }
                // The code-length limit is reduced by J[index] + 1, for the bits the run itself
                // already used.
                int mapped = r.DecodeValue(k, limit - J[runIndex[runSlot]] - 1, qbpp, maxMErr);
                // Adding RiType shifts the mapping for context 1. The magnitude is ceil(em / 2),
                // and parity decides the sign, which is flipped when k = 0 and negative errors
                // were under half of N.
                int em = mapped + ctx.RiType;
                bool parity = (em & 1) == 1;
                int errVal = (em + (parity ? 1 : 0)) / 2;
                int signedErr = !(k == 0 && 2 * ctx.NegativeErrorCount < ctx.SampleCount) == parity ? -errVal : errVal;
                if (signedErr < 0) ctx.NegativeErrorCount++;
                // The accumulated magnitude grows by (mapped + 1 − RiType) / 2 instead of by
                // |error|.
                ctx.AccumulatedMagnitude += (mapped + 1 - ctx.RiType) >> 1;
                if (ctx.AccumulatedMagnitude > MaxContextA) throw DicomException.DecodeFailed("Invalid JPEG-LS stream");
                if (ctx.SampleCount == reset) { ctx.AccumulatedMagnitude >>= 1; ctx.SampleCount >>= 1; ctx.NegativeErrorCount >>= 1; }
                ctx.SampleCount++;
                return signedErr;
            }
        }

        /// <summary>
        /// Reads bits most-significant first through a 64-bit buffer. After a 0xFF byte, only the
        /// low 7 bits of the next byte are data. A 0xFF followed by a byte with its high bit set is
        /// a marker: reading stops there and zero bits are fed from then on.
        /// </summary>
        private struct LSBitReader
        {
            private readonly unsafe byte* bytes;
            private readonly int end;
            private int pos;
            private ulong buffer;
            private int bits;
            private bool lastWasFF;
            private bool atMarker;

            internal unsafe LSBitReader(byte* bytes, int end, int pos)
            {
                this.bytes = bytes; this.end = end; this.pos = pos;
                buffer = 0; bits = 0; lastWasFF = false; atMarker = false;
            }
            internal readonly int Position => pos;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private unsafe void Fill()
            {
                // Refills only while 56 or fewer bits are buffered, so appending 7 or 8 more bits
                // always fits in 64 bits.
                while (bits <= 56)
                {
                    // At a marker or at the end of the data, zero bytes are shifted in without
                    // moving pos, so reads past the data return zeros instead of failing.
                    if (atMarker || pos >= end)
                    {
                        buffer <<= 8; bits += 8;
                        continue;
                    }
                    byte b = bytes[pos];
                    if (lastWasFF)
                    {
                        // pos is moved back onto the 0xFF, so Position points at the start of the
                        // marker.
                        if ((b & 0x80) != 0) { atMarker = true; pos--; }
                        else { buffer = (buffer << 7) | b; bits += 7; lastWasFF = false; pos++; }
                    }
                    else if (b == 0xFF && pos + 1 < end && (bytes[pos + 1] & 0x80) != 0)
                    {
                        atMarker = true;
                    }
                    else
                    {
                        buffer = (buffer << 8) | b; bits += 8;
                        lastWasFF = b == 0xFF;
                        pos++;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal long ReadBits(int n)
            {
                if (n <= 0) return 0;
                if (bits < n) Fill();
                bits -= n;
                // Returns the next n unconsumed bits from just below the buffered count. For
                // example, with 10 bits buffered and n = 3, the bits at positions 9..7 are
                // returned.
                return (long)(buffer >> bits & ((1UL << n) - 1UL));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal int ReadBit() => (int)ReadBits(1);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal int ReadHighBits()
            {
                int value = 0;
                while (true)
                {
                    if (bits < 1) Fill();
                    int n = Math.Min(bits, 32);
                    ulong probe = buffer >> bits - n & ((1UL << n) - 1UL);
                    if (probe != 0)
                    {
                        int lz = BitOperations.LeadingZeroCount(probe) - (64 - n);
                        value += lz;
                        bits -= lz + 1;
                        return value;
                    }
                    value += n;
                    bits -= n;
                    // A prefix longer than 65,535 zeros is treated as corrupt; this also ends the
                    // zero-feeding loop at a marker.
                    if (value > ushort.MaxValue) throw DicomException.DecodeFailed("Invalid JPEG-LS stream");
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal int DecodeValue(int k, int limit, int qbpp, long max)
            {
                int high = ReadHighBits();
                long value;
                if (high >= limit - (qbpp + 1)) value = ReadBits(qbpp) + 1;
                else if (k == 0) value = high;
                else
                {
                    // Rejects combinations whose shifted prefix would not fit in 32 bits.
                    if (k >= 32 || high >= 1L << (32 - k)) throw DicomException.DecodeFailed("Invalid JPEG-LS stream");
                    value = ((long)high << k) + ReadBits(k);
                }
                if (value > max) throw DicomException.DecodeFailed("Invalid JPEG-LS stream");
                return (int)value;
            }

            /// <summary>
            /// Drops the buffered bits and the marker state, then searches forward for the next
            /// RSTn and resumes just after it.
            /// </summary>
            internal unsafe void Restart()
            {
                buffer = 0; bits = 0; lastWasFF = false; atMarker = false;
                while (pos + 1 < end)
                {
                    if (bytes[pos] == 0xFF && bytes[pos + 1] is >= 0xD0 and <= 0xD7) { pos += 2; return; }
                    pos++;
                }
            }
        }
    }
}
