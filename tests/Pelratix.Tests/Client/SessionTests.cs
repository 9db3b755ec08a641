/*
 * Tests the session's core life cycle on the shared relay: creating an account, locking and
 * unlocking with failures counted, burner accounts, exchanging notes, erasing, the duress code at
 * unlock, the back-off after repeated failures, and the default message lifetime. Each test starts
 * from a fresh HostedSession and checks both the session's state and what it left in the data
 * folder or keychain.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Storage;
using Pelratix.Transport;

namespace Pelratix.Tests.Client;

public class SessionTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_new_account_with_a_passcode_opens_signed_in_to_the_relay()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);

        Assert.True(device.Session.Link.IsConnected);
        Assert.False(device.Session.IsBurner);
        Assert.True(Vault.Exists(device.Paths.Vault));
        // The keychain holds the identity, and restoring it gives back the session's own address.
        using var kept = await device.Keychain.ReadAsync(None);
        using var restored = Identity.Restore(kept!);
        Assert.Equal(device.Session.Address, restored.Address);
    }

    [Fact]
    public async Task It_locks_and_unlocks_with_the_passcode_and_counts_a_wrong_one()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        var address = session.Address;
        // Erasing after failures is turned on so AttemptsBeforeErase counts down.
        session.ErasesAfterFailures = true;

        await session.LockAsync();
        Assert.Equal(Stage.Locked, session.Stage);
        Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("wrong", None));
        // One wrong passcode leaves FailuresBeforeErase minus one attempts, and a correct unlock
        // resets the count to the full number.
        Assert.Equal(Session.FailuresBeforeErase - 1, session.AttemptsBeforeErase);

        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(HostedSession.Passcode, None));
        Assert.Equal(Stage.Open, session.Stage);
        Assert.Equal(address, session.Address);
        Assert.Equal(Session.FailuresBeforeErase, session.AttemptsBeforeErase);
    }

    [Fact]
    public async Task A_burner_starts_without_a_passcode_and_knows_when_it_ends()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint, isBurner: true);
        // Read after creation, so the remaining time is a little under BurnerLifetime; the
        // ten-second range allows for setup time.
        var startedAt = device.Clock.GetUtcNow();

        Assert.True(device.Session.IsBurner);
        // A burner keeps no vault file.
        Assert.False(Vault.Exists(device.Paths.Vault));
        Assert.InRange(device.Session.BurnerExpiresAt!.Value - startedAt,
            Session.BurnerLifetime - TimeSpan.FromSeconds(10), Session.BurnerLifetime);
    }

    [Fact]
    public async Task Two_accounts_exchange_a_text_message_and_each_keeps_it()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        Address a = alice.Session.Address!.Value, b = bob.Session.Address!.Value;
        // Both prekeys must be on the relay before alice adds bob and writes.
        await RelayFixture.UntilAsync(() => relay.HasPrekey(a) && relay.HasPrekey(b), "both prekeys published");

        Assert.Equal(ContactSearchOutcome.Found, (await alice.Session.Correspondence!.AddAsync(b, None)).Outcome);
        await alice.Session.Correspondence.SendAsync(b, new Note("hello bob") { WrittenAt = alice.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await Bodies(bob, a)).Contains("hello bob"), "bob keeps alice's note");
        await bob.Session.Correspondence!.SendAsync(a, new Note("hello alice") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await Bodies(alice, b)).Contains("hello alice"), "alice keeps bob's reply");

        // Because Bodies sorts by At, both archives must hold the two notes in the same order.
        Assert.Equal(["hello bob", "hello alice"], await Bodies(alice, b));
        Assert.Equal(["hello bob", "hello alice"], await Bodies(bob, a));
    }

    private static async Task<string[]> Bodies(HostedSession device, Address peer) =>
        (await device.Session.Archive!.MessagesAsync(peer, 10, None))
        .OrderBy(message => message.At).Select(message => message.Letter).OfType<Note>().Select(note => note.Body).ToArray();

    [Fact]
    public async Task Erasing_leaves_nothing_behind()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var settings = Path.Combine(device.Folder, "settings.json");

        Assert.True(await device.Session.EraseAsync(HostedSession.Passcode, None));

        Assert.Equal(Stage.Welcome, device.Session.Stage);
        Assert.Null(device.Session.Address);
        // After erasing, settings.json is the only file left in the folder, and it holds an empty
        // JSON object.
        Assert.Equal([settings], Directory.GetFiles(device.Folder));
        Assert.Equal("{}", File.ReadAllText(settings));
    }

    [Fact]
    public async Task The_duress_code_at_unlock_starts_a_fresh_profile()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        var address = session.Address;
        Assert.True(await session.SetDuressCodeAsync("1234", None));
        await session.LockAsync();

        // The duress code unlocks into a new profile: the address changes, the duress code is used
        // up, and the keychain now restores the new identity.
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync("1234", None));

        Assert.Equal(Stage.Open, session.Stage);
        Assert.NotEqual(address, session.Address);
        Assert.False(session.HasDuressCode);
        using var kept = await device.Keychain.ReadAsync(None);
        using var restored = Identity.Restore(kept!);
        Assert.Equal(session.Address, restored.Address);
    }

    [Fact]
    public async Task Repeated_failures_make_the_next_unlock_wait()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        await session.LockAsync();

        // After FreeFailures wrong attempts, even the right passcode is answered with Waiting
        // until the clock moves past Wait.
        for (var i = 0; i < Session.FreeFailures; i++)
            Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("wrong", None));

        Assert.Equal(Unlocking.Waiting, await session.UnlockAsync(HostedSession.Passcode, None));
        device.Clock.Ahead += session.Wait!.Value;
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(HostedSession.Passcode, None));
    }

    [Fact]
    public async Task A_new_chat_takes_the_default_message_lifetime()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        using var peer = await Identity.CreateAsync();
        // The peer is a bare Identity connected directly to the relay, not a session, so the
        // device can find it; the connection is disposed when the test ends.
        var (_, connection) = await RelayConnection.ConnectAsync(relay.Endpoint, peer, None);
        await using var _ = connection!;
        device.Session.DefaultLifetime = TimeSpan.FromHours(1);

        Assert.Equal(ContactSearchOutcome.Found, (await device.Session.Correspondence!.AddAsync(peer.Address, None)).Outcome);
        // ApplyDefaultLifetimeAsync copies the default set above onto the new contact, and its
        // Lifetime then reads one hour.
        await device.Session.ApplyDefaultLifetimeAsync(peer.Address, None);

        Assert.Equal(TimeSpan.FromHours(1), (await device.Session.Archive!.ContactAsync(peer.Address, None))!.Lifetime);
    }
}
