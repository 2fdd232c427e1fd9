/*
 * Decodes a JPEG 2000 codestream held in a byte range into a pixel-interleaved integer image.
 * Decode parses the main header and each tile-part header, storing marker parameters and each
 * tile-part's data range in fields. It then spreads any PPM packet headers over tiles in tile-part
 * order. Each tile merges main and tile parameters, builds its resolution, subband, code-block and
 * precinct geometry, orders and reads its packets, runs tier-1 decoding and the inverse wavelet,
 * undoes the component transform and writes samples into per-component planes. Assemble maps those
 * planes onto the image grid. Later steps read fields filled by earlier ones, so the order of
 * calls in Decode matters.
 */
namespace DicomCore;

/// <summary>
/// JPEG 2000 codestream decoder. Reference: ITU-T Rec. T.800 (ISO/IEC 15444-1) Annex B–D and A.
/// </summary>
internal sealed class CodestreamDecoder
{
    private readonly byte[] bytes;
    private readonly int start;
    private readonly int end;
    /// <summary>
    /// Reference-grid geometry from SIZ: image extent, image offset, tile size and tile-grid
    /// offset, plus the number of tiles across and down derived from them in ParseSIZ.
    /// </summary>
    private long xsiz, ysiz, xosiz, yosiz, xtsiz, ytsiz, xtosiz, ytosiz, tilesX, tilesY;
    /// <summary>
    /// One entry per component from SIZ, holding precision, signedness and subsampling. Later loops
    /// index it by component number.
    /// </summary>
    private List<ComponentInfo> comps = [];
    /// <summary>
    /// Parameters from the main header. EffectiveParams starts each tile from a clone of these and
    /// then applies the tile-part overrides.
    /// </summary>
    private readonly CodingParameters main = new();
    /// <summary>
    /// One header per tile in raster order, so tile (px, py) sits at index py*tilesX + px. The SOT
    /// tile index selects the entry directly.
    /// </summary>
    private TileHeader[] tiles = [];
    /// <summary>
    /// PPM segments in file order, each holding its index byte and the payload that follows it.
    /// DistributePPM joins and splits them after parsing.
    /// </summary>
    private readonly List<(int chunk, byte[] data)> ppm = [];
    /// <summary>
    /// Tile index of each tile-part in the order the tile-parts appear. DistributePPM uses this to
    /// hand out the joined PPM headers.
    /// </summary>
    private readonly List<int> tilePartOrder = [];

    // assembled components, one plane per component at component resolution
    private readonly List<int[]> planes = [];
    /// <summary>
    /// Parallel to planes: width and height of each component's plane in that component's
    /// subsampled coordinates.
    /// </summary>
    private readonly List<int> planeWidth = [], planeHeight = [];
    /// <summary>
    /// One tier-1 decoder is reused for every code-block, so its data, magnitude and sign buffers
    /// are overwritten by each block and must be read before the next block is decoded.
    /// </summary>
    private readonly BlockDecoder tier1 = new();

    /// <summary>
    /// Stores the byte array and the range holding the codestream. No parsing happens here. All
    /// work starts in Decode.
    /// </summary>
    public CodestreamDecoder(byte[] bytes, int start, int end)
    {
        this.bytes = bytes;
        this.start = start;
        // end is clamped to the array length, so the end checks in the parsers also stop reads at
        // the array's end. start is used as given.
        this.end = Math.Min(end, bytes.Length);
    }

    /// <summary>
    /// Runs the full decode: parse headers, spread PPM headers, allocate one zeroed plane per
    /// component, decode tiles in index order, then interleave. Tiles that are empty or carry no
    /// data leave zeros in their area of the planes.
    /// </summary>
    public CodecImage Decode()
    {
        ParseCodestream();
        DistributePPM();
        // compute plane geometry and allocate
        foreach (ComponentInfo c in comps)
        {
            // Plane size is the subsampled extent of the image area. For example xsiz 101, xosiz 1
            // and Dx 2 give ceil(101/2) - ceil(1/2) = 51 - 1 = 50 columns.
            long w = Jpeg2000Math.CeilDiv(xsiz, c.Dx) - Jpeg2000Math.CeilDiv(xosiz, c.Dx);
            long h = Jpeg2000Math.CeilDiv(ysiz, c.Dy) - Jpeg2000Math.CeilDiv(yosiz, c.Dy);
            planeWidth.Add((int)Math.Max(w, 0));
            planeHeight.Add((int)Math.Max(h, 0));
            // The products here stay small because ParseSIZ caps width, height and total sample
            // count before any plane is allocated.
            planes.Add(new int[Math.Max(w, 0) * Math.Max(h, 0)]);
        }
        for (int t = 0; t < tiles.Length; t++)
        {
            DecodeTile(t);
        }

        return Assemble();
    }

    /// <summary>
    /// Reads a big-endian 16-bit value with no bounds check. Each caller first confirms that two
    /// bytes remain before end.
    /// </summary>
    private int Be16(int p)
    {
        return (bytes[p] << 8) | bytes[p + 1];
    }

    private long Be32(int p)
    {
        // The low half is cast to uint so OR-ing it cannot sign-extend into the high bits.
        return ((long)Be16(p) << 16) | (uint)Be16(p + 2);
    }

    /// <summary>
    /// Marker codes that may appear both in the main header and in tile-part headers (COD, COC,
    /// QCD, QCC, RGN, POC). ParseParameter handles each one, writing into whichever parameter set
    /// it is given.
    /// </summary>
    private static bool IsParameterMarker(int m)
    {
        return m is 0xFF52 or 0xFF53 or 0xFF5C or 0xFF5D or 0xFF5E or 0xFF5F;
    }

    /// <summary>
    /// Scans in two phases. The main header runs from SOC up to the first SOT, with SIZ required
    /// before any parameter marker. Tile-parts follow, each an SOT segment, optional header
    /// segments up to SOD, and a data range that is recorded but not read here.
    /// </summary>
    private void ParseCodestream()
    {
        // The stream must hold at least SOC plus one more marker, and it must open with SOC.
        if (end - start < 4 || Be16(start) != 0xFF4F)
        {
            throw Jpeg2000Math.Error("missing SOC marker");
        }

        int p = start + 2;
        bool haveSiz = false;
        while (true)
        {
            if (p + 2 > end)
            {
                throw Jpeg2000Math.Error("truncated main header");
            }

            int m = Be16(p);
            // The first SOT marker ends the main header. p is left pointing at it for the
            // tile-part loop.
            if (m == 0xFF90)
            {
                break;
            }

            if (m == 0xFFD9)
            {
                throw Jpeg2000Math.Error("codestream contains no tiles");
            }

            // Any value below 0xFF00 is not a marker, which means the header is out of step with
            // the data.
            if (m < 0xFF00)
            {
                throw Jpeg2000Math.Error("invalid marker in main header");
            }

            p += 2;
            // Markers 0xFF30..0xFF3F carry no length field and are skipped as bare markers.
            if (m >= 0xFF30 && m <= 0xFF3F)
            {
                continue;
            }

            if (p + 2 > end)
            {
                throw Jpeg2000Math.Error("truncated main header");
            }

            int len = Be16(p);
            // The length counts its own two bytes, so values under 2 are malformed, and the whole
            // segment must fit before end.
            if (len < 2 || p + len > end)
            {
                throw Jpeg2000Math.Error("invalid marker segment length");
            }

            // The reader covers only the segment body after the length field. Parsers therefore
            // cannot run into the next marker.
            MarkerReader r = new(bytes, p + 2, p + len);
            if (m == 0xFF51)
            {
                // Only the first SIZ counts. Repeats are ignored.
                if (!haveSiz)
                {
                    ParseSIZ(ref r);
                    haveSiz = true;
                }
            }
            else if (IsParameterMarker(m))
            {
                if (!haveSiz)
                {
                    throw Jpeg2000Math.Error("marker segment before SIZ");
                }

                ParseParameter(m, ref r, main);
            }
            else if (m == 0xFF60)
            {
                // The first body byte is the PPM index used later for ordering. The rest is copied
                // because the joined stream is built only after the main header has been fully
                // read.
                int idx = r.U8();
                ppm.Add((idx, bytes.AsSpan(r.Pos, r.End - r.Pos).ToArray()));
            }

            // Markers not handled above, such as comment segments, are skipped by their length.
            p += len;
        }

        if (!haveSiz)
        {
            throw Jpeg2000Math.Error("missing SIZ marker");
        }

        // tile-parts
        while (p + 12 <= end)
        {
            if (Be16(p) != 0xFF90)
            {
                break;
            }

            int lsot = Be16(p + 2);
            int isot = Be16(p + 4);
            long psot = Be32(p + 6);
            // Lsot counts the 10 bytes of the SOT body including itself. Smaller values cannot
            // hold Isot and Psot.
            if (lsot < 10)
            {
                throw Jpeg2000Math.Error("invalid SOT marker");
            }

            if (isot >= tiles.Length)
            {
                throw Jpeg2000Math.Error("invalid tile index");
            }

            TileHeader t = tiles[isot];
            // Tile-part header markers start right after the SOT segment, whatever Lsot says it
            // contains.
            int q = p + 2 + lsot;
            bool haveSod = false;
            // Scans header segments until SOD. If the data runs out first, haveSod stays false and
            // tile-part parsing stops below.
            while (q + 2 <= end)
            {
                int m = Be16(q);
                q += 2;
                if (m == 0xFF93)
                {
                    haveSod = true;
                    break;
                }

                if (m >= 0xFF30 && m <= 0xFF3F)
                {
                    continue;
                }

                // A marker with no room for a length field ends the scan without SOD, which ends
                // tile-part parsing.
                if (q + 2 > end)
                {
                    break;
                }

                int len = Be16(q);
                if (len < 2 || q + len > end)
                {
                    throw Jpeg2000Math.Error("invalid tile-part marker segment");
                }

                MarkerReader r = new(bytes, q + 2, q + len);
                if (IsParameterMarker(m))
                {
                    ParseParameter(m, ref r, t.Params);
                }
                else if (m == 0xFF61)
                {
                    r.U8();
                    t.PackedHeaders.AddRange(bytes.AsSpan(r.Pos, r.End - r.Pos));
                    t.HasPacked = true;
                }

                q += len;
            }

            if (haveSod)
            {
                int dataEnd;
                if (psot == 0)
                {
                    // Psot of zero means the tile-part runs to the end of the codestream, minus a
                    // trailing EOC marker, and must be the last one.
                    dataEnd = end;
                    if (dataEnd - 2 >= q && Be16(dataEnd - 2) == 0xFFD9)
                    {
                        dataEnd -= 2;
                    }
                }
                else
                {
                    // Psot counts from the first byte of the SOT marker. For example SOT at offset
                    // 1000 with Psot 500 gives data ending at 1500, clamped to end.
                    dataEnd = (int)Math.Min(p + psot, end);
                }

                // A Psot shorter than the header would put the data end before its start. It is
                // raised so the range is empty and never negative.
                if (dataEnd < q)
                {
                    dataEnd = q;
                }

                // Each tile may collect several (start, end) ranges. DecodeTile joins them in the
                // order they were added.
                t.Parts.Add((q, dataEnd));
                tilePartOrder.Add(isot);
                if (psot == 0)
                {
                    break;
                }

                // The next SOT is expected exactly where this tile-part's data ends, as set by
                // Psot.
                p = dataEnd;
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reads the SIZ body in field order. The first 16-bit field is read and discarded. Every
    /// 32-bit geometry value is stored as a long so later sums and products do not overflow.
    /// </summary>
    private void ParseSIZ(ref MarkerReader r)
    {
        r.U16();
        xsiz = r.U32();
        ysiz = r.U32();
        xosiz = r.U32();
        yosiz = r.U32();
        xtsiz = r.U32();
        ytsiz = r.U32();
        xtosiz = r.U32();
        ytosiz = r.U32();
        // Component count is a 16-bit field. It is accepted from 1 to 16384.
        int n = r.U16();
        if (n < 1 || n > 16384)
        {
            throw Jpeg2000Math.Error("invalid component count");
        }

        comps = new List<ComponentInfo>(n);
        for (int i = 0; i < n; i++)
        {
            int ssiz = r.U8();
            int dx = r.U8(), dy = r.U8();
            if (dx < 1 || dy < 1)
            {
                throw Jpeg2000Math.Error("invalid component subsampling");
            }

            // The low seven bits hold precision minus one and the top bit marks signed samples.
            // For example 0x87 gives signed 8-bit and 0x0B gives unsigned 12-bit.
            int precision = (ssiz & 0x7F) + 1;
            if (precision > 30)
            {
                throw Jpeg2000Math.Error($"unsupported bit depth {precision}");
            }

            comps.Add(new ComponentInfo(precision, (ssiz & 0x80) != 0, dx, dy));
        }

        // The tile grid must start at or before the image origin and its first tile must overlap
        // the image.
        if (xsiz <= xosiz || ysiz <= yosiz || xtsiz <= 0 || ytsiz <= 0 || xtosiz > xosiz || ytosiz > yosiz || xtosiz + xtsiz <= xosiz || ytosiz + ytsiz <= yosiz)
        {
            throw Jpeg2000Math.Error("invalid image geometry");
        }

        // guard against absurd images (memory safety for malformed data)
        long width = xsiz - xosiz, height = ysiz - yosiz;
        // Size caps bound memory for malformed headers: each side at most 2^20, area at most 2^28,
        // samples over all components at most 2^29.
        if (width > 1 << 20 || height > 1 << 20 || width * height > 1 << 28 || width * height * n > 1 << 29)
        {
            throw Jpeg2000Math.Error("image too large");
        }

        // Tiles are counted from the tile-grid origin to the image's far edge. For example xsiz
        // 1000, xtosiz 0 and xtsiz 256 give ceil(1000/256) = 4 tiles across.
        tilesX = Jpeg2000Math.CeilDiv(xsiz - xtosiz, xtsiz);
        tilesY = Jpeg2000Math.CeilDiv(ysiz - ytosiz, ytsiz);
        // Tile indices in SOT are 16-bit, so more than 65535 tiles could never all be addressed.
        if (tilesX < 1 || tilesY < 1 || tilesX * tilesY > 65535)
        {
            throw Jpeg2000Math.Error("invalid tile count");
        }

        // A header is created for every tile up front, because tile-parts address tiles by index
        // and may arrive in any order.
        tiles = new TileHeader[tilesX * tilesY];
        for (int i = 0; i < tiles.Length; i++)
        {
            tiles[i] = new TileHeader();
        }
    }

    /// <summary>
    /// Component indices in COC, QCC and RGN are one byte when there are fewer than 257 components
    /// and two bytes otherwise. Out-of-range indices are rejected here so later dictionary lookups
    /// stay in range.
    /// </summary>
    private int ReadComponentIndex(ref MarkerReader r)
    {
        int c = comps.Count < 257 ? r.U8() : r.U16();
        if (c >= comps.Count)
        {
            throw Jpeg2000Math.Error("invalid component index");
        }

        return c;
    }

    /// <summary>
    /// Parses the coding-style fields shared by COD and COC: decomposition levels, code-block size
    /// exponents, code-block style, wavelet choice and, when signalled, one precinct-size byte for
    /// each of the Levels+1 resolutions.
    /// </summary>
    private static CodingStyle ParseCodingParameters(ref MarkerReader r, bool customPrecincts)
    {
        CodingStyle cp = new()
        {
            Levels = r.U8()
        };
        // Levels above 32 are rejected, because BuildTileComponent shifts 1L by up to Levels.
        if (cp.Levels > 32)
        {
            throw Jpeg2000Math.Error("invalid number of decomposition levels");
        }

        cp.CodeBlockWidth = r.U8() + 2;
        cp.CodeBlockHeight = r.U8() + 2;
        // Exponents are stored minus 2. Each side is at most 2^10 and the area at most 2^12
        // samples.
        if (cp.CodeBlockWidth > 10 || cp.CodeBlockHeight > 10 || cp.CodeBlockWidth + cp.CodeBlockHeight > 12)
        {
            throw Jpeg2000Math.Error("invalid code-block size");
        }

        cp.Style = r.U8();
        // The two top style bits select coding modes outside this decoder, so such streams are
        // refused outright and not decoded wrongly.
        if ((cp.Style & 0xC0) != 0)
        {
            throw Jpeg2000Math.Error("unsupported code-block style (HTJ2K or Part 2)");
        }

        // Value 1 selects the reversible path (integer coefficients, 5-3 inverse) and 0 the
        // irreversible one (floats, 9-7 inverse). Any other value is refused.
        int t = r.U8();
        if (t > 1)
        {
            throw Jpeg2000Math.Error("unsupported wavelet transform");
        }

        cp.Reversible = t == 1;
        if (customPrecincts)
        {
            for (int i = 0; i <= cp.Levels; i++)
            {
                cp.Precincts.Add((byte)r.U8());
            }
        }

        return cp;
    }

    /// <summary>
    /// Parses the body shared by QCD and QCC into matching exponent and mantissa lists, one pair
    /// per listed subband. The lists always have equal length.
    /// </summary>
    private static QuantizationStyle ParseQuantization(ref MarkerReader r)
    {
        QuantizationStyle q = new()
        {
            GuardBits = r.U8()
        };
        // The first byte packs the style in the low five bits and the guard-bit count in the top
        // three. For example 0x42 gives style 2 with 2 guard bits.
        q.Style = q.GuardBits & 0x1F;
        q.GuardBits >>= 5;
        switch (q.Style)
        {
            case 0:
                while (r.Remaining > 0)
                {
                    // No-quantization style keeps only the 5-bit exponent in the top of each byte.
                    q.Exponents.Add(r.U8() >> 3);
                    q.Mantissas.Add(0);
                }

                break;
            case 1:
            case 2:
                // Each 16-bit entry holds a 5-bit exponent over an 11-bit mantissa. For example
                // 0x4800 gives exponent 9 and mantissa 0. A trailing odd byte is ignored.
                while (r.Remaining >= 2)
                {
                    int v = r.U16();
                    q.Exponents.Add(v >> 11);
                    q.Mantissas.Add(v & 0x7FF);
                }

                break;
            default:
                throw Jpeg2000Math.Error("unsupported quantization style");
        }

        // At least one entry is needed, because style 1 reads entry 0 and the other styles index
        // entries by subband.
        if (q.Exponents.Count == 0)
        {
            throw Jpeg2000Math.Error("empty quantization marker");
        }

        return q;
    }

    /// <summary>
    /// Applies one parameter marker to the given set, which is either the main header's set or a
    /// tile's own set. A later COD or QCD in the same set replaces an earlier one. COC, QCC and RGN
    /// replace per component, and POC entries pile up across segments.
    /// </summary>
    private void ParseParameter(int marker, ref MarkerReader r, CodingParameters p)
    {
        switch (marker)
        {
            case 0xFF52: // COD
                // Scod bits: bit 0 signals custom precinct sizes, bit 1 allows SOP markers before
                // packets, and bit 2 expects EPH markers after packet headers.
                int scod = r.U8();
                int order = r.U8();
                int layers = r.U16();
                int mct = r.U8();
                if (order > 4)
                {
                    throw Jpeg2000Math.Error("invalid progression order");
                }

                if (layers < 1)
                {
                    throw Jpeg2000Math.Error("invalid number of layers");
                }

                p.Cod = ParseCodingParameters(ref r, (scod & 1) != 0);
                p.Order = order;
                p.Layers = layers;
                p.Mct = mct;
                p.Sop = (scod & 2) != 0;
                p.Eph = (scod & 4) != 0;
                p.HasCOD = true;
                break;
            case 0xFF53: // COC
                int ccoc = ReadComponentIndex(ref r);
                int socod = r.U8();
                // A COC carries only the coding-style fields and its own precinct flag.
                // Progression order, layers and MCT always come from COD.
                p.Cocs[ccoc] = ParseCodingParameters(ref r, (socod & 1) != 0);
                break;
            case 0xFF5C: // QCD
                p.Qcd = ParseQuantization(ref r);
                p.HasQCD = true;
                break;
            case 0xFF5D: // QCC
                int cq = ReadComponentIndex(ref r);
                p.Qccs[cq] = ParseQuantization(ref r);
                break;
            case 0xFF5E: // RGN (max-shift only)
                int cr = ReadComponentIndex(ref r);
                // Only style 0 is accepted. The shift is later added to each code-block's
                // bit-plane count and used to split ROI magnitudes.
                if (r.U8() != 0)
                {
                    throw Jpeg2000Math.Error("unsupported ROI style");
                }

                int shift = r.U8();
                if (shift > 29)
                {
                    throw Jpeg2000Math.Error("unsupported ROI shift");
                }

                p.Rgn[cr] = shift;
                break;
            case 0xFF5F: // POC
                // Component fields widen to 16 bits once the image has 257 or more components, as
                // in ReadComponentIndex.
                bool big = comps.Count >= 257;
                int cSize = big ? 9 : 7;
                // Each entry is 7 bytes, or 9 with 16-bit component fields. Leftover bytes too few
                // for a full entry are ignored.
                while (r.Remaining >= cSize)
                {
                    int rs = r.U8();
                    int cs = big ? r.U16() : r.U8();
                    int lye = r.U16();
                    int re = r.U8();
                    int ce = big ? r.U16() : r.U8();
                    // A component end of zero in POC means the maximum component count.
                    if (ce == 0)
                    {
                        ce = big ? 16384 : 256;
                    }

                    int po = r.U8();
                    if (po > 4)
                    {
                        throw Jpeg2000Math.Error("invalid progression order change");
                    }

                    // End values are exclusive and clamped later in BuildPacketOrder. The layer
                    // range always starts at layer 0 there, and the per-precinct cursors drop
                    // repeats.
                    p.Pocs.Add(new ProgressionChange
                    {
                        ResolutionStart = rs,
                        ComponentStart = cs,
                        LayerEnd = lye,
                        ResolutionEnd = re,
                        ComponentEnd = ce,
                        Order = po
                    });
                }

                break;
        }
    }

    /// <summary>
    /// Rebuilds the joined PPM stream and hands out each tile-part's headers. The bytes are
    /// appended to the owning tile's PackedHeaders after any PPT bytes already there. Running out
    /// of stream leaves the remaining tile-parts without headers.
    /// </summary>
    private void DistributePPM()
    {
        if (ppm.Count == 0)
        {
            return;
        }

        // PPM segments are joined by their index byte, and the stable ThenBy keeps file order
        // among equal indices.
        IOrderedEnumerable<((int chunk, byte[] data) e, int i)> ordered = ppm.Select((e, i) => (e, i)).OrderBy(x => x.e.chunk).ThenBy(x => x.i);
        List<byte> stream = [];
        // The loop drops the position index, which was needed only for the tie-break in the sort.
        foreach ((var e, int _) in ordered)
        {
            stream.AddRange(e.data);
        }

        foreach (TileHeader t in tiles)
        {
            // Once PPM is present, every tile reads packet headers from its packed stream, even
            // when no bytes were assigned to it.
            t.HasPacked = true;
        }

        int pos = 0;
        foreach (int ti in tilePartOrder)
        {
            // Fewer than four bytes left cannot hold another length prefix, so the rest of the
            // tile-parts get no header bytes.
            if (pos + 4 > stream.Count)
            {
                break;
            }

            // Each tile-part's PPM headers are prefixed by a 4-byte big-endian length and are
            // consumed in the order tile-parts appeared.
            long len = ((long)stream[pos] << 24) | ((long)stream[pos + 1] << 16) | ((long)stream[pos + 2] << 8) | stream[pos + 3];
            pos += 4;
            // A length that runs past the joined stream is clipped to what remains. For example
            // prefix 00 00 00 05 with only 3 bytes left hands over those 3.
            int e = (int)Math.Min(stream.Count, pos + len);
            for (int i = pos; i < e; i++)
            {
                tiles[ti].PackedHeaders.Add(stream[i]);
            }

            pos = e;
        }
    }

    // ---------- tile decoding ----------

    private CodingParameters EffectiveParams(CodingParameters t)
    {
        CodingParameters p = main.Clone();
        if (t.HasCOD)
        {
            p.HasCOD = true;
            p.Order = t.Order;
            p.Layers = t.Layers;
            p.Mct = t.Mct;
            p.Sop = t.Sop;
            p.Eph = t.Eph;
            p.Cod = t.Cod;
            // A tile COD replaces the main COD and clears the main COC overrides. Tile COCs are
            // applied afterwards, and QCD/QCC follow the same rule.
            p.Cocs = new Dictionary<int, CodingStyle>();
        }

        foreach ((int i, CodingStyle c) in t.Cocs)
        {
            p.Cocs[i] = c;
        }

        if (t.HasQCD)
        {
            p.HasQCD = true;
            p.Qcd = t.Qcd;
            p.Qccs = new Dictionary<int, QuantizationStyle>();
        }

        foreach ((int i, QuantizationStyle c) in t.Qccs)
        {
            p.Qccs[i] = c;
        }

        foreach ((int i, int s) in t.Rgn)
        {
            p.Rgn[i] = s;
        }

        if (t.Pocs.Count > 0)
        {
            p.Pocs = new List<ProgressionChange>(t.Pocs);
        }

        return p;
    }

    /// <summary>
    /// Decodes one tile from parameters to stored samples. The steps must run in this order:
    /// geometry, joined data, packet order, packet headers, tier-1 and wavelet per component,
    /// component transform, store.
    /// </summary>
    private void DecodeTile(int t)
    {
        TileHeader tile = tiles[t];
        CodingParameters p = EffectiveParams(tile.Params);
        if (!p.HasCOD)
        {
            throw Jpeg2000Math.Error("missing COD marker");
        }

        if (!p.HasQCD)
        {
            throw Jpeg2000Math.Error("missing QCD marker");
        }

        // Tiles are numbered in raster order. For example with 4 tiles across, tile 6 is column 2
        // of row 1.
        long px = t % tilesX, py = t / tilesX;
        // The tile's reference-grid rectangle is clipped to the image area. For example tile
        // offset 0, size 256 and image offset 100 make the first tile start at x 100, not 0.
        long tx0 = Math.Max(xtosiz + px * xtsiz, xosiz), ty0 = Math.Max(ytosiz + py * ytsiz, yosiz);
        long tx1 = Math.Min(xtosiz + (px + 1) * xtsiz, xsiz), ty1 = Math.Min(ytosiz + (py + 1) * ytsiz, ysiz);
        // A tile whose clipped rectangle is empty is skipped, and its area in the planes stays
        // zero.
        if (tx1 <= tx0 || ty1 <= ty0)
        {
            return;
        }

        List<TileComponent> tcs = new(comps.Count);
        for (int c = 0; c < comps.Count; c++)
        {
            // A COC, QCC or RGN entry for this component overrides the tile-wide value. An ROI
            // shift of 0 means no region of interest.
            CodingStyle coding = p.Cocs.TryGetValue(c, out CodingStyle? pc) ? pc : p.Cod;
            QuantizationStyle quant = p.Qccs.TryGetValue(c, out QuantizationStyle? pq) ? pq : p.Qcd;
            int roi = p.Rgn.TryGetValue(c, out int pr) ? pr : 0;
            tcs.Add(BuildTileComponent(c, coding, quant, roi, tx0, ty0, tx1, ty1));
        }

        // gather the tile's bit-stream
        long len = 0;
        foreach ((int s, int e) in tile.Parts)
        {
            if (s >= 0 && e <= bytes.Length)
            {
                len += e - s;
            }
        }

        byte[] data = new byte[len];
        int q = 0;
        foreach ((int s, int e) in tile.Parts)
        {
            if (s >= 0 && e <= bytes.Length)
            {
                Buffer.BlockCopy(bytes, s, data, q, e - s);
                q += e - s;
            }
        }

        // Counts precincts over all components and resolutions, because every precinct yields one
        // packet per layer.
        long precincts = 0;
        foreach (TileComponent c in tcs)
        {
            foreach (Resolution r in c.Resolutions)
            {
                precincts += r.Precincts.Count;
            }
        }

        // Caps total packets so damaged headers cannot build very large order lists.
        if (precincts * p.Layers > 1 << 24)
        {
            throw Jpeg2000Math.Error("too many packets in tile");
        }

        List<PacketId> order = BuildPacketOrder(tcs, p, tx0, ty0);
        // With packed headers (PPM or PPT) the header bytes come from their own array and data
        // holds only packet bodies. Otherwise both come from data.
        ReadPackets(order, tcs, data, tile.HasPacked ? tile.PackedHeaders.ToArray() : null, p.Sop, p.Eph);
        foreach (TileComponent tc in tcs)
        {
            // Every component is fully reconstructed before ApplyMCT, because the transform mixes
            // samples across components.
            DecodeTileComponent(tc, data);
        }

        ApplyMCT(tcs, p);
        Store(tcs);
    }

    /// <summary>
    /// Builds the geometry of one tile-component. For each resolution it finds the resolution's
    /// bounds, precinct grid, subbands with step sizes and bit-plane counts, code-blocks clipped to
    /// each band, and for each precinct the code-block range it covers in each band. Caps on
    /// precincts and blocks bound memory for damaged headers.
    /// </summary>
    private TileComponent BuildTileComponent(int c, CodingStyle coding, QuantizationStyle quant, int roi, long tx0, long ty0, long tx1, long ty1)
    {
        ComponentInfo comp = comps[c];
        // Tile-component bounds are the tile rectangle divided by the subsampling, rounded up. For
        // example tile x0 100 with Dx 2 gives 50.
        TileComponent tc = new(c, Jpeg2000Math.CeilDiv(tx0, comp.Dx), Jpeg2000Math.CeilDiv(ty0, comp.Dy), Jpeg2000Math.CeilDiv(tx1, comp.Dx), Jpeg2000Math.CeilDiv(ty1, comp.Dy), coding, roi);
        int levels = coding.Levels;
        long totalPrec = 0, totalBlocks = 0;

        for (int r = 0; r <= levels; r++)
        {
            // Resolution r is the tile-component scaled down by 2^(levels-r), so resolution 0 is
            // the smallest and r = levels is full size. For example with 5 levels, resolution 0
            // divides by 32.
            long scale = 1L << (levels - r);
            long trx0 = Jpeg2000Math.CeilDiv(tc.X0, scale), try0 = Jpeg2000Math.CeilDiv(tc.Y0, scale);
            long trx1 = Jpeg2000Math.CeilDiv(tc.X1, scale), try1 = Jpeg2000Math.CeilDiv(tc.Y1, scale);
            int ppx = coding.PrecinctWidthLog2(r), ppy = coding.PrecinctHeightLog2(r);
            // Above resolution 0 the code-block partition uses the precinct exponent minus one, so
            // an exponent of zero there would go negative.
            if (r > 0 && (ppx == 0 || ppy == 0))
            {
                throw Jpeg2000Math.Error("invalid precinct size");
            }

            long npw = 0, nph = 0;
            if (trx1 > trx0 && try1 > try0)
            {
                // The precinct count covers precinct grid cells from floor(x0/2^ppx) up to
                // ceil(x1/2^ppx). An empty resolution has none.
                npw = Jpeg2000Math.CeilDiv(trx1, 1L << ppx) - (trx0 >> ppx);
                // For example trx0 10, trx1 70 and ppx 5 give ceil(70/32) - (10 >> 5) = 3 - 0 = 3
                // precincts across.
                nph = Jpeg2000Math.CeilDiv(try1, 1L << ppy) - (try0 >> ppy);
            }

            totalPrec += npw * nph;
            if (totalPrec > 1 << 22)
            {
                throw Jpeg2000Math.Error("too many precincts");
            }

            Resolution res = new(trx0, try0, trx1, try1, ppx, ppy, (int)npw, (int)nph);
            // Above resolution 0 a precinct spans half its resolution-level size in each subband,
            // so the code-block partition uses one less bit, and code-blocks never exceed the
            // precinct.
            int cbppx = r == 0 ? ppx : ppx - 1, cbppy = r == 0 ? ppy : ppy - 1;
            // For example precinct exponent 15 at resolution 2 and a code-block exponent of 6 give
            // min(6, 14) = 6, so the nominal block size is kept.
            int pcbw = Math.Min(coding.CodeBlockWidth, cbppx), pcbh = Math.Min(coding.CodeBlockHeight, cbppy);

            // The previous resolution's extent equals the low-pass extent at this level. It is the
            // offset of the high-pass half in the coefficient buffer shared by all resolutions.
            long al0 = 0, al1 = 0;
            if (r > 0)
            {
                Resolution parent = tc.Resolutions[r - 1];
                al0 = parent.TileResX1 - parent.TileResX0;
                al1 = parent.TileResY1 - parent.TileResY0;
            }

            // Resolution 0 holds only band 0 (low-pass on both axes). Each later resolution holds
            // bands 1 to 3, where bit 0 marks high-pass in x and bit 1 high-pass in y, so band 3
            // is high-pass on both axes.
            int lastBand = r == 0 ? 0 : 3;
            for (int b = r == 0 ? 0 : 1; b <= lastBand; b++)
            {
                // Decomposition level of the band. With 5 levels, resolution 0 and resolution 1
                // are both at level 5, and resolution 5 is at level 1.
                int level = r == 0 ? levels : levels - r + 1;
                int xob = b & 1, yob = b >> 1;
                // Subband bounds follow ceil((tc - offset*2^(level-1)) / 2^level), with offset 1
                // on the high-pass axis.
                long bx0 = level == 0 ? tc.X0 : Jpeg2000Math.CeilDiv(tc.X0 - ((long)xob << (level - 1)), 1L << level);
                // For example X0 3 and X1 100 at level 1 give the low band ceil(3/2)..ceil(100/2)
                // = 2..50 and the high band ceil(2/2)..ceil(99/2) = 1..50, so 48 + 49 = 97 columns
                // in total, matching 100 - 3.
                long by0 = level == 0 ? tc.Y0 : Jpeg2000Math.CeilDiv(tc.Y0 - ((long)yob << (level - 1)), 1L << level);
                long bx1 = level == 0 ? tc.X1 : Jpeg2000Math.CeilDiv(tc.X1 - ((long)xob << (level - 1)), 1L << level);
                long by1 = level == 0 ? tc.Y1 : Jpeg2000Math.CeilDiv(tc.Y1 - ((long)yob << (level - 1)), 1L << level);
                // Index into the quantization lists: 0 for the low-pass band at resolution 0, then
                // three per resolution. For example resolution 2, band 3 gives index 6.
                int bi = r == 0 ? 0 : 3 * (r - 1) + b;
                int exponent, mant;
                if (quant.Style == 1)
                {
                    // Scalar-derived quantization signals only the LL exponent. Each later
                    // resolution lowers it by one, and the mantissa is shared.
                    exponent = quant.Exponents[0] - (r == 0 ? 0 : r - 1);
                    mant = quant.Mantissas[0];
                }
                else
                {
                    if (bi >= quant.Exponents.Count)
                    {
                        throw Jpeg2000Math.Error("missing quantization step size");
                    }

                    exponent = quant.Exponents[bi];
                    mant = quant.Mantissas[bi];
                }

                // Mb = guard bits + exponent - 1 is the largest number of magnitude bit-planes a
                // code-block in this band may hold.
                int mb = quant.GuardBits + exponent - 1;
                int gain = b == 0 ? 0 : b == 3 ? 2 : 1;
                // Reversible coding and style 0 keep a step of 1, so the reversible path uses no
                // scaling.
                float delta = 1f;
                if (quant.Style != 0 && !coding.Reversible)
                {
                    // Irreversible step size is 2^(R_b - exponent) * (1 + mantissa/2^11), where
                    // R_b is precision plus the subband gain (0 for LL, 1 for HL/LH, 2 for HH).
                    delta = (float)(Math.Pow(2.0, comp.Precision + gain - exponent) * (1.0 + mant / 2048.0));
                }

                long cbx0 = 0, cby0 = 0, nbx = 0, nby = 0;
                if (bx1 > bx0 && by1 > by0)
                {
                    // The code-block grid is anchored at coordinate 0, so the first block index is
                    // the band start shifted down. For example bx0 50, bx1 130 and 32-sample
                    // blocks give cbx0 1 and ceil(130/32) - 1 = 4 blocks across, with edge blocks
                    // clipped below.
                    cbx0 = bx0 >> pcbw;
                    cby0 = by0 >> pcbh;
                    nbx = Jpeg2000Math.CeilDiv(bx1, 1L << pcbw) - cbx0;
                    nby = Jpeg2000Math.CeilDiv(by1, 1L << pcbh) - cby0;
                }

                totalBlocks += nbx * nby;
                if (totalBlocks > 1 << 20)
                {
                    throw Jpeg2000Math.Error("too many code-blocks");
                }

                // High-pass bands sit after the low-pass extent of the parent resolution inside
                // the interleaved coefficient buffer. al0 and al1 are those widths and heights.
                SubBand band = new(b, bx0, by0, bx1, by1, xob == 1 ? al0 : 0, yob == 1 ? al1 : 0, cbx0, cby0, nbx, nby, mb, delta);
                // Blocks are stored row by row within the band. ReadPackets rebuilds this raster
                // index from a precinct's block coordinates.
                CodeBlock[] blocks = new CodeBlock[nbx * nby];
                int k = 0;
                for (long cy = cby0; cy < cby0 + nby; cy++)
                {
                    for (long cx = cbx0; cx < cbx0 + nbx; cx++)
                    {
                        blocks[k++] = new CodeBlock(Math.Max(cx << pcbw, bx0), Math.Max(cy << pcbh, by0), Math.Min((cx + 1) << pcbw, bx1), Math.Min((cy + 1) << pcbh, by1));
                    }
                }

                band.Blocks = blocks;
                res.Bands.Add(band);
            }

            if (npw > 0 && nph > 0)
            {
                res.Precincts.Capacity = (int)(npw * nph);
                for (long py = 0; py < nph; py++)
                {
                    // The precinct's origin in subband coordinates: the precinct grid cell index
                    // scaled by the subband precinct exponent. At resolution 0 that exponent
                    // equals ppy, so these are resolution coordinates.
                    long sy0 = ((try0 >> ppy) + py) << cbppy;
                    long sy1 = sy0 + (1L << cbppy);
                    for (long pxv = 0; pxv < npw; pxv++)
                    {
                        long sx0 = ((trx0 >> ppx) + pxv) << cbppx;
                        long sx1 = sx0 + (1L << cbppx);
                        CodeBlockGroup[] slots = new CodeBlockGroup[res.Bands.Count];
                        for (int b = 0; b < res.Bands.Count; b++)
                        {
                            SubBand band = res.Bands[b];
                            // Each band's block range inside this precinct is the precinct span in
                            // block units, clipped to the band's own blocks. A precinct that
                            // misses a band gets a group with zero width or height, which
                            // ReadPackets skips.
                            long cbx0 = Math.Max(band.Cbx0, sx0 >> pcbw);
                            long cbx1 = Math.Min(band.Cbx0 + band.Ncbx, sx1 >> pcbw);
                            long cby0 = Math.Max(band.Cby0, sy0 >> pcbh);
                            long cby1 = Math.Min(band.Cby0 + band.Ncby, sy1 >> pcbh);
                            slots[b] = new CodeBlockGroup(cbx0, cby0, (int)Math.Max(0, cbx1 - cbx0), (int)Math.Max(0, cby1 - cby0));
                        }

                        // Precincts are added row by row, so precinct number pn = py * width + px
                        // in both BuildPacketOrder and ReadPackets.
                        res.Precincts.Add(slots);
                    }
                }
            }

            tc.Resolutions.Add(res);
        }

        return tc;
    }

    /// <summary>
    /// Lists every packet of the tile as (component, resolution, precinct, layer) in the order
    /// packets appear in the bit-stream. Each POC entry, or the default progression, adds packets
    /// in its order. Emit drops any packet out of layer sequence or already listed.
    /// </summary>
    private List<PacketId> BuildPacketOrder(List<TileComponent> tcs, CodingParameters prm, long tx0, long ty0)
    {
        int numComps = tcs.Count, maxRes = 0;
        foreach (TileComponent tc in tcs)
        {
            maxRes = Math.Max(maxRes, tc.Resolutions.Count);
        }

        // per (component, resolution, precinct) cursor: next layer to emit
        List<int[]> next = [];
        foreach (TileComponent tc in tcs)
        {
            for (int r = 0; r < maxRes; r++)
            {
                int np = r < tc.Resolutions.Count ? tc.Resolutions[r].Precincts.Count : 0;
                next.Add(new int[np]);
            }
        }

        List<PacketId> output = [];
        void Emit(int c, int r, int pn, int l)
        {
            int[] cur = next[c * maxRes + r];
            // The per-precinct cursor only accepts the next layer in sequence. A packet already
            // emitted by an earlier POC entry is never repeated, and one out of sequence is
            // skipped.
            if (cur[pn] != l)
            {
                return;
            }

            cur[pn] = l + 1;
            output.Add(new PacketId(c, r, pn, l));
        }

        // a bit stream with no POC markers is one progression carrying the codestream's default order
        List<ProgressionChange> progression = prm.Pocs;
        if (progression.Count == 0)
        {
            // Without POC, one progression covers every layer, resolution and component in the
            // default order.
            progression = [new ProgressionChange { ResolutionStart = 0, ComponentStart = 0, LayerEnd = prm.Layers, ResolutionEnd = maxRes, ComponentEnd = numComps, Order = prm.Order }];
        }

        List<OrderEntry> pending = [];
        foreach (ProgressionChange q in progression)
        {
            // Resolution and component ends are exclusive and clamped to what the tile holds.
            // Entries that end up empty are skipped.
            int rs = q.ResolutionStart, re = Math.Min(q.ResolutionEnd, maxRes), cs = q.ComponentStart, ce = Math.Min(q.ComponentEnd, numComps);
            int le = Math.Min(q.LayerEnd, prm.Layers);
            if (rs >= re || cs >= ce || le <= 0)
            {
                continue;
            }

            switch (q.Order)
            {
                case 0: // layer-resolution-component-precinct
                    // Layer outermost: every precinct of every resolution and component is emitted
                    // for layer 0 before any layer-1 packet.
                    for (int l = 0; l < le; l++)
                    {
                        for (int r = rs; r < re; r++)
                        {
                            for (int c = cs; c < ce; c++)
                            {
                                if (r >= tcs[c].Resolutions.Count)
                                {
                                    continue;
                                }

                                int np = tcs[c].Resolutions[r].Precincts.Count;
                                for (int pn = 0; pn < np; pn++)
                                {
                                    Emit(c, r, pn, l);
                                }
                            }
                        }
                    }

                    break;
                case 1: // resolution-layer-component-precinct
                    // Resolution outermost: all layers of the smallest resolution come before any
                    // packet of the next resolution.
                    for (int r = rs; r < re; r++)
                    {
                        for (int l = 0; l < le; l++)
                        {
                            for (int c = cs; c < ce; c++)
                            {
                                if (r >= tcs[c].Resolutions.Count)
                                {
                                    continue;
                                }

                                int np = tcs[c].Resolutions[r].Precincts.Count;
                                for (int pn = 0; pn < np; pn++)
                                {
                                    Emit(c, r, pn, l);
                                }
                            }
                        }
                    }

                    break;
                default: // resolution-position-component-layer (2), position-component-resolution-layer (3), component-position-resolution-layer (4)
                    // Position-driven orders collect one entry per (component, resolution,
                    // precinct), sort them by the order's key tuple, then emit all layers for each
                    // entry.
                    pending.Clear();
                    for (int c = cs; c < ce; c++)
                    {
                        TileComponent tc = tcs[c];
                        ComponentInfo comp = comps[c];
                        int resolutionCount = tc.Resolutions.Count;
                        if (rs >= resolutionCount)
                        {
                            continue;
                        }

                        int top = Math.Min(re, resolutionCount);
                        for (int r = rs; r < top; r++)
                        {
                            Resolution res = tc.Resolutions[r];
                            // Number of halvings between this resolution and full size. For
                            // example with 6 resolutions, resolution 2 is 3 halvings down.
                            int shift = resolutionCount - 1 - r;
                            for (int py = 0; py < res.NumPrecinctsHigh; py++)
                            {
                                // Precinct origins are mapped back to reference-grid coordinates
                                // (scaled by the resolution shift and subsampling, then clamped to
                                // the tile origin) so position-driven orders can sort across
                                // components.
                                long rcpy = ((res.TileResY0 >> res.Ppy) + py) << res.Ppy;
                                long sy = Math.Max(comp.Dy * (rcpy << shift), ty0);
                                for (int pxv = 0; pxv < res.NumPrecinctsWide; pxv++)
                                {
                                    long rcpx = ((res.TileResX0 >> res.Ppx) + pxv) << res.Ppx;
                                    long sx = Math.Max(comp.Dx * (rcpx << shift), tx0);
                                    int pn = py * res.NumPrecinctsWide + pxv;
                                    switch (q.Order)
                                    {
                                        case 2:
                                            // Keys by order: 2 sorts by resolution, then y, x,
                                            // component. 3 sorts by y, x, component, resolution. 4
                                            // sorts by component, y, x, resolution.
                                            pending.Add(new OrderEntry { Key0 = r, Key1 = sy, Key2 = sx, Key3 = c, Component = c, Resolution = r, Precinct = pn });
                                            break;
                                        case 3:
                                            pending.Add(new OrderEntry { Key0 = sy, Key1 = sx, Key2 = c, Key3 = r, Component = c, Resolution = r, Precinct = pn });
                                            break;
                                        default:
                                            pending.Add(new OrderEntry { Key0 = c, Key1 = sy, Key2 = sx, Key3 = r, Component = c, Resolution = r, Precinct = pn });
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    pending.Sort(OrderEntryComparer.Shared);
                    foreach (OrderEntry e in pending)
                    {
                        for (int l = 0; l < le; l++)
                        {
                            Emit(e.Component, e.Resolution, e.Precinct, l);
                        }
                    }

                    break;
            }
        }

        return output;
    }

    /// <summary>
    /// Compares entries key by key and falls back to the precinct number. Entries with equal keys
    /// therefore keep raster precinct order.
    /// </summary>
    private sealed class OrderEntryComparer : IComparer<OrderEntry>
    {
        public static readonly OrderEntryComparer Shared = new();

        public int Compare(OrderEntry a, OrderEntry b)
        {
            int c = a.Key0.CompareTo(b.Key0);
            if (c != 0)
            {
                return c;
            }

            c = a.Key1.CompareTo(b.Key1);
            if (c != 0)
            {
                return c;
            }

            c = a.Key2.CompareTo(b.Key2);
            if (c != 0)
            {
                return c;
            }

            c = a.Key3.CompareTo(b.Key3);
            return c == 0 ? a.Precinct.CompareTo(b.Precinct) : c;
        }
    }

    /// <summary>
    /// Sort keys for position-driven progression. Keys are longs so they can hold reference-grid
    /// positions as well as indices.
    /// </summary>
    private struct OrderEntry
    {
        public long Key0, Key1, Key2, Key3;
        public int Component, Resolution, Precinct;
    }

    /// <summary>
    /// Decodes the variable-length pass count. 0 gives 1, 10 gives 2, 11 plus two bits gives 3 to
    /// 5, 1111 plus five bits gives 6 to 36, and five bits of all ones add seven more bits for 37
    /// to 164. For example 1111 00100 gives 10.
    /// </summary>
    private static int ReadPassCount(ref BitReader bits)
    {
        if (bits.Bit() == 0)
        {
            return 1;
        }

        if (bits.Bit() == 0)
        {
            return 2;
        }

        int v = (int)bits.Bits(2);
        if (v < 3)
        {
            return 3 + v;
        }

        v = (int)bits.Bits(5);
        return v < 31 ? 6 + v : 37 + (int)bits.Bits(7);
    }

    /// <summary>
    /// Reads each packet header in list order and, for every contributing code-block, records
    /// (segment index, data offset, length) in the block's chunks. pos tracks packet bodies in
    /// data. hpos tracks headers in packed when it is present. Any bad or overrun header stops
    /// reading, and all earlier packets are kept.
    /// </summary>
    private static void ReadPackets(List<PacketId> order, List<TileComponent> tcs, byte[] data, byte[]? packed, bool sop, bool eph)
    {
        int dataLen = data.Length;
        byte[] source = packed ?? data;
        int sourceLen = source.Length;
        int pos = 0, hpos = 0;
        List<int> details = [];
        foreach (PacketId e in order)
        {
            TileComponent tc = tcs[e.Component];
            Resolution res = tc.Resolutions[e.Resolution];
            // A precinct number past the resolution's list cannot occur for packets built by
            // BuildPacketOrder, but it is skipped here as a guard.
            if (e.Precinct >= res.Precincts.Count)
            {
                continue;
            }

            CodeBlockGroup[] slots = res.Precincts[e.Precinct];
            // A SOP marker segment is 6 bytes (marker, length, sequence number). It is skipped
            // only when it is actually present, since the flag permits but does not force one
            // before each packet.
            if (sop && pos + 6 <= dataLen && data[pos] == 0xFF && data[pos + 1] == 0x91)
            {
                pos += 6;
            }

            // When PPM or PPT headers exist, headers come from their own stream (hpos) and pos
            // advances only over packet bodies.
            int src = packed == null ? pos : hpos;
            // When the header source is used up, no later packet can be read, so the loop ends.
            if (src >= sourceLen)
            {
                break;
            }

            BitReader bits = new(source, src, sourceLen);
            details.Clear();
            bool bad = false;
            // A first bit of 0 marks an empty packet: no code-block data, only alignment and an
            // optional EPH.
            if (bits.Bit() == 1)
            {
                int coding = tc.Coding.Style;
                for (int b = 0; b < res.Bands.Count && !bad; b++)
                {
                    SubBand band = res.Bands[b];
                    CodeBlockGroup slot = slots[b];
                    if (slot.Width <= 0 || slot.Height <= 0)
                    {
                        continue;
                    }

                    TagTree? inclusionTree = slot.Inclusion, zeroPlaneTree = slot.ZeroPlanes;
                    if (inclusionTree is null || zeroPlaneTree is null)
                    {
                        continue;
                    }

                    for (int y = 0; y < slot.Height && !bad; y++)
                    {
                        for (int x = 0; x < slot.Width; x++)
                        {
                            int index = y * slot.Width + x;
                            // Converts the group-local block position to the band's raster index.
                            // For example Cbx0 1 and Ncbx 4, with the group starting at column 3
                            // on the band's second block row, give 1*4 + (3-1) = 6 for x 0.
                            long raster = (slot.Cy0 + y - band.Cby0) * band.Ncbx + (slot.Cx0 + x - band.Cbx0);
                            if (raster < 0 || raster >= band.Blocks.Length)
                            {
                                bad = true;
                                break;
                            }

                            int blockIndex = (int)raster;
                            ref CodeBlock block = ref band.Blocks[blockIndex];
                            bool firstIn = !block.Included;
                            // On a code-block's first inclusion the inclusion tag tree is queried
                            // against threshold layer+1. Once included, a single bit signals
                            // whether the block contributes in this layer.
                            if (firstIn ? inclusionTree.Decode(index, e.Layer + 1, ref bits) : bits.Bit() == 1)
                            {
                                if (firstIn)
                                {
                                    int zp = 1;
                                    // The zero bit-plane count is the tag-tree value, found by
                                    // raising the threshold until the node resolves. More than 74
                                    // is treated as corrupt so a bad stream cannot loop without
                                    // end.
                                    while (!zeroPlaneTree.Decode(index, zp, ref bits))
                                    {
                                        zp++;
                                        if (zp > 74)
                                        {
                                            bad = true;
                                            break;
                                        }
                                    }

                                    if (bad)
                                    {
                                        break;
                                    }

                                    // ZeroPlanes is later subtracted from the band's bit-plane
                                    // count to give the planes this block actually codes.
                                    block.ZeroPlanes = zeroPlaneTree.ValueAt(index);
                                    block.Included = true;
                                }

                                int passes = ReadPassCount(ref bits);
                                // Lblock starts from the block's stored value and only grows, so
                                // later packets for the same block read longer length fields.
                                int inc = block.Lblock;
                                // Each leading 1 bit raises Lblock permanently for this
                                // code-block. The cap of 32 keeps the later Bits(n) read within a
                                // 32-bit width.
                                while (bits.Bit() == 1)
                                {
                                    inc++;
                                    if (inc > 32)
                                    {
                                        bad = true;
                                        break;
                                    }
                                }

                                if (bad)
                                {
                                    break;
                                }

                                block.Lblock = inc;
                                // SegPasses keeps the pass count of each codeword segment and
                                // persists across packets, so a segment left partly full can be
                                // continued in a later layer.
                                List<int> segs = block.SegPasses ??= new List<int>();
                                if (segs.Count == 0)
                                {
                                    segs.Add(0);
                                }

                                int cur = segs.Count - 1;
                                // A new codeword segment starts once the current one holds the
                                // most passes the code-block style allows, so lengths are assigned
                                // per segment and not per packet.
                                if (segs[cur] >= Jpeg2000Math.MaxPasses(cur, coding))
                                {
                                    segs.Add(0);
                                    cur++;
                                }

                                while (passes > 0)
                                {
                                    // Passes are split so no segment exceeds the maximum that
                                    // Jpeg2000Math.MaxPasses gives for that index and style. Each
                                    // piece gets its own length field.
                                    int chunk = Math.Min(Jpeg2000Math.MaxPasses(cur, coding) - segs[cur], passes);
                                    // The length field is Lblock plus floor(log2(passes in this
                                    // segment)) bits wide. For example Lblock 3 with 5 passes
                                    // reads 3 + 2 = 5 bits.
                                    int n = inc + Jpeg2000Math.FloorLog2(chunk);
                                    if (n > 32)
                                    {
                                        bad = true;
                                        break;
                                    }

                                    long length = bits.Bits(n);
                                    segs[cur] += chunk;
                                    // Each contribution is stored as four ints (band, block,
                                    // segment, length), because the body offsets are known only
                                    // once the header has ended.
                                    details.Add(b);
                                    details.Add(blockIndex);
                                    details.Add(cur);
                                    details.Add((int)Math.Min(length, int.MaxValue));
                                    passes -= chunk;
                                    if (passes > 0)
                                    {
                                        segs.Add(0);
                                        cur++;
                                    }
                                }

                                if (bad)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (bad)
            {
                break;
            }

            // An overrun means the header ran past its source. The remaining packets cannot be
            // placed, so reading stops and whatever was gathered so far is decoded.
            if (bits.Overrun)
            {
                break;
            }

            bits.Align();
            // EPH is skipped only when the flag is set and the marker bytes are actually there.
            if (eph && bits.Pos + 2 <= sourceLen && source[bits.Pos] == 0xFF && source[bits.Pos + 1] == 0x92)
            {
                bits.Pos += 2;
            }

            if (packed == null)
            {
                // Without separate headers the body starts right after the aligned header in data.
                pos = bits.Pos;
            }
            else
            {
                hpos = bits.Pos;
            }

            // Body lengths are applied only after the header is fully read and aligned, because
            // the body bytes start where the header ends. With separate packed headers, pos counts
            // body bytes only.
            for (int k = 0; k + 3 < details.Count; k += 4)
            {
                SubBand band = res.Bands[details[k]];
                // A length that runs past the tile data is clipped, so a truncated stream yields
                // shorter chunks and never reads out of range.
                int length = Math.Min(details[k + 3], Math.Max(0, dataLen - pos));
                List<int> chunks = band.Blocks[details[k + 1]].Chunks ??= new List<int>();
                // Segment indices go into chunks in non-decreasing order per block, because segs
                // only grows. DecodeTileComponent relies on this to gather bytes by segment.
                chunks.Add(details[k + 2]);
                chunks.Add(pos);
                chunks.Add(length);
                pos += length;
            }
        }
    }

    /// <summary>
    /// Reconstructs one tile-component. It makes an int buffer (reversible) or float buffer
    /// (irreversible) the size of the tile-component. Each code-block's chunks are gathered into
    /// tier-1's buffer by segment, decoded, and placed at the band's offset in the interleaved
    /// layout. The inverse wavelet then runs over the whole buffer using the resolution extents.
    /// </summary>
    private unsafe void DecodeTileComponent(TileComponent tc, byte[] data)
    {
        long w = tc.X1 - tc.X0, h = tc.Y1 - tc.Y0;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        int cw = (int)w, ch = (int)h;
        bool rev = tc.Coding.Reversible;
        if (rev)
        {
            tc.Ints = new int[cw * ch];
        }
        else
        {
            tc.Floats = new float[cw * ch];
        }

        int coding = tc.Coding.Style;
        int roi = tc.RoiShift;
        // Max-shift ROI: coefficients at or above 2^(shift+1) in the doubled magnitude scale
        // belong to the region and are shifted back down by roi. For example with roi 3,
        // magnitudes of 16 or more are shifted right by 3.
        int maxMag = roi > 0 ? 1 << (roi + 1) : int.MaxValue;
        List<int> segmentEnds = [];
        List<int> noChunks = [];
        fixed (byte* pd = data)
        fixed (int* pi = tc.Ints)
        fixed (float* pf = tc.Floats)
        {
            foreach (Resolution res in tc.Resolutions)
            {
                foreach (SubBand band in res.Bands)
                { // dequantize and place coefficients
                    // Maps band type to the orientation value passed to tier-1: band 1 gives 1,
                    // band 3 gives 2, and bands 0 and 2 give 0.
                    int orient = band.Type == 1 ? 1 : band.Type == 3 ? 2 : 0;
                    float halfDelta = 0.5f * band.Delta;
                    CodeBlock[] blocks = band.Blocks;
                    for (int n = 0; n < blocks.Length; n++)
                    {
                        ref CodeBlock block = ref blocks[n];
                        if (block.SegPasses == null || block.SegPasses.Count == 0)
                        {
                            // Blocks that were never included in any packet keep all-zero
                            // coefficients.
                            continue;
                        }

                        // The count of bit-planes to decode is Mb plus the ROI shift minus the
                        // signalled zero planes. Zero or negative means the block carries nothing.
                        int magBits = band.Mb + roi - block.ZeroPlanes;
                        if (magBits <= 0)
                        {
                            continue;
                        }

                        if (magBits > 30)
                        {
                            throw Jpeg2000Math.Error("too many bit-planes in code-block");
                        }

                        long bw = block.X1 - block.X0, bh = block.Y1 - block.Y0;
                        if (bw <= 0 || bh <= 0)
                        {
                            continue;
                        }

                        // Position of the block in the coefficient buffer: band offset plus the
                        // block's place within the band. For example a high-pass band with offset
                        // 48 and X0 1 puts a block at X0 10 in column 57.
                        long ox = band.OffX + block.X0 - band.X0, oy = band.OffY + block.Y0 - band.Y0;
                        if (ox < 0 || oy < 0 || ox + bw > cw || oy + bh > ch)
                        {
                            continue;
                        }

                        int cbw = (int)bw, cbh = (int)bh, px = (int)ox, py = (int)oy;
                        List<int> segs = block.Chunks ?? noChunks;
                        int total = 0;
                        int j = 0;
                        for (; j + 2 < segs.Count; j += 3)
                        {
                            total += segs[j + 2];
                        }

                        // The buffer holds all of the block's chunk bytes plus two spare bytes.
                        tier1.ReserveData(total + 2);
                        byte* cdata = tier1.Data;
                        segmentEnds.Clear();
                        int dpos = 0;
                        j = 0;
                        int segCount = block.SegPasses.Count;
                        // Every segment gets an end entry, even an empty one, so segmentEnds stays
                        // aligned with SegPasses. For example 10 bytes in segment 0 and 4 in
                        // segment 1 give ends 10 and 14.
                        for (int sc = 0; sc < segCount; sc++)
                        {
                            while (j + 2 < segs.Count && segs[j] == sc)
                            {
                                int off = segs[j + 1], len = segs[j + 2];
                                // Chunks that are empty or fall outside data contribute nothing,
                                // and the segment is simply shorter.
                                if (len > 0 && off >= 0 && (long)off + len <= data.Length && pd != null)
                                {
                                    Buffer.MemoryCopy(pd + off, cdata + dpos, len, len);
                                    dpos += len;
                                }

                                j += 3;
                            }

                            segmentEnds.Add(dpos);
                        }

                        tier1.Decode(segmentEnds, block.SegPasses, cbw, cbh, magBits, orient, coding);
                        int* mag = tier1.Magnitudes;
                        byte* sgn = tier1.Signs;
                        // Tier-1 buffers carry a one-sample border on every side, so row y of the
                        // block begins at (y+1)*stride+1.
                        int stride = cbw + 2;
                        if (rev)
                        {
                            int* dst = pi;
                            for (int y = 0; y < cbh; y++)
                            {
                                int si = (y + 1) * stride + 1, di = (py + y) * cw + px;
                                for (int x = 0; x < cbw; x++)
                                {
                                    int m = mag[si];
                                    if (m != 0)
                                    {
                                        if (m >= maxMag)
                                        {
                                            m >>= roi;
                                        }

                                        // Magnitudes come back with one extra low half bit, so the
                                        // reversible path halves them to get the integer
                                        // coefficient.
                                        int half = m >> 1;
                                        // For example magnitude 13 with the sign set gives 13 >> 1
                                        // = 6, stored as -6.
                                        dst[di] = sgn[si] != 0 ? -half : half;
                                    }

                                    si++;
                                    di++;
                                }
                            }
                        }
                        else
                        {
                            float* dst = pf;
                            for (int y = 0; y < cbh; y++)
                            {
                                int si = (y + 1) * stride + 1, di = (py + y) * cw + px;
                                for (int x = 0; x < cbw; x++)
                                {
                                    int m = mag[si];
                                    if (m != 0)
                                    {
                                        if (m >= maxMag)
                                        {
                                            m >>= roi;
                                        }

                                        // Irreversible reconstruction multiplies by half the step
                                        // size, matching the half-bit scale used in the reversible
                                        // path.
                                        float v = m * halfDelta;
                                        dst[di] = sgn[si] != 0 ? -v : v;
                                    }

                                    si++;
                                    di++;
                                }
                            }
                        }
                    }
                }
            }

            // With zero levels the buffer already holds samples and no inverse transform is run.
            if (tc.Coding.Levels > 0)
            {
                if (rev)
                {
                    if (pi != null)
                    {
                        Wavelet.InverseDWT53(pi, cw, tc.Resolutions);
                    }
                }
                else if (pf != null)
                {
                    Wavelet.InverseDWT97(pf, cw, tc.Resolutions);
                }
            }
        }
    }

    private static unsafe void ApplyMCT(List<TileComponent> tcs, CodingParameters prm)
    {
        // The component transform acts only on the first three components and needs at least three
        // of them. Any further components are left unchanged.
        if (prm.Mct == 0 || tcs.Count < 3)
        {
            return;
        }

        TileComponent c0 = tcs[0], c1 = tcs[1], c2 = tcs[2];
        long w = c0.X1 - c0.X0, h = c0.Y1 - c0.Y0;
        // The transform is skipped when the three components differ in size, such as with
        // subsampled chroma, because samples would not pair one to one.
        if (w <= 0 || h <= 0 || c1.X1 - c1.X0 != w || c1.Y1 - c1.Y0 != h || c2.X1 - c2.X0 != w || c2.Y1 - c2.Y0 != h)
        {
            return;
        }

        long n = w * h;
        // All three components must use the same wavelet kind. Reversible uses the integer
        // transform and irreversible the float one, and a mix is refused.
        bool rev = c0.Coding.Reversible, r1 = c1.Coding.Reversible, r2 = c2.Coding.Reversible;
        if (rev && r1 && r2)
        {
            if (c0.Ints.Length != n || c1.Ints.Length != n || c2.Ints.Length != n)
            {
                return;
            }

            fixed (int* p0 = c0.Ints, p1 = c1.Ints, p2 = c2.Ints)
            {
                for (long i = 0; i < n; i++)
                {
                    int y = p0[i], cb = p1[i], cr = p2[i];
                    // Inverse reversible colour transform: G = Y - floor((Cb+Cr)/4), R = Cr + G, B
                    // = Cb + G. For example Y=10, Cb=2, Cr=6 gives G=8, R=14, B=10.
                    int g = y - ((cb + cr) >> 2);
                    p0[i] = cr + g;
                    p1[i] = g;
                    p2[i] = cb + g;
                }
            }
        }
        else if (!rev && !r1 && !r2)
        {
            if (c0.Floats.Length != n || c1.Floats.Length != n || c2.Floats.Length != n)
            {
                return;
            }

            fixed (float* p0 = c0.Floats, p1 = c1.Floats, p2 = c2.Floats)
            {
                for (long i = 0; i < n; i++)
                {
                    float y = p0[i], cb = p1[i], cr = p2[i];
                    p0[i] = y + 1.402f * cr;
                    p1[i] = y - 0.34413f * cb - 0.71414f * cr;
                    // For example Y 100, Cb 0 and Cr 10 give R 114.02, G 92.86 and B 100.
                    p2[i] = y + 1.772f * cb;
                }
            }
        }
        else
        {
            throw Jpeg2000Math.Error("multiple component transform over mixed wavelet types");
        }
    }

    /// <summary>
    /// Copies each tile-component into its plane. It adds back the level offset for unsigned
    /// samples, clamps to the component's range and, on the float path, rounds first.
    /// Tile-components whose buffer size or placement does not match are skipped.
    /// </summary>
    private unsafe void Store(List<TileComponent> tcs)
    {
        foreach (TileComponent tc in tcs)
        {
            int c = tc.Index;
            ComponentInfo comp = comps[c];
            long tw = tc.X1 - tc.X0, th = tc.Y1 - tc.Y0;
            if (tw <= 0 || th <= 0)
            {
                continue;
            }

            long x0 = Jpeg2000Math.CeilDiv(xosiz, comp.Dx), y0 = Jpeg2000Math.CeilDiv(yosiz, comp.Dy);
            int pw = planeWidth[c], ph = planeHeight[c];
            // The plane starts at the image offset in component coordinates, so the tile lands at
            // its distance from that origin. For example offset 0 and a tile at X0 256 give column
            // 256.
            long px = tc.X0 - x0, py = tc.Y0 - y0;
            if (px < 0 || py < 0 || px + tw > pw || py + th > ph)
            {
                continue;
            }

            int iw = (int)tw, ih = (int)th, ipx = (int)px, ipy = (int)py;
            int precision = comp.Precision;
            // Unsigned samples were coded centred on zero, so 2^(precision-1) is added back. For
            // example 8-bit data gets +128 and is clamped to 0..255.
            long dc = comp.Signed ? 0 : 1L << (precision - 1);
            long lo = comp.Signed ? -(1L << (precision - 1)) : 0;
            long hi = comp.Signed ? (1L << (precision - 1)) - 1 : (1L << precision) - 1;
            bool rev = tc.Coding.Reversible;
            fixed (int* plane = planes[c])
            {
                if (rev)
                { // level shift, clamp and copy to plane
                    if (tc.Ints.Length != (long)iw * ih)
                    {
                        continue;
                    }

                    fixed (int* s0 = tc.Ints)
                    {
                        for (int y = 0; y < ih; y++)
                        {
                            int di = (ipy + y) * pw + ipx, si = y * iw;
                            for (int x = 0; x < iw; x++)
                            {
                                long v = s0[si] + dc;
                                // For example unsigned 8-bit with a coefficient of -130 gives -2,
                                // which is clamped to 0.
                                plane[di] = (int)(v < lo ? lo : v > hi ? hi : v);
                                di++;
                                si++;
                            }
                        }
                    }
                }
                else
                {
                    if (tc.Floats.Length != (long)iw * ih)
                    {
                        continue;
                    }

                    // Clamping happens before the DC shift is added, so the bounds are shifted by
                    // dc as well.
                    float fLo = lo - dc, fHi = hi - dc;
                    fixed (float* s0 = tc.Floats)
                    {
                        for (int y = 0; y < ih; y++)
                        {
                            int di = (ipy + y) * pw + ipx, si = y * iw;
                            for (int x = 0; x < iw; x++)
                            {
                                // Rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
                                float v = MathF.Round(s0[si], MidpointRounding.ToEven);
                                // The negated test also catches NaN, which then takes the lower
                                // bound.
                                if (!(v >= fLo))
                                {
                                    v = fLo;
                                }

                                if (v > fHi)
                                {
                                    v = fHi;
                                }

                                // v already lies within the shifted bounds, so adding dc gives a
                                // value within lo..hi.
                                plane[di] = (int)((long)v + dc);
                                di++;
                                si++;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the output at full image size with one int per component per pixel. Subsampled planes
    /// are spread by repeating samples. The precision reported for the image is taken from
    /// component 0.
    /// </summary>
    private unsafe CodecImage Assemble()
    {
        int iw = (int)(xsiz - xosiz), ih = (int)(ysiz - yosiz), nc = comps.Count;
        int[] pixels = new int[(long)iw * ih * nc];
        fixed (int* po = pixels)
        {
            for (int c = 0; c < nc; c++)
            {
                ComponentInfo comp = comps[c];
                int pw = planeWidth[c], ph = planeHeight[c];
                if (pw <= 0 || ph <= 0)
                {
                    continue;
                }

                long ox = Jpeg2000Math.CeilDiv(xosiz, comp.Dx), oy = Jpeg2000Math.CeilDiv(yosiz, comp.Dy);
                // per-component, per-axis mapping avoids O(image*components) division
                int[] cx = new int[iw];
                for (int x = 0; x < iw; x++)
                {
                    // Each output column maps to the floor-divided sample of the subsampled plane,
                    // clamped to the plane edge.
                    cx[x] = (int)Math.Min(Math.Max(Jpeg2000Math.FloorDiv(xosiz + x, comp.Dx) - ox, 0), pw - 1);
                }

                fixed (int* ps = planes[c])
                {
                    for (int y = 0; y < ih; y++)
                    {
                        // Rows use the same floor-divided, clamped mapping as columns, giving the
                        // row's start offset in the plane.
                        int ci = (int)Math.Min(Math.Max(Jpeg2000Math.FloorDiv(yosiz + y, comp.Dy) - oy, 0), ph - 1) * pw;
                        // Output is pixel-interleaved: component c of pixel (x,y) sits at (y*iw +
                        // x)*nc + c.
                        long di = ((long)y * iw * nc) + c;
                        int* dst = po + di;
                        int* src = ps + ci;
                        for (int x = 0; x < iw; x++)
                        {
                            *dst = src[cx[x]];
                            dst += nc;
                        }
                    }
                }
            }
        }

        return new CodecImage(iw, ih, nc, comps[0].Precision, pixels);
    }
}
