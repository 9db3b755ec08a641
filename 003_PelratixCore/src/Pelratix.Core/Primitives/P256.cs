/*
 * Validates uncompressed P-256 points, checks and produces low-S ECDSA signatures, and converts
 * keys to and from DER public and private key info. A key with a Handle is stored as a marker, its
 * point and the UTF-8 handle, while other keys use a DER structure holding the scalar and the
 * point. When that structure is parsed, scalar × generator is recomputed with the private Jacobian
 * arithmetic, and the key is rejected unless the product equals the stored point.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Primitives;

internal static class P256
{
    public const int PointLength = 65;
    public const int ScalarLength = 32;
    public const int SignatureLength = 64;

    private static readonly BigInteger Prime = Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
    private static readonly BigInteger B = Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
    private static readonly BigInteger Order = Parse("0ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
    /// <summary>
    /// Order is odd, so Order = 2·HalfOrder + 1, and any s above HalfOrder maps to Order − s, which
    /// is at most HalfOrder.
    /// </summary>
    private static readonly BigInteger HalfOrder = Order / 2;
    private static readonly Jacobian Generator = new(
        Parse("06b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296"),
        Parse("04fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5"),
        BigInteger.One);
    /// <summary>
    /// Z = 0 marks the point at infinity; Add, Double and Affine each test for it.
    /// </summary>
    private static readonly Jacobian Infinity = new(BigInteger.One, BigInteger.One, BigInteger.Zero);

    /// <summary>
    /// Fixed header that PublicKeyInfo prepends to the 65-byte point and that PointOfPublicKeyInfo
    /// requires exactly.
    /// </summary>
    private static readonly byte[] SpkiPrefix = Convert.FromHexString("3059301306072a8648ce3d020106082a8648ce3d030107034200");
    /// <summary>
    /// Opens the kept-key form that is written for keys with a Handle.
    /// </summary>
    private static readonly byte[] KeptMarker = "\0anonym/kept/v1\0"u8.ToArray();
    private const string EcPublicKey = "1.2.840.10045.2.1";
    private const string Prime256v1 = "1.2.840.10045.3.1.7";

    public static byte[] PointOf(ECPoint point)
    {
        const byte Uncompressed = 0x04;
        return [Uncompressed, .. point.X!, .. point.Y!];
    }

    /// <summary>
    /// Splits a 65-byte point into 32-byte X and Y without validating it; IsPoint is the check.
    /// </summary>
    public static ECPoint Coordinates(byte[] point) => new()
    {
        X = point[1..33],
        Y = point[33..],
    };

    /// <summary>
    /// Accepts only the 0x04 form with both coordinates below the prime that satisfy y² = x³ − 3x +
    /// b mod p.
    /// </summary>
    public static bool IsPoint(ReadOnlySpan<byte> point)
    {
        if (point.Length != PointLength || point[0] != 0x04) return false;
        var x = new BigInteger(point.Slice(1, ScalarLength), isUnsigned: true, isBigEndian: true);
        var y = new BigInteger(point.Slice(1 + ScalarLength), isUnsigned: true, isBigEndian: true);
        if (x >= Prime || y >= Prime) return false;
        var left = y * y % Prime;
        // Subtracting 3x can make the sum negative, so Prime is added and the result is reduced
        // again.
        var right = ((x * x % Prime * x - 3 * x + B) % Prime + Prime) % Prime;
        return left == right;
    }

    /// <summary>
    /// Requires r in 1..Order−1 and s in 1..HalfOrder, so only the low-S form of a signature
    /// passes.
    /// </summary>
    public static bool IsLowS(ReadOnlySpan<byte> signature)
    {
        if (signature.Length != SignatureLength) return false;
        var r = Unsigned(signature[..ScalarLength]);
        var s = Unsigned(signature[ScalarLength..]);
        return r > 0 && r < Order && s > 0 && s <= HalfOrder;
    }

    /// <summary>
    /// Both (r, s) and (r, Order − s) verify, so this keeps the one with s ≤ HalfOrder. For
    /// example, s = HalfOrder + 1 becomes Order − HalfOrder − 1 = HalfOrder. The input must be 64
    /// bytes.
    /// </summary>
    public static byte[] LowS(byte[] signature)
    {
        var s = Unsigned(signature.AsSpan(ScalarLength));
        return s > HalfOrder ? [.. signature[..ScalarLength], .. Field(Order - s)] : signature;
    }

    public static byte[] PublicKeyInfo(byte[] point) => [.. SpkiPrefix, .. point];

    public static byte[]? PointOfPublicKeyInfo(ReadOnlySpan<byte> publicKeyInfo)
    {
        // Only the exact prefix followed by an on-curve 65-byte point is accepted; anything else
        // returns null.
        if (publicKeyInfo.Length != SpkiPrefix.Length + PointLength
            || !publicKeyInfo.StartsWith(SpkiPrefix)
            || !IsPoint(publicKeyInfo[SpkiPrefix.Length..])) return null;
        return publicKeyInfo[SpkiPrefix.Length..].ToArray();
    }

    public static byte[] PrivateKeyInfo(KeyPair key)
    {
        // Kept keys carry no scalar, only the marker, the point and the handle.
        if (key.Handle is { } handle)
            return [.. KeptMarker, .. key.Point, .. System.Text.Encoding.UTF8.GetBytes(handle)];
        // DER layout: version 0, the EC and curve identifiers, then an octet string that wraps
        // version 1, the scalar, and the point under context tag [1].
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(0);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(EcPublicKey);
                writer.WriteObjectIdentifier(Prime256v1);
            }
            var inner = new AsnWriter(AsnEncodingRules.DER);
            using (inner.PushSequence())
            {
                inner.WriteInteger(1);
                inner.WriteOctetString(key.Private);
                using (inner.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
                    inner.WriteBitString(key.Point);
            }
            writer.WriteOctetString(inner.Encode());
        }
        return writer.Encode();
    }

    public static KeyPair? KeyOfPrivateKeyInfo(byte[] privateKeyInfo)
    {
        if (privateKeyInfo.AsSpan().StartsWith(KeptMarker))
        {
            // The blob must be longer than marker plus point, so an empty handle is rejected; the
            // returned key has an empty scalar.
            if (privateKeyInfo.Length <= KeptMarker.Length + PointLength
                || !IsPoint(privateKeyInfo.AsSpan(KeptMarker.Length, PointLength))) return null;
            return new KeyPair([], privateKeyInfo[KeptMarker.Length..(KeptMarker.Length + PointLength)])
            { Handle = System.Text.Encoding.UTF8.GetString(privateKeyInfo.AsSpan(KeptMarker.Length + PointLength)) };
        }
        try
        {
            // BER rules also read DER input; the loop below skips any optional inner fields other
            // than [1].
            var reader = new AsnReader(privateKeyInfo, AsnEncodingRules.BER);
            var sequence = reader.ReadSequence();
            sequence.ReadInteger();
            var identifier = sequence.ReadSequence();
            if (identifier.ReadObjectIdentifier() != EcPublicKey
                || identifier.ReadObjectIdentifier() != Prime256v1) return null;
            var inner = new AsnReader(sequence.ReadOctetString(), AsnEncodingRules.BER).ReadSequence();
            inner.ReadInteger();
            var scalar = inner.ReadOctetString();
            byte[]? point = null;
            while (inner.HasData)
            {
                var tag = inner.PeekTag();
                if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
                {
                    var context = inner.ReadSequence(tag);
                    point = context.ReadBitString(out _);
                }
                else inner.ReadEncodedValue();
            }
            // Requires a 32-byte scalar and an on-curve point that equals scalar × generator.
            return scalar.Length == ScalarLength && point is not null && IsPoint(point) && IsKeyOf(scalar, point)
                ? new KeyPair(scalar, point)
                : null;
        }
        catch (AsnContentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Montgomery ladder over all 256 bits. factor always stays equal to result + Generator, and
    /// each step doubles one of them and adds the two, so result ends as scalar × Generator.
    /// Scalars outside 1..Order−1 are rejected before the loop.
    /// </summary>
    private static bool IsKeyOf(byte[] scalar, byte[] point)
    {
        var number = Unsigned(scalar);
        if (number <= 0 || number >= Order) return false;
        var result = Infinity;
        var factor = Generator;
        for (var bit = 255; bit >= 0; bit--)
        {
            if ((number >> bit & 1) == 0)
            {
                var doubled = Double(result);
                factor = Add(result, factor);
                result = doubled;
            }
            else
            {
                var added = Add(result, factor);
                factor = Double(factor);
                result = added;
            }
        }
        return Affine(result).AsSpan().SequenceEqual(point);
    }

    /// <summary>
    /// Doubling for a = −3, where 3(X − Z²)(X + Z²) is the slope term. The variable y holds the new
    /// Z, which is 2YZ computed as (Y+Z)² − Y² − Z², and z4 holds the new Y, which is why the
    /// constructor arguments appear in that order.
    /// </summary>
    private static Jacobian Double(Jacobian point)
    {
        if (point.Z.IsZero || point.Y.IsZero) return Infinity;
        var z2 = Modulo(point.Z * point.Z);
        var y2 = Modulo(point.Y * point.Y);
        var xy = Modulo(point.X * y2);
        var m = Modulo(3 * (point.X - z2) * (point.X + z2));
        var x = Modulo(m * m - 8 * xy);
        var y = Modulo((point.Y + point.Z) * (point.Y + point.Z) - y2 - z2);
        var z4 = Modulo(m * (4 * xy - x) - 8 * y2 * y2);
        return new Jacobian(x, z4, y);
    }

    /// <summary>
    /// Brings both points to a common denominator before comparing. Equal X means either the same
    /// point, which is doubled, or its negation, which gives infinity. The new Z is 2·Z1·Z2·(xb −
    /// xa).
    /// </summary>
    private static Jacobian Add(Jacobian first, Jacobian second)
    {
        if (first.Z.IsZero) return second;
        if (second.Z.IsZero) return first;
        var z12 = Modulo(first.Z * first.Z);
        var z22 = Modulo(second.Z * second.Z);
        var xa = Modulo(first.X * z22);
        var xb = Modulo(second.X * z12);
        var ya = Modulo(first.Y * second.Z * z22);
        var yb = Modulo(second.Y * first.Z * z12);
        if (xa == xb) return ya == yb ? Double(first) : Infinity;
        var w = Modulo(xb - xa);
        var h2 = Modulo(4 * w * w);
        var h3 = Modulo(w * h2);
        var r = Modulo(2 * (yb - ya));
        var u1h2 = Modulo(xa * h2);
        var x = Modulo(r * r - h3 - 2 * u1h2);
        var m = Modulo(r * (u1h2 - x) - 2 * ya * h3);
        var z = Modulo(((first.Z + second.Z) * (first.Z + second.Z) - z12 - z22) * w);
        return new Jacobian(x, m, z);
    }

    /// <summary>
    /// Inverts Z as z^(p−2) mod p. Infinity returns an empty array, which never matches a stored
    /// point.
    /// </summary>
    private static byte[] Affine(Jacobian point)
    {
        var z = point.Z;
        if (z.IsZero) return [];
        var inverse = BigInteger.ModPow(point.Z, Prime - 2, Prime);
        var z2 = Modulo(inverse * inverse);
        return [0x04, .. Field(Modulo(point.X * z2)), .. Field(Modulo(point.Y * z2 * inverse))];
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so this maps every result into 0..Prime−1.
    /// </summary>
    private static BigInteger Modulo(BigInteger value) => (value % Prime + Prime) % Prime;

    private static BigInteger Unsigned(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Left-pads the value to 32 bytes; values must be below 2^256.
    /// </summary>
    private static byte[] Field(BigInteger value)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        return [.. new byte[ScalarLength - bytes.Length], .. bytes];
    }

    /// <summary>
    /// The leading 0 in each hex constant stops HexNumber parsing from reading a set high bit as a
    /// negative sign.
    /// </summary>
    private static BigInteger Parse(string hex) => BigInteger.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// (X, Y, Z) stands for the affine point (X/Z², Y/Z³).
    /// </summary>
    private readonly record struct Jacobian(BigInteger X, BigInteger Y, BigInteger Z);
}
