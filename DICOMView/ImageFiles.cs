using BitMiracle.LibTiff.Classic;
using DicomCore;
using SkiaSharp;

namespace DICOMView;

/// <summary>Writes rendered images to PNG, JPEG or TIFF files.</summary>
internal static class ImageFiles
{
    /// <summary>Saves the image in the format the path's extension names (PNG when it names none of the three); throws on failure.</summary>
    public static void Save(RenderedImage image, string path)
    {
        // The extension is lower-cased, so ".TIF" and ".Jpeg" match too. Any other extension, or
        // none, writes PNG.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".tif" or ".tiff":
                SaveTiff(image, path);
                break;
            case ".jpg" or ".jpeg":
                // JPEG is written at quality 95.
                File.WriteAllBytes(path, Encoded(image, SKEncodedImageFormat.Jpeg, 95));
                break;
            default:
                File.WriteAllBytes(path, Png(image));
                break;
        }
    }

    /// <summary>The image encoded as PNG.</summary>
    public static byte[] Png(RenderedImage image) => Encoded(image, SKEncodedImageFormat.Png, 100);

    private static byte[] Encoded(RenderedImage image, SKEncodedImageFormat format, int quality)
    {
        using var bitmap = ToSkia(image);
        using var data = bitmap.Encode(format, quality) ?? throw new IOException($"{format} encoding failed");
        return data.ToArray();
    }

    /// <summary>A grey image as an 8-bit grey bitmap, an RGB one as opaque RGBA.</summary>
    internal static SKBitmap ToSkia(RenderedImage image)
    {
        bool grey = image.Components == 1;
        var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height,
            grey ? SKColorType.Gray8 : SKColorType.Rgba8888, SKAlphaType.Opaque));
        // A grey image's pixels are copied as they are, so the copy below assumes packed rows of
        // one byte per pixel.
        var pixels = grey ? image.Pixels : new byte[image.Width * image.Height * 4];
        if (!grey)
        {
            // Each RGB triplet becomes RGBA with alpha 255. For example, a 2x1 image turns 6
            // source bytes into 8.
            for (int i = 0, s = 0; i < pixels.Length; i += 4, s += 3)
            {
                pixels[i] = image.Pixels[s];
                pixels[i + 1] = image.Pixels[s + 1];
                pixels[i + 2] = image.Pixels[s + 2];
                pixels[i + 3] = 255;
            }
        }
        // Exactly pixels.Length bytes are written, which matches the bitmap's size only while its
        // rows carry no padding.
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    private static void SaveTiff(RenderedImage image, string path)
    {
        // A null result from Open becomes an IOException, so callers always see failure as a
        // throw.
        using var tiff = Tiff.Open(path, "w") ?? throw new IOException("Unable to create " + path);
        tiff.SetField(TiffTag.IMAGEWIDTH, image.Width);
        tiff.SetField(TiffTag.IMAGELENGTH, image.Height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, image.Components);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
        tiff.SetField(TiffTag.PHOTOMETRIC, image.Components == 1 ? Photometric.MINISBLACK : Photometric.RGB);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
        // One strip holds every row, so the whole image is deflated as a single block.
        tiff.SetField(TiffTag.ROWSPERSTRIP, image.Height);
        // Source rows are packed at Width * Components bytes. For example, width 100 RGB gives 300
        // bytes.
        int stride = image.Width * image.Components;
        var row = new byte[stride];
        for (int y = 0; y < image.Height; y++)
        {
            Array.Copy(image.Pixels, y * stride, row, 0, stride);
            if (!tiff.WriteScanline(row, y))
                throw new IOException("Unable to write " + path);
        }
    }
}
