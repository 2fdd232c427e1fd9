using System;
using System.Collections.Generic;
using System.Linq;

namespace DicomCore;

/// How an image should be mapped to display pixel values.
public record struct DisplayParameters
{
    /// The rescale slope applied to a stored pixel value.
    public double Slope { get; set; } = 1;

    /// The rescale intercept added after the slope.
    public double Intercept { get; set; } = 0;

    /// A window/level pair used to map an input pixel value *x* to an output pixel value in `0...255`.
    ///
    /// With the linear VOI function the re-mapping is done as follows:
    ///
    /// - The output value is 0 at *x ≤ level − ½ − (width − 1) ÷ 2*;
    /// - The output value is 255 at *x > level − ½ + (width − 1) ÷ 2*;
    /// - Between these values, the slope of output value over input value is constant.
    ///
    /// For display purposes, a *width* below 1 has the same function as 1.
    public WindowLevel Window { get; set; }

    /// The VOI function used to map an input pixel value *x* to an output pixel value in `0...255`.
    ///
    /// Supported VOI functions are:
    /// - LINEAR (default value) - The output value is 0 by *x = level − ½ − (width − 1) ÷ 2*; 255 by *x = level − ½ + (width − 1) ÷ 2*. The slope between these values is constant;
    /// - LINEAR_EXACT - The output value rises linearly from 0 at *level − width ÷ 2* to 255 at *level + width ÷ 2*;
    /// - SIGMOID - The output value is a sigmoid function of the input value *x*, equal to 128 at *x = level*.
    public string VoiFunction { get; set; } = "LINEAR";

    /// If `true`, a grayscale image uses minWhite semantics instead of minBlack.
    public bool Monochrome1 { get; set; } = false;

    /// If `true`, the output values are inverted.
    public bool Invert { get; set; } = false;

    /// Creates display parameters with the given window, unit slope, zero intercept
    /// and the linear VOI function.
    public DisplayParameters(WindowLevel window)
    {
        Window = window;
    }
}

/// The result of rendering.
public sealed class RenderedImage
{
    public int Width { get; }

    public int Height { get; }

    /// Number of 8-bit components per pixel (1 for grayscale, 3 for color).
    public int Components { get; }

    public byte[] Pixels { get; }

    public RenderedImage(int width, int height, int components, byte[] pixels)
    {
        Width = width;
        Height = height;
        Components = components;
        Pixels = pixels;
    }
}

/// Display mapping of decoded frames.
public static class Renderer
{
    /// Full-dynamic-range window/level for the frame.
    public static WindowLevel FullRangeWindow(DecodedFrame frame, double slope, double intercept)
    {
        if (frame.IsColor)
        {
            return ColorIdentity;
        }

        // Window bounds are computed in rescaled units; a negative slope swaps them, so min and
        // max are taken afterwards.
        double low = frame.MinValue * slope + intercept;
        double high = frame.MaxValue * slope + intercept;
        double min = Min(low, high);
        double max = Max(low, high);

        // The +1 makes the linear VOI cover min through max exactly; e.g. stored 0...4095 with
        // slope 1 gives center 2048, width 4096. Width is held at 1 or more for a flat frame.
        return new WindowLevel((min + max + 1) / 2, Max(max - min + 1, 1), "Full range");
    }

    /// <summary>
    /// A NaN in x is returned as is, while a NaN in y yields x, so the order of the arguments
    /// matters.
    /// </summary>
    private static double Min(double x, double y) => y < x ? y : x;

    /// <summary>
    /// Returns y on ties, so of two equal zeros the second one wins.
    /// </summary>
    private static double Max(double x, double y) => y >= x ? y : x;

    /// The nominal window/level for color images — the center of the 8-bit
    /// range, which makes the color VOI mapping an identity (values pass
    /// through unchanged).
    public static readonly WindowLevel ColorIdentity = new WindowLevel(127.5, 255, "Original");

    /// <summary>
    /// Maps a decoded frame to 8-bit display pixels: a grayscale frame through rescale and the VOI
    /// function, mirrored when exactly one of Monochrome1 and Invert is set; a color frame through
    /// the color VOI table. Null for a frame with no pixels.
    /// </summary>
    public static RenderedImage? Render(DecodedFrame frame, DisplayParameters p)
    {
        if (frame.IsColor)
        {
            var lut = ColorLUT(p);
            var rgb = new byte[frame.Rgb.Length];
            for (int i = 0; i < rgb.Length; i++)
            {
                rgb[i] = lut[frame.Rgb[i]];
            }

            return MakeImage(rgb, frame.Width, frame.Height, 3);
        }

        if (frame.Gray.Length == 0)
        {
            return null;
        }

        bool mirror = p.Monochrome1 != p.Invert;
        var gray = new byte[frame.Gray.Length];
        for (int i = 0; i < gray.Length; i++)
        {
            byte v = Voi(frame.Gray[i] * p.Slope + p.Intercept, p);
            gray[i] = mirror ? (byte)(255 - v) : v;
        }

        return MakeImage(gray, frame.Width, frame.Height, 1);
    }

    /// VOI lookup for one grayscale value.
    internal static byte Voi(double x, DisplayParameters p)
    {
        double c = p.Window.Center;
        // A width below 1 acts as 1, which also guards the divisions below against zero.
        double w = Max(p.Window.Width, 1);
        double y;
        switch (p.VoiFunction)
        {
            case "SIGMOID":
                // With the factor 4, x = c ± w/2 maps to about 237 and 18, and x = c gives 127.5,
                // which rounds to 128.
                y = 255 / (1 + Math.Exp(-4 * (x - c) / w));
                break;
            case "LINEAR_EXACT":
                // Unlike the default case there is no branch; values outside the window fall
                // outside 0...255 and are clamped by ToByte.
                y = ((x - c) / w + 0.5) * 255;
                break;
            default:
                // With width 1 the ramp below would divide by zero, so it becomes a hard step at c
                // − 0.5.
                if (w <= 1)
                {
                    y = x <= c - 0.5 ? 0 : 255;
                }
                else if (x <= c - 0.5 - (w - 1) / 2)
                {
                    y = 0;
                }
                else if (x > c - 0.5 + (w - 1) / 2)
                {
                    y = 255;
                }
                else
                {
                    // Example: c = 2048, w = 4096 maps x = 0 to about 0.03 (rounds to 0) and x =
                    // 4095 to about 254.97 (rounds to 255).
                    y = ((x - (c - 0.5)) / (w - 1) + 0.5) * 255;
                }

                break;
        }

        return ToByte(y);
    }

    /// Round half away from zero, clamp to `0...255`.
    private static byte ToByte(double y) =>
        (byte)Min(Max(Math.Round(y, MidpointRounding.AwayFromZero), 0), 255);

    /// Color VOI lookup table.
    private static byte[] ColorLUT(DisplayParameters p)
    {
        double c = p.Window.Center;
        double w = Max(p.Window.Width, 1);
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            // With ColorIdentity (127.5, 255) this gives i − 0.5 scaled by 255/255, which rounds
            // away from zero back to i for every i from 1 to 255 and to 0 for i = 0.
            byte v = ToByte((i - (c - w / 2)) / w * 255);
            // Inversion is applied after the VOI mapping and clamping, so it mirrors the final
            // 8-bit value.
            lut[i] = p.Invert ? (byte)(255 - v) : v;
        }

        return lut;
    }

    /// Wraps raw interleaved bytes in a rendered image.
    public static RenderedImage MakeImage(byte[] bytes, int width, int height, int components) =>
        new RenderedImage(width, height, components, bytes);
}

/// Orientation label from the 3 components of a direction vector.
public static class PatientOrientation
{
    public static string Label(IReadOnlyList<double> v)
    {
        // Components are X, Y, Z of the patient LPS+ coordinate system; only those above 0.25 count.
        if (v.Count < 3)
        {
            return "";
        }

        // Axes are ordered by magnitude so the dominant direction's letter comes first, e.g. (0.3,
        // −0.9, 0) gives "AL". Ties keep the X, Y, Z order because the sort is stable.
        return string.Concat(
            new[] { (value: v[0], positive: "L", negative: "R"), (value: v[1], positive: "P", negative: "A"), (value: v[2], positive: "H", negative: "F") }
                .OrderByDescending(t => Math.Abs(t.value))
                .Select(t => Math.Abs(t.value) > 0.25 ? (t.value > 0 ? t.positive : t.negative) : ""));
    }
}
