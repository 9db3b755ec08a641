using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ratchets;

namespace Pelratix.Tests.Core;

/// <summary>
/// One primary device talking to one other, keeping what Correspondence keeps in its archive (sessions and keyring
/// as their stored bytes, the chain head, the sender's chain) and sealing and opening the way Correspondence does.
/// </summary>
internal sealed class Peer(Self self, byte[] keyring)
{
    /// <summary>
    /// One fixed instant for every peer, so timestamps compare equal after a round trip.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Sessions and keyring are held as encoded bytes and decoded on each use, so every step works
    /// from what would have been stored.
    /// </summary>
    private byte[] _sessions = Sessions.None.Encode();
    private byte[] _keyring = keyring;
    private ChainHead _head = ChainHead.Origin;

    public Self Self { get; } = self;
    public PublicKeys Keys => Self.Keys.PublicKeys;
    public Keyring Keyring => Keyring.Decode(_keyring);
    public Sessions Sessions => Sessions.Decode(_sessions);
    public Chain Chain { get; } = new();

    public static async Task<Peer> CreateAsync() =>
        new(Self.Primary(await Identity.CreateAsync()), (await Keyring.Empty.RotateAsync(Now)).Encode());

    /// <summary>As Correspondence.SealAsync: the session begun on the peer's signed prekey when none is current.</summary>
    public async Task<byte[]> SealAsync(Peer to, Letter letter)
    {
        Sessions sessions = Sessions;
        // A new session is begun on the recipient's prekey only when the current one cannot be
        // used.
        Ratchet ratchet = sessions.NeedsBeginning(Now) ? await BeginAsync(to) : sessions.Current!;
        RatchetStep step = ratchet.Next();
        Envelope envelope = await Envelope.SealAsync(Self.Keys, Self.Here, to.Self.Here, _head, step, letter.Encode());
        // The advanced session is stored back after each step; without it the next letter would
        // reuse the same step.
        _sessions = sessions.Promote(step.Next).Aged(Now).Encode();
        // The head moves on so that the next envelope chains after this one.
        _head = _head.After(envelope);
        return envelope.Encode();
    }

    /// <summary>As Correspondence.ReceiveOneAsync and OpenAsync: chain, inspection, then the session it names or a new one it introduces.</summary>
    public async Task<(ChainVerdict Verdict, Letter? Letter)> OpenAsync(Peer from, byte[] bytes)
    {
        Assert.True(Envelope.TryRead(bytes, out Envelope? envelope, out _));
        ChainVerdict verdict = Chain.Accept(envelope);
        // These verdicts stop before inspection and give no letter; InOrder, AfterGap and Late go
        // on to be opened.
        if (verdict is ChainVerdict.Duplicate or ChainVerdict.OutOfOrder or ChainVerdict.Rewound)
            return (verdict, null);
        Assert.Null(await envelope.InspectAsync(Self.Here, from.Keys, from.Keys));

        Sessions sessions = Sessions;
        Keyring? keyring = null;
        Ratchet? ratchet = sessions.Find(envelope.Ratchet.Session);
        // No stored session matches, so the envelope must introduce one on this peer's prekey.
        if (ratchet is null)
        {
            keyring = Keyring;
            ratchet = await Ratchet.AcceptAsync(Self.Keys, Self.Here, from.Keys, envelope.From, envelope.Ratchet, keyring, Now);
        }
        RatchetStep? step = ratchet is null ? null : await ratchet.ReceiveAsync(envelope.Ratchet, Now);
        // No step means the letter cannot be opened; the verdict is still returned.
        if (step is null)
            return (verdict, null);

        Opening opening = await envelope.OpenAsync(step.Key);
        Assert.True(opening.IsOpened);
        // State is saved only after the envelope has opened, so a failed open changes nothing.
        _sessions = sessions.Promote(step.Next).Aged(Now).Encode();
        // The prekey is spent only when it began a session, so the same introduction cannot be
        // accepted twice.
        if (keyring is not null)
            _keyring = keyring.Spend(envelope.Ratchet.Introduction!).Encode();
        return (verdict, Letter.Decode(opening.Plaintext));
    }

    private async Task<Ratchet> BeginAsync(Peer to)
    {
        // The recipient's current prekey is signed on demand and its signature checked before a
        // session is begun on it.
        SignedPrekey prekey = await to.Keyring.Current!.SignAsAsync(to.Self.Keys);
        Assert.True(await prekey.IsSignedByAsync(to.Keys));
        return await Ratchet.BeginAsync(Self.Keys, Self.Here, to.Keys, to.Self.Here, prekey, Now);
    }
}
