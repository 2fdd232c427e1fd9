using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DicomCore;

/// <summary>
/// One Data Set (DICOM PS3.5 §7.1): its <see cref="Elements"/> keyed by <see cref="DicomTag"/>,
/// the <see cref="LittleEndian"/> transfer syntax and the active <see cref="Encoding"/> used for
/// decoding strings. The dataset keeps the raw payload bytes of every element in a
/// <see cref="ReadOnlyMemory{Byte}"/> and never mutates them.
/// </summary>
public sealed class DicomDataset
{
    private readonly Dictionary<DicomTag, DicomElement> elements = [];
    private readonly List<DicomTag> tags = [];

    /// <summary>Elements keyed by tag; <see cref="Tags"/> keeps the order in which they were added.</summary>
    public IReadOnlyDictionary<DicomTag, DicomElement> Elements => elements;
    public IReadOnlyList<DicomTag> Tags => tags;
    /// <summary>Whether multi-byte numeric values are little-endian.</summary>
    public bool LittleEndian { get; }
    /// <summary>Active character encoding for string decoding (may be changed by (0008,0005)).</summary>
    public Encoding Encoding { get; internal set; }
    internal void Add(DicomElement element)
    {
        // A replaced tag keeps its original place in Tags, so the insertion order records each
        // tag's first appearance only.
        if (elements.ContainsKey(element.Tag) == false)
            tags.Add(element.Tag);
        elements[element.Tag] = element;
    }
    internal DicomDataset(bool littleEndian, Encoding encoding)
    {
        LittleEndian = littleEndian;
        Encoding = encoding;
    }

    public DicomElement? this[DicomTag tag] => elements.TryGetValue(tag, out DicomElement element) ? element : null;
    public bool Contains(DicomTag tag) => elements.ContainsKey(tag);

    public IReadOnlyList<DicomElement> SortedElements {
        get {
            // Copy before sorting so that the insertion order held in tags is left untouched.
            DicomTag[] keys = [.. tags];
            Array.Sort(keys);
            var result = new List<DicomElement>(keys.Length);
            foreach (DicomTag tag in keys) {
                if (elements.TryGetValue(tag, out DicomElement element))
                    result.Add(element);
            }
            return result;
        }
    }
    public IReadOnlyList<DicomDataset> Sequence(DicomTag tag) => this[tag]?.Items ?? Array.Empty<DicomDataset>();

    public string? String(DicomTag tag)
    {
        DicomElement? element = this[tag];
        // Sequences and zero-length values have no text form; both read as null rather than an
        // empty string.
        if (element == null || element.Items != null || element.Value.IsEmpty)
            return null;
        // An element without a VR still decodes as text here. Only a known non-string VR is
        // refused.
        if (element.Vr is VR vr && !vr.IsString)
            return null;
        // A value made only of space or NUL padding trims to nothing and is reported as null.
        string text = TextHelpers.Trim(DecodeText(element.Value.Span, element.Vr), TextHelpers.SpaceOrNul);
        return text.Length == 0 ? null : text;
    }

    // Multi-valued text.
    // The separator is the backslash; the value is split and each token trimmed of spaces.
    public string[] Strings(DicomTag tag) {
        var value = String(tag);
        if (value == null)
            return Array.Empty<string>();
        var parts = TextHelpers.Split(value, '\\', false);
        for (int i = 0; i < parts.Length; i++)
            parts[i] = TextHelpers.Trim(parts[i], TextHelpers.SpaceOrNul);
        return parts;
    }

    public double[] Doubles(DicomTag tag) {
        DicomElement? element = this[tag];
        if (element == null || element.Items != null)
            return Array.Empty<double>();

        // Binary numeric VR: read the values directly; VR absent and the bytes do not look like
        // text: read them as binary numbers too.
        if (element.Vr is VR vr && vr.IsBinaryNumber)
            return BinaryNumbers(element);
        // With no VR, a value that is too long or holds control or high bytes is taken as binary.
        if (element.Vr is null && !LooksLikeText(element.Value.Span))
            return BinaryNumbers(element);

        // Text numbers (e.g. DS and IS): every backslash-separated token that parses as a number.
        return Strings(tag).Select(TextHelpers.ParseDouble).Where(d => d.HasValue).Select(d => d!.Value).ToArray();
    }

    // First value of a multi-valued number.
    public double? Double(DicomTag tag)
    {
        double[] values = Doubles(tag);
        return values.Length > 0 ? values[0] : null;
    }

    // The first value rounded to an integer; null when it is not finite or |value| >= 1e15.
    public long? Int(DicomTag tag)
    {
        double? value = this.Double(tag);
        // The 1e15 bound keeps the rounded value well inside the long range before the cast.
        return value == null || !double.IsFinite(value.Value) || Math.Abs(value.Value) >= 1e15 ? null : (long) TextHelpers.Round(value.Value);
    }

    /// <summary>
    /// The element's raw bytes as <see cref="UInt16"/> values in the dataset's byte order -
    /// for pixel data, palette LUTs and overlay bits. Unlike <see cref="Doubles(DicomTag)"/>,
    /// the VR is not consulted.
    /// </summary>
    public ushort[] UInt16Values(DicomTag tag)
    {
        DicomElement? element = this[tag];
        return element == null ? Array.Empty<ushort>() : DicomBinary.ReadUInt16Array(element.Value.Span, LittleEndian);
    }

    // Binary numbers by VR; without a known numeric VR, 2 bytes are read as one UInt16 and
    // 4 bytes as one UInt32.
    internal double[] BinaryNumbers(DicomElement el)
    {
        ReadOnlySpan<byte> bytes = el.Value.Span;
        bool le = LittleEndian;
        if (el.Vr is VR vr)
            switch (vr) {
                case VR.AT:
                case VR.US:
                    // AT is read as 16-bit words, so a tag gives two values: group, then element.
                    return Map(DicomBinary.ReadUInt16Array(bytes, le), v => (double) v);
                case VR.SS:
                    // The cast reinterprets the bits, so 0xFFFF becomes -1.
                    return Map(DicomBinary.ReadUInt16Array(bytes, le), v => (double) (short) v);
                case VR.UL:
                    return Map(DicomBinary.ReadUInt32Array(bytes, le), v => (double) v);
                case VR.SL:
                    // The cast reinterprets the bits, so 0xFFFFFFFF becomes -1.
                    return Map(DicomBinary.ReadUInt32Array(bytes, le), v => (double) (int) v);
                case VR.FL:
                    // The raw bits are the IEEE single; they are widened to double only after the
                    // reinterpretation.
                    return Map(DicomBinary.ReadUInt32Array(bytes, le), v => (double) BitConverter.UInt32BitsToSingle(v));
                case VR.FD:
                    return Map(DicomBinary.ReadUInt64Array(bytes, le), v => BitConverter.UInt64BitsToDouble(v));
                case VR.SV:
                    return Map(DicomBinary.ReadUInt64Array(bytes, le), v => (double) (long) v);
                case VR.UV:
                    return Map(DicomBinary.ReadUInt64Array(bytes, le), v => (double) v);
            }
        // Without a numeric VR only the two common sizes are guessed; any other length yields no
        // numbers.
        if (bytes.Length == 2)
            return Map(DicomBinary.ReadUInt16Array(bytes, le), v => (double) v);
        if (bytes.Length == 4)
            return Map(DicomBinary.ReadUInt32Array(bytes, le), v => (double) v);
        return Array.Empty<double>();
    }

    private static double[] Map<T>(T[] src, Func<T, double> f) {
        double[] dst = new double[src.Length];
        for (int i = 0; i < src.Length; i++)
            dst[i] = f(src[i]);
        return dst;
    }

    // Text decoding: the active encoding (Latin-1 for VRs that ignore the character set),
    // then UTF-8, then Latin-1.
    internal string DecodeText(ReadOnlySpan<byte> data, VR? vr)
    {
        // VRs that ignore the character set are decoded as Latin-1 even when (0008,0005) has set
        // another encoding.
        Encoding encoding = (vr is not VR v || v.UsesCharacterSet) ? Encoding : CharacterSets.Latin1;
        // A failed decode falls through to UTF-8 and then to Latin-1. Latin-1 maps every byte, so
        // the chain always yields a string.
        return TextHelpers.Decode(data, encoding)
            ?? TextHelpers.Decode(data, CharacterSets.Utf8)
            ?? CharacterSets.Latin1.GetString(data);
    }

    // Heuristic for elements without a VR: content of at most 1024 bytes that is printable
    // ASCII, NUL, LF or CR.
    private static bool LooksLikeText(ReadOnlySpan<byte> data)
    {
        // Values over 1024 bytes are never treated as text, whatever their content.
        if (data.IsEmpty || data.Length > 1024)
            return false;
        foreach (byte b in data)
            if ((b < 0x20 && b != 0x00 && b != 0x0a && b != 0x0d) || b >= 0x7f)
                return false;
        return true;
    }
    public string DisplayValue(DicomElement el, int maxLength = 256)
    {
        if (el.Items is IReadOnlyList<DicomDataset> items)
            return items.Count == 1 ? "1 item" : $"{items.Count} items";
        if (el.Fragments is IReadOnlyList<ReadOnlyMemory<byte>> fragments)
        {
            long total = 0;
            foreach (ReadOnlyMemory<byte> fragment in fragments)
                total += fragment.Length;
            // The first fragment is left out of the count, but its bytes are included in the
            // total.
            return $"Encapsulated: {Math.Max(0, fragments.Count - 1)} fragment(s), {total} bytes";
        }
        if (el.Value.IsEmpty)
            return "";

        string result;
        if (el.Vr is VR vr && vr.IsString)
        {
            result = TextHelpers.Trim(DecodeText(el.Value.Span, vr), TextHelpers.SpaceOrNul);
            if (vr == VR.PN)
                result = DicomFormat.PersonName(result);
        }
        else if (el.Vr is VR numeric && numeric.IsBinaryNumber)
        {
            if (numeric == VR.AT)
            {
                ushort[] words = DicomBinary.ReadUInt16Array(el.Value.Span, LittleEndian);
                var tags = new List<string>();
                // The i + 1 bound drops a trailing word that has no partner.
                for (int i = 0; i + 1 < words.Length; i += 2)
                    tags.Add($"({words[i]:X4},{words[i + 1]:X4})");
                result = string.Join("\\", tags);
            }
            else
            {
                double[] values = BinaryNumbers(el);
                // Only the first 32 values are shown; the full count is appended when more exist.
                result = string.Join("\\", values.Take(32).Select(DicomFormat.Number))
                    + (values.Length > 32 ? $"\\… ({values.Length} values)" : "");
            }
        }
        else if (el.Vr is null && LooksLikeText(el.Value.Span))
        {
            result = TextHelpers.Trim(DecodeText(el.Value.Span, null), TextHelpers.SpaceOrNul);
        }
        else if (el.Value.Length <= 16)
        {
            // Values of 16 bytes or fewer are shown as hex, e.g. "01 0A FF".
            result = string.Join(" ", el.Value.ToArray().Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }
        else
        {
            result = $"<{el.Value.Length} bytes>";
        }

        // The limit applies to the formatted text; an ellipsis marks the cut.
        if (TextHelpers.Count(result) > maxLength)
            result = TextHelpers.Prefix(result, maxLength) + "…";
        return result;
    }
}

/// <summary>
/// Reads raw bytes as arrays of 16-, 32- and 64-bit unsigned values in the given byte order;
/// trailing bytes that do not fill a whole value are ignored.
/// </summary>
internal static class DicomBinary
{
    internal static ushort[] ReadUInt16Array(ReadOnlySpan<byte> d, bool littleEndian)
    {
        int count = d.Length / 2;
        if (count <= 0) return Array.Empty<ushort>();
        var values = new ushort[count];
        for (int i = 0; i < count; i++)
            values[i] = littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(i * 2))
                                     : BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i * 2));
        return values;
    }

    internal static uint[] ReadUInt32Array(ReadOnlySpan<byte> d, bool littleEndian)
    {
        int count = d.Length / 4;
        if (count <= 0) return Array.Empty<uint>();
        var values = new uint[count];
        for (int i = 0; i < count; i++)
            values[i] = littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(i * 4))
                                     : BinaryPrimitives.ReadUInt32BigEndian(d.Slice(i * 4));
        return values;
    }

    internal static ulong[] ReadUInt64Array(ReadOnlySpan<byte> d, bool littleEndian)
    {
        int count = d.Length / 8;
        if (count <= 0) return Array.Empty<ulong>();
        var values = new ulong[count];
        for (int i = 0; i < count; i++)
            values[i] = littleEndian ? BinaryPrimitives.ReadUInt64LittleEndian(d.Slice(i * 8))
                                     : BinaryPrimitives.ReadUInt64BigEndian(d.Slice(i * 8));
        return values;
    }
}

/// <summary>Attribute value formatting shared by the inspector views.</summary>
public static class DicomFormat
{
    // Renders a Person Name (PN) from its first component group ("family^given^middle^prefix^suffix")
    // as "family, given middle ..."; empty components are skipped.
    public static string PersonName(string raw)
    {
        // Only the first component group (before any '=') is used; later groups are ignored.
        string firstGroup = TextHelpers.Split(raw, '=', false)[0];
        string[] components = TextHelpers.Split(firstGroup, '^', false);
        for (int i = 0; i < components.Length; i++)
            components[i] = TextHelpers.Trim(components[i], TextHelpers.Whitespaces);
        // A name with no caret is returned whole, trimmed.
        if (components.Length <= 1)
            return TextHelpers.Trim(firstGroup, TextHelpers.Whitespaces);
        string last = components[0];
        string firstName = string.Join(" ", components.Skip(1).Where(c => c.Length > 0));
        // With an empty family name, only the remaining components are shown, without a comma.
        if (last.Length == 0)
            return firstName;
        return firstName.Length == 0 ? last : last + ", " + firstName;
    }

    // DA (YYYYMMDD) shown in the current culture's compact date format.
    public static string? Date(string raw)
    {
        if (raw == null)
            return null;

        raw = TextHelpers.Trim(raw, TextHelpers.Whitespaces);
        if (raw.Length == 0)
            return null;

        // Keep the digits and use the first 8; with fewer the value is shown unformatted.
        string digits = new string(raw.Where(TextHelpers.IsNumber).ToArray());
        if (digits.Length < 8)
            return raw;

        // NumberStyles.None rejects signs and spaces. Year 0 is refused because DateTime starts at
        // year 1.
        if (!int.TryParse(digits.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year)
            || !int.TryParse(digits.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int month)
            || !int.TryParse(digits.AsSpan(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int day)
            || year < 1)
            return raw;

        DateTime date;
        try
        {
            // Month and day are added as offsets, so they roll over rather than fail. For example,
            // 20231301 becomes 2024-01-01 and 20230132 becomes 2023-02-01. Month 00 steps back to
            // the previous December.
            DateTime epoch = new DateTime(year, 1, 1);
            epoch = epoch.AddMonths(month - 1);
            date = epoch.AddDays(day - 1);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The offsets can push past DateTime's range, for example in year 9999, and then the
            // raw text is shown.
            return raw;   // Date out of range.
        }
        return date.ToString(MediumDatePattern(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The culture's long date pattern without the weekday and with abbreviated month names.
    /// </summary>
    private static string MediumDatePattern(CultureInfo culture)
    {
        // Removes the weekday together with the comma or spaces beside it, then shortens full
        // month names.
        return Regex.Replace(culture.DateTimeFormat.LongDatePattern, @"dddd[,\s]*|[,\s]*dddd", "")
            .Replace("MMMM", "MMM")
            .Trim();
    }

    // TM is HHMMSS (fraction dropped) shown as "HH:MM:SS"; a value that already contains a colon
    // is shown without its fraction.
    public static string? Time(string raw)
    {
        if (raw == null)
            return null;

        raw = TextHelpers.Trim(raw, TextHelpers.Whitespaces);
        if (raw.Length == 0)
            return null;

        // Everything from the first '.' on is the fraction and is dropped.
        string baseText = TextHelpers.Split(raw, '.', true) is string[] halves && halves.Length > 0 ? halves[0] : raw;
        string digits = new string(baseText.Where(TextHelpers.IsNumber).ToArray());
        // Colon-separated input is returned as it was given, without its fraction, and is not
        // re-split.
        if (raw.Contains(':'))
            return baseText;

        var components = new List<string>();
        // Digits are taken in pairs, at most three of them, so "12345" becomes "12:34:5" and
        // "1234567" becomes "12:34:56".
        for (int start = 0; start < digits.Length && components.Count < 3; start = Math.Min(start + 2, digits.Length))
        {
            int end = Math.Min(start + 2, digits.Length);
            components.Add(digits.Substring(start, end - start));
        }
        return string.Join(":", components);
    }

    // Integral values below 1e15 are written without fraction or exponent; all others in the
    // general format.
    public static string Number(double v) => TextHelpers.Round(v) == v && Math.Abs(v) < 1e15
        ? ((long) v).ToString(CultureInfo.InvariantCulture)
        : TextHelpers.FormatG(v);
}
