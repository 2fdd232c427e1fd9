namespace DicomCore;

/// <summary>
/// Decodes a JPEG 2000 (TS 1.2.840.10008.1.2.4.90/91) PixelData fragment, either a raw
/// codestream or a JP2 file, into a <see cref="CodecImage"/>.
/// </summary>
internal static class JPEG2000Decoder
{
    /// <summary>Locates the codestream in the fragment and decodes it.</summary>
    internal static CodecImage Decode(byte[] data)
    {
        (int off, int end) = CodestreamLocator.CodestreamRange(data);
        // Offset and end come from the locator, and the decoder reads only that range of the
        // array.
        var decoder = new CodestreamDecoder(data, off, end);
        return decoder.Decode();
    }
}
