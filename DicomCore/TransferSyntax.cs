using System;

namespace DicomCore;

/// The compression class of a transfer syntax.
public enum TransferSyntaxCompression
{
    None = 0,
    EncapsulatedUncompressed = 1,
    Rle = 2,
    JpegBaseline = 3,
    JpegExtended = 4,
    JpegLossless = 5,
    JpegLS = 6,
    Jpeg2000 = 7,
    Htj2k = 8,
    Video = 9,
    Unknown = 10,
}

/// The Transfer Syntax UIDs which can appear in DICOM decoding.
/// Names are based on DICOM part 5, section 10.1.
public sealed class TransferSyntax : IEquatable<TransferSyntax>
{
    /// <summary>
    /// Equality is by trimmed UID alone, so a padded UID equals these instances.
    /// </summary>
    public static readonly TransferSyntax ImplicitVRLittleEndian = new TransferSyntax("1.2.840.10008.1.2");
    public static readonly TransferSyntax ExplicitVRLittleEndian = new TransferSyntax("1.2.840.10008.1.2.1");
    public static readonly TransferSyntax ExplicitVRBigEndian = new TransferSyntax("1.2.840.10008.1.2.2");

    /// Whether the pixel data is encapsulated (any compression class other than none).
    public bool IsEncapsulated => Compression != TransferSyntaxCompression.None;

    /// A Transfer Syntax UID, as signalled in the File Meta Information.
    public string Uid { get; }

    /// A value for whether the Transfer Syntax is a deflated one.
    public bool IsDeflated { get; }

    /// A value for whether the Transfer Syntax is explicit VR.
    public bool IsExplicitVR { get; }

    /// A value for whether the Transfer Syntax is little endian.
    public bool IsLittleEndian { get; }

    /// The compression class of this Transfer Syntax.
    public TransferSyntaxCompression Compression { get; }

    // Initializes a TransferSyntax with the reported raw UID, trimmed of space and NUL padding.
    public TransferSyntax(string rawUID)
    {
        string uid = TextHelpers.Trim(rawUID, TextHelpers.SpaceOrNul);
        Uid = uid;

        // Any UID other than Implicit VR Little Endian, even an unknown one, is treated as
        // explicit VR.
        IsExplicitVR = uid != "1.2.840.10008.1.2";
        // Only Explicit VR Big Endian is big endian; every other UID, including an unknown one, is
        // little endian.
        IsLittleEndian = uid != "1.2.840.10008.1.2.2";
        IsDeflated = uid == "1.2.840.10008.1.2.1.99" || uid == "1.2.840.10008.1.2.8.1";

        TransferSyntaxCompression c;
        switch (uid)
        {
            case "1.2.840.10008.1.2":
            case "1.2.840.10008.1.2.1":
            case "1.2.840.10008.1.2.2":
            case "1.2.840.10008.1.2.1.99":
                // Deflated Explicit VR Little Endian is listed here with no compression, so it
                // does not count as encapsulated; its deflation is reported through IsDeflated.
                c = TransferSyntaxCompression.None;
                break;
            case "1.2.840.10008.1.2.1.98":
                c = TransferSyntaxCompression.EncapsulatedUncompressed;
                break;
            case "1.2.840.10008.1.2.5":
                c = TransferSyntaxCompression.Rle;
                break;
            case "1.2.840.10008.1.2.4.50":
                c = TransferSyntaxCompression.JpegBaseline;
                break;
            case "1.2.840.10008.1.2.4.51":
                c = TransferSyntaxCompression.JpegExtended;
                break;
            case "1.2.840.10008.1.2.4.70":
            case "1.2.840.10008.1.2.4.57":
                c = TransferSyntaxCompression.JpegLossless;
                break;
            case "1.2.840.10008.1.2.4.80":
            case "1.2.840.10008.1.2.4.81":
                c = TransferSyntaxCompression.JpegLS;
                break;
            case "1.2.840.10008.1.2.4.90":
            case "1.2.840.10008.1.2.4.91":
            case "1.2.840.10008.1.2.4.92":
            case "1.2.840.10008.1.2.4.93":
                c = TransferSyntaxCompression.Jpeg2000;
                break;
            case "1.2.840.10008.1.2.4.201":
            case "1.2.840.10008.1.2.4.202":
            case "1.2.840.10008.1.2.4.203":
                c = TransferSyntaxCompression.Htj2k;
                break;
            default:
                // This is a string prefix test, so it also matches UIDs such as ".4.100" through
                // ".4.109" and longer ones.
                c = uid.StartsWith("1.2.840.10008.1.2.4.10", StringComparison.Ordinal)
                    ? TransferSyntaxCompression.Video
                    : TransferSyntaxCompression.Unknown;
                break;
        }

        Compression = c;
    }

    /// The name of this Transfer Syntax; "MPEG / Video" for an unnamed video
    /// syntax, otherwise the UID itself when unknown.
    public string Name => Uid switch
    {
        "1.2.840.10008.1.2" => "Implicit VR Little Endian",
        "1.2.840.10008.1.2.1" => "Explicit VR Little Endian",
        "1.2.840.10008.1.2.1.98" => "Encapsulated Uncompressed Explicit VR Little Endian",
        "1.2.840.10008.1.2.1.99" => "Deflated Explicit VR Little Endian",
        "1.2.840.10008.1.2.2" => "Explicit VR Big Endian",
        "1.2.840.10008.1.2.4.50" => "JPEG Baseline (Process 1)",
        "1.2.840.10008.1.2.4.51" => "JPEG Extended (Process 2 & 4)",
        "1.2.840.10008.1.2.4.57" => "JPEG Lossless (Process 14)",
        "1.2.840.10008.1.2.4.70" => "JPEG Lossless SV1",
        "1.2.840.10008.1.2.4.80" => "JPEG-LS Lossless",
        "1.2.840.10008.1.2.4.81" => "JPEG-LS Near-Lossless",
        "1.2.840.10008.1.2.4.90" => "JPEG 2000 Lossless",
        "1.2.840.10008.1.2.4.91" => "JPEG 2000",
        "1.2.840.10008.1.2.4.92" => "JPEG 2000 Multi-component Lossless",
        "1.2.840.10008.1.2.4.93" => "JPEG 2000 Multi-component",
        "1.2.840.10008.1.2.4.201" => "HTJ2K Lossless",
        "1.2.840.10008.1.2.4.202" => "HTJ2K Lossless RPCL",
        "1.2.840.10008.1.2.4.203" => "HTJ2K",
        "1.2.840.10008.1.2.5" => "RLE Lossless",
        _ => Compression == TransferSyntaxCompression.Video ? "MPEG / Video" : Uid,
    };

    public override string ToString() => Uid;

    /// <summary>
    /// The other syntax is taken only when it carries compression; otherwise this syntax, with its
    /// VR and byte order, is kept.
    /// </summary>
    internal TransferSyntax With(TransferSyntax other) =>
        other.Compression != TransferSyntaxCompression.None ? other : this;

    public bool Equals(TransferSyntax? other) => other is not null && Uid == other.Uid;

    public override bool Equals(object? obj) => obj is TransferSyntax other && Equals(other);

    /// <summary>
    /// Ordinal hashing matches the ordinal == comparison used in Equals.
    /// </summary>
    public override int GetHashCode() => Uid.GetHashCode(StringComparison.Ordinal);

    public static bool operator ==(TransferSyntax? a, TransferSyntax? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(TransferSyntax? a, TransferSyntax? b) => !(a == b);
}
