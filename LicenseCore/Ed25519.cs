/*
 * Implements Ed25519 key derivation, signing and verification with BigInteger arithmetic. Field
 * values are reduced modulo the prime P, and scalars modulo the group order Q. Points are kept in
 * extended coordinates. Add serves for both addition and doubling, Multiply builds scalar
 * multiples from it, and Compress and Decompress convert to and from the 32-byte encoding. Sign
 * and PublicKey both start from Expand, which turns a 32-byte seed into the clamped scalar and the
 * prefix used for the per-message scalar. The static fields must initialise in declaration order,
 * because D, SqrtM1 and G are computed from P through Mod and Inverse.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace LicenseCore;

/// <summary>
/// Firma Ed25519 stand-alone (RFC 8032), deterministica: stesso messaggio e
/// chiave, stessa firma.
/// BigInteger e aritmetica a precisione arbitraria: nessun overflow.
/// </summary>
public static class Ed25519
{
    public const int PublicKeyLength = 32;
    public const int SignatureLength = 64;

    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger Q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    /// <summary>
    /// 2 raised to (P-1)/4 is a square root of -1 modulo P. RecoverX uses it when its first
    /// candidate root squares to -x2 instead of x2.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
    private static readonly Point G = MakeBase();

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeyLength || signature.Length != SignatureLength)
            return false;
        Point? a = Decompress(publicKey);
        if (a is null)
            return false;
        var rBytes = signature[..PublicKeyLength];
        Point? r = Decompress(rBytes);
        if (r is null)
            return false;
        var s = FromLittleEndian(signature[PublicKeyLength..]);
        // Rejecting s at or above Q leaves only one accepted encoding of s for each signature.
        if (s >= Q)
            return false;
        // The check is [s]G == R + [h]A, with h recomputed from the encoded R, the key bytes and
        // the message in the same order Sign hashes them.
        var h = HashToScalar(rBytes, publicKey, message);
        var sb = Multiply(s, G);
        var hA = Multiply(h, a.Value);
        var rHa = Add(r.Value, hA);
        return PointEquals(sb, rHa);
    }

    /// <summary>Chiave pubblica Ed25519 dalla seed a 32 byte.</summary>
    public static byte[] PublicKey(ReadOnlySpan<byte> seed)
        => Compress(Multiply(Expand(seed).A, G));

    /// <summary>Firma Ed25519 deterministica (RFC 8032) di message con seed.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        var (a, prefix) = Expand(seed);
        var aPoint = Compress(Multiply(a, G));
        // r comes from the seed-derived prefix and the message, so signing the same message twice
        // yields the same signature.
        var r = Mod(FromLittleEndian(SHA512.HashData(Concat(prefix, message))), Q);
        var rPoint = Compress(Multiply(r, G));
        var h = HashToScalar(rPoint, aPoint, message);
        var s = Mod(r + h * a, Q);
        var signature = new byte[SignatureLength];
        rPoint.CopyTo(signature, 0);
        ToLittleEndian32(s).CopyTo(signature, PublicKeyLength);
        return signature;
    }

    /// <summary>Seed casuale crittografica di 32 byte.</summary>
    public static byte[] NewSeed() => RandomNumberGenerator.GetBytes(PublicKeyLength);

    private static (BigInteger A, byte[] Prefix) Expand(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != PublicKeyLength)
            throw new ArgumentException("Ed25519 seed must be 32 bytes");
        var hash = SHA512.HashData(seed);
        // Clamping clears the low three bits and bit 255 of the scalar and sets bit 254; the upper
        // 32 hash bytes become the prefix.
        hash[0] &= 0xf8;
        hash[31] &= 0x7f;
        hash[31] |= 0x40;
        var a = FromLittleEndian(hash.AsSpan(0, PublicKeyLength));
        return (a, hash[PublicKeyLength..]);
    }

    private static BigInteger HashToScalar(ReadOnlySpan<byte> r, ReadOnlySpan<byte> a, ReadOnlySpan<byte> m)
        => Mod(FromLittleEndian(SHA512.HashData(Concat(Concat(r, a), m))), Q);

    private static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var c = new byte[a.Length + b.Length];
        a.CopyTo(c);
        b.CopyTo(c.AsSpan(a.Length));
        return c;
    }

    private static BigInteger Mod(BigInteger x) => Mod(x, P);

    private static BigInteger Mod(BigInteger x, BigInteger m)
    {
        var r = x % m;
        // C# % keeps the dividend's sign, so -3 % 7 gives -3, and adding m yields 4.
        return r.Sign < 0 ? r + m : r;
    }

    /// <summary>
    /// Uses Fermat inversion, x^(P-2) mod P, which works because P is prime; zero maps to zero.
    /// </summary>
    private static BigInteger Inverse(BigInteger x) => BigInteger.ModPow(Mod(x), P - 2, P);

    private static BigInteger FromLittleEndian(ReadOnlySpan<byte> b) => new(b, isUnsigned: true, isBigEndian: false);

    private static byte[] ToLittleEndian32(BigInteger v)
    {
        var b = new byte[PublicKeyLength];
        // Writes into a zeroed 32-byte array, so smaller values come out zero-padded; every caller
        // passes a value already reduced below P or Q.
        v.TryWriteBytes(b, out _, isUnsigned: true, isBigEndian: false);
        return b;
    }

    /// <summary>
    /// The affine point is (X/Z, Y/Z) and T equals XY/Z; Decompress and MakeBase build points with
    /// Z = 1 and T = xy.
    /// </summary>
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    private static Point Add(Point p, Point q)
    {
        var A = Mod((p.Y - p.X) * (q.Y - q.X));
        var B = Mod((p.Y + p.X) * (q.Y + q.X));
        var C = Mod(2 * p.T * q.T * D);
        var DD = Mod(2 * p.Z * q.Z);
        var E = B - A;
        var F = DD - C;
        var G = DD + C;
        var H = B + A;
        return new Point(Mod(E * F), Mod(G * H), Mod(F * G), Mod(E * H));
    }

    private static Point Multiply(BigInteger s, Point p)
    {
        var result = new Point(0, 1, 1, 0); // neutro
        // Double-and-add from the lowest bit. For s = 5 (binary 101), result picks up p and then
        // 4p, giving 5p; s = 0 returns the neutral point (0, 1).
        for (; s > 0; s >>= 1)
        {
            if (!s.IsEven)
                result = Add(result, p);
            p = Add(p, p);
        }
        return result;
    }

    private static bool PointEquals(Point p, Point q)
    {
        // Compares affine coordinates by cross-multiplying with the other point's Z, which avoids
        // inversions.
        var l1 = Mod(p.X * q.Z - q.X * p.Z);
        var l2 = Mod(p.Y * q.Z - q.Y * p.Z);
        return l1.IsZero && l2.IsZero;
    }

    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P)
            return null;
        // Solves the curve equation for x, where x^2 = (y^2 - 1) / (d*y^2 + 1).
        var x2 = Mod((y * y - 1) * Inverse(D * y * y + 1));
        if (x2.IsZero)
            return sign == 0 ? BigInteger.Zero : null;
        var x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (!Mod(x * x - x2).IsZero)
            x = Mod(x * SqrtM1);
        if (!Mod(x * x - x2).IsZero)
            return null;
        if ((x & 1) != sign)
            x = P - x;
        return x;
    }

    private static byte[] Compress(Point p)
    {
        var zInv = Inverse(p.Z);
        var x = Mod(p.X * zInv);
        var yOut = ToLittleEndian32(Mod(p.Y * zInv));
        // y is below P, which is below 2^255, so bit 255 is free to carry the parity of x.
        yOut[31] |= (byte)((int)(x & 1) << 7);
        return yOut;
    }

    private static Point? Decompress(ReadOnlySpan<byte> b)
    {
        if (b.Length != PublicKeyLength)
            return null;
        Span<byte> bytes = stackalloc byte[PublicKeyLength];
        b.CopyTo(bytes);
        int sign = bytes[31] >> 7;
        // Clearing the sign bit leaves y; RecoverX then rejects any y at or above P.
        bytes[31] &= 0x7f;
        var y = FromLittleEndian(bytes);
        var x = RecoverX(y, sign);
        if (x is null)
            return null;
        return new Point(x.Value, y, 1, Mod(x.Value * y));
    }

    private static Point MakeBase()
    {
        // The base point is the one with y = 4/5 and even x.
        var y = Mod(4 * Inverse(5));
        var x = RecoverX(y, 0)!.Value;
        return new Point(x, y, 1, Mod(x * y));
    }
}
