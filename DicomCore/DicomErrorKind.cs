namespace DicomCore;

/// Why parsing failed.
public enum DicomErrorKind
{
    /// The data could not be recognized as DICOM.
    NotDicom = 0,

    /// The data ends before a declared length is covered.
    Truncated = 1,

    /// Improperly constructed dataset.
    Malformed = 2,

    /// The dataset holds no pixel data.
    NoPixelData = 3,

    /// The transfer syntax is not supported.
    UnsupportedTransferSyntax = 4,

    /// The pixel format is not supported.
    UnsupportedPixelFormat = 5,

    /// The image decoder failed on the pixel data.
    DecodeFailed = 6,
}
