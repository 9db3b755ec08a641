/*
 * Immutable records that carry data across the protocol: signed prekey bundles, push device
 * registrations with optional notification text, call ring hints and status checks, a web push
 * public key, and the WebRTC ICE server list. As records they compare by value, and their
 * properties are set only at construction or through init.
 */
using System.Collections.Generic;

namespace Pelratix.Protocol;

public sealed record PrekeyBundle(
    uint Id,
    // base64 X25519-публики (32 байта).
    string Key,
    // base64 Ed25519-подпись (64 байта).
    string Signature);

// ── боевые DTO ───────────────────────────────────────────────

public sealed record DeviceRegistration(PushPlatform Platform, string Token)
{
    public const int MaxWordsLength = 120;

    public string? Title { get; init; }
    public string? Body { get; init; }
    public string? Call { get; init; }
}

public sealed record RingHint(
    string Recipient,
    string Session);

public sealed record RingAnswer(string Ring);

public sealed record RingQuery(string Session);
public sealed record RingState(bool IsAnswered);

public sealed record RingCheck(string Ring);
public sealed record RingStanding(bool IsOver);

public sealed record WebPushKey(string PublicKey);

// WebRTC iceServers.
public sealed record IceServers(IReadOnlyList<IceServer> Servers);

/// <summary>
/// Username and Credential default to null, so a server entry can be built from its Urls alone.
/// </summary>
public sealed record IceServer(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);
