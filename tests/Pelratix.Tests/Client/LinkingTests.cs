/*
 * Tests linking a second device to an account. The new device starts at the welcome and makes an
 * invitation; the account's device reads it, both sides show the same code, and confirming with
 * the passcode completes the link. LinkAsync runs those steps in order and starts AwaitLinkAsync
 * first, so the new device is already waiting before the phone exchanges codes. The tests then
 * check that a linked device takes over the account's address and contacts, that letters reach
 * both devices, that unlinking resets the device, and that a third link is refused.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;

namespace Pelratix.Tests.Client;

/// <summary>
/// Shares one RelayFixture across these tests; each test still creates its own devices.
/// </summary>
public class LinkingTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_new_device_links_by_its_invitation_and_opens_with_the_accounts_contacts()
    {
        await using var phone = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        // Bob becomes a contact before the laptop links, so finding him on the laptop shows
        // contacts travel with the link.
        await AddAsync(phone, bob);
        await using var laptop = await HostedSession.StartAsync();

        // An invitation nobody answered runs out; a new one is shown.
        var expired = await laptop.Session.BeginLinkingAsync(relay.Endpoint, "Laptop");
        // The token cancels after 100 milliseconds, and AwaitLinkAsync reports that with false
        // rather than throwing.
        Assert.False(await laptop.Session.AwaitLinkAsync(new CancellationTokenSource(100).Token));
        var invitation = await laptop.Session.BeginLinkingAsync(relay.Endpoint, "Laptop");
        // Invitations are compared in encoded form, and the second must differ from the first.
        Assert.NotEqual(expired.Encode(), invitation.Encode());

        await LinkAsync(phone, laptop, invitation);

        Assert.Equal(Stage.Open, laptop.Session.Stage);
        Assert.True(laptop.Session.IsLinkedDevice);
        Assert.Equal(phone.Session.Address, laptop.Session.Address);
        Assert.NotNull(await laptop.Session.Archive!.ContactAsync(bob.Session.Address!.Value, None));
        // The phone lists exactly one linked device, under the name passed to BeginLinkingAsync.
        Assert.Equal("Laptop", Assert.Single(phone.Session.Devices!.Linked).Name);
    }

    [Fact]
    public async Task Letters_to_the_account_reach_both_devices_and_one_sent_from_one_shows_on_the_other()
    {
        await using var phone = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await AddAsync(phone, bob);
        await using var laptop = await HostedSession.StartAsync();
        await LinkAsync(phone, laptop, await laptop.Session.BeginLinkingAsync(relay.Endpoint, "Laptop"));
        Address account = phone.Session.Address!.Value, b = bob.Session.Address!.Value;

        // Bob writes to the account's address, not to a device, and each device is then polled for
        // the note on its own.
        await bob.Session.Correspondence!.SendAsync(account, new Note("to both") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await Bodies(phone, b)).Contains("to both"), "the phone keeps bob's note");
        await RelayFixture.UntilAsync(async () => (await Bodies(laptop, b)).Contains("to both"), "the laptop keeps bob's note");

        await laptop.Session.Correspondence!.SendAsync(b, new Note("from the laptop") { WrittenAt = laptop.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await Bodies(bob, account)).Contains("from the laptop"), "bob keeps the laptop's note");
        // A note sent from the laptop also lands in the phone's archive under bob, so each device
        // shows what the other sent.
        await RelayFixture.UntilAsync(async () => (await Bodies(phone, b)).Contains("from the laptop"), "the phone shows the laptop's note");
    }

    [Fact]
    public async Task An_unlinked_device_is_erased_and_can_link_again()
    {
        await using var phone = await HostedSession.CreateAsync(relay.Endpoint);
        await using var laptop = await HostedSession.StartAsync();
        await LinkAsync(phone, laptop, await laptop.Session.BeginLinkingAsync(relay.Endpoint, "Laptop"));

        // As on signing in, so the phone can tell it; and later than the phone's two-second memory of its own key bundle.
        await laptop.Session.Correspondence!.PublishPrekeyAsync(None);
        phone.Clock.Ahead += TimeSpan.FromSeconds(3);
        // Unlinks by the Id of the only linked device; Single fails if there is not exactly one.
        Assert.True(await phone.Session.UnlinkAsync(phone.Session.Devices!.Linked.Single().Id, None));

        // The laptop learns of it over the relay, so the test polls WasUnlinked before checking it
        // returned to the welcome.
        await RelayFixture.UntilAsync(() => laptop.Session.WasUnlinked, "the laptop hears it was unlinked");
        Assert.Equal(Stage.Welcome, laptop.Session.Stage);
        Assert.Empty(phone.Session.Devices!.Linked);
        // The same device links again and ends up with the same account address.
        await LinkAsync(phone, laptop, await laptop.Session.BeginLinkingAsync(relay.Endpoint, "Laptop"));
        Assert.Equal(phone.Session.Address, laptop.Session.Address);
    }

    [Fact]
    public async Task No_more_than_two_devices_are_linked()
    {
        await using var phone = await HostedSession.CreateAsync(relay.Endpoint);
        await using var first = await HostedSession.StartAsync();
        await using var second = await HostedSession.StartAsync();
        await using var third = await HostedSession.StartAsync();
        await LinkAsync(phone, first, await first.Session.BeginLinkingAsync(relay.Endpoint, "First"));
        await LinkAsync(phone, second, await second.Session.BeginLinkingAsync(relay.Endpoint, "Second"));

        var invitation = await third.Session.BeginLinkingAsync(relay.Endpoint, "Third");
        // The third device's wait is started and discarded, so it listens for up to ten seconds
        // while the phone reads its invitation and exchanges codes.
        _ = third.Session.AwaitLinkAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.NotNull(phone.Session.ReadInvitation(invitation.Encode()));
        Assert.True(await RelayFixture.Within(phone.Session.ExchangeLinkCodeAsync(None)));

        // With two devices already linked, LinkAsync returns false and the count stays at two.
        Assert.False(await phone.Session.LinkAsync(phone.Session.Scanned!, None));
        Assert.Equal(2, phone.Session.Devices!.Linked.Count);
    }

    /// <summary>What a person does on both screens: the account's device reads the invitation, both show the
    /// same code, the link is confirmed, and the new device is given its own passcode.</summary>
    private static async Task LinkAsync(HostedSession phone, HostedSession device, Pelratix.Core.Linking.LinkInvitation invitation)
    {
        // Started before the phone reads the invitation and awaited only at the end; the
        // ten-second token bounds how long it can run.
        var awaiting = device.Session.AwaitLinkAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.NotNull(phone.Session.ReadInvitation(invitation.Encode()));
        Assert.True(await RelayFixture.Within(phone.Session.ExchangeLinkCodeAsync(None)));
        // The new device shows its code asynchronously, so the test polls for it before comparing
        // it with the phone's.
        await RelayFixture.UntilAsync(() => device.Session.LinkCode is not null, "the new device shows the code");
        Assert.Equal(phone.Session.LinkCode, device.Session.LinkCode);
        // The phone must confirm with the account's passcode before LinkAsync accepts the scanned
        // invitation.
        Assert.True(await phone.Session.ConfirmsAsync(HostedSession.Passcode, None));
        Assert.True(await phone.Session.LinkAsync(phone.Session.Scanned!, None));
        Assert.True(await RelayFixture.Within(awaiting));
        await device.Session.FinishAsync(HostedSession.Passcode, None);
        // The device counts as ready only once it is signed in to the relay, not merely once
        // linking returns.
        await RelayFixture.UntilAsync(() => device.Session.Link.IsConnected, "the new device signed in");
    }

    /// <summary>Makes <paramref name="to"/> a contact of <paramref name="from"/>, with a dialogue to travel to its devices.</summary>
    private async Task AddAsync(HostedSession from, HostedSession to)
    {
        Address a = from.Session.Address!.Value, b = to.Session.Address!.Value;
        // Adding waits for the contact's prekey on the relay, and the hello note is awaited on the
        // contact's side before returning.
        await RelayFixture.UntilAsync(() => relay.HasPrekey(b), "the contact's prekey published");
        Assert.Equal(ContactSearchOutcome.Found, (await from.Session.Correspondence!.AddAsync(b, None)).Outcome);
        await from.Session.Correspondence.SendAsync(b, new Note("hello") { WrittenAt = from.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await Bodies(to, a)).Contains("hello"), "the contact answers");
    }

    /// <summary>
    /// Reads up to 10 messages, sorts them by At, and keeps only Note bodies, so tests can assert
    /// both content and order.
    /// </summary>
    private static async Task<string[]> Bodies(HostedSession device, Address peer) =>
        (await device.Session.Archive!.MessagesAsync(peer, 10, None))
        .OrderBy(message => message.At).Select(message => message.Letter).OfType<Note>().Select(note => note.Body).ToArray();
}
