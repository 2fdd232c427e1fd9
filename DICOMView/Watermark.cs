using DicomCore;
using SkiaSharp;

namespace DICOMView;

/// <summary>Marks images that leave the program (export, copy) with the edition they came from.</summary>
internal static class Watermark
{
    /// <summary>
    /// In the Students Edition the image comes back stamped with the edition's text; in the
    /// Teachers Edition it is returned as it is.
    /// </summary>
    public static RenderedImage Stamped(RenderedImage image)
    {
        if (!EditionInfo.IsStudents)
            return image;

        using var bitmap = ImageFiles.ToSkia(image).Copy(SKColorType.Rgba8888);
        using (var canvas = new SKCanvas(bitmap))
        {
            float size = Math.Max(10, Math.Min(image.Width, image.Height) / 12f);
            using var big = new SKPaint { Color = new SKColor(255, 255, 255, 110), TextSize = size, IsAntialias = true, TextAlign = SKTextAlign.Center };
            canvas.Save();
            canvas.RotateDegrees(-30, image.Width / 2f, image.Height / 2f);
            canvas.DrawText(L.T("STUDENTS EDITION"), image.Width / 2f, image.Height / 2f, big);
            canvas.Restore();
            using var small = new SKPaint { Color = new SKColor(255, 255, 255, 200), TextSize = Math.Max(8, size / 3), IsAntialias = true };
            canvas.DrawText(L.T("Students Edition – personal use only, not for teaching or professional use"), 6, image.Height - 6, small);
        }

        var rgba = bitmap.Bytes;
        var rgb = new byte[image.Width * image.Height * 3];
        for (int i = 0, s = 0; i < rgb.Length; i += 3, s += 4)
        {
            rgb[i] = rgba[s];
            rgb[i + 1] = rgba[s + 1];
            rgb[i + 2] = rgba[s + 2];
        }
        return new RenderedImage(image.Width, image.Height, 3, rgb);
    }
}
