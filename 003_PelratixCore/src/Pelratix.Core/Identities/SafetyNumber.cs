using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Globalization;

namespace Pelratix.Core.Identities;

/// <summary>The 60 digits two people read to each other to confirm each other's keys. A pure
/// function of the two fingerprints, paired in a fixed order.</summary>
public sealed record SafetyNumber(IReadOnlyList<string> Groups)
{
    private const int Iterations = 5200;
    private const int GroupsPerSide = 6;
    private const int DigitsPerGroup = 5;

    public static SafetyNumber Between(PublicKeys first, PublicKeys second)
    {
        var (low, high) = string.CompareOrdinal(first.Address.Symbols, second.Address.Symbols) <= 0
            ? (first, second)
            : (second, first);

        IReadOnlyList<string> groups = [.. Side(low), .. Side(high)];
        return new SafetyNumber(groups);
    }

    public override string ToString() => string.Join(' ', Groups);

    private static IEnumerable<string> Side(PublicKeys keys)
    {
        var fingerprint = keys.Fingerprint();

        // A two-byte version, then the fingerprint.
        byte[] hash = [0, 1, .. fingerprint];
        for (var iteration = 0; iteration < Iterations; iteration++)
        {
            hash = SHA512.HashData([.. hash, .. fingerprint]);
        }

        for (var group = 0; group < GroupsPerSide; group++)
        {
            Span<byte> prefix = stackalloc byte[8];
            hash.AsSpan(group * DigitsPerGroup, DigitsPerGroup).CopyTo(prefix[3..]);
            var value = BinaryPrimitives.ReadUInt64BigEndian(prefix) % 100000;
            yield return value.ToString("D5", CultureInfo.InvariantCulture);
        }
    }
}
