/*
 * Verifies Ed25519 signatures using BigInteger arithmetic modulo the prime P. Decode turns a
 * 32-byte encoding into an extended point through RecoverX. Add and Mul do the group arithmetic,
 * and Verify checks that s·B equals R + h·A, comparing the two sides with Same. RawKeyFromPem
 * supplies the raw key from a PEM file. Static fields initialise in textual order, so B must stay
 * declared after D and SqrtM1, which BasePoint relies on.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ThermReport.Core.Licensing;

// Ed25519 signature verification in extended twisted-Edwards coordinates,
// used to check a licence's signature against the shipped public key.
public static class Ed25519
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252)
        + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod(-121665 * Inv(121666));
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>
    /// C#'s % keeps the dividend's sign, so a negative product such as -121665·x leaves a negative
    /// remainder, and adding P brings it into 0…P-1.
    /// </summary>
    private static BigInteger Mod(BigInteger x)
    {
        var r = x % P;
        return r.Sign >= 0 ? r : r + P;
    }

    /// <summary>
    /// Because P is prime, x^(P-2) is x's inverse (Fermat); Inv(0) returns 0.
    /// </summary>
    private static BigInteger Inv(BigInteger x) => BigInteger.ModPow(Mod(x), P - 2, P);

    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
    private static readonly Point B = BasePoint();

    /// <summary>
    /// Unified extended-coordinate formula, with T = XY/Z kept on every point; Mul also calls it
    /// with p equal to q to double.
    /// </summary>
    private static Point Add(Point p, Point q)
    {
        var A = Mod((p.Y - p.X) * (q.Y - q.X));
        var B2 = Mod((p.Y + p.X) * (q.Y + q.X));
        var C = Mod(2 * D * p.T * q.T);
        var Dd = Mod(2 * p.Z * q.Z);
        var E = B2 - A;
        var F = Dd - C;
        var G = Dd + C;
        var H = B2 + A;
        return new Point(Mod(E * F), Mod(G * H), Mod(F * G), Mod(E * H));
    }

    private static Point Mul(BigInteger s, Point p)
    {
        // Starts from the identity (0,1) and scans s from its lowest bit: s=5 (binary 101) adds p,
        // then 4p, giving 5p.
        var q = new Point(0, 1, 1, 0);
        while (s > 0)
        {
            if (!s.IsEven) q = Add(q, p);
            p = Add(p, p);
            s >>= 1;
        }
        return q;
    }

    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P) return null;
        // Solves the curve equation -x²+y² = 1+d·x²·y² for x² = (y²-1)/(d·y²+1).
        var x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
        if (x2.IsZero)
            return sign == 0 ? BigInteger.Zero : null;
        // Takes a candidate root; if its square is -x2, multiplying by the square root of -1
        // corrects it, and if it still fails, y is not on the curve.
        var x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (Mod(x * x - x2) != 0) x = Mod(x * SqrtM1);
        if (Mod(x * x - x2) != 0) return null;
        if ((x & 1) != sign) x = P - x;
        return x;
    }

    private static Point BasePoint()
    {
        var y = Mod(4 * Inv(5));
        var x = RecoverX(y, 0)!.Value;
        return new Point(x, y, 1, Mod(x * y));
    }

    private static Point? Decode(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32) return null;
        var b = s.ToArray();
        // The top bit of byte 31 holds x's parity; it is cleared so y reads as a little-endian
        // 255-bit number.
        var sign = b[31] >> 7;
        b[31] &= 0x7f;
        var y = new BigInteger(b, isUnsigned: true, isBigEndian: false);
        var x = RecoverX(y, sign);
        return x is null ? null : new Point(x.Value, y, 1, Mod(x.Value * y));
    }

    // (X1/Z1) = (X2/Z2) without the expensive division
    private static bool Same(Point a, Point b)
        => Mod(a.X * b.Z - b.X * a.Z) == 0 && Mod(a.Y * b.Z - b.Y * a.Z) == 0;

    /// <summary>Ed25519 verification of a raw 32-byte public key against
    /// the licence's 64-byte signature over its payload bytes.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] sig)
    {
        if (publicKey.Length != 32 || sig.Length != 64) return false;
        var A = Decode(publicKey);
        var R = Decode(sig.AsSpan(0, 32));
        if (A is null || R is null) return false;
        var s = new BigInteger(sig.AsSpan(32, 32), isUnsigned: true, isBigEndian: false);
        // Rejects a non-canonical s, one that is not below the group order L.
        if (s >= L) return false;
        // h = SHA-512(R || A || message) mod l
        var h = new BigInteger(
            SHA512.HashData(sig.AsSpan(0, 32).ToArray()
                .Concat(publicKey).Concat(message).ToArray()),
            isUnsigned: true, isBigEndian: false) % L;
        return Same(Mul(s, B), Add(R.Value, Mul(h, A.Value)));
    }

    /// <summary>The 32-byte raw public key inside an ASN.1
    /// SubjectPublicKeyInfo PEM (PUBLIC KEY): base64 → DER → last
    /// 32 bytes (the fixed 12-byte ed25519 header precedes them).</summary>
    public static byte[] RawKeyFromPem(string pem)
    {
        // Drops the armour lines and blank lines, and Trim removes any \r, leaving a continuous
        // base64 body.
        var b64 = string.Concat(pem.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var der = Convert.FromBase64String(b64);
        return der[^32..];
    }
}
