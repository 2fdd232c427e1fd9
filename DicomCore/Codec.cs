namespace DicomCore;

/// <summary>
/// Optional fallback decoder that a companion can install when it links a codec library,
/// so this library takes no hard dependency on it. The function receives the complete
/// codestream and returns a decoded image, or null when it cannot decode it.
/// </summary>
public static class CodecFallback
{
    /// <summary>Installs a decoder for JPEG 2000 codestreams the managed decoder cannot decode.</summary>
    public static Func<byte[], CodecImage?>? GenericDecoder { get; set; }
}

/// <summary>A decoded image as interleaved integer samples with known precision.</summary>
public sealed class CodecImage
{
    /// <summary>
    /// Stores the arrays as given; nothing checks that the sample count equals width * height *
    /// components.
    /// </summary>
    public CodecImage(int width, int height, int components, int precision, int[] samples)
    {
        Width = width;
        Height = height;
        Components = components;
        Precision = precision;
        Samples = samples;
    }

    /// <summary>
    /// Width in samples; the rest of the library reads these values as the layout of Samples.
    /// </summary>
    public int Width { get; }

    public int Height { get; }

    public int Components { get; }

    /// <summary>Bits per sample.</summary>
    public int Precision { get; }

    /// <summary>Interleaved samples, width * height * components values.</summary>
    public int[] Samples { get; set; }
}
