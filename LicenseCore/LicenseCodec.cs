/*
 * Turns a License into a signed text code and back. Sign serialises the licence with Payload,
 * signs the context bytes followed by that payload, appends the 64-byte signature and lays out the
 * Base32 text with FormatCode. Verify reverses this: ExtractCode finds the prefix in free text,
 * Normalize and Base32Decode recover the bytes, ParsePayload reads header and name, and the
 * signature over context plus header is checked with the given public key. The Base32 helpers and
 * Normalize are shared with the machine-code formatting.
 */
using System.Globalization;
using System.Text;

namespace LicenseCore;

/// <summary>
/// Codifica, firma e verifica delle licenze DICOM View.
/// Formato codice: "DV1-" seguito dal blob Base32 (niente padding): payload (18 byte di
/// intestazione + intestatario UTF-8) e 64 byte di firma,
/// raggruppato a blocchi di 5 e righe da 6 blocchi.
/// </summary>
public static class LicenseCodec
{
    public const string Issuer = "Sydevio Network - Software Division";
    public const string CodePrefix = "DV1-";
    public const int MaxLicenseeBytes = 120;

    private const byte Version = 1;
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly byte[] SignatureContext = Encoding.UTF8.GetBytes("DICOMView/Licenza/v1");

    /// <summary>Epoca delle date nel payload: 2020-01-01 UTC.</summary>
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Taglia l'intestatario a maxBytes byte UTF-8 su confine di grafema.
    /// </summary>
    private static string TruncatedUtf8(string s, int maxBytes)
    {
        var sb = new StringBuilder();
        int used = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        // Stops at the first grapheme that would overflow, so a grapheme is never split. For
        // example, a 2-byte grapheme arriving with 119 of 120 bytes used ends the name at 119
        // bytes.
        while (enumerator.MoveNext())
        {
            var grapheme = enumerator.GetTextElement();
            int gBytes = Encoding.UTF8.GetByteCount(grapheme);
            if (used + gBytes > maxBytes)
                break;
            sb.Append(grapheme);
            used += gBytes;
        }
        return sb.ToString();
    }

    private static byte[] Payload(License l)
    {
        var nameBytes = Encoding.UTF8.GetBytes(TruncatedUtf8(l.Licensee, MaxLicenseeBytes));
        // Counts whole days since the epoch: 2020-01-11 00:00 UTC gives 10. Earlier dates clamp to
        // 0, and the count is capped at 65535 so it fits two bytes.
        ushort days = (ushort)Math.Clamp((long)Math.Floor((l.Issued.ToUniversalTime() - Epoch).TotalSeconds / 86400d), 0L, 65535L);
        var head = new List<byte>();
        // Layout: byte 0 version, 1 kind, 2-5 serial big-endian, 6-7 days big-endian, 8-16
        // machine, 17 name length, then the name. With at most 120 name bytes, the length fits in
        // one byte.
        head.Add(Version);
        head.Add((byte)l.Kind);
        head.Add((byte)(l.Serial >> 24));
        head.Add((byte)(l.Serial >> 16));
        head.Add((byte)(l.Serial >> 8));
        head.Add((byte)l.Serial);
        head.Add((byte)(days >> 8));
        head.Add((byte)days);
        head.AddRange(l.Machine.Take(MachineCode.IdLength));
        head.Add((byte)nameBytes.Length);
        head.AddRange(nameBytes);
        return head.ToArray();
    }

    private static (License License, int HeadLen)? ParsePayload(byte[] b)
    {
        const int minHead = 18;
        if (b.Length < minHead || b[0] != Version || !Enum.IsDefined(typeof(LicenseKind), b[1]))
            return null;
        uint serial = (uint)(b[2] << 24 | b[3] << 16 | b[4] << 8 | b[5]);
        int days = b[6] << 8 | b[7];
        var machine = b[8..17];
        int nameLen = b[minHead - 1];
        // The name must fit inside the data; any bytes after it are left to Verify, which requires
        // exactly 64 more.
        if (b.Length < minHead + nameLen)
            return null;
        string name;
        try
        {
            // Strict decoding turns malformed UTF-8 into a null result rather than replacement
            // characters.
            name = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b, minHead, nameLen);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        // Issued is rebuilt as midnight UTC of the stored day count.
        var license = new License((LicenseKind)b[1], serial, Epoch.AddDays(days), machine, name);
        return (license, minHead + nameLen);
    }

    // ---- chiave pubblica e scansione ----

    public static byte[]? PublicKey(string base64)
    {
        try
        {
            var data = Convert.FromBase64String(base64);
            return data.Length == Ed25519.PublicKeyLength ? data : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Estrae e decodifica il codice (payload + firma) da testo libero.</summary>
    public static byte[]? ExtractCode(string text)
    {
        var upper = text.ToUpperInvariant();
        int start = upper.IndexOf(CodePrefix, StringComparison.Ordinal);
        if (start < 0)
            return null;
        var chars = upper[(start + CodePrefix.Length)..];
        // Text from the first '===' after the prefix is ignored, such as the closing line Document
        // writes.
        int stop = chars.IndexOf("===", StringComparison.Ordinal);
        if (stop >= 0)
            chars = chars[..stop];
        return Base32Decode(Normalize(chars));
    }

    internal static string Normalize(string upper)
    {
        var sb = new StringBuilder();
        foreach (char c in upper)
        {
            switch (c)
            {
                // Letters missing from the alphabet that look like digits are read as 1 or 0.
                // Hyphens, line breaks and any other character are dropped, so "AB-IO" becomes
                // "AB10".
                case 'I' or 'L':
                    sb.Append('1');
                    break;
                case 'O':
                    sb.Append('0');
                    break;
                default:
                    if (Alphabet.Contains(c))
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Verifica un codice; restituisce la licenza se la firma è valida, altrimenti null.</summary>
    public static License? Verify(string text, byte[] publicKey)
    {
        if (ExtractCode(text) is not { } data)
            return null;
        var parsed = ParsePayload(data);
        if (parsed is null)
            return null;
        var (license, headLen) = parsed.Value;
        // The data must end exactly at the signature: header, name and 64 bytes, nothing more.
        if (data.Length != headLen + 64)
            return null;
        // Rebuilds the same context-prefixed bytes that Sign passed to Ed25519.Sign.
        var signed = new byte[SignatureContext.Length + headLen];
        SignatureContext.CopyTo(signed, 0);
        Array.Copy(data, 0, signed, SignatureContext.Length, headLen);
        if (!Ed25519.Verify(publicKey, signed, data.AsSpan(headLen, 64)))
            return null;
        return license;
    }

    /// <summary>Firma la licenza con la seed privata: restituisce il codice completo.</summary>
    public static string Sign(License license, byte[] privateSeed)
    {
        var payload = Payload(license);
        // Ed25519.Sign throws ArgumentException when the seed is not 32 bytes.
        var signature = Ed25519.Sign(privateSeed, SignatureContext.Concat(payload).ToArray());
        return FormatCode(payload.Concat(signature).ToArray());
    }

    // ---- codifica codice ----

    /// <summary>Da payload + firma: Base32, gruppi da 5 su righe da 6.</summary>
    public static string FormatCode(byte[] data)
    {
        var symbols = Base32Encode(data);
        var groups = new List<string>();
        // An 82-byte blob (empty name) encodes to 132 symbols. That gives 27 groups, laid out on
        // lines of 6, 6, 6, 6 and 3 groups.
        for (int i = 0; i < symbols.Length; i += 5)
            groups.Add(symbols.Substring(i, Math.Min(5, symbols.Length - i)));
        var lines = new List<string>();
        for (int i = 0; i < groups.Count; i += 6)
            lines.Add(string.Join("-", groups.Skip(i).Take(6)));
        return CodePrefix + string.Join("-\n", lines);
    }

    // ---- contratto del documento ----

    public static string Document(License license, string code)
    {
        // Site licences show no machine code, matching IsValidOn, which accepts any fingerprint
        // for them.
        var validFor = license.Kind == LicenseKind.Site
            ? "tutte le postazioni della sede indicata"
            : license.MachineCode;
        return "=== LICENZA D'USO DICOM VIEW ===\n" +
               "Intestatario:   " + license.Licensee + "\n" +
               "Tipo:           " + license.KindLabel + "\n" +
               "N. di serie:    " + license.SerialString + "\n" +
               $"Valida per:     {validFor}\n" +
               "Rilasciata il:  " + license.IssuedString + "\n" +
               "Rilasciata da:  " + Issuer + "\n" +
               "\n" +
               "Codice di licenza:\n" +
               code + "\n" +
               "=== FINE LICENZA ===\n";
    }

    // ---- Base32 condiviso con MachineCode ----

    internal static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        int buffer = 0;
        int bits = 0;
        foreach (byte b in data)
        {
            // Bits are emitted most significant first, and at most 12 unconsumed bits remain, so
            // keeping 16 loses nothing. The byte 0xFF gives 'Z' (31), then the three leftover bits
            // padded with zeros, 11100 = 28, 'W'.
            buffer = ((buffer << 8) | b) & 0xFFFF;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[buffer >> (bits - 5) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
            sb.Append(Alphabet[buffer << (5 - bits) & 31]);
        return sb.ToString();
    }

    internal static byte[]? Base32Decode(string chars)
    {
        var result = new List<byte>();
        int buffer = 0;
        int bits = 0;
        foreach (char c in chars)
        {
            // Any character outside the alphabet makes the whole decode return null.
            int v = Alphabet.IndexOf(c);
            if (v < 0)
                return null;
            buffer = ((buffer << 5) | v) & 0xFFFF;
            bits += 5;
            // Fewer than 8 bits left at the end are padding and are dropped: "ZW" carries 10 bits
            // and decodes back to the single byte 0xFF.
            if (bits >= 8)
            {
                result.Add((byte)(buffer >> (bits - 8) & 0xFF));
                bits -= 8;
            }
        }
        return result.ToArray();
    }
}
