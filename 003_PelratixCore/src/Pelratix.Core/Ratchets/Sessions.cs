using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelratix.Core.Ratchets;

/// <summary>
/// The ratchets kept with one peer device, the current one first. Envelopes of an older session
/// still open with it, so a message sent before both sides settled on one is not lost.
/// </summary>
public sealed record Sessions(IReadOnlyList<Ratchet> Ratchets)
{
    /// <summary>How many sessions are kept with one device.</summary>
    public const int MaxKept = 4;

    /// <summary>No session at all.</summary>
    public static Sessions None { get; } = new([]);

    /// <summary>The ratchet letters are sealed under, or null when none has begun.</summary>
    [JsonIgnore]
    public Ratchet? Current => Ratchets.Count > 0 ? Ratchets[0] : null;

    /// <summary>
    /// Whether a session has to begin before sealing: none exists, or the current one was never
    /// answered and the prekey it introduced itself to has been retired by the peer since.
    /// </summary>
    public bool NeedsBeginning(DateTimeOffset now) =>

        Current is not { } current || !current.IsAnswered && current.StartedAt + Keyring.KeptFor <= now;

    /// <summary>The ratchet of the session an envelope names, or null.</summary>
    public Ratchet? Find(byte[] session) =>

        Ratchets.FirstOrDefault(ratchet => ratchet.Session.AsSpan().SequenceEqual(session));

    /// <summary>These sessions with <paramref name="ratchet"/> as the current one, in place of its earlier state.</summary>
    public Sessions Promote(Ratchet ratchet) =>

        new([ratchet, .. Ratchets.Where(kept => !kept.Session.AsSpan().SequenceEqual(ratchet.Session)).Take(MaxKept - 1)]);

    /// <summary>These sessions with every held-back key past its time dropped.</summary>
    public Sessions Aged(DateTimeOffset now) =>

        new([.. Ratchets.Select(ratchet => ratchet.Aged(now))]);

    /// <summary>The JSON form of these sessions.</summary>
    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, RatchetJson.Default.Sessions);

    /// <summary>Decodes sessions from their JSON form.</summary>
    public static Sessions Decode(byte[] bytes) => JsonSerializer.Deserialize(bytes, RatchetJson.Default.Sessions) ?? None;
}

/// <summary>The JSON forms of the ratchet state kept in storage.</summary>
[JsonSerializable(typeof(Keyring))]
[JsonSerializable(typeof(Sessions))]
internal sealed partial class RatchetJson : JsonSerializerContext;
