/*
 * DicomTag identifies a data element by a 16-bit group and a 16-bit element. Equality, hashing and
 * ordering all come from one packed 32-bit value, which lets tags serve as dictionary keys and
 * sort keys. Name looks a tag up in DicomDictionary.Entries and otherwise names it by rules for
 * group length, private and repeating-group tags. The static fields are well-known tags;
 * DicomImage and PixelDescriptor use them to read values from a DicomDataset.
 */
namespace DicomCore;

/// <summary>
/// A DICOM data element tag, comparable so it can be used as a sort key.
/// </summary>
public readonly struct DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    /// <summary>
    /// Any ushort is accepted as given, including group FFFE used by the item and delimiter tags
    /// below.
    /// </summary>
    public ushort Group { get; }
    public ushort Element { get; }

    /// <summary>
    /// The constructor does no checking, and default(DicomTag) is (0000,0000), which Name reports
    /// as Group Length unless the dictionary has an entry for it.
    /// </summary>
    public DicomTag(ushort group, ushort element)
    {
        Group = group;
        Element = element;
    }

    /// <summary>
    /// Packs the group into the high 16 bits, so ordering follows group first, then element:
    /// (0008,0010) comes before (0010,0008).
    /// </summary>
    public uint RawValue => ((uint)Group << 16) | Element;

    /// <summary>
    /// Both halves are compared, which matches comparing RawValue because the packing keeps every
    /// bit, so equal tags always hash alike.
    /// </summary>
    public bool Equals(DicomTag other) => Group == other.Group && Element == other.Element;
    public override bool Equals(object? obj) => obj is DicomTag t && Equals(t);
    /// <summary>
    /// Groups from 0x8000 up, such as FFFE, give a negative int here, but the cast only
    /// reinterprets the bits, so distinct tags keep distinct hash codes.
    /// </summary>
    public override int GetHashCode() => (int)RawValue;
    /// <summary>
    /// CompareTo and the relational operators all compare RawValue as an unsigned number, so
    /// (FFFE,E000) sorts after (7FE0,0010) even though its hash code is negative.
    /// </summary>
    public int CompareTo(DicomTag other) => RawValue.CompareTo(other.RawValue);

    public static bool operator ==(DicomTag a, DicomTag b) => a.Equals(b);
    public static bool operator !=(DicomTag a, DicomTag b) => !a.Equals(b);
    public static bool operator <(DicomTag a, DicomTag b) => a.RawValue < b.RawValue;
    public static bool operator >(DicomTag a, DicomTag b) => a.RawValue > b.RawValue;
    public static bool operator <=(DicomTag a, DicomTag b) => a.RawValue <= b.RawValue;
    public static bool operator >=(DicomTag a, DicomTag b) => a.RawValue >= b.RawValue;

    /// <summary>
    /// Both halves are printed as four upper-case hex digits: group 0x7FE0 and element 0x10 give
    /// (7FE0,0010).
    /// </summary>
    public string Description => $"({Group:X4},{Element:X4})";
    public override string ToString() => Description;

    /// <summary>
    /// An odd group number marks a private tag.
    /// </summary>
    public bool IsPrivate => (Group & 1) != 0;

    /// <summary>Tag name, or a placeholder for tags the dictionary does not know.</summary>
    public string Name
    {
        // The checks run in a fixed order: dictionary, group length, private, repeating group,
        // then Unknown.
        get
        {
            // Dictionary entries win over every rule below, so a dictionary tag with element 0
            // keeps its own name.
            if (DicomDictionary.Entries.TryGetValue(this, out var e)) return e.Name;
            // This runs before the private check, so element 0 of any group the dictionary lacks
            // is Group Length: (0009,0000) gives Group Length, not Private Tag.
            if (Element == 0) return "Group Length";
            // Odd groups stop here, so an odd group such as 6001 never reaches the repeating-group
            // lookup below; only even groups from 6000 to 60FE can.
            if (IsPrivate)
            {
                // Elements 0x10 to 0xFF of a private group reserve blocks for private creators.
                if (Element is >= 0x0010 and <= 0x00FF) return "Private Creator";
                // Private elements outside the creator block range, such as (0009,1010), get this
                // generic name.
                return "Private Tag";
            }
            // Repeating groups 6000 to 60FF share names, so any group in that range is looked up
            // as group 6000.
            if ((Group & 0xFF00) == 0x6000 && DicomDictionary.Entries.TryGetValue(new DicomTag(0x6000, Element), out var o)) return o.Name;
            // A tag in the 6000 range whose element the dictionary lacks under group 6000 also
            // ends here.
            return "Unknown";
        }
    }

    /// <summary>The value length that marks an undefined-length sequence, item or pixel data.</summary>
    public const uint UndefinedLength = 0xFFFFFFFF;

    /// <summary>
    /// The three group FFFE tags mark items and delimiters; FFFE is even, so IsPrivate is false for
    /// them.
    /// </summary>
    public static readonly DicomTag Item = new(0xFFFE, 0xE000);
    public static readonly DicomTag ItemDelimitation = new(0xFFFE, 0xE00D);
    public static readonly DicomTag SequenceDelimitation = new(0xFFFE, 0xE0DD);
    /// <summary>
    /// Group 0002 tags belong to the file meta information, which includes the transfer syntax that
    /// DicomImage reads through DicomFile.
    /// </summary>
    public static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010);
    public static readonly DicomTag MediaStorageSOPClassUID = new(0x0002, 0x0002);
    public static readonly DicomTag MediaStorageSOPInstanceUID = new(0x0002, 0x0003);
    public static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005);
    public static readonly DicomTag ImageType = new(0x0008, 0x0008);
    public static readonly DicomTag SopClassUID = new(0x0008, 0x0016);
    public static readonly DicomTag SopInstanceUID = new(0x0008, 0x0018);
    public static readonly DicomTag StudyDate = new(0x0008, 0x0020);
    public static readonly DicomTag SeriesDate = new(0x0008, 0x0021);
    public static readonly DicomTag AcquisitionDate = new(0x0008, 0x0022);
    public static readonly DicomTag ContentDate = new(0x0008, 0x0023);
    public static readonly DicomTag StudyTime = new(0x0008, 0x0030);
    public static readonly DicomTag SeriesTime = new(0x0008, 0x0031);
    public static readonly DicomTag AccessionNumber = new(0x0008, 0x0050);
    public static readonly DicomTag Modality = new(0x0008, 0x0060);
    public static readonly DicomTag Manufacturer = new(0x0008, 0x0070);
    public static readonly DicomTag InstitutionName = new(0x0008, 0x0080);
    public static readonly DicomTag ReferringPhysicianName = new(0x0008, 0x0090);
    public static readonly DicomTag StationName = new(0x0008, 0x1010);
    public static readonly DicomTag StudyDescription = new(0x0008, 0x1030);
    public static readonly DicomTag SeriesDescription = new(0x0008, 0x103E);
    public static readonly DicomTag ManufacturerModelName = new(0x0008, 0x1090);
    public static readonly DicomTag PatientName = new(0x0010, 0x0010);
    public static readonly DicomTag PatientID = new(0x0010, 0x0020);
    public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030);
    public static readonly DicomTag PatientSex = new(0x0010, 0x0040);
    public static readonly DicomTag PatientAge = new(0x0010, 0x1010);
    public static readonly DicomTag BodyPartExamined = new(0x0018, 0x0015);
    public static readonly DicomTag SliceThickness = new(0x0018, 0x0050);
    public static readonly DicomTag Kvp = new(0x0018, 0x0060);
    public static readonly DicomTag SpacingBetweenSlices = new(0x0018, 0x0088);
    public static readonly DicomTag ProtocolName = new(0x0018, 0x1030);
    /// <summary>
    /// DicomImage.FrameInterval reads Frame Time in milliseconds and tries it before the two rates,
    /// which it reads in frames per second.
    /// </summary>
    public static readonly DicomTag FrameTime = new(0x0018, 0x1063);
    public static readonly DicomTag RecommendedDisplayFrameRate = new(0x0008, 0x2144);
    public static readonly DicomTag CineRate = new(0x0018, 0x0040);
    public static readonly DicomTag ImagerPixelSpacing = new(0x0018, 0x1164);
    public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D);
    public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E);
    public static readonly DicomTag StudyID = new(0x0020, 0x0010);
    public static readonly DicomTag SeriesNumber = new(0x0020, 0x0011);
    public static readonly DicomTag AcquisitionNumber = new(0x0020, 0x0012);
    public static readonly DicomTag InstanceNumber = new(0x0020, 0x0013);
    public static readonly DicomTag ImagePositionPatient = new(0x0020, 0x0032);
    public static readonly DicomTag ImageOrientationPatient = new(0x0020, 0x0037);
    public static readonly DicomTag SliceLocation = new(0x0020, 0x1041);
    public static readonly DicomTag Laterality = new(0x0020, 0x0060);
    public static readonly DicomTag ImageLaterality = new(0x0020, 0x0062);
    public static readonly DicomTag PatientOrientation = new(0x0020, 0x0020);
    public static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002);
    public static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004);
    public static readonly DicomTag PlanarConfiguration = new(0x0028, 0x0006);
    /// <summary>
    /// PixelDescriptor raises a missing or smaller value to 1, and DicomImage may lower it when
    /// native pixel data holds fewer whole frames.
    /// </summary>
    public static readonly DicomTag NumberOfFrames = new(0x0028, 0x0008);
    public static readonly DicomTag Rows = new(0x0028, 0x0010);
    public static readonly DicomTag Columns = new(0x0028, 0x0011);
    public static readonly DicomTag PixelSpacing = new(0x0028, 0x0030);
    public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100);
    public static readonly DicomTag BitsStored = new(0x0028, 0x0101);
    public static readonly DicomTag HighBit = new(0x0028, 0x0102);
    public static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103);
    public static readonly DicomTag PixelPaddingValue = new(0x0028, 0x0120);
    /// <summary>
    /// StoredWindows pairs centers, widths and explanations by position and drops pairs whose width
    /// is not positive.
    /// </summary>
    public static readonly DicomTag WindowCenter = new(0x0028, 0x1050);
    public static readonly DicomTag WindowWidth = new(0x0028, 0x1051);
    public static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052);
    /// <summary>
    /// Rescale replaces a top-level slope of 0 or a non-finite slope with 1, but not one read from
    /// a functional group.
    /// </summary>
    public static readonly DicomTag RescaleSlope = new(0x0028, 0x1053);
    public static readonly DicomTag RescaleType = new(0x0028, 0x1054);
    public static readonly DicomTag WindowCenterWidthExplanation = new(0x0028, 0x1055);
    public static readonly DicomTag VoiLUTFunction = new(0x0028, 0x1056);
    public static readonly DicomTag RedPaletteDescriptor = new(0x0028, 0x1101);
    public static readonly DicomTag GreenPaletteDescriptor = new(0x0028, 0x1102);
    public static readonly DicomTag BluePaletteDescriptor = new(0x0028, 0x1103);
    public static readonly DicomTag RedPaletteData = new(0x0028, 0x1201);
    public static readonly DicomTag GreenPaletteData = new(0x0028, 0x1202);
    public static readonly DicomTag BluePaletteData = new(0x0028, 0x1203);
    public static readonly DicomTag LossyImageCompression = new(0x0028, 0x2110);
    public static readonly DicomTag PixelMeasuresSequence = new(0x0028, 0x9110);
    public static readonly DicomTag FrameVOILUTSequence = new(0x0028, 0x9132);
    public static readonly DicomTag PixelValueTransformationSequence = new(0x0028, 0x9145);
    public static readonly DicomTag PlanePositionSequence = new(0x0020, 0x9113);
    public static readonly DicomTag PlaneOrientationSequence = new(0x0020, 0x9116);
    /// <summary>
    /// DicomImage looks in the per-frame item for the frame first and then in the first shared
    /// item, taking the first item of the inner sequence.
    /// </summary>
    public static readonly DicomTag SharedFunctionalGroupsSequence = new(0x5200, 0x9229);
    public static readonly DicomTag PerFrameFunctionalGroupsSequence = new(0x5200, 0x9230);
    /// <summary>
    /// When present and non-empty, it is read as 64-bit offsets and tried before the basic offset
    /// table to find a frame's fragments.
    /// </summary>
    public static readonly DicomTag ExtendedOffsetTable = new(0x7FE0, 0x0001);
    public static readonly DicomTag ExtendedOffsetTableLengths = new(0x7FE0, 0x0002);
    public static readonly DicomTag FloatPixelData = new(0x7FE0, 0x0008);
    public static readonly DicomTag DoubleFloatPixelData = new(0x7FE0, 0x0009);
    /// <summary>
    /// DicomImage cannot be built without this element, and its fragments, when present, send
    /// decoding down the compressed path.
    /// </summary>
    public static readonly DicomTag PixelData = new(0x7FE0, 0x0010);
    public static readonly DicomTag DirectoryRecordSequence = new(0x0004, 0x1220);
}
