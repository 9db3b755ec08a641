/*
 * Drives whole conversation tasks through the rendered screens: the chat list, the new chat
 * screen, the chat page, the letter banner and the new group page. Setup resolves my Session from
 * AddPelratixHost services and opens it on the relay. Each test then calls PeerAsync to sign in
 * other people, who are kept in _peers so that DisposeAsync can close them after the bUnit
 * context. Peers send through their Correspondence; arrivals are awaited in the archives with
 * ArrivedAsync or RelayFixture.UntilAsync, and the markup is checked through WaitForAssertion with
 * the shared Wait timeout. Open and ChooseAsync hold the repeated steps of opening a chat and
 * picking from a bubble's menu.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.App;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Tests.Client;
using Pelratix.UI;
using Pelratix.UI.Chat;
using Pelratix.UI.Chats;
using Pelratix.UI.Groups;

namespace Pelratix.Tests.UI;

/// <summary>
/// The conversation jobs as a person does them on the screens, over the program's own registration, with my session and
/// the people I write to signed in to the relay stand-in.
/// </summary>
public sealed class ConversationTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Timeout for markup waits that depend on messages crossing the relay.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly BunitContext _context = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;
    /// <summary>
    /// Every peer PeerAsync creates; each is disposed in DisposeAsync once the context is gone.
    /// </summary>
    private readonly List<HostedSession> _peers = [];
    /// <summary>
    /// Set in InitializeAsync; until then it is null, so no member may read it earlier.
    /// </summary>
    private Session _me = null!;

    /// <summary>
    /// Throws if the session has no address yet, so it is only valid after OpenAsync has run.
    /// </summary>
    private Address Me => _me.Address!.Value;
    private NavigationManager Navigation => _context.Services.GetRequiredService<NavigationManager>();

    public async Task InitializeAsync()
    {
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddPelratixHost(_folder);
        _me = _context.Services.GetRequiredService<Session>();
        await HostedSession.OpenAsync(_me, relay.Endpoint);
    }

    public async Task DisposeAsync()
    {
        await _context.DisposeAsync();
        foreach (var peer in _peers)
            await peer.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task The_list_puts_the_newest_chat_first_marks_the_unread_and_its_search_opens_the_chat_at_the_match()
    {
        var (carol, c) = await PeerAsync(isKnown: true);
        var (bob, b) = await PeerAsync(isKnown: true);
        // Carol writes first and bob second, so bob's chat is the newer one and must lead the
        // list.
        await WriteAsync(carol, Me, "hello from carol");
        await ArrivedAsync(_me, c, "hello from carol");
        await WriteAsync(bob, Me, "bob asks about apples");
        // Kept for its Id, which the search link must carry.
        var found = await ArrivedAsync(_me, b, "bob asks about apples");

        var list = _context.Render<ChatList>();
        list.WaitForAssertion(() =>
        {
            var rows = list.FindAll("[data-chat]");
            // Rows follow their newest message: bob's chat comes before carol's.
            Assert.Equal([b.Symbols, c.Symbols], rows.Select(row => row.GetAttribute("data-chat")));
            // Neither chat has been opened yet, so every row still carries the unseen mark.
            Assert.All(rows, row => Assert.NotNull(row.QuerySelector($"[aria-label='{Messages.Chats.Unseen}']")));
            Assert.Contains("bob asks about apples", rows[0].TextContent);
        }, Wait);
        // Searching makes the list link straight to the matching message.
        await list.InvokeAsync(() => list.Find("input[type=search]").Input("apples"));
        // For example, an Id g gives /chat/{bob's symbols}?at=g&q=apples.
        var href = $"/chat/{b.Symbols}?at={found.Id}&q=apples";
        list.WaitForAssertion(() => Assert.Contains(list.FindAll("a"), link => link.GetAttribute("href") == href), Wait);

        // Navigating before Open makes the page render with the query string, so it opens at the
        // match.
        Navigation.NavigateTo(href);
        var page = Open(b);
        // One match for "apples", shown as match 1 of 1.
        page.WaitForAssertion(() => Assert.Contains(Messages.Format(Messages.Dialogue.FindCount, 1, 1), page.Find("[data-find]").TextContent), Wait);
        // The matched bubble is highlighted with the outline-accent class.
        Assert.Contains("outline-accent", page.Find($"[data-message='{found.Id}']").ClassName);
        // Once the search is cleared, the plain rows return, and bob's chat, now opened, must no
        // longer be unseen.
        await list.InvokeAsync(() => list.Find("input[type=search]").Input(""));
        list.WaitForAssertion(() => Assert.Null(list.Find($"[data-chat='{b.Symbols}']").QuerySelector($"[aria-label='{Messages.Chats.Unseen}']")), Wait);
    }

    [Fact]
    public async Task A_chat_starts_from_a_typed_address_and_my_address_is_shown_and_copied()
    {
        // Bob is signed in but not added, so the screen has to look him up.
        var (_, b) = await PeerAsync(isKnown: false);
        // Made locally and never signed in to the relay, so a lookup of it must fail.
        using var stranger = await Identity.CreateAsync();
        var screen = _context.Render<NewChat>();
        IElement Field() => screen.Find($"input[aria-label='{Messages.Chats.ContactLabel}']");
        IElement Button(string text) => screen.FindAll("button").Single(button => button.TextContent.Trim() == text);

        // Text that isn't an address raises no alert and leaves Start disabled.
        await screen.InvokeAsync(() => Field().Input("not an address"));
        Assert.Empty(screen.FindAll("[role=alert]"));
        Assert.True(Button(Messages.Chats.Start).HasAttribute("disabled"));
        await screen.InvokeAsync(() => Field().Input(stranger.Address.Display));
        // A well-formed address the relay doesn't know gives the Unknown alert.
        screen.WaitForAssertion(() => Assert.Equal(Messages.Chats.Unknown, screen.Find("[role=alert]").TextContent), Wait);
        await screen.InvokeAsync(() => Field().Input(b.Display));
        screen.WaitForAssertion(() => Assert.Contains(Messages.Chats.Found, screen.Markup), Wait);
        await screen.InvokeAsync(() => Button(Messages.Chats.Start).Click());
        screen.WaitForAssertion(() => Assert.EndsWith("/chat/" + b.Symbols, Navigation.Uri), Wait);
        // Starting the chat both navigates to it and stores bob as a contact.
        Assert.NotNull(await _me.Archive!.ContactAsync(b, None));

        await screen.InvokeAsync(() => Button(Messages.Chats.MyAddressQr).Click());
        screen.WaitForAssertion(() => Assert.NotNull(screen.Find($"[aria-label='{Me.Display}']")));
        await screen.InvokeAsync(() => Button(Messages.Common.Copy).Click());
        // Copy goes through the pelratix.copy script with my display address as its first
        // argument.
        screen.WaitForAssertion(() => Assert.Equal(Me.Display, _context.JSInterop.VerifyInvoke("pelratix.copy").Arguments[0]));
        // The button then reads Copied.
        screen.WaitForAssertion(() => Assert.NotNull(Button(Messages.Common.Copied)));
    }

    [Fact]
    public async Task A_text_is_delivered_with_its_marks_a_draft_is_kept_and_typing_shows_only_while_the_setting_is_on()
    {
        var (bob, b) = await PeerAsync(isKnown: true);
        var page = Open(b);
        // The asterisks mark bold text, and the feed renders "soon" in a .font-bold element.
        await page.InvokeAsync(() => page.Find("[data-composer] textarea").Input("see you *soon*"));
        await page.InvokeAsync(() => page.Find($"[data-composer] button[title='{Messages.Dialogue.Send}']").Click());
        page.WaitForAssertion(() => Assert.Contains(Messages.Dialogue.Delivered, page.Find("[data-feed]").TextContent), Wait);
        Assert.Equal("soon", page.Find("[data-feed] .font-bold").TextContent);

        // With ShowsTyping off, bob's typing signal must not show; the fixed half-second wait
        // gives it time to arrive, because the absence of text cannot be waited for.
        _me.ShowsTyping = false;
        await bob.Session.Correspondence!.TellTypingAsync(Me, None);
        await Task.Delay(500);
        Assert.DoesNotContain(Messages.Dialogue.Typing, page.Find("header").TextContent);
        _me.ShowsTyping = true;
        await bob.Session.Correspondence.TellTypingAsync(Me, None);
        page.WaitForAssertion(() => Assert.Contains(Messages.Dialogue.Typing, page.Find("header").TextContent), Wait);

        // Disposing the components with text in the box must store it as the contact's draft, and
        // a fresh Open fills the textarea from that draft.
        await page.InvokeAsync(() => page.Find("[data-composer] textarea").Input("half a thought"));
        await _context.DisposeComponentsAsync();
        await RelayFixture.UntilAsync(async () => (await _me.Archive!.ContactAsync(b, None))?.Draft == "half a thought", "the draft kept");
        Assert.Equal("half a thought", Open(b).Find("[data-composer] textarea").GetAttribute("value"));
    }

    [Fact]
    public async Task A_reply_a_reaction_taken_back_and_an_edit_reach_the_other_side()
    {
        var (bob, b) = await PeerAsync(isKnown: true);
        await WriteAsync(bob, Me, "are you coming?");
        var asked = await ArrivedAsync(_me, b, "are you coming?");
        var page = Open(b);

        // Reply puts the quoted note in the replying bar above the composer.
        await ChooseAsync(page, "are you coming?", Messages.Dialogue.Reply);
        page.WaitForAssertion(() => Assert.Contains("are you coming?", page.Find("[data-replying]").TextContent));
        await page.InvokeAsync(() => page.Find("[data-composer] textarea").Input("yes"));
        await page.InvokeAsync(() => page.Find($"[data-composer] button[title='{Messages.Dialogue.Send}']").Click());
        var reply = await ArrivedAsync(bob.Session, Me, "yes");
        // Bob's copy of the reply points back at the note it answers.
        Assert.Equal(asked.Id, ((Note)reply.Letter).ReplyTo);

        // Reactions are chosen from the menu by their emoji; ReactionsAsync joins bob's stored
        // emoji into one string.
        await ChooseAsync(page, "are you coming?", "👍");
        await RelayFixture.UntilAsync(async () => await ReactionsAsync(bob, asked.Id) == "👍", "bob sees the reaction");
        page.WaitForElement("[data-feed] [data-reactions] button[data-emoji='👍']");
        // Clicking my own reaction in the feed takes it back, which leaves bob's string empty.
        await page.InvokeAsync(() => page.Find("[data-feed] [data-reactions] button[data-emoji='👍']").Click());
        await RelayFixture.UntilAsync(async () => await ReactionsAsync(bob, asked.Id) == "", "bob sees it taken back");

        // Edit fills the composer with the current body, and saving sends the new text.
        await ChooseAsync(page, "yes", Messages.Dialogue.Edit);
        page.WaitForAssertion(() => Assert.Equal("yes", page.Find("[data-composer] textarea").GetAttribute("value")));
        await page.InvokeAsync(() => page.Find("[data-composer] textarea").Input("yes, at six"));
        await page.InvokeAsync(() => page.Find("[data-composer] [data-save-edit]").Click());
        // Bob's copy must both hold the new body and carry an EditedAt time.
        await RelayFixture.UntilAsync(async () => (await bob.Session.Archive!.MessageAsync(reply.Id, None))?.Letter is Note { Body: "yes, at six", EditedAt: not null },
            "bob reads the edit");
        page.WaitForAssertion(() => Assert.Contains("yes, at six", page.Find("[data-feed]").TextContent), Wait);
        Assert.Contains(Messages.Dialogue.Edited, page.Find("[data-feed] .edited").TextContent);
    }

    [Fact]
    public async Task Copying_puts_the_words_on_the_clipboard_and_deleting_here_can_be_undone_before_it_lasts()
    {
        var (bob, b) = await PeerAsync(isKnown: true);
        await WriteAsync(bob, Me, "keep or drop");
        var kept = await ArrivedAsync(_me, b, "keep or drop");
        var page = Open(b);
        string Feed() => page.Find("[data-feed]").TextContent;

        // Copy passes the bubble's text to pelratix.copy.
        await ChooseAsync(page, "keep or drop", Messages.Common.Copy);
        page.WaitForAssertion(() => Assert.Equal("keep or drop", _context.JSInterop.VerifyInvoke("pelratix.copy").Arguments[0]));

        // Deleting here hides the bubble at once, but Undo brings it back, and the archive still
        // holds it.
        await ChooseAsync(page, "keep or drop", Messages.Dialogue.DeleteHere);
        page.WaitForAssertion(() => Assert.DoesNotContain("keep or drop", Feed()));
        await page.InvokeAsync(() => page.FindAll("button").Single(button => button.TextContent.Trim() == Messages.Common.Undo).Click());
        page.WaitForAssertion(() => Assert.Contains("keep or drop", Feed()));
        Assert.NotNull(await _me.Archive!.MessageAsync(kept.Id, None));

        // With no Undo this time, the message leaves the archive only after the undo period has
        // passed, which UntilAsync waits out.
        await ChooseAsync(page, "keep or drop", Messages.Dialogue.DeleteHere);
        await RelayFixture.UntilAsync(async () => await _me.Archive!.MessageAsync(kept.Id, None) is null, "deleted once the undo has passed");
    }

    [Fact]
    public async Task A_failed_text_goes_again_from_its_retry_and_a_file_in_flight_is_stopped()
    {
        var (bob, b) = await PeerAsync(isKnown: true);
        // Sent and delivered first, then marked Failed, so the page shows the NotSent state with
        // its send-again button.
        var sent = await _me.Correspondence!.SendAsync(b, new Note("second try") { WrittenAt = DateTimeOffset.UtcNow }, None);
        await RelayFixture.UntilAsync(async () => (await _me.Archive!.MessageAsync(sent!.Id, None))!.Delivery == Delivery.Delivered, "delivered");
        await _me.Archive!.MarkAsync(sent!.Id, Delivery.Failed, None); // as a send the relay never took is kept
        var page = Open(b);
        string Feed() => page.Find("[data-feed]").TextContent;

        page.WaitForAssertion(() => Assert.Contains(Messages.Dialogue.NotSent, Feed()));
        await page.InvokeAsync(() => page.Find("[data-feed] button.send-again").Click());
        page.WaitForAssertion(() => Assert.DoesNotContain(Messages.Dialogue.NotSent, Feed()), Wait);
        // After a retry the archive no longer marks the message Failed.
        Assert.NotEqual(Delivery.Failed, (await _me.Archive.MessageAsync(sent.Id, None))!.Delivery);

        // 16 << 20 is 16 × 1,048,576 = 16,777,216 bytes.
        var file = new Attachment("large.bin", "application/octet-stream", new byte[16 << 20]) { WrittenAt = DateTimeOffset.UtcNow };
        // The task is kept rather than awaited, so the file is still in flight when the stop
        // control is clicked.
        var sending = _context.Services.GetRequiredService<Conversation>().SendAsync(file, None);
        // The click sits inside the retried assertion, so it happens as soon as the stop control
        // exists.
        page.WaitForAssertion(() => page.Find("[data-feed] [data-stop]").Click(), Wait);
        await sending.WaitAsync(Wait);
        // A stopped file is removed from my archive, left off the feed, and never reaches bob.
        await RelayFixture.UntilAsync(async () => await _me.Archive.MessageAsync(file.Id, None) is null, "the stopped file taken back");
        page.WaitForAssertion(() => Assert.DoesNotContain("large.bin", Feed()));
        Assert.Null(await bob.Session.Archive!.MessageAsync(file.Id, None));
    }

    [Fact]
    public async Task A_letter_for_another_chat_chimes_shows_its_banner_and_a_tap_opens_that_chat()
    {
        var (_, c) = await PeerAsync(isKnown: true);
        var (bob, b) = await PeerAsync(isKnown: true);
        // Arrivals are listened for before bob writes, so his letter reaches the banner.
        _context.Services.GetRequiredService<LetterArrivals>().Listen();
        // Carol's chat is the open one, so bob's letter is for another chat.
        Open(c);
        var banner = _context.Render<LetterBanner>();

        await WriteAsync(bob, Me, "are you there?");
        banner.WaitForAssertion(() => Assert.Contains("are you there?", banner.Find("[role=status]").TextContent), Wait);
        // The chime plays the Received sound through pelratix.sound.play.
        banner.WaitForAssertion(() => Assert.Equal(nameof(Sound.Received), _context.JSInterop.VerifyInvoke("pelratix.sound.play").Arguments[0]));
        await banner.InvokeAsync(() => banner.Find("button.letter-body").Click());
        banner.WaitForAssertion(() => Assert.EndsWith("/chat/" + b.Symbols, Navigation.Uri), Wait);
        // Tapping the banner opens bob's chat and dismisses the banner.
        Assert.Empty(banner.FindAll("[role=status]"));
    }

    [Fact]
    public async Task An_offensive_letter_stays_hidden_until_shown_and_reporting_it_sends_the_report_and_removes_it()
    {
        var (bob, b) = await PeerAsync(isKnown: true);
        // The filter is switched on before the letter arrives, so the letter is hidden the first
        // time it is drawn.
        _me.FiltersObjectionable = true;
        await WriteAsync(bob, Me, "you stupid bitch");
        var rude = await ArrivedAsync(_me, b, "you stupid bitch");
        var page = Open(b);
        string Feed() => page.Find("[data-feed]").TextContent;

        page.WaitForAssertion(() => Assert.Contains(Messages.Filter.Hidden, Feed()));
        Assert.DoesNotContain("stupid", Feed());
        // The reveal button shows this one letter's text.
        await page.InvokeAsync(() => page.Find("[data-feed] button.reveal").Click());
        page.WaitForAssertion(() => Assert.Contains("you stupid bitch", Feed()));

        await ChooseAsync(page, "you stupid bitch", Messages.Report.Action);
        Assert.Contains(Messages.Report.MessageLead, page.Markup);
        // The reason is picked among the radio items by its Spam label.
        await page.InvokeAsync(() => page.FindAll("[role=radio]").Single(reason => reason.TextContent.Contains(Messages.Report.Spam)).Click());
        await page.InvokeAsync(() => page.FindAll("button").Single(button => button.TextContent.Trim() == Messages.Report.Send).Click());
        page.WaitForAssertion(() => Assert.Contains(Messages.Report.Sent, page.Markup), Wait);
        // A sent report also removes the reported letter from my archive.
        await RelayFixture.UntilAsync(async () => await _me.Archive!.MessageAsync(rude.Id, None) is null, "the reported letter removed");
    }

    [Fact]
    public async Task A_group_is_formed_on_its_page_from_members_who_stay_picked_while_the_page_is_drawn_again()
    {
        var (_, c) = await PeerAsync(isKnown: true);
        var (_, b) = await PeerAsync(isKnown: true);
        var page = _context.Render<NewGroupPage>();
        // Rows are told apart by each member's short address in their text.
        IElement Row(Address member) => page.FindAll("[role=checkbox]").Single(row => row.TextContent.Contains(member.Short));
        // Both known peers are offered, so there are exactly two rows.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("[role=checkbox]").Count), Wait);

        await page.InvokeAsync(() => Row(b).Click());
        await page.InvokeAsync(() => Row(c).Click());
        // Drawing the page again must not lose the picks, so both rows stay aria-checked.
        page.Render();
        Assert.All([b, c], member => Assert.Equal("true", Row(member).GetAttribute("aria-checked")));

        await page.InvokeAsync(() => page.FindAll("button").Single(button => button.TextContent.Trim() == Messages.Groups.Next).Click());
        await page.InvokeAsync(() => page.Find("input").Input("Friends"));
        await page.InvokeAsync(() => page.FindAll("button").Single(button => button.TextContent.Trim() == Messages.Groups.Create).Click());
        page.WaitForAssertion(() => Assert.Contains("/group/", Navigation.Uri), Wait);
        // The group's Id is the last segment of the /group/ address.
        var group = await _me.Archive!.GroupAsync(Guid.Parse(Navigation.Uri.Split('/')[^1]), None);
        // Members are me first, then b and c in the order they were clicked.
        Assert.Equal([Me, b, c], group!.Members);
    }

    /// <summary>Another person signed in to the relay; known to me and knowing me when <paramref name="isKnown"/>.</summary>
    private async Task<(HostedSession Peer, Address Address)> PeerAsync(bool isKnown)
    {
        var peer = await HostedSession.CreateAsync(relay.Endpoint);
        _peers.Add(peer);
        Address b = peer.Session.Address!.Value;
        // Waits until my link is up and the relay holds prekeys for both of us; otherwise the
        // first letter could have no prekey to go out on.
        await RelayFixture.UntilAsync(() => _me.Link.IsConnected && relay.HasPrekey(Me) && relay.HasPrekey(b), "both signed in");
        // When known, both sides add each other, which lets later notes land in a known chat.
        if (isKnown)
        {
            await _me.Correspondence!.AddAsync(b, None);
            await peer.Session.Correspondence!.AddAsync(Me, None);
        }
        return (peer, b);
    }

    /// <summary>
    /// Stamped with the sender's own clock; the returned message may be null.
    /// </summary>
    private static Task<Message?> WriteAsync(HostedSession from, Address to, string text) =>
        from.Session.Correspondence!.SendAsync(to, new Note(text) { WrittenAt = from.Clock.GetUtcNow() }, None);

    /// <summary>The note <paramref name="text"/> from <paramref name="peer"/>, once the session keeps it.</summary>
    private static async Task<Message> ArrivedAsync(Session session, Address peer, string text)
    {
        Message? found = null;
        // found is assigned inside the predicate, so once the wait ends it holds the match; only
        // the 50 messages the archive hands back are searched.
        await RelayFixture.UntilAsync(async () => (found = (await session.Archive!.MessagesAsync(peer, 50, None))
            .FirstOrDefault(message => message.Letter is Note note && note.Body == text)) is not null, "kept: " + text);
        return found!;
    }

    private static async Task<string> ReactionsAsync(HostedSession at, Guid message) =>
        string.Concat((await at.Session.Archive!.MessageAsync(message, None))!.Reactions.Select(reaction => reaction.Emoji));

    private IRenderedComponent<ChatPage> Open(Address peer)
    {
        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, peer.Symbols));
        // Waits until the header shows the peer's short address, so callers get a page whose chat
        // has loaded.
        page.WaitForAssertion(() => Assert.Contains(peer.Short, page.Find("header").TextContent), Wait);
        return page;
    }

    /// <summary>Opens the menu of the bubble holding <paramref name="text"/> and chooses the item named <paramref name="item"/>.</summary>
    private static async Task ChooseAsync(IRenderedComponent<ChatPage> page, string text, string item)
    {
        // Waits for the text to be on screen, then uses the last bubble that holds it.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("[data-message]"), bubble => bubble.TextContent.Contains(text)), Wait);
        // The menu button sits in the bubble's parent, not in the bubble itself.
        await page.InvokeAsync(() => page.FindAll("[data-message]").Last(bubble => bubble.TextContent.Contains(text))
            .ParentElement!.QuerySelector($"button[title='{Messages.Dialogue.MessageMenu}']")!.Click());
        // Items match by their trimmed text or their data-emoji, so named actions and reactions
        // are chosen the same way.
        IElement? Item() => page.FindAll($"[role=menu][aria-label='{Messages.Dialogue.MessageMenu}'] button")
            .SingleOrDefault(choice => choice.TextContent.Trim() == item || choice.GetAttribute("data-emoji") == item);
        // The menu draws after the click, so its item is waited for before being clicked.
        page.WaitForAssertion(() => Assert.NotNull(Item()), Wait);
        await page.InvokeAsync(() => Item()!.Click());
    }
}
