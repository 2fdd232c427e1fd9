/*
 * Reports any DICOM failure as one exception type that carries a DicomErrorKind and a detail
 * string, built through one static factory per kind. The message passed to the base Exception is
 * composed by Describe from the kind and the detail.
 */
namespace DicomCore;

/// <summary>A DICOM error (parsing, missing pixel data, an image that cannot be decoded).</summary>
public sealed class DicomException : Exception
{
    public DicomErrorKind Kind { get; }

    /// <summary>
    /// Holds the raw detail exactly as passed; it is an empty string for the factories that take no
    /// argument.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// Describe runs while the base constructor arguments are evaluated, before Kind and Detail are
    /// assigned, which is why it takes kind and detail as parameters instead of reading the
    /// properties.
    /// </summary>
    public DicomException(DicomErrorKind kind, string detail = "")
        : base(Describe(kind, detail))
    {
        Kind = kind;
        Detail = detail;
    }

    public static DicomException NotDicom() => new(DicomErrorKind.NotDicom);

    public static DicomException Truncated() => new(DicomErrorKind.Truncated);

    public static DicomException Malformed(string s) => new(DicomErrorKind.Malformed, s);

    public static DicomException NoPixelData() => new(DicomErrorKind.NoPixelData);

    public static DicomException UnsupportedTransferSyntax(string s) => new(DicomErrorKind.UnsupportedTransferSyntax, s);

    public static DicomException UnsupportedPixelFormat(string s) => new(DicomErrorKind.UnsupportedPixelFormat, s);

    public static DicomException DecodeFailed(string s) => new(DicomErrorKind.DecodeFailed, s);

    /// <summary>
    /// DecodeFailed and any other kind not listed fall to the default arm, so DecodeFailed("x")
    /// yields "Unable to decode the image: x"; the NotDicom, Truncated and NoPixelData messages
    /// ignore s, although Detail still keeps it.
    /// </summary>
    private static string Describe(DicomErrorKind kind, string s) => kind switch
    {
        DicomErrorKind.NotDicom => "The file is not a DICOM file.",
        DicomErrorKind.Truncated => "The file is truncated.",
        DicomErrorKind.Malformed => "Malformed DICOM data: " + s,
        DicomErrorKind.NoPixelData => "This object contains no image.",
        DicomErrorKind.UnsupportedTransferSyntax => "Unsupported compression: " + s,
        DicomErrorKind.UnsupportedPixelFormat => "Unsupported pixel format: " + s,
        _ => "Unable to decode the image: " + s,
    };
}
