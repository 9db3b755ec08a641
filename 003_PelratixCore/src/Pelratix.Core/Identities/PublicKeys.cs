using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Pelratix.Core.Primitives;

namespace Pelratix.Core.Identities;

/// <summary>A contact's or a second device's public keys, which can be checked against an Address.</summary>
public sealed record PublicKeys(byte[] Signing, byte[] Agreement)
{
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("pelratix/address/v1");

    public Address Address => Address.Of(this);

    /// <summary>Builds from two SubjectPublicKeyInfo blobs, refusing any that are not a P-256 point.</summary>
    public static bool TryRead(byte[] signing, byte[] agreement, out PublicKeys keys)
    {
        keys = new PublicKeys(signing, agreement);
        return P256.PointOfPublicKeyInfo(signing) is not null && P256.PointOfPublicKeyInfo(agreement) is not null;
    }

    public bool Matches(Address address) => Address == address;

    /// <summary>A signing key that is not a P-256 point verifies nothing. The adapter gets the
    /// signing point rather than the SubjectPublicKeyInfo.</summary>
    public Task<bool> VerifiesAsync(byte[] data, byte[] signature)
    {
        var point = P256.PointOfPublicKeyInfo(Signing);
        return point is null ? Task.FromResult(false) : Crypto.Current.VerifyAsync(point, data, signature);
    }

    public bool Equals(PublicKeys? other) =>
        other is not null &&
        Signing.AsSpan().SequenceEqual(other.Signing) &&
        Agreement.AsSpan().SequenceEqual(other.Agreement);

    public override int GetHashCode() => Address.GetHashCode();

    internal byte[] AgreementPoint() =>
        P256.PointOfPublicKeyInfo(Agreement)
        ?? throw new CryptographicException("The agreement key is not a P-256 point.");

    /// <summary>What an Address commits to: the domain, then both keys with a length prefix each, hashed.</summary>
    internal byte[] Fingerprint()
    {
        var buffer = new byte[Domain.Length + 4 + Signing.Length + Agreement.Length];
        var span = buffer.AsSpan();
        Domain.CopyTo(span);
        span = span[Domain.Length..];
        span = WriteBlock(span, Signing);
        WriteBlock(span, Agreement);
        return SHA256.HashData(buffer);
    }

    private static Span<byte> WriteBlock(Span<byte> span, byte[] block)
    {
        BinaryPrimitives.WriteUInt16BigEndian(span, (ushort)block.Length);
        block.CopyTo(span[2..]);
        return span[(2 + block.Length)..];
    }
}
