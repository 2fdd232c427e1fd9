using System.Security.Cryptography;
using System.Text;

namespace LicenseCore;

/// <summary>
/// Codice macchina: impronta dell'identificativo hardware e sua forma leggibile.
/// </summary>
public static class MachineCode
{
    /// <summary>Byte di macchina nel payload: opaco, non ricavabile dall'identificativo hardware.</summary>
    public const int IdLength = 9;

    /// <summary>Impronta 9 byte di machineId nel payload: i primi 9 byte di SHA256("DICOMView|" + piattaforma + "|" + hardwareId).</summary>
    public static byte[] Fingerprint(string hardwareId, string platform)
        => SHA256.HashData(Encoding.UTF8.GetBytes("DICOMView|" + platform + "|" + hardwareId))[..9];

    /// <summary>Controllo di 1 byte della macchina quando viene mostrata in applicazione: SHA256 dei 9 byte seguiti dall'ASCII "controllo", primo byte.</summary>
    private static byte Checksum(ReadOnlySpan<byte> id)
        => SHA256.HashData(id.ToArray().Concat(Encoding.UTF8.GetBytes("controllo")).ToArray())[0];

    /// <summary>Macchina da mostrare in applicazione: 9 byte + 1 controllo in Base32, blocchi da 4.</summary>
    public static string Format(byte[] id)
    {
        var data = id.Take(IdLength).ToArray();
        // The check byte is computed over the 9 bytes and appended, making 10 bytes, i.e. 16
        // symbols in four groups of 4.
        var symbols = LicenseCodec.Base32Encode(data.Append(Checksum(data)).ToArray());
        var groups = new List<string>();
        for (int i = 0; i < symbols.Length; i += 4)
            groups.Add(symbols.Substring(i, Math.Min(4, symbols.Length - i)));
        return string.Join("-", groups);
    }

    /// <summary>Ricava i 9 byte dal codice macchina; restituisce null se malformato o il controllo non torna.</summary>
    public static byte[]? Parse(string text)
    {
        var symbols = LicenseCodec.Normalize(text.ToUpperInvariant());
        // Only 16 symbols decode to the 10 bytes Format writes; any other length is refused at
        // once.
        byte[]? data = symbols.Length == 16 ? LicenseCodec.Base32Decode(symbols) : null;
        if (data is not { Length: 10 })
            return null;
        var machine = data[..9];
        // A mistyped character almost always changes the check byte and is rejected.
        return data[9] == Checksum(machine) ? machine : null;
    }
}
