using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Pelratix.Core.Ratchets;

using Pelratix.Core.Identities;

/// <summary>
/// One conversation's encryption state. The ratchet mixes a fresh key pair into
/// every reply, keeps a key chain per direction and steps that chain forward with
/// every message, so a key stolen today decrypts nothing sent tomorrow.
/// </summary>
public sealed record Ratchet
{
    /// <summary>How long a held-back key is kept.</summary>
    public static readonly TimeSpan SkippedKeptFor = TimeSpan.FromDays(7);

    /// <summary>Longest jump accepted forwards. Bounds the work and storage one envelope can cost.</summary>
    public const int MaxSkip = 1_000;

    /// <summary>Most keys kept back at any time, in storage and in memory.</summary>
    public const int MaxSkipped = 2_000;

    const int KeyLength = 32;

    static readonly byte[] AgreementInfo = "pelratix/x3dh/v1"u8.ToArray();
    static readonly byte[] RootInfo = "pelratix/ratchet/root/v1"u8.ToArray();
    /// <summary>
    /// Distinct one-byte inputs keep the message key and the next chain key apart under the same
    /// chain key.
    /// </summary>
    static readonly byte[] MessageStep = [0x01];
    static readonly byte[] ChainStep = [0x02];

    /// <summary>Names every envelope of the conversation.</summary>
    public required byte[] Session { get; init; }

    /// <summary>The root chain key, stepped with every turn.</summary>
    public required byte[] Root { get; init; }

    /// <summary>What is answered next: the own key pair this peer's next envelopes name.</summary>
    public required KeyPair Own { get; init; }

    /// <summary>The peer's current key; null until the first envelope arrives.</summary>
    public byte[]? Remote { get; init; }

    /// <summary>The chain for envelopes the own holder sends; null until a first envelope is received.</summary>
    public byte[]? Sending { get; init; }

    /// <summary>The chain for envelopes the peer sends; null until a first envelope is received.</summary>
    public byte[]? Receiving { get; init; }

    /// <summary>Position on the sending chain.</summary>
    public uint Sent { get; init; }

    /// <summary>Position on the receiving chain.</summary>
    public uint Received { get; init; }

    /// <summary>Length of the sending chain before the most recent turn, carried on every envelope.</summary>
    public uint PreviousSent { get; init; }

    /// <summary>Set until the peer answers this ratchet, taken off then.</summary>
    public Introduction? Introduction { get; init; }

    /// <summary>Keys of envelopes that have not arrived, bounded by <see cref="MaxSkipped"/>.</summary>
    public IReadOnlyList<SkippedKey> Skipped { get; init; } = [];

    /// <summary>When the session began.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>False until the peer has answered.</summary>
    [JsonIgnore]
    public bool IsAnswered => Introduction is null;

    /// <summary>Begins as this one's message to <paramref name="responder"/>'s primary device.</summary>
    public static Task<Ratchet> BeginAsync(Identity initiator, PublicKeys responder, SignedPrekey prekey, DateTimeOffset now) =>

        BeginAsync(initiator, DeviceAddress.PrimaryOf(initiator.Address), responder, DeviceAddress.PrimaryOf(responder.Address), prekey, now);

    /// <summary>
    /// Begins as this one's message from <paramref name="initiator"/>'s specific
    /// device to the device a bundle named. The device addresses enter the root
    /// secret itself, tying it to those two devices.
    /// </summary>
    public static async Task<Ratchet> BeginAsync(Identity initiator, DeviceAddress from, PublicKeys responder, DeviceAddress to, SignedPrekey prekey, DateTimeOffset now)
    {
        KeyPair ephemeral = await KeyPair.CreateAsync();
        byte[] responderIdentity = responder.AgreementPoint();

        byte[] secret = Agree(from, to,
            await initiator.AgreeWithAsync(prekey.Point),
            await ephemeral.AgreeWithAsync(responderIdentity),
            await ephemeral.AgreeWithAsync(prekey.Point));

        KeyPair own = await KeyPair.CreateAsync();
        // This fourth agreement is the first turn taken in advance. The responder's first
        // TurnAsync, with the prekey as its Own and this Own's point as the remote, derives the
        // same root and chain.
        byte[] fourth = await own.AgreeWithAsync(prekey.Point);
        (byte[] root, byte[] sending) = StepRoot(secret, fourth);
        CryptographicOperations.ZeroMemory(secret);
        CryptographicOperations.ZeroMemory(fourth);
        // Only the ephemeral's point outlives this call, as the session name and in the
        // introduction.
        CryptographicOperations.ZeroMemory(ephemeral.Private);

        // Only the initiator can send at once. Receiving stays null until the peer's first reply
        // turns the ratchet.
        return new Ratchet
        {
            Session = SessionOf(ephemeral.Point),
            Root = root,
            Own = own,
            Remote = prekey.Point,
            Sending = sending,
            Introduction = new Introduction(ephemeral.Point, prekey.Id),
            StartedAt = now
        };
    }

    /// <summary>
    /// Begins as the peer's from a first envelope, or <c>null</c> when its prekey
    /// is not one this device published, or has already answered its introduction.
    /// </summary>
    public static Task<Ratchet?> AcceptAsync(Identity responder, PublicKeys initiator, RatchetHeader header, Keyring keyring, DateTimeOffset now) =>

        AcceptAsync(responder, DeviceAddress.PrimaryOf(responder.Address), initiator, DeviceAddress.PrimaryOf(initiator.Address), header, keyring, now);

    /// <summary>
    /// Begins as the peer's specific device from a first envelope, or <c>null</c>.
    /// The device addresses enter the root derivation, so both peers must name the
    /// same two devices or the ratchets never converge.
    /// </summary>
    public static async Task<Ratchet?> AcceptAsync(Identity responder, DeviceAddress to, PublicKeys initiator, DeviceAddress from, RatchetHeader header, Keyring keyring, DateTimeOffset now)
    {
        if (header.Introduction is not { } introduction) return null;

        Prekey? prekey = keyring.Find(introduction.PrekeyId);
        // A prekey that has already answered this introduction yields null, so a replayed first
        // envelope starts no second session.
        if (prekey is null || prekey.HasSpent(introduction)) return null;

        // The envelope's session must be the one its named ephemeral would begin.
        if (Points.IsValid(introduction.Ephemeral) is false || header.Session.AsSpan().SequenceEqual(SessionOf(introduction.Ephemeral)) is false)
        {
            return null;
        }

        // The three agreements must come in the initiator's order, and the device addresses in
        // initiator-then-responder order, or the two roots differ.
        byte[] root = Agree(from, to,
            await prekey.Key.AgreeWithAsync(initiator.AgreementPoint()),
            await responder.AgreeWithAsync(introduction.Ephemeral),
            await prekey.Key.AgreeWithAsync(introduction.Ephemeral));

        // There is no Remote or chain yet. The first ReceiveAsync sees a new point and turns,
        // which yields both chains.
        return new Ratchet
        {
            Session = header.Session,
            Root = root,
            Own = prekey.Key,
            StartedAt = now
        };
    }

    /// <summary>Advances the sending chain by one message.</summary>
    public RatchetStep Next()
    {
        if (Sending is null) throw new InvalidOperationException("A session sends only after it has received its first envelope.");

        (byte[] nextChain, byte[] messageKey) = StepChain(Sending);

        // The header carries the count before the increment, so the first envelope on a chain is
        // number 0.
        RatchetHeader header = new(Session, Introduction, Own.Point, PreviousSent, Sent);

        return new(this with
        {
            Sending = nextChain,
            Sent = Sent + 1
        }, header, messageKey);
    }

    /// <summary>Unwraps what the header and body of an envelope name, or <c>null</c> for an imposter's.</summary>
    public async Task<RatchetStep?> ReceiveAsync(RatchetHeader header, DateTimeOffset now)
    {
        if (header.Session.AsSpan().SequenceEqual(Session) is false) return null;

        // Expired keys are dropped before the lookup, so an envelope older than SkippedKeptFor
        // can't match one.
        Ratchet step = Aged(now);

        // One still held back, or an earlier counter before a more recent key:
        // decryptable without moving anything beyond the one key consumed.
        SkippedKey? kept = step.Skipped.FirstOrDefault(skipped => skipped.Matches(header));

        if (kept is not null)
        {
            // A decryptable envelope from the peer counts as its answer, so the introduction is
            // dropped on this path too.
            Ratchet found = step with { Skipped = [.. step.Skipped.Where(skipped => skipped != kept)], Introduction = null };

            return new(found, header, kept.Key);
        }

        Ratchet? on = step;

        // A freshly accepted ratchet has no Remote, so its first envelope always turns here.
        if (Remote is not { } remote || header.Point.AsSpan().SequenceEqual(remote) is false)
        {
            if (Points.IsValid(header.Point) is false) return null;

            // The peer replied with a new key: close this chain first, keeping back
            // whatever it left unsent, and only then answer with one of our own.
            on = step.SkipTo(header.PreviousCount, now);
            // A skip past MaxSkip gives null, which carries through to the rejection below.
            on = on is null ? null : await on.TurnAsync(header.Point);
        }

        on = on?.SkipTo(header.Number, now);

        // Behind the chain with no kept key: that counter was consumed once already.
        if (on?.Receiving is null || on.Received != header.Number) return null;

        (byte[] nextChain, byte[] messageKey) = StepChain(on.Receiving);

        return new(on with
        {
            Receiving = nextChain,
            Received = on.Received + 1,
            Introduction = null
        }, header, messageKey);
    }

    /// <summary>Drops every held-back key older than <see cref="SkippedKeptFor"/>.</summary>
    public Ratchet Aged(DateTimeOffset now)
    {
        // A key is kept while SkippedAt + 7 days is later than now; at exactly 7 days it is
        // dropped. When nothing has expired, the same instance is returned.
        if (Skipped.All(skipped => skipped.SkippedAt + SkippedKeptFor > now)) return this;

        return this with
        {
            Skipped = [.. Skipped.Where(skipped => skipped.SkippedAt + SkippedKeptFor > now)]
        };
    }

    /// <summary>Holds keys for the envelopes of the current chain that have not arrived up to, not including, <paramref name="until"/>.</summary>
    Ratchet? SkipTo(uint until, DateTimeOffset now)
    {
        // An envelope at or behind the counter skips nothing; the Received check in ReceiveAsync
        // rejects it unless a kept key matched.
        if (Receiving is null || until <= Received) return this;

        // The subtraction can't wrap because until > Received here. For example, Received 5 and
        // until 1006 is a jump of 1001 and is refused.
        if (until - Received > MaxSkip) return null;

        List<SkippedKey> held = [.. Skipped];
        byte[] chain = Receiving;

        for (uint number = Received; number < until; number++)
        {
            (chain, byte[] key) = StepChain(chain);

            held.Add(new(Remote!, number, key, now));
        }

        // Only the newest MaxSkipped keys survive; the oldest held keys are the first dropped.
        return this with { Receiving = chain, Received = until, Skipped = [.. held.TakeLast(MaxSkipped)] };
    }

    /// <summary>Carries the peer's new key, mints this conversation's own and takes both chains with them.</summary>
    async Task<Ratchet> TurnAsync(byte[] remote)
    {
        // The receiving chain must come from the current Own before it is replaced, matching what
        // the peer derived with our last point.
        byte[] shared = await Own.AgreeWithAsync(remote);
        (byte[] root, byte[] receiving) = StepRoot(Root, shared);
        CryptographicOperations.ZeroMemory(shared);

        // The fresh pair makes the sending chain, and its point goes on our next headers so the
        // peer turns in step.
        KeyPair own = await KeyPair.CreateAsync();
        byte[] sharedOf = await own.AgreeWithAsync(remote);
        (byte[] rootOf, byte[] sendingOf) = StepRoot(root, sharedOf);
        CryptographicOperations.ZeroMemory(sharedOf);
        CryptographicOperations.ZeroMemory(root);

        // PreviousSent records the closed sending chain's length, so the peer can hold back keys
        // for any of its envelopes still in flight.
        return this with
        {
            Root = rootOf,
            Remote = remote,
            Receiving = receiving,
            Received = 0,
            Own = own,
            Sending = sendingOf,
            PreviousSent = Sent,
            Sent = 0
        };
    }

    /// <summary>The three agreements after a prefix of 0xff bytes, extracted under a domain separator to one key.</summary>
    static byte[] Agree(DeviceAddress initiator, DeviceAddress responder, byte[] identityToPrekey, byte[] ephemeralToIdentity, byte[] ephemeralToPrekey)
    {
        // The material is 32 bytes of 0xff followed by the three agreements in fixed order; any
        // reordering changes the secret.
        List<byte> material = [];
        material.AddRange(Enumerable.Repeat((byte)0xff, KeyLength));
        material.AddRange(identityToPrekey);
        material.AddRange(ephemeralToIdentity);
        material.AddRange(ephemeralToPrekey);
        byte[] concatenated = material.ToArray();

        // Both devices are bound here: an answer can only continue the initiator
        // device's exchange, and a session names the devices it serves.
        byte[] information = [.. AgreementInfo, .. "|"u8, .. initiator.Routing.Select(symbol => (byte)symbol), .. "|"u8, .. responder.Routing.Select(symbol => (byte)symbol)];

        byte[] secret = HKDF.DeriveKey(HashAlgorithmName.SHA256, concatenated, KeyLength, new byte[KeyLength], information);

        CryptographicOperations.ZeroMemory(concatenated);
        // The agreement arrays are consumed here. Callers pass fresh results and must not use them
        // afterwards.
        CryptographicOperations.ZeroMemory(identityToPrekey);
        CryptographicOperations.ZeroMemory(ephemeralToIdentity);
        CryptographicOperations.ZeroMemory(ephemeralToPrekey);

        return secret;
    }

    /// <summary>Splits one more agreement off the root chain, into the next root and a direction's first chain.</summary>
    static (byte[] Root, byte[] Chain) StepRoot(byte[] root, byte[] agreement)
    {
        // The current root is the salt and the new agreement the input; the 64 bytes split into
        // the next root (first 32) and a chain key (last 32).
        byte[] derived = HKDF.DeriveKey(HashAlgorithmName.SHA256, agreement, KeyLength * 2, root, RootInfo);
        (byte[] nextRoot, byte[] chain) = (derived[..KeyLength], derived[KeyLength..]);
        // The range slices are new arrays, so wiping the combined output leaves the returned
        // halves intact.
        CryptographicOperations.ZeroMemory(derived);
        return (nextRoot, chain);
    }

    /// <summary>One stage of a chain: the chain key carried forward and the key that message is made with.</summary>
    static (byte[] Chain, byte[] Key) StepChain(byte[] chain) =>

        (HMACSHA256.HashData(chain, ChainStep), HMACSHA256.HashData(chain, MessageStep));

    /// <summary>What an envelope is matched to before it is decrypted.</summary>
    static byte[] SessionOf(byte[] ephemeral) =>

        SHA256.HashData(ephemeral)[..8];
}

/// <summary>One turn of the ratchet: the grown state, the header to carry and this message's key.</summary>
public sealed record RatchetStep(Ratchet Ratchet, RatchetHeader Header, byte[] Key)
{
    /// <summary>The ratchet as it stands after this turn, the one to keep.</summary>
    public Ratchet Next => Ratchet;
}
