/*
 * Tests contact and group management end to end between accounts on the shared relay. Each test
 * creates fresh accounts with HostedSession, acts through Session and its Correspondence, then
 * reads back what each archive kept. Changes that must cross the relay are checked by polling with
 * RelayFixture.UntilAsync, and changes that stay on one device are asserted right away. The group
 * test builds one member inside a bUnit context so it can click GroupPanel the way a user would,
 * and the Cleanup record removes that member's data folder.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.App;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.UI;
using Pelratix.UI.Groups;

namespace Pelratix.Tests.Client;

/// <summary>Contacts and groups through the session, between accounts on the relay stand-in.</summary>
public class ContactsGroupsTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// Shorthand so the many archive and session calls read briefly; no test here cancels anything.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_contact_is_renamed_muted_given_a_lifetime_cleared_and_deleted()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await relay.AcquaintAsync(alice, bob);
        Session a = alice.Session;
        // The ! and .Value hold because CreateAsync has already asserted the session reached
        // Stage.Open with an address.
        Address b = bob.Session.Address!.Value;

        // The title is passed with spaces around it, and the tuple check below expects "Bob", so
        // renaming is expected to trim.
        await a.RenameAsync(b, " Bob ", None);
        await a.MuteAsync(b, DateTimeOffset.MaxValue, None);
        // The lifetime is set through Correspondence, not on Session, and it reaches the other
        // side: the wait below polls bob's record of alice until it holds the same hour.
        await a.Correspondence!.SetLifetimeAsync(b, TimeSpan.FromHours(1), None);
        // ContactAsync returns null for an address the archive does not hold, which is what the
        // last assertion relies on after ForgetAsync.
        Contact contact = (await a.Archive!.ContactAsync(b, None))!;
        // All three fields are compared as one tuple, so a failure shows every value side by side.
        Assert.Equal(("Bob", DateTimeOffset.MaxValue, TimeSpan.FromHours(1)), (contact.Title, contact.MutedUntil, contact.Lifetime));
        await RelayFixture.UntilAsync(async () => (await bob.Session.Archive!.ContactAsync(a.Address!.Value, None))?.Lifetime == TimeSpan.FromHours(1),
            "bob takes the lifetime");
        // Passing null as the end time unmutes, and the stored MutedUntil goes back to null.
        await a.MuteAsync(b, null, None);
        Assert.Null((await a.Archive.ContactAsync(b, None))!.MutedUntil);

        // ClearAsync empties the conversation but keeps the contact; ForgetAsync then removes the
        // contact record itself.
        await a.ClearAsync(b, None);
        // 10 is the most messages asked for, so any single kept message would fail Empty.
        Assert.Empty(await a.Archive.MessagesAsync(b, 10, None));
        await a.ForgetAsync(b, None);
        Assert.Null(await a.Archive.ContactAsync(b, None));
    }

    [Fact]
    public async Task Both_see_the_same_safety_number_and_each_marks_the_other_verified()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await relay.AcquaintAsync(alice, bob);
        Session a = alice.Session, b = bob.Session;
        Contact bobAtAlice = (await a.Archive!.ContactAsync(b.Address!.Value, None))!;
        Contact aliceAtBob = (await b.Archive!.ContactAsync(a.Address!.Value, None))!;

        // Each side derives the number from its own keys and the keys it holds for the other, and
        // the two strings must match, so the derivation must give the same result whichever side
        // computes it.
        Assert.Equal(SafetyNumber.Between(a.Keys!, bobAtAlice.Keys).ToString(), SafetyNumber.Between(b.Keys!, aliceAtBob.Keys).ToString());
        await a.Correspondence!.VerifyAsync(bobAtAlice.Address, None);
        await b.Correspondence!.VerifyAsync(aliceAtBob.Address, None);

        // Only each side's own VerifiedAt is checked; whether a mark reaches the other side is not
        // tested here.
        Assert.NotNull((await a.Archive.ContactAsync(bobAtAlice.Address, None))!.VerifiedAt);
        Assert.NotNull((await b.Archive.ContactAsync(aliceAtBob.Address, None))!.VerifiedAt);
    }

    [Fact]
    public async Task A_blocked_contact_is_listed_their_letters_are_not_kept_and_unblocking_can_be_undone()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await relay.AcquaintAsync(alice, bob);
        Session a = alice.Session;
        Address aa = a.Address!.Value, b = bob.Session.Address!.Value;

        await a.BlockAsync(b, None);
        // The blocked list must hold exactly b, in a one-element sequence.
        Assert.Equal([b], (await a.Archive!.BlockedAsync(None)).Select(blocked => blocked.Address));
        Message? hidden = await bob.Session.Correspondence!.SendAsync(aa, new Note("while blocked") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        // The wait is on bob's own record reaching Delivery.Delivered, so by the time of the
        // absence check alice's device has already received the letter and dropped it.
        await RelayFixture.UntilAsync(async () => (await bob.Session.Archive!.MessageAsync(hidden!.Id, None))?.Delivery == Delivery.Delivered,
            "alice's device took the letter");
        // Only Note letters are checked for absence; other letter kinds in the conversation do not
        // fail it.
        Assert.DoesNotContain(await a.Archive.MessagesAsync(b, 10, None), message => message.Letter is Note);

        await a.UnblockAsync(b, None);
        await a.BlockAsync(b, None); // the undo
        // Blocking again after an unblock leaves one entry, not two.
        Assert.Single(await a.Archive.BlockedAsync(None));
        await a.UnblockAsync(b, None);
        Assert.Empty(await a.Archive.BlockedAsync(None));
        await bob.Session.Correspondence.SendAsync(aa, new Note("after") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await a.Archive.MessagesAsync(b, 10, None)).Any(message => message.Letter is Note { Body: "after" }),
            "alice keeps bob's letter again");
        // The earlier note stays absent after unblocking, so letters received while blocked are
        // dropped, not held back for later.
        Assert.DoesNotContain(await a.Archive.MessagesAsync(b, 10, None), message => message.Letter is Note { Body: "while blocked" });
    }

    [Fact]
    public async Task A_group_of_three_is_written_to_renamed_managed_left_and_forgotten()
    {
        // Alice is built through AddPelratixHost in a bUnit context rather than HostedSession, so
        // this test makes and removes her data folder itself.
        var folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;
        // Declared before the context, so await using disposes the context first and deletes the
        // folder afterwards, once nothing holds its files.
        await using var cleanup = new Cleanup(folder);
        await using var context = new BunitContext();
        // Loose mode lets components call JavaScript without each call being set up in advance.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddPelratixHost(folder);
        Session a = context.Services.GetRequiredService<Session>();
        // The same start, begin, relay and finish steps CreateAsync uses, run on the session the
        // container built.
        await HostedSession.OpenAsync(a, relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await using var carol = await HostedSession.CreateAsync(relay.Endpoint);
        Address b = bob.Session.Address!.Value, c = carol.Session.Address!.Value;
        // Waits until alice is connected and both members' prekeys are on the relay before the
        // group is created with them.
        await RelayFixture.UntilAsync(() => a.Link.IsConnected && relay.HasPrekey(b) && relay.HasPrekey(c), "all signed in");
        var groups = a.Correspondence!.Groups;

        Group trio = (await groups.CreateAsync("Trio", [b, c], None))!;
        await groups.SendAsync(trio.Id, new Note("hello trio") { WrittenAt = DateTimeOffset.UtcNow }, None);
        foreach (var member in new[] { bob, carol })
            await RelayFixture.UntilAsync(async () => (await member.Session.Archive!.GroupMessagesAsync(trio.Id, 10, None))
                .Any(message => message.Letter is Note { Body: "hello trio" }), "every member keeps the letter");
        await groups.RenameAsync(trio.Id, "Trio Club", None);
        // ReadingAsync reads bob's own copy, so the check shows the rename travelled to him.
        await RelayFixture.UntilAsync(async () => (await ReadingAsync(bob, trio))?.Name == "Trio Club", "bob sees the new name");

        // Carol's row opens a menu named for her, and its promotion is hers.
        var panel = context.Render<GroupPanel>(parameters => parameters.Add(p => p.GroupId, trio.Id));
        // WaitForAssertion retries until the member rows render and exactly one contains carol's
        // short address; Single throws on zero or several, and the retry continues.
        panel.WaitForAssertion(() => panel.FindAll("ul button").Single(row => row.TextContent.Contains(c.Short)).Click());
        panel.FindAll($"[role=menu][aria-label='{c.Short}'] [role=menuitem]").Single(item => item.TextContent == Messages.Groups.MakeAdmin).Click();
        // The promotion is confirmed in carol's own archive, then alice's copy shows bob was not
        // promoted along with her.
        await RelayFixture.UntilAsync(async () => (await ReadingAsync(carol, trio))?.IsAdmin(c) == true, "carol is an admin");
        Assert.False((await a.Archive!.GroupAsync(trio.Id, None))!.IsAdmin(b));

        // Bob is not an admin and gets null back; carol, just promoted, can set the lifetime, and
        // alice's copy takes it.
        Assert.Null(await bob.Session.Correspondence!.Groups.SetLifetimeAsync(trio.Id, TimeSpan.FromHours(1), None));
        await carol.Session.Correspondence!.Groups.SetLifetimeAsync(trio.Id, TimeSpan.FromHours(1), None);
        await RelayFixture.UntilAsync(async () => (await a.Archive.GroupAsync(trio.Id, None))!.Lifetime == TimeSpan.FromHours(1), "the lifetime an admin set");
        await groups.RemoveAsync(trio.Id, b, None);
        // Removal and the later re-adding are both confirmed in bob's own archive through Has.
        await RelayFixture.UntilAsync(async () => (await ReadingAsync(bob, trio))?.Has(b) == false, "bob is out");
        await groups.AddAsync(trio.Id, [b], None);
        await RelayFixture.UntilAsync(async () => (await ReadingAsync(bob, trio))?.Has(b) == true, "bob is back");

        await carol.Session.Correspondence.Groups.LeaveAsync(trio.Id, None);
        // After carol leaves, alice's copy no longer lists her.
        await RelayFixture.UntilAsync(async () => !(await a.Archive.GroupAsync(trio.Id, None))!.Has(c), "alice sees carol gone");
        // Session.ForgetAsync with a group id returns true and removes the group from carol's
        // archive.
        Assert.True(await carol.Session.ForgetAsync(trio.Id, None));
        Assert.Null(await carol.Session.Archive!.GroupAsync(trio.Id, None));
    }

    /// <summary>Removes the host's data folder once the context that holds it is gone.</summary>
    private sealed record Cleanup(string Folder) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            // Directory.Delete throws if the folder is already gone, so this runs once, after the
            // context has let go of its files.
            Directory.Delete(Folder, recursive: true);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Reads the group as stored in that member's own archive; null if the member holds no such
    /// group.
    /// </summary>
    private static Task<Group?> ReadingAsync(HostedSession member, Group group) => member.Session.Archive!.GroupAsync(group.Id, None);
}
