namespace Pelratix.Core.Envelopes;

using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;

/// <summary>
/// The hidden recipient's instruction to the relay, sealed so that only the recipient
/// can read it. Version 1 sealed form: 1 version + 12 nonce + 25 plaintext + 16 tag = 54 bytes.
///
/// Relays store an opaque blob and see only (position, sender, length); they can neither
/// group envelopes across the many write keys of a logical conversation on a stream, nor
/// recognise them as decoys. The hint restores the group and the signal on the recipient's
/// side.
///
/// The plaintext is fixed at 25 bytes whatever the hint says,
/// so the padded size of an envelope does not depend on whether the hint is there.
///
/// The key is derived from static X25519, so it is symmetric between sender and recipient:
/// the sender in SendAsync, the recipient at the moment of the listen decision (ListenPredicate).
///
/// The hint never decides whether a clock advances - that remains the signature alone;
/// it decides only whether a still-unknown envelope overrides one already noted, and
/// whether the stream is heard at all. Anything around it refines a false note, never
/// a true one: the notes requester adopts nothing without verifying the signature
/// against the manifest, and the key reply is bound to the exact clock the requester
/// asked for.
/// </summary>
public sealed record Hint(HintKind Kind, DateTimeOffset WrittenAt, Guid? Group = null)
{
    public const byte Version = 1;
    /// <summary>
    /// 1 version + 12 nonce + 25 plaintext + 16 tag = 54 bytes.
    /// </summary>
    public const int SealedLength = 54;

    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    private const int GroupLength = 16;
    private const int PlainLength = 1 + 8 + GroupLength; // 25

    // Binds the hint to the context ("pelratix/hint/v1") so that the key cannot be
    // confused with a ratchet key or a storage key.
    private static readonly byte[] Context = Encoding.ASCII.GetBytes("pelratix/hint/v1");

    public static async Task<byte[]> KeyAsync(Identity own, PublicKeys theirs)
    {
        // Static agreement yields the same point from either side. The point is zeroed once the
        // key is derived.
        var point = await own.AgreeWithAsync(theirs.AgreementPoint());
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, point, KeyLength, info: Context);
        CryptographicOperations.ZeroMemory(point);
        return key;
    }

    public async Task<byte[]> SealAsync(byte[] key, DeviceAddress from, DeviceAddress to)
    {
        var plain = new byte[PlainLength];
        plain[0] = (byte)Kind;
        BinaryPrimitives.WriteInt64BigEndian(plain.AsSpan(1), WrittenAt.ToUnixTimeMilliseconds());
        // All-zeros guid stands for "no group": it differs from null on the wire only, and
        // no real group id can be all zeros, so the round trip stays faithful.
        var group = Group.GetValueOrDefault();
        group.TryWriteBytes(plain.AsSpan(9), bigEndian: true, out _);

        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        // The from and to endpoints are bound as associated data, so opening with them swapped or
        // altered fails.
        var body = await Crypto.Current.SealAsync(key, nonce, plain, Bound(from, to));
        return [Version, .. nonce, .. body];
    }

    public static async Task<Hint?> OpenAsync(byte[] key, DeviceAddress from, DeviceAddress to, byte[] sealedHint)
    {
        // Length and version are checked before any decryption is attempted.
        if (sealedHint.Length != SealedLength || sealedHint[0] != Version)
        {
            return null;
        }

        // Bytes 1 to 12 are the nonce. Bytes 13 to 53 are the ciphertext and tag.
        var nonce = sealedHint[1..13];
        var body = sealedHint[13..];
        var plain = await Crypto.Current.OpenAsync(key, nonce, body, Bound(from, to));
        if (plain is null || plain.Length != PlainLength)
        {
            return null;
        }

        // The kind byte is taken as is; any value from 0 to 255 passes.
        var kind = (HintKind)plain[0];
        long millis = BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1));
        // FromUnixTimeMilliseconds throws outside this range, so such a value is refused rather
        // than thrown.
        if (millis < DateTimeOffset.MinValue.ToUnixTimeMilliseconds() ||
            millis > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        var id = new Guid(plain.AsSpan(9), bigEndian: true);
        return new Hint(kind, DateTimeOffset.FromUnixTimeMilliseconds(millis), id == Guid.Empty ? null : id);
    }

    private static byte[] Bound(DeviceAddress from, DeviceAddress to)
    {
        var f = Encoding.ASCII.GetBytes(from.Routing);
        var t = Encoding.ASCII.GetBytes(to.Routing);

        var aad = new List<byte>();
        aad.AddRange(Context);
        // Each length is one byte, so a routing string longer than 255 bytes wraps its prefix. The
        // prefixes keep the from/to split unambiguous.
        aad.Add((byte)f.Length);
        aad.AddRange(f);
        aad.Add((byte)t.Length);
        aad.AddRange(t);
        return [.. aad];
    }
}
