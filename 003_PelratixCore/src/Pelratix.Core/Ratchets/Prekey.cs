using System.Buffers.Binary;
using System.Security.Cryptography;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ratchets;

/// <summary>
/// One of your open prekeys: a key pair, when it was created, and the opaque fingerprints of
/// the introductions spent against it, which is how replays are seen.
/// </summary>
public sealed record Prekey(uint Id, KeyPair Key, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// A fingerprint keeps the first 16 of SHA-256's 32 bytes.
    /// </summary>
    private const int SpentLength = 16;

    /// <summary>
    /// The fingerprints of the introductions spent against this prekey.
    /// </summary>
    public IReadOnlyList<byte[]> Spent { get; init; } = Array.Empty<byte[]>();

    /// <summary>
    /// Opens a key pair at the given identifier and moment.
    /// </summary>
    public static async Task<Prekey> CreateAsync(uint id, DateTimeOffset now)
        => new Prekey(
            id,
            await KeyPair.CreateAsync(),
            now
        );

    /// <summary>
    /// This prekey as a public, signed bundle, signed by the given identity.
    /// </summary>
    public async Task<SignedPrekey> SignAsAsync(Identity owner)
        => new SignedPrekey(
            Id,
            Key.Point,
            await owner.SignAsync(
                SignedPrekey.Statement(
                    Id,
                    Key.Point
                )
            )
        );

    /// <summary>
    /// Whether the given introduction has been spent against this prekey already.
    /// </summary>
    public bool HasSpent(Introduction introduction)
        => Spent.Any(known => known.AsSpan().SequenceEqual(SpentOf(introduction)));

    /// <summary>
    /// This prekey with the given introduction recorded as spent.
    /// </summary>
    public Prekey Spend(Introduction introduction)
    {
        // Spending an introduction that is already recorded returns this same prekey, so Spent
        // never holds a fingerprint twice.
        if (HasSpent(introduction))
            return this;

        // This builds a new list with one entry added and leaves the existing record and its Spent
        // list as they were.
        return this with {
            Spent = [
                .. Spent,
                SpentOf(introduction)
            ]
        };
    }

    /// <summary>
    /// The fingerprint an introduction is recorded under: the truncated hash of its ephemeral point,
    /// which all legitimate retransmissions share and ordinary traffic cannot collide on.
    /// </summary>
    private static byte[] SpentOf(Introduction introduction)
        => SHA256.HashData(introduction.Ephemeral)[..SpentLength];
}

/// <summary>
/// The public half of a prekey's bundle, tying its point to whoever holds it.
/// </summary>
public sealed record SignedPrekey(uint Id, byte[] Point, byte[] Signature)
{
    /// <summary>
    /// The bytes a prekey's bundle is signed over, anchored to its identifier so that a signature
    /// cannot vouch for the point under another number.
    /// </summary>
    internal static byte[] Statement(uint id, byte[] point)
    {
        var buffer = new byte[4];

        // The id is always written as four big-endian bytes, so id 1 becomes 00 00 00 01 whatever
        // the platform's byte order.
        BinaryPrimitives.WriteUInt32BigEndian(buffer, id);

        // Domain and id have fixed lengths, so the point always starts at the same offset. No
        // other id and point pair yields these bytes.
        return [.. Domain, .. buffer, .. point];
    }

    /// <summary>
    /// Whether the point sits on the curve and the signature was made with the private half of the
    /// identity behind the given public keys.
    /// </summary>
    public async Task<bool> IsSignedByAsync(PublicKeys owner)
        => Points.IsValid(Point) &&
           await owner.VerifiesAsync(
               Statement(
                   Id,
                   Point
               ),
               Signature
           );

    /// <summary>
    /// Every statement starts with this tag, so a prekey signature only matches data that carries
    /// the same prefix.
    /// </summary>
    private static readonly byte[] Domain = "pelratix/prekey/v1"u8.ToArray();
}
