/*
 * Renders the chat page and the app's routes in a bUnit context whose services come from
 * AddPelratixHost over a temporary folder. InitializeAsync opens that context's Session on the
 * relay fixture before any test runs, and a second session created inside a test plays the other
 * person. Delivery and rendering both happen asynchronously, so tests wait on the archive through
 * RelayFixture.UntilAsync and on the markup through WaitForAssertion. DisposeAsync deletes the
 * folder only after the context, and with it the services built over that folder, has been
 * disposed.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Pelratix.App;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Tests.Client;
using Pelratix.UI;
using Pelratix.UI.Chat;

namespace Pelratix.Tests.UI;

/// <summary>The chat page over the program's own registration, with a session opened against the relay stand-in.</summary>
public sealed class ChatPageTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    /// <summary>
    /// Passed wherever the session APIs take a token; no test here cancels anything.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly BunitContext _context = new();
    /// <summary>
    /// A fresh folder for each instance, handed to AddPelratixHost; xUnit builds a new class
    /// instance for every test, so tests never share stored state.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;

    /// <summary>
    /// Resolved from the context's service provider on each access.
    /// </summary>
    private Session Session => _context.Services.GetRequiredService<Session>();

    public async Task InitializeAsync()
    {
        // Loose mode lets JS interop calls that no test set up return defaults instead of failing
        // the render.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddPelratixHost(_folder);
        // Opened here so that tests can read Session.Address, Correspondence and Archive as soon
        // as they start.
        await HostedSession.OpenAsync(Session, relay.Endpoint);
    }

    public async Task DisposeAsync()
    {
        await _context.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task It_shows_the_conversation_and_sends_a_typed_text()
    {
        var session = Session;
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        var (a, b) = (session.Address!.Value, bob.Session.Address!.Value);
        // Notes can only be exchanged once this side's link is up and the relay holds a prekey for
        // both addresses.
        await RelayFixture.UntilAsync(() => session.Link.IsConnected && relay.HasPrekey(a) && relay.HasPrekey(b), "both signed in");
        // Each side adds the other before bob writes, so the note lands in a known chat.
        await session.Correspondence!.AddAsync(b, None);
        await bob.Session.Correspondence!.AddAsync(a, None);
        await bob.Session.Correspondence.SendAsync(a, new Note("hello from bob") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await session.Archive!.MessagesAsync(b, 10, None)).Count > 0, "bob's note kept");

        // Symbols names the partner; the page loads its feed from the archive, which already holds
        // bob's note.
        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, b.Symbols));
        page.WaitForAssertion(() => Assert.Contains("hello from bob", page.Find("[data-feed]").TextContent));
        page.WaitForElement("[data-composer] textarea").Input("hello back");
        // The button is found by its localized title, so the selector follows
        // Messages.Dialogue.Send.
        page.Find($"[data-composer] button[title='{Messages.Dialogue.Send}']").Click();

        // Outgoing direction and the exact body tell the typed reply apart from bob's incoming
        // note.
        await RelayFixture.UntilAsync(async () => (await session.Archive!.MessagesAsync(b, 10, None))
            .Any(message => message is { Direction: Direction.Outgoing, Letter: Note { Body: "hello back" } }), "the typed text kept");
        page.WaitForAssertion(() => Assert.Contains("hello back", page.Find("[data-feed]").TextContent));
    }

    [Fact]
    public async Task A_chat_that_is_gone_leaves_for_the_list_even_when_its_script_finds_no_page()
    {
        // An identity that was never added as a contact, so its chat has nothing to show.
        using var stranger = await Identity.CreateAsync();
        // The script answers only once the page has gone, as a browser does when the page's elements went with it.
        var follow = new LateAnswer("follow");
        // Registered before the render, so the page's "follow" call stays pending until the test
        // fails it.
        _context.JSInterop.AddInvocationHandler(follow);
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        // Navigating before Routes renders makes the router start on the stranger's chat.
        navigation.NavigateTo("/chat/" + stranger.Address.Symbols);

        var app = _context.Render<Routes>();
        // The page has already moved on to the chat list while its "follow" call is still
        // unanswered.
        app.WaitForAssertion(() => Assert.EndsWith("/chats", navigation.Uri));
        // Runs on the renderer's dispatcher, so the late error arrives the way a browser reply
        // would.
        await app.InvokeAsync(() => follow.Fail("Cannot read properties of null (reading 'addEventListener')"));

        app.WaitForAssertion(() => Assert.Contains(Messages.Chats.Empty, app.Markup));
        // No element with the failed class means the late script error did not surface on the
        // list.
        Assert.Empty(app.FindAll(".failed"));
    }

    [Fact]
    public async Task A_group_one_has_left_shows_that_in_place_of_the_composer()
    {
        var session = Session;
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await RelayFixture.UntilAsync(() => session.Link.IsConnected && relay.HasPrekey(bob.Session.Address!.Value), "both signed in");
        var groups = session.Correspondence!.Groups;
        Group club = (await groups.CreateAsync("Club", [bob.Session.Address!.Value], None))!;
        await groups.LeaveAsync(club.Id, None);

        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.GroupId, club.Id));
        page.WaitForAssertion(() => Assert.Equal(Messages.Groups.NotMember, page.Find("[data-former]").TextContent));
        Assert.Empty(page.FindAll("[data-composer]"));
    }

    /// <summary>A script function that answers only when the test says, and then with an error.</summary>
    private sealed class LateAnswer(string identifier) : JSRuntimeInvocationHandlerBase<IJSObjectReference>(invocation => invocation.Identifier == identifier, false)
    {
        /// <summary>
        /// Completes the pending invocation with a JSException; until this is called the invocation
        /// has no answer.
        /// </summary>
        public void Fail(string message) => SetExceptionBase(new JSException(message));
    }
}
