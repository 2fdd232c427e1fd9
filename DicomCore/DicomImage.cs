/*
 * Wraps a parsed file's pixel data and decodes one frame at a time into a buffer, and reads
 * per-frame geometry, rescale and window values. The constructor checks for pixel data, builds the
 * pixel layout and may lower the declared frame count to what native data actually holds.
 * DecodeFrame takes one of two paths: native data is sliced by frame length (1-bit data is
 * repacked bit by bit), while encapsulated data is first reassembled from fragments and then sent
 * to the codec that matches the transfer syntax. The geometry accessors look in per-frame
 * functional groups, then shared groups, then top-level attributes.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace DicomCore;

/// <summary>
/// A single- or multi-frame image backed by a <see cref="DicomFile"/>, decodable one frame at a time.
/// </summary>
public sealed class DicomImage
{
    public DicomFile File { get; }
    public PixelDescriptor Descriptor { get; }
    public DicomDataset Dataset => File.Dataset;
    public int FrameCount => Descriptor.NumberOfFrames;

    /// <summary>
    /// Built only when the photometric interpretation is PALETTE COLOR, otherwise null; passed to
    /// the converter on every native and compressed decode path except 1-bit.
    /// </summary>
    private readonly PaletteLUT? palette;

    public DicomImage(DicomFile file)
    {
        if (!file.Dataset.Contains(DicomTag.PixelData))
            throw DicomException.NoPixelData();
        File = file;
        var d = new PixelDescriptor(file.Dataset);
        // Some producers everyone deals with overstate NumberOfFrames
        if (!file.TransferSyntax.IsEncapsulated)
        {
            var pd = file.Dataset[DicomTag.PixelData];
            if (pd is not null && d.NativeFrameLength > 0)
            {
                // Counts whole frames the native value can hold; for example, 10 declared frames
                // of 1000 bytes with 4500 bytes present gives 4, so FrameCount becomes 4. A value
                // shorter than one frame keeps the declared count.
                int real = pd.Value.Length / d.NativeFrameLength;
                if (d.NumberOfFrames > real && real >= 1) d.NumberOfFrames = real;
            }
        }
        Descriptor = d;
        palette = d.IsPalette ? PaletteLUT.Create(file.Dataset) : null;
    }

    public static DicomImage Open(string path) => new(DicomFile.Open(path));

    // MARK: - Decoding

    /// <summary>Decode one frame to an 8- or 16-bit buffer.</summary>
    public DecodedFrame DecodeFrame(int index)
    {
        // Validates against FrameCount, which may already have been lowered in the constructor.
        if (index < 0 || index >= FrameCount) throw DicomException.DecodeFailed($"Frame {index} out of range");
        var pd = Dataset[DicomTag.PixelData] ?? throw DicomException.NoPixelData();
        var ts = File.TransferSyntax;
        var d = Descriptor;

        // Fragments mark encapsulated data; the first fragment is treated as the offset table by
        // EncapsulatedFrame.
        if (pd.Fragments is { } fragments)
        {
            var data = EncapsulatedFrame(index, fragments);
            return DecodeCompressed(data, ts);
        }

        bool le = File.Dataset.LittleEndian;
        var span = pd.Value.Span;
        if (d.BitsAllocated == 1)
        {
            // Frames of 1-bit data are packed back to back by bit, so a frame can start mid-byte;
            // for a 10x10 single-sample image each frame is 100 bits, frame 1 starts at bit 100
            // and frame 2 at bit 200, which is byte 25.
            long nBits = (long)d.PixelCount * d.SamplesPerPixel;
            long start = nBits * index;
            // 1-bit data stored as OW in big-endian streams: swap first
            byte[] src = span.ToArray();
            if (!le && pd.Vr == VR.OW) SwapWords(src);
            byte[] packed = new byte[checked((int)((nBits + 7) / 8))];
            if ((start & 7) == 0)
            {
                long byteStart = start >> 3;
                if (byteStart < src.Length)
                {
                    int avail = (int)Math.Min(packed.Length, src.Length - byteStart);
                    Array.Copy(src, byteStart, packed, 0, avail);
                    int rem = (int)(nBits & 7);
                    // Clears bits past the frame's end in the last byte; with 100 bits, rem is 4
                    // and only the low four bits of byte 12 are kept.
                    if (rem != 0 && avail == packed.Length) packed[^1] &= (byte)((1 << rem) - 1);
                }
            }
            else
            {
                // Unaligned start: copies bit by bit, least significant bit first in both source
                // and destination, stopping quietly if the source runs out.
                for (long i = 0; i < nBits; i++)
                {
                    long bit = start + i;
                    if (bit >> 3 >= src.Length) break;
                    if (((src[bit >> 3] >> (int)(bit & 7)) & 1) == 1)
                        packed[i >> 3] |= (byte)(1 << (int)(i & 7));
                }
            }
            // The repacked buffer is byte-ordered, so it is passed as little-endian with planar
            // configuration 0 and no palette.
            return PixelConverter.Convert(packed, d, true, 0, null, null);
        }
        int frameLen = d.NativeFrameLength;
        long offset = (long)index * frameLen;
        // The last frame may be shorter than frameLen; the slice is cut at the end of the value
        // instead of failing.
        long end = Math.Min(offset + frameLen, span.Length);
        if (offset >= span.Length) throw DicomException.Truncated();
        // 8-bit samples stored as OW in a big-endian stream are byte-swapped over the whole value
        // before the frame is sliced out.
        if (!le && d.BitsAllocated == 8 && pd.Vr == VR.OW)
        {
            byte[] mut = span.ToArray();
            SwapWords(mut);
            return PixelConverter.Convert(mut.AsSpan((int)offset, (int)(Math.Min(offset + frameLen, mut.Length) - offset)),
                d, le, d.PlanarConfiguration, null, palette);
        }
        return PixelConverter.Convert(span.Slice((int)offset, (int)(end - offset)), d, le, d.PlanarConfiguration, null, palette);
    }

    /// <summary>
    /// Swaps each pair of bytes in place; an odd trailing byte is left as is.
    /// </summary>
    private static void SwapWords(byte[] bytes)
    {
        for (int i = 0; i + 1 < bytes.Length; i += 2)
            (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
    }

    private DecodedFrame DecodeCompressed(byte[] data, TransferSyntax ts)
    {
        var d = Descriptor;
        switch (ts.Compression)
        {
            case TransferSyntaxCompression.EncapsulatedUncompressed:
                return PixelConverter.Convert(data, d, true, d.PlanarConfiguration, null, palette);
            case TransferSyntaxCompression.Rle:
                // RLE output is passed with planar configuration 1 and little-endian order,
                // whatever the dataset declares.
                return PixelConverter.Convert(RLEDecoder.Decode(data, d), d, true, 1, null, palette);
            case TransferSyntaxCompression.JpegBaseline or TransferSyntaxCompression.JpegExtended or TransferSyntaxCompression.JpegLossless:
            {
                // The choice between the lossless and the other JPEG decoder comes from the
                // codestream itself, not from the transfer syntax.
                if (JPEGDecoder.IsLossless(data))
                {
                    var img = JPEGLosslessDecoder.Decode(data);
                    return PixelConverter.FromSamples(img.Samples, img.Width, img.Height, img.Components, img.Precision, d, true, palette);
                }
                else
                {
                    var img = JPEGDecoder.Decode(data);
                    return PixelConverter.FromSamples(img.Samples, img.Width, img.Height, img.Components, img.Precision, d, false, palette);
                }
            }
            case TransferSyntaxCompression.JpegLS:
            {
                var img = JPEGLSDecoder.Decode(data);
                return PixelConverter.FromSamples(img.Samples, img.Width, img.Height, img.Components, img.Precision, d, true, palette);
            }
            case TransferSyntaxCompression.Jpeg2000 or TransferSyntaxCompression.Htj2k:
            {
                // The native decoder is tried first; what it cannot decode goes to the system image decoder.
                CodecImage img;
                try
                {
                    img = JPEG2000Decoder.Decode(data);
                }
                catch (Exception)
                {
                    // Any exception from the native decoder falls through to the platform decoder,
                    // which throws DecodeFailed when none is available.
                    img = SystemDecode(data, d);
                }
                return PixelConverter.FromSamples(img.Samples, img.Width, img.Height, img.Components, img.Precision, d, false, palette);
            }
            case TransferSyntaxCompression.Video:
                throw DicomException.UnsupportedTransferSyntax($"Video ({ts.Name})");
            case TransferSyntaxCompression.Unknown:
            {
                CodecImage? img = null;
                // Failures of the platform decoder are swallowed so the error reported is the
                // unsupported transfer syntax.
                try { img = SystemDecode(data, d); } catch (Exception) { }
                if (img != null)
                    return PixelConverter.FromSamples(img.Samples, img.Width, img.Height, img.Components, img.Precision, d, false, palette);
                throw DicomException.UnsupportedTransferSyntax(ts.Uid);
            }
            default:
                throw DicomException.DecodeFailed("Unexpected encapsulated data");
        }
    }

    /// <summary>
    /// Decode a compressed frame with the platform image framework, picking the signed range back
    /// up when the codestream is signed but the decoder returned an unsigned range.
    /// </summary>
    private static CodecImage SystemDecode(byte[] data, PixelDescriptor desc)
    {
        var image = CodecFallback.GenericDecoder?.Invoke(data)
            ?? throw DicomException.DecodeFailed("The system image decoder could not read this frame");
        // Runs only for single-component images where the dataset is signed and the codestream
        // check returns exactly true; a null result leaves the samples as decoded.
        if (image.Components == 1 && desc.IsSigned && J2K.IsSigned(data) == true)
        {
            // Bias is 2^(precision-1); at precision 12 it is 2048, so 0 becomes -2048 and 4095
            // becomes 2047, and the result is marked as 32-bit.
            int bias = (int)SaturatingMath.ShlI64(1, image.Precision - 1);
            var s = (int[])image.Samples.Clone();
            for (int i = 0; i < s.Length; i++) s[i] -= bias;
            image = new CodecImage(image.Width, image.Height, 1, 32, s);
        }
        return image;
    }

    /// <summary>Reassemble frame <paramref name="index"/> from encapsulated fragments.</summary>
    internal byte[] EncapsulatedFrame(int index, IReadOnlyList<ReadOnlyMemory<byte>> fragments)
    {
        // Needs the offset table item plus at least one data fragment.
        if (fragments.Count < 2) throw DicomException.NoPixelData();
        var bot = fragments[0];
        var frags = new ReadOnlyMemory<byte>[fragments.Count - 1];
        for (int i = 1; i < fragments.Count; i++) frags[i - 1] = fragments[i];
        int n = FrameCount;
        // A single frame is every fragment joined, with no offset lookup.
        if (n == 1) return frags.Length == 1 ? frags[0].ToArray() : Concat(frags);

        // Lookup order: extended offset table, basic offset table, one fragment per frame, then
        // grouping by frame-start signatures; a table whose range finds no fragment falls through
        // to the next method.
        if (Dataset[DicomTag.ExtendedOffsetTable] is { } eotElem && !eotElem.Value.IsEmpty)
        {
            var offs = DicomBinary.ReadUInt64Array(eotElem.Value.Span, true);
            if (index < offs.Length)
            {
                long start = checked((long)offs[index]);
                // The last frame has no following offset, so its range runs to the end of the
                // data.
                long end = index + 1 < offs.Length ? checked((long)offs[index + 1]) : long.MaxValue;
                if (Collect(frags, start, end) is { } r) return r;
            }
        }
        if (!bot.IsEmpty)
        {
            var offs = DicomBinary.ReadUInt32Array(bot.Span, true);
            // The basic table is used only when it has exactly one entry per frame.
            if (offs.Length == n && index < offs.Length)
            {
                long start = offs[index];
                long end = index + 1 < offs.Length ? offs[index + 1] : long.MaxValue;
                if (Collect(frags, start, end) is { } r) return r;
            }
        }
        if (frags.Length == n) return frags[index].ToArray();
        var groups = new List<List<ReadOnlyMemory<byte>>>();
        foreach (var f in frags)
        {
            // The first fragment always opens a group; later ones open a new group only when
            // StartsNewFrame matches, otherwise they are appended to the current frame.
            if (groups.Count == 0 || StartsNewFrame(f.Span)) groups.Add([f]);
            else groups[^1].Add(f);
        }
        if (index < groups.Count) return Concat(groups[index]);
        throw DicomException.DecodeFailed($"Unable to locate frame {index + 1} in encapsulated data");
    }

    private static byte[] Concat(IReadOnlyList<ReadOnlyMemory<byte>> parts)
    {
        long total = 0;
        foreach (var p in parts) total += p.Length;
        var r = new byte[checked((int)total)];
        int o = 0;
        foreach (var p in parts) { p.Span.CopyTo(r.AsSpan(o)); o += p.Length; }
        return r;
    }

    /// <summary>
    /// Offsets count each fragment's payload plus its 8-byte item header; fragments of 100, 50 and
    /// 200 bytes start at 0, 108 and 166, so a range of 108 to 166 collects only the second.
    /// Returns null when no fragment starts in the range.
    /// </summary>
    private static byte[]? Collect(ReadOnlyMemory<byte>[] frags, long start, long end)
    {
        long pos = 0;
        var got = new List<ReadOnlyMemory<byte>>();
        bool any = false;
        foreach (var f in frags)
        {
            if (pos >= start && pos < end) { got.Add(f); any = true; }
            pos += f.Length + 8;
        }
        return any ? Concat(got) : null;
    }

    /// <summary>
    /// Checks for the JPEG start-of-image marker, the JPEG 2000 codestream marker, or a JP2
    /// signature box at bytes 4 and 5.
    /// </summary>
    private static bool StartsNewFrame(ReadOnlySpan<byte> f)
    {
        if (f.Length < 2) return false;
        if (f[0] == 0xFF && f[1] == 0xD8) return true;
        if (f[0] == 0xFF && f[1] == 0x4F) return true;
        return f.Length >= 12 && f[4] == (byte)'j' && f[5] == (byte)'P';
    }

    // MARK: - Modality geometry (functional groups with top-level fallback)

    private DicomDataset? FunctionalGroupItem(int frame, DicomTag seqTag)
    {
        // Uses the per-frame item at the frame's index when it holds the nested sequence, else the
        // first shared item, returning the first item of the nested sequence either way.
        var per = Dataset.Sequence(DicomTag.PerFrameFunctionalGroupsSequence);
        if (frame < per.Count &&
            per[frame].Sequence(seqTag) is { Count: > 0 } g) return g[0];
        var shared = Dataset.Sequence(DicomTag.SharedFunctionalGroupsSequence);
        if (shared.Count > 0 && shared[0].Sequence(seqTag) is { Count: > 0 } s) return s[0];
        return null;
    }

    /// <summary>Rescale slope/intercept for a frame (functional group first, then top-level, default 1/0).</summary>
    public (double Slope, double Intercept) Rescale(int frame = 0)
    {
        if (FunctionalGroupItem(frame, DicomTag.PixelValueTransformationSequence) is { } g)
        {
            // Values from the functional group are returned as read; the zero and non-finite slope
            // check applies only to the top-level fallback.
            return (g.Double(DicomTag.RescaleSlope) ?? 1, g.Double(DicomTag.RescaleIntercept) ?? 0);
        }
        double slope = Dataset.Double(DicomTag.RescaleSlope) ?? 1;
        if (slope == 0 || !double.IsFinite(slope)) slope = 1;
        return (slope, Dataset.Double(DicomTag.RescaleIntercept) ?? 0);
    }

    /// <summary>Stored VOI windows for a frame (functional group first, then top-level).</summary>
    public IReadOnlyList<WindowLevel> StoredWindows(int frame = 0)
    {
        DicomDataset ds = Dataset;
        if (FunctionalGroupItem(frame, DicomTag.FrameVOILUTSequence) is { } g) ds = g;
        var c = ds.Doubles(DicomTag.WindowCenter);
        var w = ds.Doubles(DicomTag.WindowWidth);
        var ex = ds.Strings(DicomTag.WindowCenterWidthExplanation);
        var list = new List<WindowLevel>();
        // Pairs centers and widths up to the shorter list and drops widths of zero or below;
        // explanations are optional per index.
        for (int i = 0; i < Math.Min(c.Length, w.Length); i++)
            if (w[i] > 0) list.Add(new WindowLevel(c[i], w[i], i < ex.Length ? ex[i] : null));
        return list;
    }

    /// <summary>VOI LUT function tag (top level).</summary>
    public string VoiFunction => TextHelpers.Upper(Dataset.String(DicomTag.VoiLUTFunction) ?? "LINEAR");

    /// <summary>Pixel spacing in mm: row and column.</summary>
    public (double Row, double Column)? PixelSpacing(int frame = 0)
    {
        double[] v = [];
        if (FunctionalGroupItem(frame, DicomTag.PixelMeasuresSequence) is { } g)
            v = g.Doubles(DicomTag.PixelSpacing);
        // A functional group entry with fewer than two values counts as missing, falling back to
        // top-level PixelSpacing and then ImagerPixelSpacing; both values must be positive.
        if (v.Length < 2) v = Dataset.Doubles(DicomTag.PixelSpacing);
        if (v.Length < 2) v = Dataset.Doubles(DicomTag.ImagerPixelSpacing);
        return v.Length >= 2 && v[0] > 0 && v[1] > 0 ? (v[0], v[1]) : null;
    }

    public double[]? ImageOrientation(int frame = 0)
    {
        double[] v = [];
        if (FunctionalGroupItem(frame, DicomTag.PlaneOrientationSequence) is { } g)
            v = g.Doubles(DicomTag.ImageOrientationPatient);
        if (v.Length < 6) v = Dataset.Doubles(DicomTag.ImageOrientationPatient);
        // Extra values past the first six are dropped, and fewer than six gives null.
        return v.Length >= 6 ? v[..6] : null;
    }

    public double[]? ImagePosition(int frame = 0)
    {
        double[] v = [];
        if (FunctionalGroupItem(frame, DicomTag.PlanePositionSequence) is { } g)
            v = g.Doubles(DicomTag.ImagePositionPatient);
        if (v.Length < 3) v = Dataset.Doubles(DicomTag.ImagePositionPatient);
        return v.Length >= 3 ? v[..3] : null;
    }

    /// <summary>Cine frame interval in seconds from FrameTime (0018,1063 ms), RecommendedDisplayFrameRate or CineRate.</summary>
    public double? FrameInterval
    {
        get
        {
            // FrameTime is in milliseconds, so 33.3 gives 0.0333 s; rates are inverted, so 25
            // gives 0.04 s.
            if (Dataset.Double(DicomTag.FrameTime) is { } ft && ft > 0) return ft / 1000.0;
            if (Dataset.Double(DicomTag.RecommendedDisplayFrameRate) is { } r && r > 0) return 1.0 / r;
            if (Dataset.Double(DicomTag.CineRate) is { } c && c > 0) return 1.0 / c;
            return null;
        }
    }
}
