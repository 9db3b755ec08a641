// Stand-in for the Pelratix relay server: everything the relay holds, in memory only.
using System.Collections.Concurrent;
using Pelratix.Core.Identities;
using Pelratix.Protocol;

namespace Pelratix.Relay;

/// <summary>What the relay holds, for as long as it runs.</summary>
public sealed class RelayState
{
    /// <summary>How long an issued nonce may be answered.</summary>
    public static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(5);

    /// <summary>How long a bearer token lasts.</summary>
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    /// <summary>Issued, unanswered nonces (as sent) with the relay name they were issued under.</summary>
    public ConcurrentDictionary<string, (string Relay, DateTimeOffset ExpiresAt)> Nonces { get; } = new();

    /// <summary>Live bearer tokens with the routing they were issued to.</summary>
    public ConcurrentDictionary<string, (string Routing, DateTimeOffset ExpiresAt)> Tokens { get; } = new();

    /// <summary>Every identity whose primary device has signed in.</summary>
    public ConcurrentDictionary<Address, Account> Accounts { get; } = new();

    /// <summary>The link mailbox: messages left under a channel, oldest first.</summary>
    public ConcurrentDictionary<string, ConcurrentQueue<LinkMessage>> Links { get; } = new();

    /// <summary>Rings by session, and whether one of them was answered.</summary>
    public ConcurrentDictionary<string, bool> Rings { get; } = new();

    /// <summary>Push registrations by routing.</summary>
    public ConcurrentDictionary<string, DeviceRegistration> Registrations { get; } = new();

    /// <summary>Reports handed in.</summary>
    public ConcurrentQueue<(string Reporter, ReportSubmitted Report)> Reports { get; } = new();
}

/// <summary>An identity's published keys: its primary's, its prekeys and its device list.</summary>
public sealed class Account(PublicKeys keys)
{
    public PublicKeys Keys { get; } = keys;
    public PrekeyBundle? Prekey { get; set; }
    public string? Devices { get; set; }
    public ConcurrentDictionary<string, PrekeyBundle> DevicePrekeys { get; } = new();

    public KeyBundle Bundle() => new(Keys.Address.Symbols, Convert.ToBase64String(Keys.Signing),
        Convert.ToBase64String(Keys.Agreement), Prekey, Devices, DevicePrekeys.IsEmpty ? null : new Dictionary<string, PrekeyBundle>(DevicePrekeys));
}
