namespace Pelratix.Protocol;

/// <summary>
/// The wire shapes a relay (the server half of the protocol) speaks.
/// Every shape here is one side of the contract between relay and apps;
/// names and field tags must match the relay byte-for-byte.
/// </summary>
public static class RelayContract
{
    /// <summary>The relay contract version <see cref="RelayStatus.Protocol"/> reports.</summary>
    public const int Version = 3;

    /// <summary>Announce and key lookup on the relay base URL itself.</summary>
    public const string Status = "/status";
    /// <summary>Login step one — the nonce to sign.</summary>
    public const string Challenge = "/login/challenge";
    /// <summary>Login step two — the signed proof out, the token back.</summary>
    public const string Proof = "/login/proof";
    /// <summary>The key directory.</summary>
    public const string Keys = "/keys";
    /// <summary>The one-time prekey: publish, and claim with an address.</summary>
    public const string Prekey = "/keys/prekey";
    /// <summary>The signed device list: publish, and fetch.</summary>
    public const string DeviceList = "/keys/devices";
    /// <summary>The device link envelope.</summary>
    public const string Link = "/link";
    /// <summary>The signed-in device list, this address's own.</summary>
    public const string Devices = "/devices";
    /// <summary>The query parameter naming a device's platform.</summary>
    public const string PlatformQuery = "platform";
    /// <summary>Forget this device's token.</summary>
    public const string ForgetToken = "/devices/forget";
    /// <summary>Ring these devices.</summary>
    public const string Ring = "/devices/ring";
    /// <summary>The prefix of a quiet session.</summary>
    public const string QuietSession = "quiet.";

    /// <summary>Whether a session is quiet — see <see cref="QuietSession"/>.</summary>
    public static bool IsQuiet(string session) =>
        session.StartsWith(QuietSession, StringComparison.Ordinal);
    /// <summary>Tell the rung devices the call was answered.</summary>
    public const string RingAnswered = "/devices/ring/answered";
    /// <summary>A device reporting its ringing state.</summary>
    public const string RingState = "/devices/ring/state";
    /// <summary>The call ended.</summary>
    public const string RingEnded = "/devices/ring/ended";
    /// <summary>Which of a session's devices are sounding.</summary>
    public const string RingCheck = "/devices/ring/check";
    /// <summary>A device's Web Push key.</summary>
    public const string WebPushKey = "/devices/web-push-key";
    /// <summary>STUN and TURN, and the credentials a call presents.</summary>
    public const string Ice = "/calls/ice";
    /// <summary>The bug reports: leave one, and read them back.</summary>
    public const string Reports = "/reports";
    /// <summary>The transfers endpoint.</summary>
    public const string Transfers = "/transfers";

    /// <summary>The header carrying an opaque handle for the destination.</summary>
    public const string Hint = "Hint";

    /// <summary>The header answering a <see cref="Hint"/>.</summary>
    public const string Hinted = "Hinted";

    /// <summary>A handle's ceiling in bytes.</summary>
    public const int MaximumHintSize = 128;

    /// <summary>The query parameter a token may ride in.</summary>
    public const string AccessTokenQuery = "access_token";
}

/// <summary>
/// What the relay's status endpoint answers: its name, the contract version
/// it speaks, and the app releases keyed by platform.
/// </summary>
public sealed record RelayStatus(
    string Name,
    int Protocol,
    IReadOnlyDictionary<string, AppRelease>? Releases = null);

/// <summary>
/// One platform's app release as a relay announces it: the recommended and
/// minimum versions, and where to get it.
/// </summary>
public sealed record AppRelease(
    string Recommended,
    string Minimum,
    string? Store = null);

/// <summary>The nonce a login is signed over.</summary>
public sealed record ChallengeIssued(string Relay, string Nonce, DateTimeOffset ExpiresAt);

/// <summary>
/// A login proof out: the address claimed, the public keys it is made of,
/// and its signature over the nonce.
/// Device names this login's device; null when login never named one.
/// </summary>
public sealed record ProofSubmitted(
    string Address,
    string SigningKey,
    string AgreementKey,
    string Nonce,
    string Signature,
    string? Device = null);

/// <summary>
/// The token a login earns, and when it expires.
/// </summary>
public sealed record Admission(string Token, DateTimeOffset ExpiresAt);

/// <summary>
/// What a new contact is sent to reach an address: a long-term signing key,
/// a long-term agreement key, and optionally one one-time prekey, the signed
/// device list, and the prekeys of the address's devices keyed by each
/// device's signing key.
/// </summary>
public sealed record KeyBundle(
    string Address,
    string SigningKey,
    string AgreementKey,
    PrekeyBundle? Prekey = null,
    string? Devices = null,
    IReadOnlyDictionary<string, PrekeyBundle>? DevicePrekeys = null);

/// <summary>The signed device list published at <c>/keys/devices</c>.</summary>
public sealed record DevicesPublished(string List);

/// <summary>LinkMessage.Sealed is a sealed link envelope.</summary>
public sealed record LinkMessage(string Sealed);
