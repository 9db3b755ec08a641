using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.App;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Tests.Client;
using Pelratix.UI;
using Pelratix.UI.Chat;

namespace Pelratix.Tests.UI;

/// <summary>The chat page over the program's own registration, with a session opened against the relay stand-in.</summary>
public sealed class ChatPageTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly BunitContext _context = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _context.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task It_shows_the_conversation_and_sends_a_typed_text()
    {
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddPelratixHost(_folder);
        var session = _context.Services.GetRequiredService<Session>();
        await HostedSession.OpenAsync(session, relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        var (a, b) = (session.Address!.Value, bob.Session.Address!.Value);
        await RelayFixture.UntilAsync(() => session.Link.IsConnected && relay.HasPrekey(a) && relay.HasPrekey(b), "both signed in");
        await session.Correspondence!.AddAsync(b, None);
        await bob.Session.Correspondence!.AddAsync(a, None);
        await bob.Session.Correspondence.SendAsync(a, new Note("hello from bob") { WrittenAt = bob.Clock.GetUtcNow() }, None);
        await RelayFixture.UntilAsync(async () => (await session.Archive!.MessagesAsync(b, 10, None)).Count > 0, "bob's note kept");

        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, b.Symbols));
        page.WaitForAssertion(() => Assert.Contains("hello from bob", page.Find("[data-feed]").TextContent));
        page.WaitForElement("[data-composer] textarea").Input("hello back");
        page.Find($"[data-composer] button[title='{Messages.Dialogue.Send}']").Click();

        await RelayFixture.UntilAsync(async () => (await session.Archive!.MessagesAsync(b, 10, None))
            .Any(message => message is { Direction: Direction.Outgoing, Letter: Note { Body: "hello back" } }), "the typed text kept");
        page.WaitForAssertion(() => Assert.Contains("hello back", page.Find("[data-feed]").TextContent));
    }
}
