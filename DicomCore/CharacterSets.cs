using System.Text;

namespace DicomCore;

/// <summary>
/// Character set resolution per PS3.3 C.12.1.1.2. Used to decode string
/// values in tags whose VR is PN/LO/LT/SH/ST/UC/UT/AE/CS according to the
/// dataset's declared Specific Character Set (0008,0005). In the absence of
/// that element ASCII (latin-1) applies.
///
/// Supported: the single-byte repertoires (ISO_IR 100 Latin-1 and all the
/// ISO-8859-x Latin/Cyrillic/Greek/Arabic/Hebrew/Thai ones), UTF-8
/// (`ISO_IR 192`), and the common single-byte ideographic sets. Multi-byte
/// ideographic sets are resolved by code page; decoding is strict and falls
/// back to Latin-1 when a code page is unavailable.
/// </summary>
internal static class CharacterSets
{
    internal static readonly Encoding Latin1 = Encoding.Latin1;
    internal static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Shared across threads, so it is guarded by the lock in Strict.
    /// </summary>
    private static readonly Dictionary<int, Encoding> cache = new();

    static CharacterSets()
    {
        // Needed before code pages such as 28592 or 932 can be obtained on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Exception fallbacks make invalid bytes throw instead of decoding to replacement characters.
    /// </summary>
    private static Encoding Strict(int codePage)
    {
        lock (cache)
        {
            if (cache.TryGetValue(codePage, out var cached)) { return cached; }
            Encoding enc;
            try
            {
                enc = Encoding.GetEncoding(codePage,
                    EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);
            }
            catch (ArgumentException) { enc = Latin1; }
            catch (NotSupportedException) { enc = Latin1; }
            cache[codePage] = enc;
            return enc;
        }
    }

    internal static Encoding EncodingFor(string? value)
    {
        if (value is null) { return Latin1; }
        var parts = TextHelpers.Split(value, '\\', true)
            .Select(t => TextHelpers.Upper(TextHelpers.Trim(t, TextHelpers.Whitespaces)))
            .ToArray();
        // Only the first non-empty value is used; for example "\ISO 2022 IR 87" resolves by its
        // second entry because the first is empty.
        var first = parts.FirstOrDefault(t => t.Length > 0) ?? "";
        return first switch
        {
            "ISO_IR 192" => Utf8,
            "ISO_IR 100" or "ISO 2022 IR 100" => Latin1,
            "ISO_IR 101" or "ISO 2022 IR 101" => Strict(28592),
            "ISO_IR 109" or "ISO 2022 IR 109" => Strict(28593),
            "ISO_IR 110" or "ISO 2022 IR 110" => Strict(28594),
            "ISO_IR 144" or "ISO 2022 IR 144" => Strict(28595),
            "ISO_IR 127" or "ISO 2022 IR 127" => Strict(28596),
            "ISO_IR 126" or "ISO 2022 IR 126" => Strict(28597),
            "ISO_IR 138" or "ISO 2022 IR 138" => Strict(28598),
            "ISO_IR 148" or "ISO 2022 IR 148" => Strict(28599),
            "ISO_IR 203" or "ISO 2022 IR 203" => Strict(28605),
            "ISO_IR 166" or "ISO 2022 IR 166" => Strict(874),  // Thai
            "ISO_IR 13" or "ISO 2022 IR 13" => Strict(932),   // JIS X 0201 Japanese
            "ISO 2022 IR 159" or "ISO 2022 IR 87" => Strict(50220),
            "ISO 2022 IR 149" => Strict(51949),
            "ISO 2022 IR 58" or "GB2312" => Strict(936),
            "GB18030" or "GBK" => Strict(54936),
            _ => Latin1,
        };
    }
}
