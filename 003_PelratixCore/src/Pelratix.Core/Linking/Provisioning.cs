using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Linking;

/// <summary>
/// The offer the computer keeps between rendering a link and its scan: the invitation,
/// and the nonce whose commitment the code broadcast.
/// </summary>
public sealed record LinkOffer(LinkInvitation Invitation, byte[] Nonce)
{
    /// <summary>Draws a nonce and the invitation committing to it.</summary>
    public static LinkOffer Create(string relay, PublicKeys keys, string name)
    {
        // The invitation carries only the commitment. The nonce stays in the offer until the
        // phone's nonce comes back.
        var nonce = LinkInvitation.DrawNonce();
        var invitation = new LinkInvitation(
            relay,
            keys,
            name,
            RandomNumberGenerator.GetBytes(32),
            LinkInvitation.CommitmentTo(nonce));
        return new LinkOffer(invitation, nonce);
    }

    /// <summary>Completes the handshake with the nonce the phone sent back.</summary>
    public LinkHandshake Complete(byte[] phoneNonce) => Invitation.Complete(Nonce, phoneNonce);
}

/// <summary>
/// The shared document behind a link: the computer's invitation and the nonces
/// of both devices.
/// </summary>
public sealed record LinkHandshake(LinkInvitation Invitation, byte[] ComputerNonce, byte[] PhoneNonce)
{
    /// <summary>
    /// Changing either domain string changes every transcript or code, so both devices must use the
    /// same ones.
    /// </summary>
    private static readonly byte[] TranscriptDomain = "pelratix/link/transcript/v2"u8.ToArray();
    private static readonly byte[] CodeDomain = "pelratix/link/code/v2"u8.ToArray();

    /// <summary>The transcript, rendered as the Short Authentication String both devices show.</summary>
    public string Code
    {
        get
        {
            var domain = CodeDomain;
            var digest = SHA256.HashData(domain.Concat(Transcript).ToArray());
            // The first four digest bytes, read big-endian, are reduced to six digits:
            // 4,000,000,042 gives 42, shown as "00 00 42".
            var number = BinaryPrimitives.ReadUInt32BigEndian(digest) % 1_000_000;
            var digits = number.ToString("D6", CultureInfo.InvariantCulture);
            return $"{digits[..2]} {digits[2..4]} {digits[4..]}";
        }
    }

    /// <summary>The hash of the invitation's fields and both nonces.</summary>
    internal byte[] Transcript
    {
        get
        {
            // The fields go in this fixed order with no lengths between them. Both devices must
            // build it the same way, or their codes and keys differ.
            var bytes = new List<byte>();
            bytes.AddRange(TranscriptDomain);
            bytes.AddRange(Invitation.Keys.Signing);
            bytes.AddRange(Invitation.Keys.Agreement);
            bytes.AddRange(Invitation.Secret);
            bytes.AddRange(Invitation.Commitment);
            bytes.AddRange(ComputerNonce);
            bytes.AddRange(PhoneNonce);
            return SHA256.HashData(bytes.ToArray());
        }
    }
}

/// <summary>
/// What the computer sends over the sealed channel: the owner's address and identity
/// keys, the device and the owner's device list, and the conversations to restore.
/// </summary>
public sealed record Provisioning(
    string Address,
    string Signing,
    string Agreement,
    string Device,
    string Devices,
    IReadOnlyList<ProvisionedContact> Contacts,
    IReadOnlyList<ProvisionedGroup> Groups)
{
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;

    private static readonly byte[] SealInfo = "pelratix/link/seal/v2"u8.ToArray();

    /// <summary>Composes the package for what the owner holds — their data alone.</summary>
    public static Provisioning Of(
        Address address,
        PublicKeys identity,
        DeviceId device,
        DeviceList devices,
        IEnumerable<Contact> contacts,
        IEnumerable<Group> groups)
    {
        return new Provisioning(
            address.Symbols,
            Convert.ToBase64String(identity.Signing),
            Convert.ToBase64String(identity.Agreement),
            device.ToString(),
            Convert.ToBase64String(devices.Encode()),
            [.. contacts.Select(ProvisionedContact.Of)],
            [.. groups.Select(ProvisionedGroup.Of)]);
    }

    /// <summary>
    /// Seals the package for transfer over the relay. The key is an ephemeral
    /// agreement with the invitation's key, bound to the invitation's secret and
    /// the transcript.
    /// </summary>
    public async Task<byte[]> SealAsync(LinkHandshake handshake)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(this, ProvisioningJson.Default.Provisioning);
        var ephemeral = await KeyPair.CreateAsync();
        var point = handshake.Invitation.Keys.AgreementPoint();

        var agreed = await ephemeral.AgreeWithAsync(point);

        var key = KeyOf(agreed, handshake);

        try
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceLength);
            var body = await Crypto.Current.SealAsync(key, nonce, plaintext, ephemeral.Point);

            // OpenAsync reads this back as 65 bytes of point, 12 of nonce, then the body with its
            // 16-byte tag, so both sides must keep this layout.
            return ephemeral.Point.Concat(nonce).Concat(body).ToArray();
        }
        finally
        {
            // Wiped whether sealing succeeds or throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(ephemeral.Private);
        }
    }

    /// <summary>Opens a sealed package with its own key, or nothing.</summary>
    public static async Task<Provisioning?> OpenAsync(byte[] sealedMessage, LinkHandshake handshake, Identity own)
    {
        // The smallest package is 93 bytes: point, nonce and tag with an empty body. Anything
        // shorter gives null rather than an exception.
        if (sealedMessage.Length < 65 + 12 + 16)
        {
            return null;
        }

        var point = sealedMessage[..65];

        // Bytes that are not a curve point are turned away before any agreement is made.
        if (!P256.IsPoint(point))
        {
            return null;
        }

        var agreed = await own.AgreeWithAsync(point);
        var key = KeyOf(agreed, handshake);
        var nonce = sealedMessage[65..77];
        byte[]? plaintext;

        try
        {
            plaintext = await Crypto.Current.OpenAsync(key, nonce, sealedMessage[77..], point);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        if (plaintext is null)
        {
            return null;
        }

        try
        {
            // A body that is the JSON literal null also comes back as null.
            return JsonSerializer.Deserialize(plaintext, ProvisioningJson.Default.Provisioning);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The package's own claims, checked as a set: the identity keys match the address,
    /// and the device list is the owner's, current, signed by the owner, and gives the
    /// named device this device's own keys.
    /// </summary>
    public async Task<(Address Address, PublicKeys Identity, DeviceId Device, DeviceList Devices)?> VerifyAsync(
        PublicKeys own,
        DateTimeOffset now)
    {
        if (!Identities.Address.TryParse(Address, out var address))
        {
            return null;
        }

        var signing = Encoded.FromBase64(Signing);
        var agreement = Encoded.FromBase64(Agreement);

        // The keys must match the address before the device is parsed. Any failure gives null.
        if (signing is null ||
            agreement is null ||
            !PublicKeys.TryRead(signing, agreement, out var identity) ||
            !identity.Matches(address) ||
            !DeviceId.TryParse(Device, out var device))
        {
            return null;
        }

        var devices = DeviceList.FromBase64(Devices);

        // The signature is checked last, so it is awaited only after the cheaper checks pass. The
        // named device must carry exactly this device's keys.
        if (devices is null ||
            devices.Owner != address ||
            !devices.IsCurrentAt(now) ||
            devices.KeysOf(device, identity) != own ||
            !await devices.IsSignedByAsync(identity))
        {
            return null;
        }

        return (address, identity, device, devices);
    }

    private static byte[] KeyOf(byte[] agreed, LinkHandshake handshake)
    {
        // The agreed secret and the invitation's secret together are the key material, with the
        // transcript as salt, so the key differs whenever any handshake field does. Both inputs
        // are wiped even when the derivation throws, so the caller's agreed array is spent after
        // this call.
        var bytes = agreed.Concat(handshake.Invitation.Secret).ToArray();
        byte[] key;

        try
        {
            key = HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                bytes,
                KeyLength,
                handshake.Transcript,
                SealInfo);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(agreed);
            CryptographicOperations.ZeroMemory(bytes);
        }

        return key;
    }
}
