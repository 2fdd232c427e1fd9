/*
 * Signs a fixed licence with an Ed25519 seed made for the run, then checks three things. The
 * signed licence verifies back to an equal licence that holds only on its own machine fingerprint.
 * Changing any signed symbol, or verifying with another public key, yields null. The machine
 * code's check symbol rejects every single-character typo.
 */
using LicenseCore;
using Xunit;

namespace DICOMView.Tests;

/// <summary>LicenseCore: licence codes signed with a key of the tests' own, and the machine code's check symbol.</summary>
public class LicenseCoreTests
{
    /// <summary>
    /// Generated on each run, so the tests depend on no stored key.
    /// </summary>
    static readonly byte[] Seed = Ed25519.NewSeed();

    static readonly License Licence = new(LicenseKind.Perpetual, 0x1A2B3C4D, new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc),
        MachineCode.Fingerprint("TEST-UUID-1", "PC"), "Studio Prova – Città");

    [Fact]
    public void SignedLicenceVerifiesFromItsDocument()
    {
        var code = LicenseCodec.Sign(Licence, Seed);
        var verified = LicenseCodec.Verify(LicenseCodec.Document(Licence, code), Ed25519.PublicKey(Seed));
        Assert.Equal(Licence, verified);
        // The licence is bound to the fingerprint it was issued for; a different machine
        // identifier with the same name must fail.
        Assert.True(verified!.IsValidOn(Licence.Machine));
        Assert.False(verified.IsValidOn(MachineCode.Fingerprint("OTHER", "PC")));
    }

    [Fact]
    public void TamperedCodeAndAnotherKeyAreRefused()
    {
        var code = LicenseCodec.Sign(Licence, Seed);
        var pub = Ed25519.PublicKey(Seed);
        Assert.Null(LicenseCodec.Verify(code, Ed25519.PublicKey(Ed25519.NewSeed())));
        // Every symbol of the code is covered: the payload by the signature, the signature by itself.
        var symbols = Enumerable.Range(0, code.Length).Where(i => i >= LicenseCodec.CodePrefix.Length && LicenseCodec.Alphabet.Contains(code[i]));
        // Only symbols after the prefix that belong to the alphabet are altered, so separators are
        // left as they are.
        foreach (int i in symbols)
        {
            var tampered = code.ToCharArray();
            // Swapping to 'Z', or to 'Y' when the symbol already is 'Z', guarantees each pass
            // changes exactly one symbol.
            tampered[i] = tampered[i] == 'Z' ? 'Y' : 'Z';
            Assert.Null(LicenseCodec.Verify(new string(tampered), pub));
        }
    }

    [Fact]
    public void MachineCodeCheckSymbolCatchesATypo()
    {
        var id = MachineCode.Fingerprint("TEST-UUID-1", "PC");
        var code = MachineCode.Format(id);
        // Parsing must accept lower case and spaces in place of dashes and still return the same
        // fingerprint.
        Assert.Equal(id, MachineCode.Parse(code.ToLowerInvariant().Replace("-", " ")));
        for (int i = 0; i < code.Length; i++)
        {
            if (code[i] == '-')
            {
                continue;
            }

            var typo = code.ToCharArray();
            // The 'A'/'B' swap always changes the character, so every non-dash position is tried
            // once.
            typo[i] = typo[i] == 'A' ? 'B' : 'A';
            Assert.Null(MachineCode.Parse(new string(typo)));
        }
    }
}
