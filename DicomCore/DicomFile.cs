namespace DicomCore;


/// <summary>
/// A parsed DICOM file.
/// </summary>
public sealed class DicomFile
{
    public string? Path { get; }

    public DicomDataset Meta { get; }

    public DicomDataset Dataset { get; }

    public TransferSyntax TransferSyntax { get; }

    public bool IsTruncated { get; }

    /// <summary>Loads and parses <paramref name="path"/>.</summary>
    public static DicomFile Open(string path) => new(File.ReadAllBytes(path), path);

    /// <summary>
    /// Parsing happens entirely in the constructor. Any exception from DicomParser leaves no
    /// partially built instance. Path is only recorded, never read here.
    /// </summary>
    public DicomFile(byte[] data, string? path = null)
    {
        Path = path;
        var result = new DicomParser(data).Parse();
        Meta = result.Meta;
        Dataset = result.Dataset;
        TransferSyntax = result.TransferSyntax;
        IsTruncated = result.Truncated;
    }

    /// <summary>The SOP Class UID from the dataset or, failing that, from the meta information.</summary>
    public string? SopClassUID => Dataset.String(DicomTag.SopClassUID) ?? Meta.String(DicomTag.MediaStorageSOPClassUID);

    /// <summary>
    /// True if either the SOP class equals this UID or the dataset holds a directory record
    /// sequence, so a directory index without a class UID is still recognised.
    /// </summary>
    public bool IsDicomDir => SopClassUID == "1.2.840.10008.1.3.10" || Dataset.Contains(DicomTag.DirectoryRecordSequence);

    /// <summary>
    /// Any of the three pixel data tags counts, covering integer, float and double float image
    /// data.
    /// </summary>
    public bool HasPixelData => Dataset.Contains(DicomTag.PixelData) || Dataset.Contains(DicomTag.FloatPixelData) || Dataset.Contains(DicomTag.DoubleFloatPixelData);
}
