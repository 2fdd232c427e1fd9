using DicomCore;
using Xunit;

namespace DICOMView.Tests;

/// <summary>DicomCore: every fixture encoding opens and decodes, frames render, and broken data is refused.</summary>
public class DicomCoreTests
{
    static DecodedFrame Decode(string name, int frame = 0) => DicomImage.Open(TestApp.Fixture(name)).DecodeFrame(frame);

    /// <summary>The stored values ct.raw / mf.raw hold (little-endian uint16, or bytes).</summary>
    static int[] Raw(string name, int bytesPerSample)
    {
        var b = File.ReadAllBytes(TestApp.Fixture(name));
        return bytesPerSample == 2
            ? Enumerable.Range(0, b.Length / 2).Select(i => b[2 * i] | b[2 * i + 1] << 8).ToArray()
            : b.Select(v => (int)v).ToArray();
    }

    static void Near(byte[] expected, byte[] actual) => Near(expected.Select(v => (int)v).ToArray(), actual.Select(v => (int)v).ToArray());

    static void Near(int[] expected, int[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        int worst = expected.Zip(actual, (e, a) => Math.Abs(e - a)).Max();
        Assert.True(worst <= 2, $"largest difference from the reference is {worst}");
    }

    [Theory]
    [InlineData("ct.dcm")]
    [InlineData("ct_implicit.dcm")]
    [InlineData("ct_bigendian.dcm")]
    [InlineData("ct_deflated.dcm")]
    [InlineData("ct_rle.dcm")]
    [InlineData("ct_jpeg_lossless.dcm")]
    [InlineData("ct_jpegls.dcm")]
    [InlineData("ct_j2k.dcm")]
    public void LosslessEncodingDecodesToTheStoredValues(string name)
    {
        var frame = Decode(name);
        Assert.Equal((64, 64), (frame.Width, frame.Height));
        Assert.Equal(Raw("ct.raw", 2), frame.Gray);
    }

    [Fact]
    public void MultiFrameFileGivesEveryFrame()
    {
        var image = DicomImage.Open(TestApp.Fixture("mf.dcm"));
        var raw = Raw("mf.raw", 1);
        Assert.Equal(5, image.FrameCount);
        for (int f = 0; f < 5; f++)
        {
            Assert.Equal(raw[(f * 1024)..((f + 1) * 1024)], image.DecodeFrame(f).Gray);
        }

        Assert.Equal(DicomErrorKind.DecodeFailed, Assert.Throws<DicomException>(() => image.DecodeFrame(5)).Kind);
    }

    [Fact]
    public void RgbFileDecodesToRgb()
    {
        var frame = Decode("rgb.dcm");
        var expected = new byte[16 * 16 * 3];
        for (int y = 0, i = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++, i += 3)
            {
                (expected[i], expected[i + 1], expected[i + 2]) = ((byte)(x * 16), (byte)(y * 16), 128);
            }
        }

        Assert.True(frame.IsColor);
        Assert.Equal(expected, frame.Rgb);
    }

    [Fact]
    public void LossyJpegMatchesTheReferenceDecoder()
    {
        Near(Decode("ct_jpeg_extended12_reference.dcm").Gray, Decode("ct_jpeg_extended12.dcm").Gray);
        Near(Decode("rgb_jpeg_baseline_reference.dcm").Rgb, Decode("rgb_jpeg_baseline.dcm").Rgb);
        var image = DicomImage.Open(TestApp.Fixture("mf_jpeg_baseline.dcm"));
        var reference = DicomImage.Open(TestApp.Fixture("mf_jpeg_baseline_reference.dcm"));
        Assert.Equal(5, image.FrameCount);
        for (int f = 0; f < 5; f++)
        {
            Near(reference.DecodeFrame(f).Gray, image.DecodeFrame(f).Gray);
        }
    }

    /// <summary>Partial-range YBR 422 puts black at Y 16 and white at Y 235 (BT.601), with no colour at Cb = Cr = 128.</summary>
    [Fact]
    public void PartialRangeYbr422MapsLumaToTheFullRange()
    {
        var desc = new PixelDescriptor { Rows = 1, Columns = 2, SamplesPerPixel = 3, BitsAllocated = 8, BitsStored = 8, HighBit = 7, Photometric = "YBR_PARTIAL_422" };
        Assert.Equal([0, 0, 0, 255, 255, 255], PixelConverter.Convert(new byte[] { 16, 235, 128, 128 }, desc, true, 0).Rgb);
    }

    /// <summary>
    /// With signed pixels the palette's first mapped value is signed too: a 4-entry grey palette
    /// from −2 maps the stored −2, −1, 0 and 1 to its four entries, native or decoded.
    /// </summary>
    [Fact]
    public void SignedPaletteStartsAtItsNegativeFirstValue()
    {
        var ds = new DicomDataset(true, System.Text.Encoding.Latin1);
        ds.Add(new DicomElement(DicomTag.PixelRepresentation, VR.US, new byte[] { 1, 0 }));
        foreach (var (descriptor, data) in new[] { (DicomTag.RedPaletteDescriptor, DicomTag.RedPaletteData), (DicomTag.GreenPaletteDescriptor, DicomTag.GreenPaletteData), (DicomTag.BluePaletteDescriptor, DicomTag.BluePaletteData) })
        {
            ds.Add(new DicomElement(descriptor, VR.US, new byte[] { 4, 0, 0xFE, 0xFF, 8, 0 }));
            ds.Add(new DicomElement(data, VR.OW, new byte[] { 10, 20, 30, 40 }));
        }

        var palette = PaletteLUT.Create(ds);
        var desc = new PixelDescriptor { Rows = 1, Columns = 4, SamplesPerPixel = 1, BitsAllocated = 8, BitsStored = 8, HighBit = 7, IsSigned = true, Photometric = "PALETTE COLOR" };
        byte[] expected = [10, 10, 10, 20, 20, 20, 30, 30, 30, 40, 40, 40];
        Assert.Equal(expected, PixelConverter.Convert(new byte[] { 0xFE, 0xFF, 0, 1 }, desc, true, 0, null, palette).Rgb);
        Assert.Equal(expected, PixelConverter.FromSamples([0xFE, 0xFF, 0, 1], 4, 1, 1, 8, desc, false, palette).Rgb);
    }

    /// <summary>
    /// CT at W 400 L 40 (slope 1, intercept −1024): air and the −1000 HU border black, the 1000 HU
    /// disc white, the ramp between (80 HU at (10, 32) gives 153, 236 HU gives 253, 240 HU is past
    /// the window's top). Exactly one of Monochrome1 and Invert mirrors the bytes.
    /// </summary>
    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    [InlineData(true, true, false)]
    public void RenderMapsTheWindowAndMirrors(bool monochrome1, bool invert, bool mirrored)
    {
        var p = new DisplayParameters(new WindowLevel(40, 400)) { Intercept = -1024, Monochrome1 = monochrome1, Invert = invert };
        var image = Renderer.Render(Decode("ct.dcm"), p)!;
        Assert.Equal((64, 64, 1), (image.Width, image.Height, image.Components));
        byte[] expected = [0, 255, 153, 253, 255];
        byte[] actual = [image.Pixels[0], image.Pixels[32 * 64 + 32], image.Pixels[32 * 64 + 10], image.Pixels[32 * 64 + 49], image.Pixels[32 * 64 + 50]];
        Assert.Equal(mirrored ? expected.Select(v => (byte)(255 - v)).ToArray() : expected, actual);
    }

    [Fact]
    public void RenderPassesColourThroughAndInvertsIt()
    {
        var frame = Decode("rgb.dcm");
        Assert.Equal(frame.Rgb, Renderer.Render(frame, new DisplayParameters(Renderer.ColorIdentity))!.Pixels);
        var inverted = Renderer.Render(frame, new DisplayParameters(Renderer.ColorIdentity) { Invert = true, Monochrome1 = true })!;
        Assert.Equal(3, inverted.Components);
        Assert.Equal(frame.Rgb.Select(v => (byte)(255 - v)).ToArray(), inverted.Pixels);
        Assert.Null(Renderer.Render(new DecodedFrame(0, 0, Array.Empty<int>()), new DisplayParameters(Renderer.ColorIdentity)));
    }

    /// <summary>The VOI functions at W 400 L 40: LINEAR's ends, LINEAR_EXACT's ramp and SIGMOID's centre, and a width below 1 as a step.</summary>
    [Theory]
    [InlineData("LINEAR", 400, -160, 0)]
    [InlineData("LINEAR", 400, -159, 1)]
    [InlineData("LINEAR", 400, 240, 255)]
    [InlineData("LINEAR_EXACT", 400, 140, 191)]
    [InlineData("LINEAR_EXACT", 400, 1000, 255)]
    [InlineData("SIGMOID", 400, 240, 225)]
    [InlineData("LINEAR", 0, 39, 0)]
    [InlineData("LINEAR", 0, 40, 255)]
    public void VoiFunctionMapsValues(string function, double width, double x, byte expected)
    {
        var p = new DisplayParameters(new WindowLevel(40, width)) { VoiFunction = function };
        Assert.Equal(expected, Renderer.Voi(x, p));
    }

    /// <summary>A JPEG cut inside a marker segment, or one that ends before its scan, is refused.</summary>
    [Fact]
    public void IncompleteJpegFailsToDecode()
    {
        var fragments = DicomFile.Open(TestApp.Fixture("mf_jpeg_baseline.dcm")).Dataset[DicomTag.PixelData]!.Fragments!;
        var jpeg = fragments[1].ToArray();
        int sos = Enumerable.Range(0, jpeg.Length - 1).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xDA);
        byte[][] broken = [jpeg[..(sos - 20)], [.. jpeg[..sos], 0xFF, 0xD9]];
        foreach (var data in broken)
        {
            Assert.Equal(DicomErrorKind.DecodeFailed, Assert.Throws<DicomException>(() => JPEGDecoder.Decode(data)).Kind);
        }
    }

    /// <summary>
    /// A scan header whose length holds only its component count is refused, not read on into the
    /// data after it. The frame is 1x1 at 8 bits with component 1; the lossless one adds a Huffman
    /// table of a single code for difference 0.
    /// </summary>
    [Fact]
    public void ScanHeaderShorterThanItsComponentsFailsToDecode()
    {
        byte[] frame = [0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00];
        byte[] table = [0xFF, 0xC4, 0x00, 0x14, 0x00, 0x01, .. new byte[16]];
        byte[] scan = [0xFF, 0xDA, 0x00, 0x03, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xD9];
        Assert.Equal(DicomErrorKind.DecodeFailed, Assert.Throws<DicomException>(() => JPEGLSDecoder.Decode([0xFF, 0xD8, 0xFF, 0xF7, .. frame, .. scan])).Kind);
        Assert.Equal(DicomErrorKind.DecodeFailed, Assert.Throws<DicomException>(() => JPEGLosslessDecoder.Decode([0xFF, 0xD8, 0xFF, 0xC3, .. frame, .. table, .. scan])).Kind);
    }

    [Fact]
    public void DeflatedDataThatDoesNotInflateIsMalformed()
    {
        var data = File.ReadAllBytes(TestApp.Fixture("ct_deflated.dcm"));
        // (0002,0000) UL sits right after the preamble and magic: its value, at 140, is the length of the rest of the group.
        int datasetStart = 144 + BitConverter.ToInt32(data, 140);
        // All ones starts a block of the reserved type 3, which no inflater accepts.
        data.AsSpan(datasetStart).Fill(0xFF);
        var e = Assert.Throws<DicomException>(() => new DicomFile(data));
        Assert.Equal(DicomErrorKind.Malformed, e.Kind);
        Assert.StartsWith("Unable to inflate", e.Detail);
    }
}
