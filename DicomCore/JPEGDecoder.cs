using System;

namespace DicomCore
{
    /// <summary>One component of a JPEG frame header: identifier, sampling factors and quantisation table.</summary>
    internal sealed class JPEGComponent
    {
        /// <summary>Component identifier Ci as used by the scan headers.</summary>
        internal int Id { get; init; }

        /// <summary>Horizontal sampling factor (1..4).</summary>
        internal int H { get; init; }

        /// <summary>Vertical sampling factor (1..4).</summary>
        internal int V { get; init; }

        /// <summary>Quantisation table selector.</summary>
        internal int Tq { get; init; }
    }

    /// <summary>A parsed SOFn frame header.</summary>
    internal sealed class JPEGFrameInfo
    {
        internal int Width { get; init; }

        /// <summary>Zero when the height is deferred to a DNL marker.</summary>
        internal int Height { get; init; }

        /// <summary>Sample precision P in bits.</summary>
        internal int Precision { get; init; }

        internal JPEGComponent[] Components { get; init; } = Array.Empty<JPEGComponent>();

        /// <summary>Position of the component with identifier id in Components, or -1.</summary>
        internal int IndexOfComponent(int id)
        {
            for (int k = 0; k < Components.Length; k++)
                if (Components[k].Id == id) return k;
            return -1;
        }
    }

    /// <summary>A Huffman decoding table built from a DHT segment; a default instance is undefined.</summary>
    internal sealed class HuffmanTable
    {
        internal const int LookupBits = 9;

        /// <summary>False for an empty slot that no DHT segment has filled.</summary>
        internal readonly bool Defined;

        /// <summary>Largest code of each length (index 1..16), or -1 when the length has no codes.</summary>
        internal readonly int[] MaxCode = new int[17];

        /// <summary>Added to a code of a given length to give its index in Values.</summary>
        internal readonly int[] ValueOffset = new int[17];

        internal readonly byte[] Values = new byte[256];

        /// <summary>For codes up to LookupBits long: (length &lt;&lt; 8) | symbol, indexed by the next LookupBits bits; 0 when longer.</summary>
        internal readonly short[] Lookup = new short[1 << LookupBits];

        /// <summary>Creates an undefined table.</summary>
        internal HuffmanTable() { }

        /// <summary>Builds the table from the 16 code-length counts and the symbols that follow them.</summary>
        internal unsafe HuffmanTable(byte* counts, byte* symbols)
        {
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                int n = counts[len - 1];
                ValueOffset[len] = k - code;
                for (int j = 0; j < n; j++, code++, k++)
                {
                    if (code >= 1 << len) throw DicomException.DecodeFailed("Invalid Huffman table");
                    Values[k] = symbols[k];
                    if (len <= LookupBits)
                    {
                        int first = code << (LookupBits - len);
                        for (int f = 0; f < 1 << (LookupBits - len); f++)
                            Lookup[first + f] = (short)((len << 8) | symbols[k]);
                    }
                }
                MaxCode[len] = n > 0 ? code - 1 : -1;
                code <<= 1;
            }
            Defined = true;
        }
    }

    /// <summary>
    /// Reads entropy-coded JPEG data: removes stuffed 0x00 bytes after 0xFF and feeds zero bits
    /// at a marker or at the end of the data.
    /// </summary>
    internal unsafe struct JPEGBitReader
    {
        private readonly byte* data;
        private readonly int count;
        private int pos;
        private ulong buffer;
        private int bits;

        internal JPEGBitReader(byte* data, int count, int start)
        {
            this.data = data;
            this.count = count;
            pos = start;
            buffer = 0;
            bits = 0;
        }

        /// <summary>Tops the buffer up to more than 56 bits.</summary>
        private void Fill()
        {
            while (bits <= 56)
            {
                int b = 0;
                if (pos < count)
                {
                    b = data[pos];
                    if (b != 0xFF) pos++;
                    else if (pos + 1 < count && data[pos + 1] == 0) pos += 2;
                    else b = 0; // a marker: stay on it and feed zeros
                }
                buffer = (buffer << 8) | (uint)b;
                bits += 8;
            }
        }

        /// <summary>Reads n (0..16) bits, most significant first.</summary>
        private int GetBits(int n)
        {
            if (bits < n) Fill();
            bits -= n;
            return (int)(buffer >> bits) & ((1 << n) - 1);
        }

        /// <summary>Decodes one Huffman symbol.</summary>
        internal int Decode(HuffmanTable table)
        {
            if (!table.Defined) throw DicomException.DecodeFailed("Missing Huffman table");
            if (bits < 16) Fill();
            int e = table.Lookup[(int)(buffer >> (bits - HuffmanTable.LookupBits)) & ((1 << HuffmanTable.LookupBits) - 1)];
            if (e != 0)
            {
                bits -= e >> 8;
                return e & 0xFF;
            }
            int code = (int)(buffer >> (bits - 16)) & 0xFFFF;
            for (int len = HuffmanTable.LookupBits + 1; len <= 16; len++)
            {
                int c = code >> (16 - len);
                if (c <= table.MaxCode[len])
                {
                    bits -= len;
                    return table.Values[table.ValueOffset[len] + c];
                }
            }
            throw DicomException.DecodeFailed("Invalid Huffman code");
        }

        /// <summary>Reads s additional bits and extends them to a signed difference (F.2.2.1).</summary>
        internal int ReceiveExtend(int s)
        {
            if (s == 0) return 0;
            if (s > 16) throw DicomException.DecodeFailed("Invalid JPEG difference size");
            int v = GetBits(s);
            return v < 1 << (s - 1) ? v - (1 << s) + 1 : v;
        }

        /// <summary>Moves pos to the next marker (0xFF followed by neither 0x00 nor 0xFF), or to count.</summary>
        private void SeekMarker()
        {
            while (pos + 1 < count && (data[pos] != 0xFF || data[pos + 1] == 0 || data[pos + 1] == 0xFF)) pos++;
            if (pos + 1 >= count) pos = count;
        }

        /// <summary>Skips the RSTn marker that ends a restart interval and clears the bit buffer.</summary>
        internal void Restart()
        {
            buffer = 0;
            bits = 0;
            SeekMarker();
            if (pos < count && data[pos + 1] is >= 0xD0 and <= 0xD7) pos += 2;
        }

        /// <summary>Index of the marker that follows the scan (count when there is none).</summary>
        internal int AlignToMarker()
        {
            buffer = 0;
            bits = 0;
            SeekMarker();
            return pos;
        }
    }

    /// <summary>Sequential Huffman DCT JPEG (processes 1 and 2/4) and shared JPEG marker parsing.</summary>
    internal static class JPEGDecoder
    {
        private const long MaxSamples = 1L << 28;

        /// <summary>Natural (row-major) index of each zig-zag position.</summary>
        private static readonly int[] ZigZag = BuildZigZag();

        /// <summary>IDCT basis: Cos[x * 8 + u] = C(u) / 2 * cos((2x + 1) u pi / 16).</summary>
        private static readonly double[] Cos = BuildCos();

        private static int[] BuildZigZag()
        {
            var z = new int[64];
            int k = 0;
            for (int s = 0; s < 15; s++)
                for (int j = 0; j <= s; j++)
                {
                    int r = (s & 1) == 1 ? j : s - j, c = s - r;
                    if (r < 8 && c < 8) z[k++] = r * 8 + c;
                }
            return z;
        }

        private static double[] BuildCos()
        {
            var t = new double[64];
            for (int x = 0; x < 8; x++)
                for (int u = 0; u < 8; u++)
                    t[x * 8 + u] = (u == 0 ? Math.Sqrt(0.5) : 1.0) / 2 * Math.Cos((2 * x + 1) * u * Math.PI / 16);
            return t;
        }

        /// <summary>Four undefined Huffman table slots.</summary>
        internal static HuffmanTable[] EmptyTables() =>
            new[] { new HuffmanTable(), new HuffmanTable(), new HuffmanTable(), new HuffmanTable() };

        /// <summary>Fills dc and ac from a DHT segment of length bytes starting at payload.</summary>
        internal static unsafe void ParseHuffmanTables(byte* data, int payload, int length, HuffmanTable[] dc, HuffmanTable[] ac)
        {
            int p = payload, end = payload + length;
            while (p < end)
            {
                if (p + 17 > end) throw DicomException.DecodeFailed("Truncated Huffman table");
                int tc = data[p] >> 4, th = data[p] & 0x0F;
                if (tc > 1 || th > 3) throw DicomException.DecodeFailed("Invalid Huffman table class or slot");
                int total = 0;
                for (int k = 1; k <= 16; k++) total += data[p + k];
                if (total > 256 || p + 17 + total > end) throw DicomException.DecodeFailed("Truncated Huffman table");
                (tc == 0 ? dc : ac)[th] = new HuffmanTable(data + p + 1, data + p + 17);
                p += 17 + total;
            }
        }

        /// <summary>
        /// Parses the SOFn segment whose payload starts at payload; the length field just before it
        /// bounds the reads. The marker selects the allowed precisions.
        /// </summary>
        internal static unsafe JPEGFrameInfo ParseFrame(byte* data, int payload, byte marker)
        {
            int end = payload - 2 + ((data[payload - 2] << 8) | data[payload - 1]);
            if (end - payload < 6) throw DicomException.DecodeFailed("Truncated JPEG frame header");
            int precision = data[payload];
            int nf = data[payload + 5];
            if (nf == 0 || payload + 6 + nf * 3 > end) throw DicomException.DecodeFailed("Truncated JPEG frame header");
            bool lossless = marker is 0xC3 or 0xC7 or 0xCB or 0xCF or 0xF7;
            if (lossless ? precision is < 2 or > 16 : precision is not (8 or 12))
                throw DicomException.DecodeFailed($"Unsupported JPEG sample precision {precision}");
            var comps = new JPEGComponent[nf];
            for (int k = 0; k < nf; k++)
            {
                byte* c = data + payload + 6 + k * 3;
                int h = c[1] >> 4, v = c[1] & 0x0F;
                if (h is < 1 or > 4 || v is < 1 or > 4) throw DicomException.DecodeFailed("Invalid JPEG sampling factors");
                comps[k] = new JPEGComponent { Id = c[0], H = h, V = v, Tq = c[2] };
            }
            return new JPEGFrameInfo
            {
                Precision = precision,
                Height = (data[payload + 1] << 8) | data[payload + 2],
                Width = (data[payload + 3] << 8) | data[payload + 4],
                Components = comps,
            };
        }

        /// <summary>True when the first frame header of the codestream is a lossless one (SOF3/7/11/15).</summary>
        internal static bool IsLossless(byte[] data)
        {
            int i = 0;
            while (i + 3 < data.Length)
            {
                if (data[i] != 0xFF) { i++; continue; }
                int m = data[i + 1];
                if (m is 0xC3 or 0xC7 or 0xCB or 0xCF) return true;
                if (m is (>= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) or 0xDA) return false;
                if (m == 0xFF) i++;
                else if (m is 0x00 or 0x01 or (>= 0xD0 and <= 0xD9)) i += 2;
                else i += 2 + ((data[i + 2] << 8) | data[i + 3]);
            }
            return false;
        }

        /// <summary>Decodes a baseline or extended sequential Huffman DCT codestream to interleaved samples.</summary>
        internal static unsafe CodecImage Decode(byte[] data)
        {
            if (data.Length <= 4) throw DicomException.DecodeFailed("Empty JPEG");
            fixed (byte* d = data) return Decode(d, data.Length);
        }

        private static unsafe CodecImage Decode(byte* data, int count)
        {
            JPEGFrameInfo? frame = null;
            var dc = EmptyTables();
            var ac = EmptyTables();
            var quant = new int[4][];
            int[][] planes = Array.Empty<int[]>();
            int restart = 0, mcusX = 0, mcusY = 0;
            bool ycc = true, scanned = false;

            int i = 0;
            while (i + 1 < count && (data[i] != 0xFF || data[i + 1] != 0xD8)) i++;
            i += 2;
            while (i + 3 < count)
            {
                if (data[i] != 0xFF) { i++; continue; }
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD9) break;
                if (marker is 0x00 or 0x01 or (>= 0xD0 and <= 0xD8)) { i += 2; continue; }
                int length = (data[i + 2] << 8) | data[i + 3];
                int payload = i + 4, end = i + 2 + length;
                if (length < 2 || end > count) throw DicomException.DecodeFailed("Truncated JPEG marker segment");
                switch (marker)
                {
                    case 0xC0:
                    case 0xC1:
                        {
                            if (frame != null) throw DicomException.DecodeFailed("Multiple JPEG frames");
                            var f = ParseFrame(data, payload, marker);
                            if (f.Height <= 0) throw DicomException.DecodeFailed("JPEG DNL not supported");
                            if (f.Width <= 0 || (long)f.Width * f.Height * f.Components.Length > MaxSamples)
                                throw DicomException.DecodeFailed("Invalid JPEG frame header");
                            if (f.Components.Length is not (1 or 3))
                                throw DicomException.DecodeFailed($"Unsupported JPEG component count {f.Components.Length}");
                            var (hmax, vmax) = MaxSampling(f);
                            mcusX = (f.Width + hmax * 8 - 1) / (hmax * 8);
                            mcusY = (f.Height + vmax * 8 - 1) / (vmax * 8);
                            planes = new int[f.Components.Length][];
                            for (int k = 0; k < planes.Length; k++)
                                planes[k] = new int[mcusX * f.Components[k].H * 8 * mcusY * f.Components[k].V * 8];
                            frame = f;
                            break;
                        }
                    case >= 0xC2 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC:
                        throw DicomException.DecodeFailed("Progressive, lossless, hierarchical or arithmetic JPEG not supported");
                    case 0xC4:
                        ParseHuffmanTables(data, payload, length - 2, dc, ac);
                        break;
                    case 0xDB:
                        ParseQuantTables(data, payload, end, quant);
                        break;
                    case 0xDD:
                        if (length < 4) throw DicomException.DecodeFailed("Truncated JPEG restart interval");
                        restart = (data[payload] << 8) | data[payload + 1];
                        break;
                    case 0xEE: // APP14 Adobe: transform 0 means the components are not YCbCr
                        if (length >= 14 && data[payload] == 'A' && data[payload + 1] == 'd' && data[payload + 2] == 'o' &&
                            data[payload + 3] == 'b' && data[payload + 4] == 'e')
                            ycc = data[payload + 11] != 0;
                        break;
                    case 0xDA:
                        if (frame == null) throw DicomException.DecodeFailed("SOS before SOF");
                        i = DecodeScan(data, count, payload, end, frame, planes, mcusX, mcusY, dc, ac, quant, restart);
                        scanned = true;
                        continue;
                }
                i = end;
            }
            if (frame == null) throw DicomException.DecodeFailed("No JPEG frame");
            if (!scanned) throw DicomException.DecodeFailed("No JPEG scan");
            return Assemble(frame, planes, mcusX, ycc);
        }

        /// <summary>Largest horizontal and vertical sampling factors of the frame.</summary>
        private static (int H, int V) MaxSampling(JPEGFrameInfo f)
        {
            int h = 1, v = 1;
            foreach (var c in f.Components) { h = Math.Max(h, c.H); v = Math.Max(v, c.V); }
            return (h, v);
        }

        /// <summary>Stores the 8- or 16-bit tables of a DQT segment, in zig-zag order.</summary>
        private static unsafe void ParseQuantTables(byte* data, int p, int end, int[][] quant)
        {
            while (p < end)
            {
                int pq = data[p] >> 4, tq = data[p] & 0x0F;
                if (pq > 1 || tq > 3 || p + 1 + 64 * (pq + 1) > end)
                    throw DicomException.DecodeFailed("Invalid JPEG quantisation table");
                var q = new int[64];
                for (int k = 0; k < 64; k++)
                    q[k] = pq == 0 ? data[p + 1 + k] : (data[p + 1 + k * 2] << 8) | data[p + 2 + k * 2];
                quant[tq] = q;
                p += 1 + 64 * (pq + 1);
            }
        }

        /// <summary>Decodes one sequential scan into the component planes; returns the index of the next marker.</summary>
        private static unsafe int DecodeScan(byte* data, int count, int payload, int end, JPEGFrameInfo f, int[][] planes,
            int mcusX, int mcusY, HuffmanTable[] dcTables, HuffmanTable[] acTables, int[][] quant, int restart)
        {
            int ns = payload < end ? data[payload] : 0;
            if (ns is < 1 or > 4 || payload + 4 + ns * 2 > end) throw DicomException.DecodeFailed("Invalid JPEG scan header");
            var comp = new int[ns];
            var dc = new HuffmanTable[ns];
            var ac = new HuffmanTable[ns];
            var q = new int[ns][];
            for (int k = 0; k < ns; k++)
            {
                int idx = f.IndexOfComponent(data[payload + 1 + k * 2]);
                if (idx < 0) throw DicomException.DecodeFailed("Unknown component in scan");
                int td = data[payload + 2 + k * 2] >> 4, ta = data[payload + 2 + k * 2] & 0x0F;
                if (td > 3 || ta > 3 || !dcTables[td].Defined || !acTables[ta].Defined)
                    throw DicomException.DecodeFailed("Missing Huffman table");
                int tq = f.Components[idx].Tq;
                if (tq > 3 || quant[tq] == null) throw DicomException.DecodeFailed("Missing quantisation table");
                (comp[k], dc[k], ac[k], q[k]) = (idx, dcTables[td], acTables[ta], quant[tq]);
            }

            var (hmax, vmax) = MaxSampling(f);
            int shift = 1 << (f.Precision - 1), max = (1 << f.Precision) - 1;
            // A single-component scan is not interleaved: its blocks cover just the component's own size.
            int unitsX = mcusX, units = mcusX * mcusY;
            if (ns == 1)
            {
                var c = f.Components[comp[0]];
                unitsX = ((f.Width * c.H + hmax - 1) / hmax + 7) / 8;
                units = unitsX * (((f.Height * c.V + vmax - 1) / vmax + 7) / 8);
            }

            var reader = new JPEGBitReader(data, count, end);
            var pred = new int[ns];
            var block = new double[64];
            var work = new double[64];
            int left = restart;
            for (int m = 0; m < units; m++)
            {
                if (restart > 0)
                {
                    if (left == 0)
                    {
                        reader.Restart();
                        Array.Clear(pred);
                        left = restart;
                    }
                    left--;
                }
                int ux = m % unitsX, uy = m / unitsX;
                for (int k = 0; k < ns; k++)
                {
                    var c = f.Components[comp[k]];
                    int stride = mcusX * c.H * 8;
                    int bh = ns == 1 ? 1 : c.H, bv = ns == 1 ? 1 : c.V;
                    for (int v = 0; v < bv; v++)
                        for (int h = 0; h < bh; h++)
                        {
                            DecodeBlock(ref reader, dc[k], ac[k], q[k], ref pred[k], block);
                            Idct(block, work, planes[comp[k]], ((uy * bv + v) * 8) * stride + (ux * bh + h) * 8, stride, shift, max);
                        }
                }
            }
            return reader.AlignToMarker();
        }

        /// <summary>Decodes the Huffman-coded coefficients of one block and dequantises them into natural order.</summary>
        private static void DecodeBlock(ref JPEGBitReader reader, HuffmanTable dc, HuffmanTable ac, int[] q, ref int pred, double[] block)
        {
            Array.Clear(block);
            pred += reader.ReceiveExtend(reader.Decode(dc));
            block[0] = (double)pred * q[0];
            for (int k = 1; k < 64; k++)
            {
                int rs = reader.Decode(ac);
                int r = rs >> 4, s = rs & 0x0F;
                if (s == 0)
                {
                    if (r != 15) break;
                    k += 15;
                    continue;
                }
                k += r;
                if (k > 63) throw DicomException.DecodeFailed("Invalid JPEG coefficient run");
                block[ZigZag[k]] = (double)reader.ReceiveExtend(s) * q[k];
            }
        }

        /// <summary>Separable floating-point inverse DCT with level shift, rounding and clamping into the plane.</summary>
        private static void Idct(double[] block, double[] work, int[] plane, int offset, int stride, int shift, int max)
        {
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    double s = 0;
                    for (int u = 0; u < 8; u++) s += block[y * 8 + u] * Cos[x * 8 + u];
                    work[y * 8 + x] = s;
                }
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    double s = 0;
                    for (int v = 0; v < 8; v++) s += work[v * 8 + x] * Cos[y * 8 + v];
                    int val = (int)Math.Floor(s + 0.5) + shift;
                    plane[offset + y * stride + x] = val < 0 ? 0 : val > max ? max : val;
                }
        }

        /// <summary>Upsamples the component planes to full size, interleaves them and converts YCbCr to RGB.</summary>
        private static CodecImage Assemble(JPEGFrameInfo f, int[][] planes, int mcusX, bool ycc)
        {
            int w = f.Width, h = f.Height, nc = f.Components.Length;
            var (hmax, vmax) = MaxSampling(f);
            var samples = new int[w * h * nc];
            for (int k = 0; k < nc; k++)
            {
                var c = f.Components[k];
                int stride = mcusX * c.H * 8;
                int cw = (w * c.H + hmax - 1) / hmax, ch = (h * c.V + vmax - 1) / vmax;
                // Like libjpeg's default "fancy" upsampling, 2:1 horizontal and 2:2 chroma is
                // interpolated (triangle filter, edges replicated); other ratios are replicated.
                bool h2 = c.H * 2 == hmax && cw > 2;
                bool h2v1 = h2 && c.V == vmax, h2v2 = h2 && c.V * 2 == vmax;
                var p = planes[k];
                for (int y = 0; y < h; y++)
                {
                    int r = y * c.V / vmax, row = r * stride;
                    int near = h2v2 ? ((y & 1) == 0 ? Math.Max(r - 1, 0) : Math.Min(r + 1, ch - 1)) * stride : row;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * c.H / hmax, v;
                        if (h2v1 || h2v2)
                        {
                            bool even = (x & 1) == 0;
                            int j = even ? Math.Max(i - 1, 0) : Math.Min(i + 1, cw - 1);
                            if (h2v1) v = (3 * p[row + i] + p[row + j] + (even ? 1 : 2)) >> 2;
                            else
                            {
                                int si = 3 * p[row + i] + p[near + i], sj = 3 * p[row + j] + p[near + j];
                                v = (3 * si + sj + (even ? 8 : 7)) >> 4;
                            }
                        }
                        else v = p[row + i];
                        samples[(y * w + x) * nc + k] = v;
                    }
                }
            }
            if (nc == 3 && ycc)
            {
                int max = (1 << f.Precision) - 1, center = 1 << (f.Precision - 1);
                for (int p = 0; p < samples.Length; p += 3)
                {
                    double y = samples[p], cb = samples[p + 1] - center, cr = samples[p + 2] - center;
                    samples[p] = Clamp(y + 1.402 * cr, max);
                    samples[p + 1] = Clamp(y - 0.344136 * cb - 0.714136 * cr, max);
                    samples[p + 2] = Clamp(y + 1.772 * cb, max);
                }
            }
            return new CodecImage(w, h, nc, f.Precision, samples);
        }

        private static int Clamp(double v, int max)
        {
            int r = (int)Math.Floor(v + 0.5);
            return r < 0 ? 0 : r > max ? max : r;
        }
    }
}
