/*
 * Carries one licence's kind, serial, issue date, machine fingerprint and licensee, and derives
 * the display strings and the machine-match check from them. Equals is written out so Machine is
 * compared by content rather than by array reference. GetHashCode leaves Machine out, which stays
 * consistent with that Equals.
 */
using System.Globalization;

namespace LicenseCore;

public sealed record License(LicenseKind Kind, uint Serial, DateTime Issued, byte[] Machine, string Licensee)
{
    public string KindLabel => Kind == LicenseKind.Site ? "Di sede" : "Perpetua";

    /// <summary>True se <paramref name="fingerprint"/> è coperto da questa licenza.</summary>
    public bool IsValidOn(ReadOnlySpan<byte> fingerprint)
        => Kind == LicenseKind.Site || Machine.AsSpan().SequenceEqual(fingerprint);

    /// <summary>Macchine non specificate (solo licenze di sede).</summary>
    public static byte[] AnyMachine => new byte[9];

    public string MachineCode => LicenseCore.MachineCode.Format(Machine);

    /// <summary>
    /// Splits the serial into two 16-bit halves: serial 0x1234ABCD shows as 1234-ABCD.
    /// </summary>
    public string SerialString => $"{Serial >> 16:X4}-{Serial & 0xFFFF:X4}";

    public string IssuedString => Issued.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    public bool Equals(License? other)
        => other is not null && Kind == other.Kind && Serial == other.Serial && Issued == other.Issued
           && Machine.AsSpan().SequenceEqual(other.Machine) && Licensee == other.Licensee;

    public override int GetHashCode() => HashCode.Combine(Kind, Serial, Issued, Licensee);

    public static uint RandomSerial() => (uint)Random.Shared.NextInt64(0x1000_0000L, 0x1_0000_0000L);
}
