/*
 * Maps DICOM tags to a value representation (VR) and a display name, parsed once from the embedded
 * text table into a frozen dictionary. Each row reads "group,element|VR|name" with hexadecimal
 * group and element, and Build silently drops any row it cannot parse instead of throwing.
 * LookupVR tries that dictionary first. It then falls back, in order, to a rule for element zero,
 * a folding rule for the 60xx overlay groups and a rule for private tags, and returns null when
 * none applies. Table is a const, so its value is available when the static initializer of Entries
 * calls Build, even though Table is declared later in the class.
 */
namespace DicomCore;

using System.Collections.Frozen;
using System.Globalization;

/// <summary>
/// Tag name and VR lookup table for the most common tags.
/// </summary>
public static class DicomDictionary
{
    /// <summary>
    /// A tag's VR paired with its display name; as a readonly record struct it compares by value
    /// and stores both fields inline in the dictionary.
    /// </summary>
    public readonly record struct Entry(VR Vr, string Name);

    /// <summary>
    /// Filled by Build on first use of the class and immutable afterwards; a tag that is not a key
    /// here can still get a VR from the rules in LookupVR, but never a name.
    /// </summary>
    public static readonly FrozenDictionary<DicomTag, Entry> Entries = Build();

    /// <summary>
    /// Returns the VR for a tag by checking, in order, the table, element zero, overlay group
    /// folding and the private element range, and returns null when none matches; a listed row
    /// always wins over every rule below it.
    /// </summary>
    public static VR? LookupVR(DicomTag tag)
    {
        // An exact match is taken first, so 0028,0010 yields US straight from the table row, and
        // 0002,0000 yields UL from its row before the element-zero rule is ever consulted.
        if (Entries.TryGetValue(tag, out var e))
        {
            return e.Vr;
        }

        // Element zero of any group not found in the table yields UL, following the table's own
        // 0002,0000 row; because this runs before the private rule, an element-zero tag in a
        // private group also gets UL rather than LO.
        if (tag.Element == 0)
        {
            return VR.UL;
        }

        // Overlay attributes repeat across groups 60xx, but the table only lists them under group
        // 6000. The group is folded onto 6000 and looked up again; for example 6002,3000 resolves
        // through 6000,3000 to OW. Only the group is rewritten; the element must still match a
        // listed row. Overlays use the even groups only; an odd 60xx group is private and takes the
        // private rule below.
        if ((tag.Group & 0xFF00) == 0x6000 && !tag.IsPrivate && Entries.TryGetValue(new DicomTag(0x6000, tag.Element), out var overlay))
        {
            // Reached only when the folded key is listed; a 60xx tag whose element has no 6000
            // row, such as 6002,0012, skips this return and continues to the checks below.
            return overlay.Vr;
        }

        // Elements 0010 through 00FF of a group that IsPrivate reports as private get LO; an
        // element outside that range in the same group, such as 1001, is not covered here and ends
        // in null.
        if (tag.IsPrivate && tag.Element is >= 0x10 and <= 0xFF)
        {
            // The caller receives LO for these private elements even though no row exists for
            // them, so no name is available from Entries.
            return VR.LO;
        }

        // Any other unlisted tag gets null rather than a guessed VR, which leaves the caller to
        // decide how to read the value.
        return null;
    }

    /// <summary>
    /// One row per tag separated by newlines. The name is the third field and is taken whole, and
    /// rows need not be sorted: the 0018,107x rows follow the 0054 rows, and keying by tag in Build
    /// makes their position irrelevant. The final row has no trailing newline, and the split in
    /// Build accepts that.
    /// </summary>
    private const string Table =
        "0002,0000|UL|File Meta Information Group Length\n" +
        "0002,0001|OB|File Meta Information Version\n" +
        "0002,0002|UI|Media Storage SOP Class UID\n" +
        "0002,0003|UI|Media Storage SOP Instance UID\n" +
        "0002,0010|UI|Transfer Syntax UID\n" +
        "0002,0012|UI|Implementation Class UID\n" +
        "0002,0013|SH|Implementation Version Name\n" +
        "0002,0016|AE|Source Application Entity Title\n" +
        "0002,0100|UI|Private Information Creator UID\n" +
        "0002,0102|OB|Private Information\n" +
        "0004,1130|CS|File-set ID\n" +
        "0004,1200|UL|Offset of the First Directory Record of the Root Directory Entity\n" +
        "0004,1202|UL|Offset of the Last Directory Record of the Root Directory Entity\n" +
        "0004,1212|US|File-set Consistency Flag\n" +
        "0004,1220|SQ|Directory Record Sequence\n" +
        "0004,1400|UL|Offset of the Next Directory Record\n" +
        "0004,1410|US|Record In-use Flag\n" +
        "0004,1420|UL|Offset of Referenced Lower-Level Directory Entity\n" +
        "0004,1430|CS|Directory Record Type\n" +
        "0004,1500|CS|Referenced File ID\n" +
        "0004,1510|UI|Referenced SOP Class UID in File\n" +
        "0004,1511|UI|Referenced SOP Instance UID in File\n" +
        "0004,1512|UI|Referenced Transfer Syntax UID in File\n" +
        "0008,0005|CS|Specific Character Set\n" +
        "0008,0008|CS|Image Type\n" +
        "0008,0012|DA|Instance Creation Date\n" +
        "0008,0013|TM|Instance Creation Time\n" +
        "0008,0014|UI|Instance Creator UID\n" +
        "0008,0016|UI|SOP Class UID\n" +
        "0008,0018|UI|SOP Instance UID\n" +
        "0008,0020|DA|Study Date\n" +
        "0008,0021|DA|Series Date\n" +
        "0008,0022|DA|Acquisition Date\n" +
        "0008,0023|DA|Content Date\n" +
        "0008,002A|DT|Acquisition DateTime\n" +
        "0008,0030|TM|Study Time\n" +
        "0008,0031|TM|Series Time\n" +
        "0008,0032|TM|Acquisition Time\n" +
        "0008,0033|TM|Content Time\n" +
        "0008,0050|SH|Accession Number\n" +
        "0008,0060|CS|Modality\n" +
        "0008,0064|CS|Conversion Type\n" +
        "0008,0068|CS|Presentation Intent Type\n" +
        "0008,0070|LO|Manufacturer\n" +
        "0008,0080|LO|Institution Name\n" +
        "0008,0081|ST|Institution Address\n" +
        "0008,0090|PN|Referring Physician's Name\n" +
        "0008,0100|SH|Code Value\n" +
        "0008,0102|SH|Coding Scheme Designator\n" +
        "0008,0104|LO|Code Meaning\n" +
        "0008,0201|SH|Timezone Offset From UTC\n" +
        "0008,1010|SH|Station Name\n" +
        "0008,1030|LO|Study Description\n" +
        "0008,1032|SQ|Procedure Code Sequence\n" +
        "0008,103E|LO|Series Description\n" +
        "0008,1040|LO|Institutional Department Name\n" +
        "0008,1048|PN|Physician(s) of Record\n" +
        "0008,1050|PN|Performing Physician's Name\n" +
        "0008,1060|PN|Name of Physician(s) Reading Study\n" +
        "0008,1070|PN|Operators' Name\n" +
        "0008,1080|LO|Admitting Diagnoses Description\n" +
        "0008,1090|LO|Manufacturer's Model Name\n" +
        "0008,1110|SQ|Referenced Study Sequence\n" +
        "0008,1111|SQ|Referenced Performed Procedure Step Sequence\n" +
        "0008,1115|SQ|Referenced Series Sequence\n" +
        "0008,1120|SQ|Referenced Patient Sequence\n" +
        "0008,1140|SQ|Referenced Image Sequence\n" +
        "0008,1150|UI|Referenced SOP Class UID\n" +
        "0008,1155|UI|Referenced SOP Instance UID\n" +
        "0008,1160|IS|Referenced Frame Number\n" +
        "0008,2111|ST|Derivation Description\n" +
        "0008,2112|SQ|Source Image Sequence\n" +
        "0008,2144|IS|Recommended Display Frame Rate\n" +
        "0008,2218|SQ|Anatomic Region Sequence\n" +
        "0008,9007|CS|Frame Type\n" +
        "0008,9205|CS|Pixel Presentation\n" +
        "0008,9206|CS|Volumetric Properties\n" +
        "0008,9207|CS|Volume Based Calculation Technique\n" +
        "0010,0010|PN|Patient's Name\n" +
        "0010,0020|LO|Patient ID\n" +
        "0010,0021|LO|Issuer of Patient ID\n" +
        "0010,0030|DA|Patient's Birth Date\n" +
        "0010,0032|TM|Patient's Birth Time\n" +
        "0010,0040|CS|Patient's Sex\n" +
        "0010,1000|LO|Other Patient IDs\n" +
        "0010,1001|PN|Other Patient Names\n" +
        "0010,1010|AS|Patient's Age\n" +
        "0010,1020|DS|Patient's Size\n" +
        "0010,1030|DS|Patient's Weight\n" +
        "0010,2160|SH|Ethnic Group\n" +
        "0010,21B0|LT|Additional Patient History\n" +
        "0010,4000|LT|Patient Comments\n" +
        "0012,0062|CS|Patient Identity Removed\n" +
        "0012,0063|LO|De-identification Method\n" +
        "0018,0010|LO|Contrast/Bolus Agent\n" +
        "0018,0015|CS|Body Part Examined\n" +
        "0018,0020|CS|Scanning Sequence\n" +
        "0018,0021|CS|Sequence Variant\n" +
        "0018,0022|CS|Scan Options\n" +
        "0018,0023|CS|MR Acquisition Type\n" +
        "0018,0024|SH|Sequence Name\n" +
        "0018,0025|CS|Angio Flag\n" +
        "0018,0040|IS|Cine Rate\n" +
        "0018,0050|DS|Slice Thickness\n" +
        "0018,0060|DS|KVP\n" +
        "0018,0080|DS|Repetition Time\n" +
        "0018,0081|DS|Echo Time\n" +
        "0018,0082|DS|Inversion Time\n" +
        "0018,0083|DS|Number of Averages\n" +
        "0018,0084|DS|Imaging Frequency\n" +
        "0018,0085|SH|Imaged Nucleus\n" +
        "0018,0086|IS|Echo Number(s)\n" +
        "0018,0087|DS|Magnetic Field Strength\n" +
        "0018,0088|DS|Spacing Between Slices\n" +
        "0018,0089|IS|Number of Phase Encoding Steps\n" +
        "0018,0090|DS|Data Collection Diameter\n" +
        "0018,0091|IS|Echo Train Length\n" +
        "0018,0093|DS|Percent Sampling\n" +
        "0018,0094|DS|Percent Phase Field of View\n" +
        "0018,0095|DS|Pixel Bandwidth\n" +
        "0018,1000|LO|Device Serial Number\n" +
        "0018,1004|LO|Plate ID\n" +
        "0018,1020|LO|Software Versions\n" +
        "0018,1030|LO|Protocol Name\n" +
        "0018,1063|DS|Frame Time\n" +
        "0018,1065|DS|Frame Time Vector\n" +
        "0018,1088|IS|Heart Rate\n" +
        "0018,1100|DS|Reconstruction Diameter\n" +
        "0018,1110|DS|Distance Source to Detector\n" +
        "0018,1111|DS|Distance Source to Patient\n" +
        "0018,1120|DS|Gantry/Detector Tilt\n" +
        "0018,1130|DS|Table Height\n" +
        "0018,1140|CS|Rotation Direction\n" +
        "0018,1150|IS|Exposure Time\n" +
        "0018,1151|IS|X-Ray Tube Current\n" +
        "0018,1152|IS|Exposure\n" +
        "0018,1153|IS|Exposure in µAs\n" +
        "0018,1160|SH|Filter Type\n" +
        "0018,1164|DS|Imager Pixel Spacing\n" +
        "0018,1170|IS|Generator Power\n" +
        "0018,1190|DS|Focal Spot(s)\n" +
        "0018,1210|SH|Convolution Kernel\n" +
        "0018,1250|SH|Receive Coil Name\n" +
        "0018,1251|SH|Transmit Coil Name\n" +
        "0018,1310|US|Acquisition Matrix\n" +
        "0018,1312|CS|In-plane Phase Encoding Direction\n" +
        "0018,1314|DS|Flip Angle\n" +
        "0018,1316|DS|SAR\n" +
        "0018,1400|LO|Acquisition Device Processing Description\n" +
        "0018,1401|LO|Acquisition Device Processing Code\n" +
        "0018,1405|IS|Relative X-Ray Exposure\n" +
        "0018,1508|CS|Positioner Type\n" +
        "0018,1510|DS|Positioner Primary Angle\n" +
        "0018,1511|DS|Positioner Secondary Angle\n" +
        "0018,5100|CS|Patient Position\n" +
        "0018,5101|CS|View Position\n" +
        "0018,6011|SQ|Sequence of Ultrasound Regions\n" +
        "0018,6012|US|Region Spatial Format\n" +
        "0018,6014|US|Region Data Type\n" +
        "0018,6016|UL|Region Flags\n" +
        "0018,6018|UL|Region Location Min X0\n" +
        "0018,601A|UL|Region Location Min Y0\n" +
        "0018,601C|UL|Region Location Max X1\n" +
        "0018,601E|UL|Region Location Max Y1\n" +
        "0018,6024|US|Physical Units X Direction\n" +
        "0018,6026|US|Physical Units Y Direction\n" +
        "0018,602C|FD|Physical Delta X\n" +
        "0018,602E|FD|Physical Delta Y\n" +
        "0018,7004|CS|Detector Type\n" +
        "0018,9004|CS|Content Qualification\n" +
        "0018,9073|FD|Acquisition Duration\n" +
        "0018,9087|FD|Diffusion b-value\n" +
        "0018,9302|CS|Acquisition Type\n" +
        "0018,9305|FD|Revolution Time\n" +
        "0018,9306|FD|Single Collimation Width\n" +
        "0018,9307|FD|Total Collimation Width\n" +
        "0018,9309|FD|Table Speed\n" +
        "0018,9310|FD|Table Feed per Rotation\n" +
        "0018,9311|FD|Spiral Pitch Factor\n" +
        "0018,9345|FD|CTDIvol\n" +
        "0020,000D|UI|Study Instance UID\n" +
        "0020,000E|UI|Series Instance UID\n" +
        "0020,0010|SH|Study ID\n" +
        "0020,0011|IS|Series Number\n" +
        "0020,0012|IS|Acquisition Number\n" +
        "0020,0013|IS|Instance Number\n" +
        "0020,0020|CS|Patient Orientation\n" +
        "0020,0032|DS|Image Position (Patient)\n" +
        "0020,0037|DS|Image Orientation (Patient)\n" +
        "0020,0052|UI|Frame of Reference UID\n" +
        "0020,0060|CS|Laterality\n" +
        "0020,0062|CS|Image Laterality\n" +
        "0020,0100|IS|Temporal Position Identifier\n" +
        "0020,0105|IS|Number of Temporal Positions\n" +
        "0020,1002|IS|Images in Acquisition\n" +
        "0020,1040|LO|Position Reference Indicator\n" +
        "0020,1041|DS|Slice Location\n" +
        "0020,4000|LT|Image Comments\n" +
        "0020,9056|SH|Stack ID\n" +
        "0020,9057|UL|In-Stack Position Number\n" +
        "0020,9111|SQ|Frame Content Sequence\n" +
        "0020,9113|SQ|Plane Position Sequence\n" +
        "0020,9116|SQ|Plane Orientation Sequence\n" +
        "0020,9128|UL|Temporal Position Index\n" +
        "0020,9156|US|Frame Acquisition Number\n" +
        "0020,9157|UL|Dimension Index Values\n" +
        "0020,9221|SQ|Dimension Organization Sequence\n" +
        "0020,9222|SQ|Dimension Index Sequence\n" +
        "0028,0002|US|Samples per Pixel\n" +
        "0028,0004|CS|Photometric Interpretation\n" +
        "0028,0006|US|Planar Configuration\n" +
        "0028,0008|IS|Number of Frames\n" +
        "0028,0009|AT|Frame Increment Pointer\n" +
        "0028,0010|US|Rows\n" +
        "0028,0011|US|Columns\n" +
        "0028,0030|DS|Pixel Spacing\n" +
        "0028,0034|IS|Pixel Aspect Ratio\n" +
        "0028,0100|US|Bits Allocated\n" +
        "0028,0101|US|Bits Stored\n" +
        "0028,0102|US|High Bit\n" +
        "0028,0103|US|Pixel Representation\n" +
        "0028,0106|US|Smallest Image Pixel Value\n" +
        "0028,0107|US|Largest Image Pixel Value\n" +
        "0028,0120|US|Pixel Padding Value\n" +
        "0028,0121|US|Pixel Padding Range Limit\n" +
        "0028,0300|CS|Quality Control Image\n" +
        "0028,0301|CS|Burned In Annotation\n" +
        "0028,1040|CS|Pixel Intensity Relationship\n" +
        "0028,1041|SS|Pixel Intensity Relationship Sign\n" +
        "0028,1050|DS|Window Center\n" +
        "0028,1051|DS|Window Width\n" +
        "0028,1052|DS|Rescale Intercept\n" +
        "0028,1053|DS|Rescale Slope\n" +
        "0028,1054|LO|Rescale Type\n" +
        "0028,1055|LO|Window Center & Width Explanation\n" +
        "0028,1056|CS|VOI LUT Function\n" +
        "0028,1101|US|Red Palette Color Lookup Table Descriptor\n" +
        "0028,1102|US|Green Palette Color Lookup Table Descriptor\n" +
        "0028,1103|US|Blue Palette Color Lookup Table Descriptor\n" +
        "0028,1199|UI|Palette Color Lookup Table UID\n" +
        "0028,1201|OW|Red Palette Color Lookup Table Data\n" +
        "0028,1202|OW|Green Palette Color Lookup Table Data\n" +
        "0028,1203|OW|Blue Palette Color Lookup Table Data\n" +
        "0028,1221|OW|Segmented Red Palette Color Lookup Table Data\n" +
        "0028,1222|OW|Segmented Green Palette Color Lookup Table Data\n" +
        "0028,1223|OW|Segmented Blue Palette Color Lookup Table Data\n" +
        "0028,2110|CS|Lossy Image Compression\n" +
        "0028,2112|DS|Lossy Image Compression Ratio\n" +
        "0028,2114|CS|Lossy Image Compression Method\n" +
        "0028,3000|SQ|Modality LUT Sequence\n" +
        "0028,3002|US|LUT Descriptor\n" +
        "0028,3003|LO|LUT Explanation\n" +
        "0028,3004|LO|Modality LUT Type\n" +
        "0028,3006|US|LUT Data\n" +
        "0028,3010|SQ|VOI LUT Sequence\n" +
        "0028,7FE0|UR|Pixel Data Provider URL\n" +
        "0028,9001|UL|Data Point Rows\n" +
        "0028,9002|UL|Data Point Columns\n" +
        "0028,9110|SQ|Pixel Measures Sequence\n" +
        "0028,9132|SQ|Frame VOI LUT Sequence\n" +
        "0028,9145|SQ|Pixel Value Transformation Sequence\n" +
        "0032,000A|CS|Study Status ID\n" +
        "0032,1032|PN|Requesting Physician\n" +
        "0032,1033|LO|Requesting Service\n" +
        "0032,1060|LO|Requested Procedure Description\n" +
        "0032,1064|SQ|Requested Procedure Code Sequence\n" +
        "0032,4000|LT|Study Comments\n" +
        "0038,0010|LO|Admission ID\n" +
        "0040,0244|DA|Performed Procedure Step Start Date\n" +
        "0040,0245|TM|Performed Procedure Step Start Time\n" +
        "0040,0253|SH|Performed Procedure Step ID\n" +
        "0040,0254|LO|Performed Procedure Step Description\n" +
        "0040,0275|SQ|Request Attributes Sequence\n" +
        "0040,1001|SH|Requested Procedure ID\n" +
        "0040,A010|CS|Relationship Type\n" +
        "0040,A040|CS|Value Type\n" +
        "0040,A043|SQ|Concept Name Code Sequence\n" +
        "0040,A124|UI|UID\n" +
        "0040,A160|UT|Text Value\n" +
        "0040,A168|SQ|Concept Code Sequence\n" +
        "0040,A491|CS|Completion Flag\n" +
        "0040,A493|CS|Verification Flag\n" +
        "0040,A730|SQ|Content Sequence\n" +
        "0054,0011|US|Number of Energy Windows\n" +
        "0054,0013|SQ|Energy Window Range Sequence\n" +
        "0054,0016|SQ|Radiopharmaceutical Information Sequence\n" +
        "0054,0021|US|Number of Detectors\n" +
        "0054,0081|US|Number of Slices\n" +
        "0054,1000|CS|Series Type\n" +
        "0054,1001|CS|Units\n" +
        "0054,1002|CS|Counts Source\n" +
        "0054,1102|CS|Decay Correction\n" +
        "0054,1300|DS|Frame Reference Time\n" +
        "0054,1330|US|Image Index\n" +
        "0018,1072|TM|Radiopharmaceutical Start Time\n" +
        "0018,1074|DS|Radionuclide Total Dose\n" +
        "0018,1075|DS|Radionuclide Half Life\n" +
        "0018,1076|DS|Radionuclide Positron Fraction\n" +
        "0028,0051|CS|Corrected Image\n" +
        "3002,0002|SH|RT Image Label\n" +
        "3004,0002|CS|Dose Units\n" +
        "3004,0004|CS|Dose Type\n" +
        "3004,000A|CS|Dose Summation Type\n" +
        "3004,000C|DS|Grid Frame Offset Vector\n" +
        "3004,000E|DS|Dose Grid Scaling\n" +
        "5200,9229|SQ|Shared Functional Groups Sequence\n" +
        "5200,9230|SQ|Per-frame Functional Groups Sequence\n" +
        "6000,0010|US|Overlay Rows\n" +
        "6000,0011|US|Overlay Columns\n" +
        "6000,0015|IS|Number of Frames in Overlay\n" +
        "6000,0022|LO|Overlay Description\n" +
        "6000,0040|CS|Overlay Type\n" +
        "6000,0045|LO|Overlay Subtype\n" +
        "6000,0050|SS|Overlay Origin\n" +
        "6000,0051|US|Image Frame Origin\n" +
        "6000,0100|US|Overlay Bits Allocated\n" +
        "6000,0102|US|Overlay Bit Position\n" +
        "6000,1500|LO|Overlay Label\n" +
        "6000,3000|OW|Overlay Data\n" +
        "7FE0,0001|OV|Extended Offset Table\n" +
        "7FE0,0002|OV|Extended Offset Table Lengths\n" +
        "7FE0,0008|OF|Float Pixel Data\n" +
        "7FE0,0009|OD|Double Float Pixel Data\n" +
        "7FE0,0010|OW|Pixel Data\n" +
        "FFFA,FFFA|SQ|Digital Signatures Sequence\n" +
        "FFFC,FFFC|OB|Data Set Trailing Padding";

    /// <summary>
    /// Turns Table into the dictionary behind Entries. A row that fails any check is skipped
    /// without an error, so a typo removes that tag from lookups instead of failing class
    /// initialization; if every row failed, the result would be an empty dictionary.
    /// </summary>
    private static FrozenDictionary<DicomTag, Entry> Build()
    {
        // A mutable dictionary collects the rows first because the frozen dictionary cannot be
        // added to after it is created.
        var map = new Dictionary<DicomTag, Entry>();
        // RemoveEmptyEntries discards empty segments, such as one left by a blank line or a
        // trailing newline, before they reach the field checks.
        foreach (var line in Table.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of three keeps every '|' after the second inside the name, so
            // "6000,3000|OW|Overlay Data" splits into "6000,3000", "OW" and "Overlay Data".
            var parts = line.Split('|', 3);
            // A row without both separators yields fewer than three parts and is skipped here,
            // before any index into parts could go out of range.
            if (parts.Length != 3)
            {
                continue;
            }

            // Splitting on the comma separates the hexadecimal group and element, for example
            // "7FE0,0010" into "7FE0" and "0010".
            var keyPart = parts[0].Split(',', StringSplitOptions.RemoveEmptyEntries);
            // AllowHexSpecifier reads the digits as hexadecimal without a 0x prefix, so "7FE0"
            // parses to 32736 and "0010" to 16; a value above FFFF or with a non-hex digit fails
            // TryParse. The invariant culture keeps parsing the same on every machine locale. When
            // FromRawValue gives no VR for the middle field, the "is not { } vr" pattern skips the
            // row.
            if (keyPart.Length != 2
                || !ushort.TryParse(keyPart[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var group)
                || !ushort.TryParse(keyPart[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var element)
                || VRExtensions.FromRawValue(parts[1]) is not { } vr)
            {
                // Skipping here leaves earlier rows in the map, so one bad row affects only its
                // own tag.
                continue;
            }

            // The indexer is used rather than Add, so a tag listed twice keeps its later row
            // instead of throwing during static initialization.
            map[new DicomTag(group, element)] = new Entry(vr, parts[2]);
        }

        // Freezing costs extra work once when the class is first used, in return for faster
        // lookups and a map that cannot change afterwards.
        return map.ToFrozenDictionary();
    }
}
