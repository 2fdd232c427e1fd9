using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DicomCore;

namespace DICOMView;

/// <summary>Turns rendered images into Avalonia bitmaps, and shrinks them for thumbnails.</summary>
internal static class ImageConvert
{
    /// <summary>A grey or RGB image as an opaque BGRA bitmap.</summary>
    public static Bitmap ToBitmap(RenderedImage image)
    {
        var bgra = ToBgra(image);
        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            return new Bitmap(PixelFormats.Bgra8888, AlphaFormat.Opaque, handle.AddrOfPinnedObject(),
                new PixelSize(image.Width, image.Height), new Vector(96, 96), image.Width * 4);
        }
        finally { handle.Free(); }
    }

    /// <summary>The pixels in BGRA order, fully opaque.</summary>
    private static byte[] ToBgra(RenderedImage image)
    {
        int count = image.Width * image.Height, comp = image.Components;
        var bgra = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            // Grey repeats its one value in all three channels.
            int s = i * comp;
            bgra[i * 4] = image.Pixels[s + (comp == 3 ? 2 : 0)];
            bgra[i * 4 + 1] = image.Pixels[s + (comp == 3 ? 1 : 0)];
            bgra[i * 4 + 2] = image.Pixels[s];
            bgra[i * 4 + 3] = 255;
        }
        return bgra;
    }

    /// <summary>Shrinks the image to the size given, each output pixel the mean of the source pixels it covers.</summary>
    public static RenderedImage Downscale(RenderedImage image, int width, int height)
    {
        int comp = image.Components;
        var dest = new byte[width * height * comp];
        for (int y = 0; y < height; y++)
        {
            int y0 = y * image.Height / height, y1 = Math.Max(y0 + 1, (y + 1) * image.Height / height);
            for (int x = 0; x < width; x++)
            {
                int x0 = x * image.Width / width, x1 = Math.Max(x0 + 1, (x + 1) * image.Width / width);
                for (int c = 0; c < comp; c++)
                {
                    long sum = 0;
                    for (int sy = y0; sy < y1; sy++)
                        for (int sx = x0; sx < x1; sx++)
                            sum += image.Pixels[(sy * image.Width + sx) * comp + c];
                    dest[(y * width + x) * comp + c] = (byte)(sum / ((y1 - y0) * (x1 - x0)));
                }
            }
        }
        return new RenderedImage(width, height, comp, dest);
    }
}
