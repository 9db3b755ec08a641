using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Pelratix.Core.Envelopes;

/// <summary>
/// One sealed message in its transport representation.
/// </summary>
/// <remarks>
/// The structure is deliberately declared in clear, in the Signal manner: a recipient has to know
/// what it is holding — who the sender is claimed to be, its position in that sender's chain, and
/// the ratchet position it was encrypted under — before it can decide anything.
///
/// Two things follow from that. First, every field here except the ciphertext is readable by
/// whoever carries the envelope: the engine hides <i>content</i>, not the graph. Second,
/// authenticity is two distinct questions — the key that signed the envelope is not the address
/// it claims — so both are checked and either can refuse it.
/// </remarks>
public sealed partial record Envelope
{
    /// <summary>
    /// Format version carried at the head of the authenticated block and compared on every read.
    /// </summary>
    /// <remarks>
    /// A change here is a protocol version, never an internal refactor.
    /// </remarks>
    public const byte Version = 4;

    /// <summary>First two bytes of the wire encoding, checked before anything is parsed.</summary>
    private static readonly byte[] Marker = "AN"u8.ToArray();

    /// <summary>
    /// The complete plaintext the engine accepts on one seal: 24 MiB (25,165,824 bytes).
    /// </summary>
    public const int MaxPlaintextLength = 24 * 1024 * 1024;

    /// <summary>
    /// Domain separation for the cipher key: the ratchet's message key goes through HKDF with
    /// this info before it is used for sealing or opening.
    /// </summary>
    private static readonly byte[] KeyContext = "pelratix/envelope/v4"u8.ToArray();

    /// <summary>
    /// Field lengths of the wire format. The routing, introduction and ratchet lengths are derived
    /// from the others.
    /// </summary>
    private const int PointLength = 65, NonceLength = 12, TagLength = 16, SignatureLength = KeyLength * 2, KeyLength = 32;

    /// <summary>
    /// The fixed recipient offset 23 elsewhere assumes an Address.Length of 20. At that length
    /// routing is 2 + 1 + 40 + 8 + 8 + 32 = 91 bytes. The introduction is 69 bytes and the ratchet
    /// 82.
    /// </summary>
    private const int RoutingLength = 2 + 1 + 2 * Address.Length + 2 * 4 + 8 + KeyLength, IntroductionLength = PointLength + 4, RatchetLength = 8 + 1 + PointLength + 2 * 4;

    /// <summary>The sealing identity's account-level address.</summary>
    public required Address Sender { get; init; }

    /// <summary>The intended account-level recipient address.</summary>
    public required Address Recipient { get; init; }

    /// <summary>The sending device.</summary>
    public DeviceId SenderDevice { get; init; }

    /// <summary>The intended device.</summary>
    public DeviceId RecipientDevice { get; init; }

    /// <summary>The complete signed sender endpoint claimed by this envelope.</summary>
    public DeviceAddress From => new(Sender, SenderDevice);

    /// <summary>The complete signed recipient endpoint authenticated for opening this envelope.</summary>
    public DeviceAddress To => new(Recipient, RecipientDevice);

    /// <summary>Position of this envelope in the sender's hash chain.</summary>
    public required ulong Sequence { get; init; }

    /// <summary>Hash of the previous envelope in the sender's chain.</summary>
    public required byte[] Previous { get; init; }

    /// <summary>
    /// Ratchet header carried in clear.
    /// </summary>
    public required RatchetHeader Ratchet { get; init; }

    /// <summary>
    /// Twelve fresh random bytes are drawn on every seal.
    /// </summary>
    public required byte[] Nonce { get; init; }

    /// <summary>
    /// The ciphertext includes the 16-byte tag, so it is never shorter than TagLength once read.
    /// </summary>
    public required byte[] Ciphertext { get; init; }

    /// <summary>
    /// Signature over everything above, by the sealing identity.
    /// Note that the claim is "the holder of this key signed this", not "that address said this".
    /// </summary>
    public required byte[] Signature { get; init; }

    /// <summary>
    /// Seals a plaintext for a recipient device.
    ///
    /// Given a <see cref="ChainHead"/> and the <see cref="RatchetStep"/> the caller's ratchet
    /// produced for this message. Head and step are inputs rather than something sealing
    /// reaches for.
    /// </summary>
    public static Task<Envelope> SealAsync(Identity sender, Address recipient, ChainHead head, RatchetStep step, byte[] plaintext)
    {
        // Both ends are taken as their primary devices.
        return SealAsync(sender, DeviceAddress.PrimaryOf(sender.Address), DeviceAddress.PrimaryOf(recipient), head, step, plaintext);
    }

    public static async Task<Envelope> SealAsync(Identity signer, DeviceAddress sender, DeviceAddress recipient, ChainHead head, RatchetStep step, byte[] plaintext)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(plaintext.Length, MaxPlaintextLength);

        // The empty ciphertext and zeroed signature exist only to satisfy the required
        // initialisers. AuthenticatedData excludes both, so they do not affect what is sealed.
        Envelope envelope = new()
        {
            Sender = sender.Address,
            Recipient = recipient.Address,
            SenderDevice = sender.Device,
            RecipientDevice = recipient.Device,
            Sequence = head.Sequence + 1,
            Previous = head.Hash,
            Ratchet = step.Header,
            Nonce = RandomNumberGenerator.GetBytes(NonceLength),
            Ciphertext = Array.Empty<byte>(),
            Signature = new byte[SignatureLength],
        };

        // The derived key is zeroed in finally, even when sealing throws.
        byte[] key = CipherKey(step.Key);
        try
        {
            // The authenticated data is built with the nonce already set. Changing any clear field
            // after this point makes opening fail.
            envelope = envelope with
            {
                Ciphertext = await Crypto.Current
                    .SealAsync(key, envelope.Nonce, plaintext, envelope.AuthenticatedData())
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        // Signing must come after sealing, because Signed includes the ciphertext.
        envelope = envelope with { Signature = await signer.SignAsync(envelope.Signed()) };
        return envelope;
    }

    /// <summary>Reads the transport representation without authenticating it.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out Envelope? envelope, out EnvelopeRefusal refusal)
    {
        envelope = null;
        refusal = EnvelopeRefusal.Malformed;
        // The minimum is 91 + 82 + 12 + 4 + 16 + 64 = 269 bytes with 20-byte addresses. The marker
        // is checked before the version.
        if (bytes.Length < RoutingLength + RatchetLength + NonceLength + 4 + TagLength + SignatureLength
            || !bytes[..2].SequenceEqual(Marker))
            return false;
        if (bytes[2] != Version)
        {
            // Refused distinctly, so that a receiver can say it does not parse this format.
            refusal = EnvelopeRefusal.UnsupportedVersion;
            return false;
        }
        if (!Address.TryParse(Encoding.ASCII.GetString(bytes.Slice(3, Address.Length)), out Address sender) ||
            !Address.TryParse(Encoding.ASCII.GetString(bytes.Slice(23, Address.Length)), out Address recipient))
            return false;

        int position = 3 + 2 * Address.Length;
        DeviceId senderDevice = new(BinaryPrimitives.ReadUInt32BigEndian(bytes[position..]));
        DeviceId recipientDevice = new(BinaryPrimitives.ReadUInt32BigEndian(bytes[(position + 4)..]));
        position += 2 * 4;

        ulong sequence = BinaryPrimitives.ReadUInt64BigEndian(bytes[position..]);
        byte[] previous = bytes.Slice(position + 8, KeyLength).ToArray();
        // The ratchet starts right after routing. Its length depends on the introduction flag, so
        // the later offsets use the returned length.
        if (!TryReadRatchet(bytes[RoutingLength..], out RatchetHeader? header, out int ratchetLength))
            return false;

        // Despite its name, this is the offset of the 4-byte length prefix, not a length.
        int ciphertextLength = RoutingLength + ratchetLength + NonceLength;
        if (bytes.Length < ciphertextLength + 4)
            return false;
        int length = BinaryPrimitives.ReadInt32BigEndian(bytes[ciphertextLength..]);
        // Requiring an exact total leaves no room for trailing bytes. A negative length fails the
        // TagLength test.
        if (length < TagLength || bytes.Length != ciphertextLength + 4 + length + SignatureLength)
            return false;

        // Nothing is authenticated yet. Sender, sequence and previous stay unverified until
        // InspectAsync.
        envelope = new Envelope
        {
            Sender = sender,
            Recipient = recipient,
            SenderDevice = senderDevice,
            RecipientDevice = recipientDevice,
            Sequence = sequence,
            Previous = previous,
            Ratchet = header,
            Nonce = bytes.Slice(RoutingLength + ratchetLength, NonceLength).ToArray(),
            Ciphertext = bytes.Slice(ciphertextLength + 4, length).ToArray(),
            Signature = bytes[^SignatureLength..].ToArray(),
        };
        return true;
    }

    /// <inheritdoc cref="InspectAsync(DeviceAddress, PublicKeys, PublicKeys)"/>
    public Task<EnvelopeRefusal?> InspectAsync(Address recipient, PublicKeys sender)
    {
        // One key set serves as both identity and signer, since the sender signs with its own
        // identity key.
        return InspectAsync(DeviceAddress.PrimaryOf(recipient), sender, sender);
    }

    /// <summary>
    /// Checks an envelope against the receiving endpoint, the identity keys of its claimed sender
    /// and the key that signed it.
    ///
    /// Two checks, not one, because they are not the same check: the routing header names an
    /// address, and accepting it on that alone would be spoofing.
    /// </summary>
    /// <returns>Null when the envelope took; the refusal otherwise.</returns>
    public async Task<EnvelopeRefusal?> InspectAsync(DeviceAddress recipient, PublicKeys identity, PublicKeys signer)
    {
        // The order is routing, then address-to-key binding, then the signature. The first failure
        // is the one returned.
        if (To != recipient)
            return EnvelopeRefusal.NotForMe;
        if (!identity.Matches(Sender))
            return EnvelopeRefusal.WrongSender;
        // Signed is rebuilt from the fields, so verification holds only if re-encoding reproduces
        // the exact signed bytes.
        if (!await signer.VerifiesAsync(Signed(), Signature))
            return EnvelopeRefusal.Forged;
        return null;
    }

    /// <summary>Opens the carried ciphertext with the ratchet the receiver derived for this message.</summary>
    public async Task<Opening> OpenAsync(byte[] messageKey)
    {
        byte[] key = CipherKey(messageKey);
        byte[]? plaintext;
        try
        {
            plaintext = await Crypto.Current.OpenAsync(key, Nonce, Ciphertext, AuthenticatedData());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        // A null from the cipher means authentication failed. It is reported as Undecryptable
        // rather than thrown.
        return plaintext is not null ? Opening.Opened(plaintext) : Opening.Refused(EnvelopeRefusal.Undecryptable);
    }

    public byte[] Encode()
    {
        byte[] signed = Signed();
        // The wire form is the signed bytes followed by the 64-byte signature. TryRead takes the
        // signature from the tail.
        return [.. signed, .. Signature];
    }

    /// <summary>Hash of the envelope as carried.</summary>
    public byte[] Hash() => SHA256.HashData(Signed());

    /// <summary>What ties ratchet, routing and ciphertext together under one authenticator.</summary>
    /// <remarks>
    /// Everything the envelope says in clear except <see cref="Ciphertext"/> itself. The routing
    /// header is covered — it is the one part the recipient acts on before opening anything.
    /// The routing part has a fixed width; addresses shorter than their field are zero-padded.
    /// </remarks>
    private byte[] AuthenticatedData()
    {
        // A new array is zero-filled, which is what pads short addresses.
        byte[] routing = new byte[RoutingLength];
        Span<byte> span = routing;
        Marker.CopyTo(span);
        span[2] = Version;
        Encoding.ASCII.GetBytes(Sender.Symbols.AsSpan(), span[3..]);
        Encoding.ASCII.GetBytes(Recipient.Symbols.AsSpan(), span[23..]);

        int position = 3 + 2 * Address.Length;
        BinaryPrimitives.WriteUInt32BigEndian(span[position..], SenderDevice.Value);
        BinaryPrimitives.WriteUInt32BigEndian(span[(position + 4)..], RecipientDevice.Value);
        position += 2 * 4;
        BinaryPrimitives.WriteUInt64BigEndian(span[position..], Sequence);
        // The field has exactly 32 bytes. A longer Previous throws, and a shorter one is
        // zero-padded and reads back as 32 bytes.
        Previous.CopyTo(span[(position + 8)..]);

        return [.. routing, .. RatchetBytes(), .. Nonce];
    }

    /// <summary>
    /// The byte string that both sealing and verification sign.
    ///
    /// The ciphertext enters as a length prefix followed by the bytes, after the authenticated data.
    /// </summary>
    private byte[] Signed()
    {
        // The length prefix fixes where the authenticated data ends and the ciphertext begins.
        Span<byte> ciphertextLength = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(ciphertextLength, Ciphertext.Length);

        byte[] data = AuthenticatedData();
        return [.. data, .. ciphertextLength, .. Ciphertext];
    }

    /// <remarks>
    /// An introduction, when present, lengthens the header by a whole point and its id, so the
    /// header length is read from the bytes rather than assumed.
    /// </remarks>
    private static bool TryReadRatchet(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out RatchetHeader? header, out int length)
    {
        header = null;
        length = RatchetLength;
        // These are the 8 session bytes RatchetBytes writes first.
        byte[] previousLength = bytes[..8].ToArray();
        byte introduced = bytes[8];
        // The flag must be 0 or 1. Any other value is malformed.
        if (introduced > 1)
            return false;

        int position = 9;
        Introduction? introduction = null;
        if (introduced == 1)
        {
            length += IntroductionLength;
            // TryRead's minimum length already covers the base header, so only the introduction
            // needs its own check.
            if (bytes.Length < length)
                return false;
            introduction = new Introduction(bytes.Slice(position, PointLength).ToArray(),
                BinaryPrimitives.ReadUInt32BigEndian(bytes[(position + PointLength)..]));
            position += IntroductionLength;
        }

        header = new RatchetHeader(previousLength, introduction,
            bytes.Slice(position, PointLength).ToArray(),
            BinaryPrimitives.ReadUInt32BigEndian(bytes[(position + PointLength)..]),
            BinaryPrimitives.ReadUInt32BigEndian(bytes[(position + PointLength + 4)..]));
        return true;
    }

    /// <summary>
    /// HKDF-SHA256 with no salt gives a 32-byte key. The same call is used for sealing and opening.
    /// </summary>
    private static byte[] CipherKey(byte[] messageKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, messageKey, KeyLength, null, KeyContext);
}
