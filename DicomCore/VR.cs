using System;

namespace DicomCore;

/// DICOM Value Representations.
public enum VR
{
    /// Application Entity == `AE`
    AE,

    /// Age String == `AS`
    AS,

    /// Attribute Tag == `AT`
    AT,

    /// Code String == `CS`
    CS,

    /// Date == `DA`
    DA,

    /// Decimal String == `DS`
    DS,

    /// Date Time == `DT`
    DT,

    /// Floating Point Single == `FL`
    FL,

    /// Floating Point Double == `FD`
    FD,

    /// Integer String == `IS`
    IS,

    /// Long String == `LO`
    LO,

    /// Long Text == `LT`
    LT,

    /// Other Byte == `OB`
    OB,

    /// Other Double == `OD`
    OD,

    /// Other Float == `OF`
    OF,

    /// Other Long == `OL`
    OL,

    /// Other Very Long == `OV`
    OV,

    /// Other Word == `OW`
    OW,

    /// Person Name == `PN`
    PN,

    /// Short String == `SH`
    SH,

    /// Signed Long == `SL`
    SL,

    /// Sequence of items == `SQ`
    SQ,

    /// Signed Short == `SS`
    SS,

    /// Short Text == `ST`
    ST,

    /// Signed Very Long == `SV`
    SV,

    /// Time == `TM`
    TM,

    /// Unlimited Characters == `UC`
    UC,

    /// Unique Identifier == `UI`
    UI,

    /// Unsigned Long == `UL`
    UL,

    /// Unknown == `UN`
    UN,

    /// URI/URL == `UR`
    UR,

    /// Unsigned Short == `US`
    US,

    /// Unlimited text == `UT`
    UT,

    /// Unsigned Very Long == `UV`
    UV,
}

public static class VRExtensions
{
    extension(VR vr)
    {
        /// The 2-character code of this VR.
        public string RawValue => Names[(int)vr];

        /// Is this a VR with a long length field?
        public bool HasLongLength => vr switch
        {
            VR.OB or VR.OD or VR.OF or VR.OL or VR.OV or VR.OW or VR.SQ or VR.SV or VR.UC or VR.UN or VR.UR or VR.UT or VR.UV => true,
            _ => false,
        };

        /// Is this a text-like string VR?
        public bool IsString => vr switch
        {
            VR.AE or VR.AS or VR.CS or VR.DA or VR.DS or VR.DT or VR.IS or VR.LO or VR.LT or VR.PN or VR.SH or VR.ST or VR.TM or VR.UC or VR.UI or VR.UR or VR.UT => true,
            _ => false,
        };

        /// Is this a text VR affected by `(0008,0005) SpecificCharacterSet`?
        public bool UsesCharacterSet => vr switch
        {
            VR.LO or VR.LT or VR.PN or VR.SH or VR.ST or VR.UC or VR.UT => true,
            _ => false,
        };

        /// Is this an opaque binary VR: `AT`, the floating point VRs and the integer VRs?
        public bool IsBinaryNumber => vr switch
        {
            VR.AT or VR.FL or VR.FD or VR.SL or VR.SS or VR.SV or VR.UL or VR.US or VR.UV => true,
            _ => false,
        };

        /// Is the element a single unbounded value: `OB`, `OD`, `OF`, `OL`, `OV`, `OW` and `UN`?
        public bool IsBulk => vr switch
        {
            VR.OB or VR.OD or VR.OF or VR.OL or VR.OV or VR.OW or VR.UN => true,
            _ => false,
        };
    }

    // The VR names, indexed by VR value.
    private static readonly string[] Names = Enum.GetNames<VR>();

    // For every pair of capital letters, the VR value with that code, or `-1` if none.
    private static readonly sbyte[] ByLetters = BuildLetterTable();

    /// <summary>
    /// Each name is indexed by its two letters in base 26, so the table has 676 entries; all VR
    /// names are upper-case A to Z.
    /// </summary>
    private static sbyte[] BuildLetterTable()
    {
        var table = new sbyte[26 * 26];
        Array.Fill(table, (sbyte)-1);
        foreach (VR vr in Enum.GetValues<VR>())
        {
            string name = vr.ToString();
            table[(name[0] - 'A') * 26 + (name[1] - 'A')] = (sbyte)vr;
        }

        return table;
    }

    /// The VR with exactly these two ASCII character bytes, if any (case-sensitive).
    internal static VR? FromBytes(byte b0, byte b1)
    {
        // Only 'A' (0x41) through 'Z' (0x5a) are accepted, which keeps the index within 0...675.
        if (b0 < 0x41 || b0 > 0x5a || b1 < 0x41 || b1 > 0x5a)
        {
            return null;
        }

        sbyte raw = ByLetters[(b0 - 0x41) * 26 + (b1 - 0x41)];
        return raw >= 0 ? (VR)raw : null;
    }

    /// The VR having the given two-character code, if any (case-sensitive).
    public static VR? FromRawValue(string s)
    {
        if (s.Length != 2)
        {
            return null;
        }

        // Characters beyond ASCII are mapped to 0, which FromBytes then rejects.
        return FromBytes(s[0] < 128 ? (byte)s[0] : (byte)0, s[1] < 128 ? (byte)s[1] : (byte)0);
    }
}
