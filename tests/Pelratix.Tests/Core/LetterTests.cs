/*
 * Drives sealing and opening between in-memory peers, with no relay in between. It checks that a
 * first letter opens on the receiver's prekey and the reply opens on the same session. It covers
 * typing hints sealed under a key both sides derive, and refusal of a forged or misattributed
 * envelope. Further cases are a gap in the sender's chain that a late letter closes, and replays
 * that are refused by the chain, the session and the spent prekey in turn.
 */
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ratchets;

namespace Pelratix.Tests.Core;

public class LetterTests
{
    /// <summary>
    /// Every note shares the peers' fixed Peer.Now, so an opened letter can be compared to the
    /// original by equality.
    /// </summary>
    private static Note Note(string body) => new(body) { WrittenAt = Peer.Now };

    [Fact]
    public async Task A_letter_opens_on_a_prekey_and_the_reply_opens_back()
    {
        var alice = await Peer.CreateAsync();
        var bob = await Peer.CreateAsync();
        var hello = Note("hello");
        var reply = Note("hi");

        // Bob has no session yet, so this opens on Alice's introduction to his prekey; the reply
        // then travels on the session that introduction began.
        Assert.Equal((ChainVerdict.InOrder, hello), await bob.OpenAsync(alice, await alice.SealAsync(bob, hello)));
        Assert.Equal((ChainVerdict.InOrder, reply), await alice.OpenAsync(bob, await bob.SealAsync(alice, reply)));

        // After Bob's reply, Alice's current session counts as answered and both sides name the
        // same session.
        Assert.True(alice.Sessions.Current!.IsAnswered);
        Assert.Equal(alice.Sessions.Current.Session, bob.Sessions.Current!.Session);
    }

    [Fact]
    public async Task A_sealed_typing_hint_opens_on_the_other_side()
    {
        using var alice = await Identity.CreateAsync();
        using var bob = await Identity.CreateAsync();
        var (from, to) = (DeviceAddress.PrimaryOf(alice.Address), DeviceAddress.PrimaryOf(bob.Address));
        // Truncated to whole milliseconds, so the hint opened on the other side can equal this
        // one.
        var hint = new Hint(HintKind.Typing, DateTimeOffset.FromUnixTimeMilliseconds(Peer.Now.ToUnixTimeMilliseconds()));

        var sealedHint = await hint.SealAsync(await Hint.KeyAsync(alice, bob.PublicKeys), from, to);

        // The sealed hint has the fixed length Hint.SealedLength.
        Assert.Equal(Hint.SealedLength, sealedHint.Length);
        Assert.Equal(hint, await Hint.OpenAsync(await Hint.KeyAsync(bob, alice.PublicKeys), from, to, sealedHint));
    }

    [Fact]
    public async Task A_tampered_signature_or_a_wrong_sender_is_refused()
    {
        var alice = await Peer.CreateAsync();
        var bob = await Peer.CreateAsync();
        var carol = await Peer.CreateAsync();
        var bytes = await alice.SealAsync(bob, Note("hello"));
        // Flipping the lowest bit of the last byte still leaves a readable envelope, but
        // inspection with Alice's keys must find it forged, and with Carol's keys must find the
        // wrong sender.
        bytes[^1] ^= 1;

        Assert.True(Envelope.TryRead(bytes, out var envelope, out _));
        Assert.Equal(EnvelopeRefusal.Forged, await envelope.InspectAsync(bob.Self.Here, alice.Keys, alice.Keys));
        Assert.Equal(EnvelopeRefusal.WrongSender, await envelope.InspectAsync(bob.Self.Here, carol.Keys, carol.Keys));
    }

    [Fact]
    public async Task Letters_out_of_order_still_open_and_a_replay_is_refused()
    {
        var alice = await Peer.CreateAsync();
        var bob = await Peer.CreateAsync();
        var first = await alice.SealAsync(bob, Note("1"));
        var second = await alice.SealAsync(bob, Note("2"));
        var third = await alice.SealAsync(bob, Note("3"));

        Assert.Equal(ChainVerdict.InOrder, (await bob.OpenAsync(alice, first)).Verdict);
        // Letter 3 arrives while 2 is outstanding: it still opens, marked AfterGap, and 2 is
        // recorded as missing.
        var gap = await bob.OpenAsync(alice, third);
        Assert.Equal(ChainVerdict.AfterGap, gap.Verdict);
        Assert.Equal("3", Assert.IsType<Note>(gap.Letter).Body);
        Assert.Equal([2UL], bob.Chain.Missing);
        // Letter 2 fills the gap, opens as Late and empties the missing list.
        var late = await bob.OpenAsync(alice, second);
        Assert.Equal(ChainVerdict.Late, late.Verdict);
        Assert.Equal("2", Assert.IsType<Note>(late.Letter).Body);
        Assert.Empty(bob.Chain.Missing);

        Assert.Equal(ChainVerdict.Duplicate, (await bob.OpenAsync(alice, second)).Verdict);
        Assert.True(Envelope.TryRead(first, out var replay, out _));
        // The first envelope with its nonce replaced by zeros differs from the one already
        // accepted, so the chain judges it Forked rather than Duplicate.
        Assert.Equal(ChainVerdict.Forked, bob.Chain.Accept(replay with { Nonce = new byte[replay.Nonce.Length] }));
        // Past the chain, neither the session nor the spent prekey opens it again.
        Assert.Null(await bob.Sessions.Current!.ReceiveAsync(replay.Ratchet, Peer.Now));
        Assert.Null(await Ratchet.AcceptAsync(bob.Self.Keys, bob.Self.Here, alice.Keys, replay.From, replay.Ratchet, bob.Keyring, Peer.Now));
    }
}
