using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Linking;

/// <summary>
/// What a Computer needs to reach the Phone that does not have it, and to prove it is the
/// Computer that asked: the Relay they meet on, the Phone's own keys, a greeting, and the
/// commitment.
///
/// <para>
/// The secret decides where the three mailboxes on the Relay are, and only those three
/// mailboxes, so knowing it is the way to speak to the Phone at all. The commitment decides
/// whether the nonce arriving at the Phone was drawn by this Computer too, so only the
/// Computer this invitation was given to can complete what it began. The two do different
/// things and both are needed.
/// </para>
///
/// <para>
/// Like a pairing invitation it is an encoding, not a stored record: nothing is saved, and
/// losing it only means drawing another.
/// </para>
/// </summary>
public sealed record LinkInvitation(
    string Relay, PublicKeys Keys, string Name, byte[] Secret, byte[] Commitment)
{
    /// <summary>The marker after which the text begins.</summary>
    public const string Prefix = "pelratix-link:";

    /// <summary>The random part of the commitment, drawn by the Computer before sending it.</summary>
    public const int NonceLength = 32;

    private const byte Version = 2;
    private const int SecretLength = 32;
    private const int CommitmentLength = 32;

    private static readonly byte[] CommitmentDomain = "pelratix/link/commitment/v2"u8.ToArray();
    private static readonly byte[] PhoneChannelDomain = "pelratix/link/channel/phone/v2"u8.ToArray();
    private static readonly byte[] ComputerChannelDomain = "pelratix/link/channel/computer/v2"u8.ToArray();
    private static readonly byte[] AnswerChannelDomain = "pelratix/link/channel/answer/v2"u8.ToArray();

    /// <summary>Where the Phone's greeting is left.</summary>
    public string PhoneChannel => ChannelOf(PhoneChannelDomain);

    /// <summary>Where the Computer's greeting, and then its honesty, are left.</summary>
    public string ComputerChannel => ChannelOf(ComputerChannelDomain);

    /// <summary>Where the Phone's answer to that honesty is left.</summary>
    public string AnswerChannel => ChannelOf(AnswerChannelDomain);

    /// <summary>A nonce for a fresh link, for the Computer to keep until the Phone's has arrived.</summary>
    public static byte[] DrawNonce() => RandomNumberGenerator.GetBytes(NonceLength);

    /// <summary>What the commitment in an invitation is computed from.</summary>
    public static byte[] CommitmentTo(byte[] nonce) =>
        SHA256.HashData([.. CommitmentDomain, .. nonce]);

    /// <summary>
    /// The handshake a Phone completes when the nonce it records for this link is the one the
    /// commitment was made from.
    ///
    /// <para>
    /// The Phone keeps the nonce it sent with its own greeting, so no second field is needed:
    /// given that one, this one, and the commitment, it can both tell whose greeting arrived
    /// and tell the honest Computer from whoever sent the invitation on.
    /// </para>
    /// </summary>
    /// <returns>The handshake, or null if the nonces do not fit the commitment.</returns>
    public LinkHandshake? Complete(byte[] computerNonce, byte[] phoneNonce)
    {
        if (computerNonce.Length != NonceLength
            || phoneNonce.Length != NonceLength
            || !CryptographicOperations.FixedTimeEquals(CommitmentTo(computerNonce), Commitment))
            return null;

        return new LinkHandshake(this, computerNonce, phoneNonce);
    }

    public string Encode()
    {
        var bytes = new List<byte> { Version };
        Lengthed(bytes, Encoding.UTF8.GetBytes(Relay));
        Lengthed(bytes, Keys.Signing);
        Lengthed(bytes, Keys.Agreement);
        Lengthed(bytes, Encoding.UTF8.GetBytes(Name));
        bytes.AddRange(Secret);
        bytes.AddRange(Commitment);

        return Prefix + Convert.ToBase64String(bytes.ToArray())
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static bool TryRead(string text, [NotNullWhen(true)] out LinkInvitation? invitation)
    {
        invitation = null;
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        try
        {
            var encoded = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            encoded += new string('=', (4 - encoded.Length % 4) % 4);
            Span<byte> raw = new byte[encoded.Length];
            if (!Convert.TryFromBase64String(encoded, raw, out var written)) return false;
            var bytes = raw[..written];

            if (bytes[0] != Version) return false;

            var at = 1;
            var relay = Encoding.UTF8.GetString(Read(bytes, ref at));
            var signing = Read(bytes, ref at);
            var agreement = Read(bytes, ref at);
            var name = Encoding.UTF8.GetString(Read(bytes, ref at));
            var rest = bytes[at..].ToArray();
            if (rest.Length != SecretLength + CommitmentLength
                || string.IsNullOrWhiteSpace(relay)
                || !PublicKeys.TryRead(signing, agreement, out var keys)) return false;

            invitation = new LinkInvitation(relay, keys,
                string.IsNullOrWhiteSpace(name) ? "Computer" : name.Trim(),
                rest[..SecretLength], rest[SecretLength..]);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>Where everything for the link under one domain is left.</summary>
    private string ChannelOf(byte[] domain) =>
        Convert.ToHexStringLower(SHA256.HashData([.. domain, .. Secret]));

    private static void Lengthed(List<byte> bytes, byte[] value)
    {
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)value.Length);
        bytes.AddRange(length.ToArray());
        bytes.AddRange(value);
    }

    private static byte[] Read(ReadOnlySpan<byte> bytes, ref int cursor)
    {
        var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[cursor..]);
        var value = bytes.Slice(cursor + 2, length).ToArray();
        cursor += 2 + length;
        return value;
    }
}
