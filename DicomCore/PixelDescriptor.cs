/*
 * Reads the image pixel attributes from a dataset into a layout record, filling gaps with defaults
 * and correcting out-of-range values so that later byte-length arithmetic stays consistent.
 * NativeFrameLength turns this layout into the byte size of one uncompressed frame.
 */
namespace DicomCore;

/// <summary>Raw pixel layout from the image pixel module (PS3.3 C.7.6.3).</summary>
public struct PixelDescriptor
{
    public int Rows { get; set; }
    public int Columns { get; set; }
    public int SamplesPerPixel { get; set; }
    public int BitsAllocated { get; set; }
    public int BitsStored { get; set; }
    public int HighBit { get; set; }
    public bool IsSigned { get; set; }
    /// <summary>Photometric interpretation, upper-cased and trimmed; defaults to RGB for three samples, else MONOCHROME2.</summary>
    public string Photometric { get; set; }
    public int PlanarConfiguration { get; set; }
    public int NumberOfFrames { get; set; }

    public PixelDescriptor(DicomDataset ds)
    {
        // Missing, zero or negative rows or columns mean there is no usable image.
        if (ds.Int(DicomTag.Rows) is not { } r || ds.Int(DicomTag.Columns) is not { } c || r <= 0 || c <= 0)
            throw DicomException.NoPixelData();
        Rows = Clamp(r);
        Columns = Clamp(c);
        long spp = Math.Max(1, ds.Int(DicomTag.SamplesPerPixel) ?? 1);
        SamplesPerPixel = Clamp(spp);
        BitsAllocated = Clamp(ds.Int(DicomTag.BitsAllocated) ?? 16);
        long bs = ds.Int(DicomTag.BitsStored) ?? BitsAllocated;
        BitsStored = Clamp(bs);
        // For example, BitsAllocated 16 with BitsStored 0 or 20 becomes 16.
        if (BitsStored <= 0 || BitsStored > BitsAllocated) BitsStored = BitsAllocated;
        long hb = ds.Int(DicomTag.HighBit) ?? (BitsStored - 1);
        HighBit = Clamp(hb);
        // With 16 allocated and 12 stored, HighBit 11 to 15 is kept, while 5 or 16 is reset to 11.
        if (HighBit < BitsStored - 1 || HighBit >= BitsAllocated) HighBit = BitsStored - 1;
        IsSigned = ds.Int(DicomTag.PixelRepresentation) == 1;
        Photometric = TextHelpers.Trim(TextHelpers.Upper(ds.String(DicomTag.PhotometricInterpretation) ?? (SamplesPerPixel == 3 ? "RGB" : "MONOCHROME2")),
            TextHelpers.Whitespaces);
        PlanarConfiguration = Clamp(ds.Int(DicomTag.PlanarConfiguration) ?? 0);
        NumberOfFrames = Clamp(Math.Max(1, ds.Int(DicomTag.NumberOfFrames) ?? 1));
    }

    /// <summary>
    /// Narrows a 64-bit value to the int range by saturation rather than wraparound.
    /// </summary>
    private static int Clamp(long v) => (int)Math.Clamp(v, int.MinValue, int.MaxValue);

    public readonly bool IsMonochrome => Photometric.StartsWith("MONOCHROME", StringComparison.Ordinal);
    public readonly bool IsMonochrome1 => Photometric == "MONOCHROME1";
    public readonly bool IsPalette => Photometric == "PALETTE COLOR";
    public readonly bool IsYBR => Photometric.StartsWith("YBR", StringComparison.Ordinal);
    public readonly int PixelCount => checked(Rows * Columns);

    /// <summary>Byte length of one frame in the uncompressed stream.</summary>
    public readonly int NativeFrameLength
    {
        get
        {
            // Rounds bits up to whole bytes; 100 single-sample pixels need 13 bytes.
            if (BitsAllocated == 1) return checked((int)(((long)PixelCount * SamplesPerPixel + 7) / 8));
            // 4:2:2 data counts two bytes per pixel per sample byte, so 512x512 at 8 bits is
            // 524288 bytes instead of 786432 for three samples.
            int s = Photometric is "YBR_FULL_422" or "YBR_PARTIAL_422" ? 2 : SamplesPerPixel;
            return checked(PixelCount * s * ((BitsAllocated + 7) / 8));
        }
    }
}
