/*
 * Decodes Huffman-coded lossless JPEG (SOF3/7/11/15) into a flat interleaved integer sample array.
 * The marker loop moves past SOI, keeps the frame header, Huffman tables and restart interval, and
 * for each SOS calls DecodeScan. DecodeScan predicts each sample from its decoded neighbours and
 * adds the Huffman-coded difference. It returns the byte position after the scan, and the marker
 * loop continues from there. A frame header must come before any scan.
 */
using System;

namespace DicomCore
{
    /// <summary>Lossless JPEG (Process 14 / Huffman, used by 1.2.840.10008.1.2.4.70 and .57).</summary>
    internal static class JPEGLosslessDecoder
    {
        /// <summary>
        /// Caps width × height × components at 2^28 before the sample buffer is allocated.
        /// </summary>
        private const long MaxSamples = 1L << 28;

        internal static unsafe CodecImage Decode(byte[] data)
        {
            if (data.Length <= 4) throw DicomException.DecodeFailed("Empty JPEG");
            fixed (byte* d = data) return Decode(d, data.Length);
        }

        private static unsafe CodecImage Decode(byte* data, int dataCount)
        {
            JPEGFrameInfo? frame = null;
            // Table sets indexed by the destination id from DHT; scans look them up by the Td
            // nibble.
            var huffDC = JPEGDecoder.EmptyTables();
            var huffAC = JPEGDecoder.EmptyTables();
            int restart = 0;
            int[]? samples = null;

            int i = 0;
            while (i + 1 < dataCount && (data[i] != 0xFF || data[i + 1] != 0xD8)) i++;
            i += 2;
            while (i + 3 < dataCount)
            {
                if (data[i] != 0xFF) { i++; continue; }
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD9) break;
                if (marker is >= 0xD0 and <= 0xD7) { i += 2; continue; }
                int length = (data[i + 2] << 8) | data[i + 3];
                int payload = i + 4;
                // A segment whose declared length runs past the buffer ends parsing.
                if (payload + length - 2 > dataCount) break;
                switch (marker)
                {
                    case 0xC3: // SOF3 lossless, Huffman
                    case 0xC7:
                    case 0xCB:
                    case 0xCF:
                        {
                            var f = JPEGDecoder.ParseFrame(data, payload, marker);
                            // A zero height, meaning the height would come from a later DNL
                            // marker, is refused.
                            if (f.Height <= 0) throw DicomException.DecodeFailed("JPEG DNL not supported");
                            if (f.Width <= 0 || f.Components.Length == 0 ||
                                (long)f.Width * f.Height * f.Components.Length > MaxSamples)
                                throw DicomException.DecodeFailed("Invalid lossless JPEG frame header");
                            frame = f;
                            // Sample (x, y, c) is stored at (y * Width + x) * components + c.
                            samples = new int[f.Width * f.Height * f.Components.Length];
                            break;
                        }
                    case 0xC4:
                        JPEGDecoder.ParseHuffmanTables(data, payload, length - 2, huffDC, huffAC);
                        break;
                    case 0xDD:
                        // The restart interval; DecodeScan counts it in pixels, each covering
                        // every component in the scan.
                        restart = (data[payload] << 8) | data[payload + 1];
                        break;
                    case 0xDA: // SOS
                        {
                            if (frame == null) throw DicomException.DecodeFailed("SOS before SOF");
                            // The segment must hold Ns, a pair per component, Ss, Se and Ah/Al: Ls = 6 + 2 * Ns.
                            if (length < 6 || length < 6 + data[payload] * 2) throw DicomException.DecodeFailed("Invalid JPEG scan header");
                            int ns = data[payload];
                            var comps = new (int comp, int td)[ns];
                            for (int k = 0; k < ns; k++)
                            {
                                int cs = data[payload + 1 + k * 2];
                                // Td, the Huffman table selector, is the high nibble of each
                                // component's table byte.
                                int td = data[payload + 2 + k * 2] >> 4;
                                int idx = frame.IndexOfComponent(cs);
                                if (idx < 0) throw DicomException.DecodeFailed("Unknown component in scan");
                                comps[k] = (idx, td);
                            }
                            // In lossless JPEG, Ss holds the predictor number 1..7 and the low
                            // nibble of the last byte is the point transform Pt.
                            int ss = data[payload + 1 + ns * 2];
                            int pt = data[payload + 3 + ns * 2] & 0x0F;
                            int start = payload + length - 2;
                            // DecodeScan returns the position where parsing resumes; continue
                            // skips the length-based advance.
                            i = DecodeScan(data, dataCount, start, frame, comps, huffDC, ss, pt, restart, samples!);
                            continue;
                        }
                }
                i = payload + length - 2;
            }
            if (frame == null) throw DicomException.DecodeFailed("No lossless JPEG frame");
            return new CodecImage(frame.Width, frame.Height, frame.Components.Length, frame.Precision, samples!);
        }

        private static unsafe int DecodeScan(byte* data, int dataCount, int start,
            JPEGFrameInfo f, ReadOnlySpan<(int comp, int td)> comps,
            HuffmanTable[] tables, int predictor, int pt, int restartInterval, int[] samples)
        {
            int width = f.Width;
            int height = f.Height;
            int ncomp = f.Components.Length;
            // Sampling factors other than 1 × 1 are refused only when the scan has more than one
            // component.
            foreach (var (comp, _) in comps)
                if (f.Components[comp].H != 1 || f.Components[comp].V != 1)
                    if (comps.Length > 1) throw DicomException.DecodeFailed("Subsampled lossless JPEG not supported");

            var reader = new JPEGBitReader(data, dataCount, start);
            // The first sample is predicted as 2^(P − Pt − 1). For example, 16-bit data with Pt 0
            // starts at 32768, and 8-bit data starts at 128.
            int initial = (int)SaturatingMath.ShlI64(1L, Math.Max(0, f.Precision - pt - 1));
            int restartCount = 0;
            bool firstLine = true, firstSample = true;

            var ctables = new HuffmanTable[comps.Length];
            for (int k = 0; k < comps.Length; k++) ctables[k] = tables[comps[k].td];

            fixed (int* sp = samples)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // After restartInterval pixels the reader moves past the marker, and
                        // prediction starts over as at the top of the image.
                        if (restartInterval > 0 && restartCount == restartInterval)
                        {
                            reader.Restart();
                            restartCount = 0;
                            firstLine = true; firstSample = true;
                        }
                        for (int k = 0; k < comps.Length; k++)
                        {
                            int idx = (y * width + x) * ncomp + comps[k].comp;
                            // The decoded symbol is the difference category SSSS. Categories 1..15
                            // read that many extra bits, and ReceiveExtend turns them into a
                            // signed difference.
                            int t = reader.Decode(ctables[k]);
                            int diff;
                            if (t == 0) diff = 0;
                            else if (t == 16) diff = 32768; // SSSS=16 means a difference of 32768
                            else diff = reader.ReceiveExtend(t);

                            int pred;
                            // The very first sample uses the fixed initial value. On the first
                            // line, and on the first line after a restart, the left neighbour is
                            // used, or the sample above at column 0. Column 0 of every other line
                            // uses the sample above.
                            if (firstSample) pred = initial;
                            else if (firstLine || y == 0)
                            {
                                pred = x > 0 ? sp[idx - ncomp] : sp[idx - width * ncomp];
                            }
                            else if (x == 0) pred = sp[idx - width * ncomp];
                            else
                            {
                                int ra = sp[idx - ncomp];
                                int rb = sp[idx - width * ncomp];
                                int rc = sp[idx - width * ncomp - ncomp];
                                // Predictors 1–7 combine Ra (left), Rb (above) and Rc
                                // (upper-left). For example, predictor 7 with Ra = 100 and Rb =
                                // 104 gives 102, and predictor 4 with Rc = 98 gives 106.
                                switch (predictor)
                                {
                                    case 1: pred = ra; break;
                                    case 2: pred = rb; break;
                                    case 3: pred = rc; break;
                                    case 4: pred = ra + rb - rc; break;
                                    case 5: pred = ra + ((rb - rc) >> 1); break;
                                    case 6: pred = rb + ((ra - rc) >> 1); break;
                                    case 7: pred = (ra + rb) >> 1; break;
                                    default: pred = ra; break;
                                }
                            }
                            // The sum wraps modulo 65536, as lossless JPEG arithmetic requires.
                            sp[idx] = (pred + diff) & 0xFFFF;
                        }
                        firstSample = false;
                        restartCount++;
                    }
                    firstLine = false;
                }
            }
            // With a point transform, the decoded values are shifted left by Pt to restore their
            // scale.
            if (pt > 0)
                foreach (var (comp, _) in comps)
                    for (int p = comp; p < samples.Length; p += ncomp) samples[p] <<= pt;
            // Returns the byte position after the scan's entropy data for the marker loop.
            return reader.AlignToMarker();
        }
    }
}
