/*
 * Turns DICOM pixel data into a DecodedFrame that holds either one int sample per pixel or
 * interleaved 8-bit RGB. Convert reads raw bytes and picks a path from the descriptor: bit-packed
 * 1-bit, subsampled YBR 4:2:2, single-sample gray or palette, or multi-sample color. FromSamples
 * does the same for integer samples that a decoder has already produced. SaturatingMath supplies
 * clamps and shifts that stay defined for any shift count, ColorSpace converts YCbCr to RGB, and
 * PaletteLUT maps palette indices to RGB. On most paths, input shorter than the frame leaves the
 * remaining pixels at zero instead of throwing.
 */
namespace DicomCore;

using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Each constructor fills exactly one of Gray and Rgb and sets the other to an empty array, so the
/// two kinds of frame never mix.
/// </summary>
public sealed class DecodedFrame
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>Raw sample values per pixel (length = Width × Height).</summary>
    public int[] Gray { get; }

    /// <summary>RGB triplets for color frames (length = Width × Height × 3), else empty.</summary>
    public byte[] Rgb { get; }

    public int MinValue { get; }
    public int MaxValue { get; }

    /// <summary>
    /// Color is inferred from the Rgb length alone, so a frame built from an empty rgb array
    /// reports itself as grayscale.
    /// </summary>
    public bool IsColor => Rgb.Length != 0;

    public DecodedFrame(int width, int height, int[] gray)
    {
        Width = width;
        Height = height;
        Gray = gray;
        Rgb = Array.Empty<byte>();
        // LINQ Min and Max throw on an empty sequence, so an empty frame gets a 0..0 range here.
        if (gray.Length == 0) { MinValue = 0; MaxValue = 0; return; }
        MinValue = gray.Min();
        MaxValue = gray.Max();
    }

    public DecodedFrame(int width, int height, byte[] rgb)
    {
        Width = width;
        Height = height;
        Rgb = rgb;
        Gray = Array.Empty<int>();
        // Color frames report the fixed byte range instead of scanning their data.
        MinValue = 0;
        MaxValue = 255;
    }

    public int? ValueAt(int x, int y)
    {
        // Returns null outside the frame and for color frames. Pixels are stored row-major, so
        // with Width 4 the point (1,2) reads element 9.
        if (x < 0 || y < 0 || x >= Width || y >= Height || Gray.Length == 0) return null;
        return Gray[y * Width + x];
    }

    public (byte R, byte G, byte B)? RgbValueAt(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height || Rgb.Length == 0) return null;
        // Each pixel takes three bytes, so with Width 4 the point (1,2) is pixel 9 and starts at
        // byte 27.
        var i = (y * Width + x) * 3;
        return (Rgb[i], Rgb[i + 1], Rgb[i + 2]);
    }
}

/// <summary>
/// C# masks shift counts to 5 bits for 32-bit types and 6 bits for 64-bit types, so 1u &gt;&gt; 33
/// gives 0 instead of 1. These helpers return 0 or the sign fill for oversized counts, and a
/// negative count shifts the other way. For example, ShrU32(0x80, 40) is 0 and ShrU32(1, -3) is 8.
/// </summary>
internal static class SaturatingMath
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static uint ShrU32(uint v, long n)
    {
        if (n >= 0) return n < 32 ? (v >> (int)n) : 0;
        return n > -32 ? (v << (int)-n) : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ulong ShrU64(ulong v, long n)
    {
        if (n >= 0) return n < 64 ? (v >> (int)n) : 0;
        return n > -64 ? (v << (int)-n) : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ulong ShlU64(ulong v, long n)
    {
        if (n >= 0) return n < 64 ? (v << (int)n) : 0;
        // A negative left shift becomes a saturating right shift.
        return ShrU64(v, -n);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long ShlI64(long v, long n)
    {
        if (n >= 0) return n < 64 ? (v << (int)n) : 0;
        // An oversized arithmetic right shift leaves only the sign, so negative values end at -1.
        return n > -64 ? (v >> (int)-n) : (v < 0 ? -1 : 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int ShrI32(int v, long n)
    {
        // A right shift of 32 or more fills with the sign bit, giving -1 or 0.
        if (n >= 0) return n < 32 ? (v >> (int)n) : (v < 0 ? -1 : 0);
        return n > -32 ? (v << (int)-n) : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte ClampU8(long v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte ClampRoundU8(double x)
    {
        // Halves round away from zero before the clamp, so 254.5 becomes 255 and 0.5 becomes 1.
        double r = Math.Round(x, MidpointRounding.AwayFromZero);
        return r <= 0 ? (byte)0 : r >= 255 ? (byte)255 : (byte)r;
    }
}

internal static class PixelConverter
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Raw(ReadOnlySpan<byte> bytes, int index, int bytesPerSample, bool littleEndian)
    {
        // The offset is computed in long so that a large index times the sample size cannot
        // overflow int.
        long offset = (long)index * bytesPerSample;
        if (offset + bytesPerSample > bytes.Length) return 0;
        int o = (int)offset;
        switch (bytesPerSample)
        {
            case 1: return bytes[o];
            case 2: return littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(bytes[o..]) : BinaryPrimitives.ReadUInt16BigEndian(bytes[o..]);
            case 4: return littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(bytes[o..]) : BinaryPrimitives.ReadUInt32BigEndian(bytes[o..]);
            default:
                uint v = 0;
                for (int i = 0; i < Math.Min(bytesPerSample, 4); i++)
                {
                    uint b = bytes[o + (littleEndian ? i : bytesPerSample - 1 - i)];
                    v |= b << (8 * i);
                }
                return v;
        }
    }

    /// <summary>
    /// A planar value of 1 means color samples are stored plane by plane. Any other value means
    /// they are interleaved per pixel. The optional photometric argument overrides the descriptor's
    /// value.
    /// </summary>
    internal static DecodedFrame Convert(ReadOnlySpan<byte> bytes, PixelDescriptor desc, bool littleEndian, int planar, string? photometric = null, PaletteLUT? palette = null)
    {
        int total = desc.PixelCount;
        photometric ??= desc.Photometric;
        // The sample size rounds up to whole bytes, so 12 bits allocated gives 2 bytes and 1 bit
        // gives 1 byte.
        int bytesPerSample = (desc.BitsAllocated + 7) / 8;

        // One-bit data is packed least-significant bit first, so pixel 10 is bit 2 of byte 1.
        // Pixels beyond the available bits stay 0.
        if (desc.BitsAllocated == 1)
        {
            var gray = new int[total];
            long availableBits = (long)bytes.Length * 8;
            int count = (int)Math.Min(total, availableBits);
            for (int i = 0; i < count; i++)
                gray[i] = (bytes[i >> 3] >> (i & 7)) & 1;
            return new DecodedFrame(desc.Columns, desc.Rows, gray);
        }

        bool isColor = desc.SamplesPerPixel == 3;
        // In 4:2:2 data, each group of four bytes Y0 Y1 Cb Cr carries two pixels that share one
        // chroma pair. Decoding stops when fewer than four bytes remain. For an odd total, the
        // second pixel of the last group is skipped, so with total 5 the groups at p = 0, 2 and 4
        // write pixels 0 to 4.
        if ((photometric == "YBR_FULL_422" || photometric == "YBR_PARTIAL_422") && isColor)
        {
            if (bytesPerSample != 1) throw DicomException.UnsupportedPixelFormat("16 bit YBR 422");
            var rgb = new byte[checked(total * 3)];
            int srcOff = 0;
            // Partial range (Y 16 to 235, Cb and Cr 16 to 240) takes the partial-range matrix, as
            // YBR_PARTIAL_420 does below.
            Action<byte, byte, byte, byte[], int> toRgb = photometric == "YBR_PARTIAL_422" ? ColorSpace.YbrPartialToRGB : ColorSpace.YbrFullToRGB;
            for (int p = 0; p < total && srcOff + 3 < bytes.Length; p += 2, srcOff += 4)
            {
                byte y0 = bytes[srcOff], y1 = bytes[srcOff + 1], cb = bytes[srcOff + 2], cr = bytes[srcOff + 3];
                toRgb(y0, cb, cr, rgb, p * 3);
                if (p + 1 < total) toRgb(y1, cb, cr, rgb, (p + 1) * 3);
            }
            return new DecodedFrame(desc.Columns, desc.Rows, rgb);
        }

        if (desc.SamplesPerPixel == 1)
        {
            // Stored bits sit just below HighBit. With BitsStored 12 and HighBit 15, the shift is
            // 4. With HighBit 11, the shift is 0.
            var shift = Math.Max(0, desc.HighBit + 1 - desc.BitsStored);
            int bits = desc.BitsStored;
            if (bits <= 0) throw DicomException.UnsupportedPixelFormat($"{bits} bits stored");
            // For 12 stored bits, the mask is 0xFFF and the sign bit is 0x800.
            ulong mask = bits >= 32 ? 0xFFFFFFFFUL : (1UL << bits) - 1;
            ulong signBit = SaturatingMath.ShlU64(1, bits - 1);
            bool signed = desc.IsSigned;

            if (palette != null && photometric == "PALETTE COLOR")
            {
                var rgb = new byte[checked(total * 3)];
                for (int p = 0; p < total; p++)
                {
                    long v = (long)(SaturatingMath.ShrU32(Raw(bytes, p, bytesPerSample, littleEndian), shift) & mask);
                    // Sign extension subtracts 2^bits, so the 12-bit value 0xFFF becomes 4095 -
                    // 4096 = -1.
                    if (signed && (v & (long)signBit) != 0) v -= (long)mask + 1;
                    palette.Lookup(v, rgb, p * 3);
                }
                return new DecodedFrame(desc.Columns, desc.Rows, rgb);
            }

            var gray = new int[total];
            // This bulk path is taken only when each sample uses all 16 bits with no shift.
            if (bytesPerSample == 2 && shift == 0 && bits == 16)
            {
                int countFast = Math.Min(total, bytes.Length / 2);
                ConvertFast16(bytes, gray, countFast, littleEndian, signed);
            }
            else if (bytesPerSample <= 2)
            {
                // Only whole samples present in the buffer are converted. The rest of the frame
                // stays 0.
                int count = Math.Min(total, bytes.Length / bytesPerSample);
                uint m = (uint)mask;
                uint sb = (uint)signBit;
                // The range is 2^bits and serves for sign extension. For example, 12 bits gives
                // 4096.
                int range = (int)m + 1;
                for (int i = 0; i < count; i++)
                {
                    // The sample is read directly instead of through Raw. Here i < count keeps
                    // every read inside the buffer.
                    uint raw = bytesPerSample == 1 ? bytes[i] : (littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]) : BinaryPrimitives.ReadUInt16BigEndian(bytes[(i * 2)..]));
                    uint value = (raw >> shift) & m;
                    gray[i] = (signed && (value & sb) != 0) ? (int)(value - range) : (int)value;
                }
            }
            else
            {
                for (int p = 0; p < total; p++)
                {
                    // Samples of three or more bytes go through Raw and a saturating shift.
                    // Unsigned results above int.MaxValue are capped there.
                    ulong v = SaturatingMath.ShrU64(Raw(bytes, p, bytesPerSample, littleEndian), shift) & mask;
                    // The subtraction wraps in ulong and the cast keeps the low 32 bits, so the
                    // 24-bit value 0xFFFFFF becomes -1.
                    if (signed && (v & signBit) != 0) gray[p] = (int)(v - mask - 1);
                    else gray[p] = (int)Math.Min(v, int.MaxValue);
                }
            }
            return new DecodedFrame(desc.Columns, desc.Rows, gray);
        }

        // Two samples per pixel is rejected. More than three samples per pixel is accepted, and
        // only the first three are read.
        if (desc.SamplesPerPixel < 3)
            throw DicomException.UnsupportedPixelFormat($"{desc.SamplesPerPixel} samples per pixel");

        int spp = desc.SamplesPerPixel;
        // The top eight stored bits become the byte, so with BitsStored 12 the shift is 4 and 4095
        // maps to 255.
        long shift8 = Math.Max(0, desc.BitsStored - 8);
        var rgbOut = new byte[checked(total * 3)];
        if (bytesPerSample == 1 && shift8 == 0)
        {
            // Fast path: 8-bit YBR/RGB source, indexed directly instead of through Raw().
            for (int p = 0; p < total; p++)
                for (int k = 0; k < 3; k++)
                {
                    // In planar data, sample k of pixel p is at k*total + p. Otherwise it is at
                    // p*spp + k. With total 100, spp 3, p 5 and k 2, that gives 205 planar or 17
                    // interleaved.
                    long idx = planar == 1 ? (long)k * total + p : (long)p * spp + k;
                    rgbOut[p * 3 + k] = idx < bytes.Length ? bytes[(int)idx] : (byte)0;
                }
        }
        else
        {
            for (int p = 0; p < total; p++)
                for (int k = 0; k < 3; k++)
                {
                    long idx = planar == 1 ? (long)k * total + p : (long)p * spp + k;
                    // Indexes beyond int range read as 0, as does any index past the buffer.
                    // Values still above 255 after the shift are capped at 255.
                    uint v = idx > int.MaxValue ? 0 : SaturatingMath.ShrU32(Raw(bytes, (int)idx, bytesPerSample, littleEndian), shift8);
                    rgbOut[p * 3 + k] = (byte)Math.Min(v, 255U);
                }
        }
        // Conversion runs in place after the bytes are gathered. Other photometric values, such as
        // RGB, keep the bytes as read.
        if (photometric == "YBR_FULL") ColorSpace.YbrFullToRGBInPlace(rgbOut);
        else if (photometric == "YBR_PARTIAL_420" || photometric == "YBR_PARTIAL_422") ColorSpace.YbrPartialToRGBInPlace(rgbOut);
        return new DecodedFrame(desc.Columns, desc.Rows, rgbOut);
    }

    /// <summary>
    /// Fast path for the very common 16-bit grayscale frame (bitsStored == 16,
    /// no shift): bulk-decode uint16 with a runtime byte-swap if needed, then
    /// optionally reinterpret as signed.
    /// </summary>
    private static void ConvertFast16(ReadOnlySpan<byte> bytes, int[] dst, int count, bool littleEndian, bool signed)
    {
        // Reinterpret as uint16 in host endianness, then adjust for non-host order.
        var asU16 = MemoryMarshal.Cast<byte, ushort>(bytes[..(count * 2)]);
        // A byte swap is needed only when the data's byte order differs from the host's.
        bool needSwap = littleEndian != BitConverter.IsLittleEndian;
        if (signed)
        {
            for (int i = 0; i < count; i++)
            {
                ushort raw = needSwap ? BinaryPrimitives.ReverseEndianness(asU16[i]) : asU16[i];
                // Casting to short reinterprets the top bit as the sign, so 0xFFFF becomes -1.
                dst[i] = unchecked((short)raw);
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
                dst[i] = needSwap ? BinaryPrimitives.ReverseEndianness(asU16[i]) : asU16[i];
        }
    }

    /// <summary>
    /// Samples are interleaved per pixel, and precision is their bit depth. Samples missing from
    /// the array give 0.
    /// </summary>
    internal static DecodedFrame FromSamples(int[] samples, int width, int height, int components, int precision, PixelDescriptor desc, bool applyYBR, PaletteLUT? palette = null)
    {
        int total = checked(width * height);
        if (components == 1)
        {
            int bits = Math.Min(desc.BitsStored, precision);
            bool signed = desc.IsSigned;
            // The mask keeps the lower of BitsStored and precision. For 12 bits, it is 0xFFF with
            // sign bit 0x800.
            long mask = bits >= 32 ? 0xFFFFFFFFU : (SaturatingMath.ShlI64(1, bits) - 1);
            long signBit = SaturatingMath.ShlI64(1, Math.Max(0, bits - 1));
            if (palette != null && desc.IsPalette)
            {
                var rgb = new byte[checked(total * 3)];
                int n = Math.Min(total, samples.Length);
                for (int i = 0; i < n; i++)
                {
                    // Signed samples are sign-extended as below, so a signed palette's First can match.
                    long v = samples[i] & mask;
                    if (signed && (v & signBit) != 0) v -= mask + 1;
                    palette.Lookup(v, rgb, i * 3);
                }
                return new DecodedFrame(width, height, rgb);
            }
            var gray = new int[total];
            int limit = Math.Min(total, samples.Length);
            for (int p = 0; p < limit; p++)
            {
                long v = samples[p] & mask;
                if (signed && (v & signBit) != 0) v -= mask + 1;
                gray[p] = (int)v;
            }
            return new DecodedFrame(width, height, gray);
        }

        // Color samples keep their top eight bits, so precision 12 gives a shift of 4. Negative
        // samples clamp to 0.
        long shift8 = Math.Max(0, precision - 8);
        var rgbArray = new byte[checked(total * 3)];
        for (int p = 0; p < total; p++)
            for (int k = 0; k < 3; k++)
            {
                long idx = (long)p * components + k;
                int v = idx < samples.Length ? SaturatingMath.ShrI32(samples[idx], shift8) : 0;
                rgbArray[p * 3 + k] = SaturatingMath.ClampU8(v);
            }
        // YBR_FULL and YBR_FULL_422 take the full-range matrix, and every YBR_PARTIAL variant
        // takes the partial one. All other values are left as they are.
        if (applyYBR)
        {
            if (desc.Photometric == "YBR_FULL" || desc.Photometric == "YBR_FULL_422")
                ColorSpace.YbrFullToRGBInPlace(rgbArray);
            else if (desc.Photometric.StartsWith("YBR_PARTIAL", StringComparison.Ordinal))
                ColorSpace.YbrPartialToRGBInPlace(rgbArray);
        }
        return new DecodedFrame(width, height, rgbArray);
    }
}

internal static class ColorSpace
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void YbrFullToRGB(byte y, byte cb, byte cr, byte[] output, int i)
    {
        // Chroma is centered on 128, and Y is used unscaled. For example, y 100 and cr 228 give
        // red 100 + 140.2, which rounds to 240.
        double Y = y, Cb = cb - 128, Cr = cr - 128;
        output[i] = SaturatingMath.ClampRoundU8(Y + 1.402 * Cr);
        output[i + 1] = SaturatingMath.ClampRoundU8(Y - 0.344136 * Cb - 0.714136 * Cr);
        output[i + 2] = SaturatingMath.ClampRoundU8(Y + 1.772 * Cb);
    }

    internal static void YbrFullToRGBInPlace(byte[] rgb)
    {
        // Each triplet is passed by value before its outputs are written, so overwriting the same
        // array is sound. A trailing partial triplet is ignored.
        for (int i = 0; i + 2 < rgb.Length; i += 3)
            YbrFullToRGB(rgb[i], rgb[i + 1], rgb[i + 2], rgb, i);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void YbrPartialToRGB(byte y, byte cb, byte cr, byte[] output, int i)
    {
        // Luma is stretched from 16..235 to 0..255, so y 235 with neutral chroma gives 255 and y
        // 16 gives 0.
        double Y = 1.1644 * (y - 16), Cb = cb - 128, Cr = cr - 128;
        output[i] = SaturatingMath.ClampRoundU8(Y + 1.596 * Cr);
        output[i + 1] = SaturatingMath.ClampRoundU8(Y - 0.3918 * Cb - 0.813 * Cr);
        output[i + 2] = SaturatingMath.ClampRoundU8(Y + 2.0172 * Cb);
    }

    internal static void YbrPartialToRGBInPlace(byte[] rgb)
    {
        for (int i = 0; i + 2 < rgb.Length; i += 3)
            YbrPartialToRGB(rgb[i], rgb[i + 1], rgb[i + 2], rgb, i);
    }
}

/// <summary>
/// The three channel tables share the First value from the red descriptor. Create returns null if
/// any channel is missing.
/// </summary>
internal sealed class PaletteLUT
{
    internal int First { get; }
    internal byte[] Red { get; }
    internal byte[] Green { get; }
    internal byte[] Blue { get; }

    private PaletteLUT(int first, byte[] red, byte[] green, byte[] blue) { First = first; Red = red; Green = green; Blue = blue; }

    internal static PaletteLUT? Create(DicomDataset ds)
    {
        var r = ReadPaletteChannel(ds, DicomTag.RedPaletteDescriptor, DicomTag.RedPaletteData);
        if (r is null) return null;
        var g = ReadPaletteChannel(ds, DicomTag.GreenPaletteDescriptor, DicomTag.GreenPaletteData);
        if (g is null) return null;
        var b = ReadPaletteChannel(ds, DicomTag.BluePaletteDescriptor, DicomTag.BluePaletteData);
        if (b is null) return null;
        return new PaletteLUT(r.Value.First, r.Value.Table, g.Value.Table, b.Value.Table);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Lookup(long value, byte[] output, int i)
    {
        // Indexes are clamped to the table ends. With First 100 and 256 entries, the value 50 maps
        // to entry 0 and 400 maps to entry 255. An empty table gives 0.
        long idx = value - First;
        output[i] = Get(Red, idx); output[i + 1] = Get(Green, idx); output[i + 2] = Get(Blue, idx);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Get(byte[] t, long idx) => t.Length == 0 ? (byte)0 : t[(int)Math.Min(Math.Max(idx, 0), t.Length - 1)];

    internal static (int First, byte[] Table)? ReadPaletteChannel(DicomDataset ds, DicomTag descTag, DicomTag dataTag)
    {
        var descriptor = ds.UInt16Values(descTag);
        if (descriptor.Length < 3 || ds[dataTag] is not { Value.IsEmpty: false } element) return null;
        // A 16-bit count cannot hold 65536, so a count of 0 stands for 65536 entries.
        int length = descriptor[0] == 0 ? 65536 : descriptor[0];
        // The first mapped value is US or SS as Pixel Representation says, so signed pixels start
        // their palette at a signed value.
        int first = ds.Int(DicomTag.PixelRepresentation) == 1 ? (short)descriptor[1] : descriptor[1];
        int bits = descriptor[2];
        var table = new byte[length];
        var source = element.Value.Span;
        // One byte per entry is assumed only when bits are at most 8 and the data holds at least
        // length but fewer than 2 × length bytes. Otherwise entries are read as 16-bit words.
        if (bits <= 8 && source.Length >= length && source.Length < length * 2)
            source[..length].CopyTo(table);
        else
        {
            var values = DicomBinary.ReadUInt16Array(source, ds.LittleEndian);
            ushort maximum = values.Length == 0 ? (ushort)0 : values.Max();
            // Words take their high byte unless bits are at most 8 or every word is below 256, so
            // 0xAB12 becomes 0xAB. Entries that the data does not cover stay 0.
            int shift = bits <= 8 || maximum < 256 ? 0 : 8;
            for (int i = 0; i < Math.Min(length, values.Length); i++) table[i] = (byte)(values[i] >> shift);
        }
        return (first, table);
    }
}
