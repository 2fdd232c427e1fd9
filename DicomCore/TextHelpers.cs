using System;
using System.Buffers.Binary;
using static System.Buffers.Binary.BinaryPrimitives;
using System.Globalization;
using System.Text;

namespace DicomCore;

/// String and number helpers that the parsers rely on: trimming, splitting, counting
/// text elements, number parsing and `%g` formatting.
internal static class TextHelpers
{
    /// Space or NUL, the padding of string values.
    internal static readonly Func<char, bool> SpaceOrNul = c => c is ' ' or '\0';

    /// Tab, space, or a Unicode space separator beyond ASCII.
    internal static readonly Func<char, bool> Whitespaces = c =>
        c == '\t' || (c > 127 ? CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator : c == ' ');

    /// Removes the characters matching `set` from both ends.
    internal static string Trim(string s, Func<char, bool> set)
    {
        int start = 0, end = s.Length;
        while (start < end && set(s[start]))
        {
            start++;
        }

        while (end > start && set(s[end - 1]))
        {
            end--;
        }

        // The original instance is returned when nothing is trimmed, which avoids an allocation.
        return start == 0 && end == s.Length ? s : s[start..end];
    }

    /// Splits at `sep`, optionally omitting empty components.
    internal static string[] Split(string s, char sep, bool omittingEmpty) =>
        s.Split(sep, omittingEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);

    /// Counts user-perceived characters. Strings of plain ASCII without carriage
    /// returns use the UTF-16 length; all others count text elements.
    internal static int Count(string s)
    {
        bool plainASCII = true;
        foreach (char c in s)
        {
            // DEL, characters beyond ASCII and CR (whose CR-LF pair counts as a single element)
            // need grapheme counting; any other control character below DEL still counts as one.
            if (c >= 0x7f || c == '\r')
            {
                plainASCII = false;
                break;
            }
        }

        return plainASCII ? s.Length : new StringInfo(s).LengthInTextElements;
    }

    /// The first `n` user-perceived characters, or the whole string if it is shorter.
    internal static string Prefix(string s, int n)
    {
        var info = new StringInfo(s);
        // n is counted in text elements, so a combining sequence is never split.
        return n < info.LengthInTextElements ? info.SubstringByTextElements(0, n) : s;
    }

    /// Culture-invariant upper-casing.
    internal static string Upper(string s) => s.ToUpperInvariant();

    /// ASCII digits, or any Unicode number beyond ASCII.
    internal static bool IsNumber(char c) => c > 127
        ? char.IsNumber(c)
        : c is >= '0' and <= '9';

    /// Parses a decimal, hexadecimal (`0x`), infinity or NaN literal, cut at the
    /// first NUL. Returns null unless the whole string is a number.
    internal static double? ParseDouble(string s)
    {
        int nul = s.IndexOf('\0');
        // This compares against −1, i.e. a NUL was found; text after the first NUL is ignored.
        if (nul != -1)
        {
            s = s[..nul];
        }

        if (s.Length == 0)
        {
            return null;
        }

        int i = 0;
        bool negative = false;
        if (s[0] is '+' or '-')
        {
            negative = s[0] == '-';
            i = 1;
        }

        if (i >= s.Length)
        {
            return null;
        }

        string rest = s[i..];
        char first = rest[0];

        // Only exact "inf", "infinity", "nan" or "nan(chars)" are accepted, in any letter case;
        // any other word starting with these letters is rejected.
        if (first is 'i' or 'I' or 'n' or 'N')
        {
            string low = rest.ToLowerInvariant();
            if (low is "inf" or "infinity")
            {
                return negative ? double.NegativeInfinity : double.PositiveInfinity;
            }

            if (low == "nan" || (low.StartsWith("nan(", StringComparison.Ordinal) && low.EndsWith(')')
                && low.AsSpan(4, low.Length - 5).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyz0123456789_") < 0))
            {
                return double.NaN;
            }

            return null;
        }

        // A lone "0x" is too short for this branch, so it falls through to the decimal scan and is
        // rejected there.
        if (rest.Length > 2 && rest[0] == '0' && rest[1] is 'x' or 'X')
        {
            double? hex = ParseHexDouble(rest[2..]);
            if (hex is null)
            {
                return null;
            }

            return negative ? -hex.Value : hex.Value;
        }

        int digits = 0;
        // The scan only validates the syntax; the value comes from TryParse on the text after the
        // sign, and the sign is applied afterwards.
        while (i < s.Length && s[i] is >= '0' and <= '9')
        {
            i++;
            digits++;
        }

        if (i < s.Length && s[i] == '.')
        {
            i++;
            while (i < s.Length && s[i] is >= '0' and <= '9')
            {
                i++;
                digits++;
            }
        }

        if (digits == 0)
        {
            return null;
        }

        if (i < s.Length && s[i] is 'e' or 'E')
        {
            int j = i + 1;
            if (j < s.Length && s[j] is '+' or '-')
            {
                j++;
            }

            int exponentDigits = 0;
            while (j < s.Length && s[j] is >= '0' and <= '9')
            {
                j++;
                exponentDigits++;
            }

            // An 'e' with no digits after it is not consumed, so "1e" then fails the whole-string
            // check below.
            if (exponentDigits > 0)
            {
                i = j;
            }
        }

        if (i != s.Length)
        {
            return null;
        }

        return double.TryParse(rest, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double v)
            ? negative ? -v : v
            : null;
    }

    /// Hexadecimal float syntax after the `0x` prefix: hex digits with an optional
    /// fraction, then an optional binary exponent `p±n` (clamped to 100000).
    private static double? ParseHexDouble(string h)
    {
        double significand = 0;
        int i = 0, digits = 0, fractionDigits = 0;
        bool inFraction = false;
        while (i < h.Length)
        {
            char c = h[i];
            int v = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : c is >= 'A' and <= 'F' ? c - 'A' + 10
                : -1;
            if (v >= 0)
            {
                significand = significand * 16 + v;
                digits++;
                if (inFraction)
                {
                    fractionDigits++;
                }

                i++;
            }
            else if (c == '.' && !inFraction)
            {
                inFraction = true;
                i++;
            }
            else
            {
                break;
            }
        }

        if (digits == 0)
        {
            return null;
        }

        long binaryExponent = 0;
        if (i < h.Length && h[i] is 'p' or 'P')
        {
            int j = i + 1;
            bool negative = false;
            if (j < h.Length && h[j] is '+' or '-')
            {
                negative = h[j] == '-';
                j++;
            }

            int exponentDigits = 0;
            while (j < h.Length && h[j] is >= '0' and <= '9')
            {
                // The exponent is clamped at 100000 so long digit runs cannot overflow; double.Pow
                // already gives infinity or 0 far before that.
                binaryExponent = Math.Min(binaryExponent * 10 + (h[j] - '0'), 100_000);
                j++;
                exponentDigits++;
            }

            if (exponentDigits == 0)
            {
                return null;
            }

            if (negative)
            {
                binaryExponent = -binaryExponent;
            }

            i = j;
        }

        if (i != h.Length)
        {
            return null;
        }

        // Each fraction digit is worth a factor of 1/16, e.g. "1.8p1" is 0x18 × 2^(1 − 4) = 3.
        return significand * double.Pow(2, binaryExponent - 4 * fractionDigits);
    }

    /// C `%g` formatting: six significant digits, trailing zeros removed,
    /// exponent notation with a signed two-digit exponent when it is below -4 or at least 6.
    internal static string FormatG(double v)
    {
        if (double.IsNaN(v))
        {
            return "nan";
        }

        if (double.IsInfinity(v))
        {
            return v > 0 ? "inf" : "-inf";
        }

        if (v == 0)
        {
            return double.IsNegative(v) ? "-0" : "0";
        }

        // "E5" gives six significant digits after rounding, so the exponent reflects any carry,
        // e.g. 999999.5 becomes 1.00000E+006 and so uses exponent notation.
        string sci = v.ToString("E5", CultureInfo.InvariantCulture);
        int expIdx = sci.IndexOf('E');
        int exp = int.Parse(sci.AsSpan(expIdx + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        if (exp is < -4 or >= 6)
        {
            return StripZeros(sci[..expIdx])
                 + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString("00", CultureInfo.InvariantCulture);
        }

        // 5 − exp decimals keep six significant digits, e.g. 0.000123456 has exp −4 and is written
        // with 9 decimals as 0.000123456.
        return StripZeros(v.ToString("F" + (5 - exp).ToString(CultureInfo.InvariantCulture),
                                     CultureInfo.InvariantCulture));
    }

    private static string StripZeros(string s)
    {
        if (s.IndexOf('.') < 0)
        {
            return s;
        }

        s = s.TrimEnd('0');
        return s.EndsWith('.') ? s[..^1] : s;
    }

    /// Rounds to the nearest integer, halves away from zero.
    internal static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// Decodes `data` with `enc`, skipping a UTF-8 byte order mark; null when
    /// decoding fails.
    internal static string? Decode(ReadOnlySpan<byte> data, Encoding enc)
    {
        try
        {
            // Code page 65001 is UTF-8; only for that encoding is a leading byte order mark
            // dropped.
            if (enc.CodePage == 65001 && data.Length >= 3 &&
                data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf)
            {
                data = data[3..];
            }

            return enc.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
