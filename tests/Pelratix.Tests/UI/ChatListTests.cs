/*
 * Renders the chat UI with bUnit. The first test builds a real session through AddPelratixHost in
 * a temporary folder, signs it in to the fixture's relay, and adds a hosted peer once its prekey
 * is published. After sending the peer a note, it waits for the ChatList row that links to that
 * chat. The second test renders ChatRow alone to check accent-insensitive highlighting of a
 * search.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.App;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Tests.Client;
using Pelratix.UI.Chats;
using Pelratix.UI.Glass;

namespace Pelratix.Tests.UI;

public class ChatListTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task The_chat_list_shows_a_conversation_that_has_a_message()
    {
        var folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;
        try
        {
            await using var peer = await HostedSession.CreateAsync(relay.Endpoint);
            await using (var context = new BunitContext())
            {
                // Loose mode answers JavaScript calls that have no setup with default values
                // instead of failing the render.
                context.JSInterop.Mode = JSRuntimeMode.Loose;
                context.Services.AddPelratixHost(folder);
                var session = context.Services.GetRequiredService<Session>();
                await HostedSession.OpenAsync(session, relay.Endpoint);
                await RelayFixture.UntilAsync(() => session.Link.IsConnected, "signed in to the relay");
                Address b = peer.Session.Address!.Value;
                // Adding the peer needs its prekey on the relay, so the test waits until the peer
                // has published it.
                await RelayFixture.UntilAsync(() => relay.HasPrekey(b), "the peer's prekey published");
                Assert.Equal(ContactSearchOutcome.Found, (await session.Correspondence!.AddAsync(b, None)).Outcome);
                await session.Correspondence.SendAsync(b, new Note("hello from the list") { WrittenAt = DateTimeOffset.UtcNow }, None);

                var list = context.Render<ChatList>();

                // The row appears only once the sent message reaches the list, so the assertion is
                // retried as the component re-renders, for up to ten seconds.
                list.WaitForAssertion(() =>
                {
                    var row = list.Find($"[data-chat='{b.Symbols}']");
                    Assert.Contains(b.Short, row.TextContent);
                    Assert.Contains("hello from the list", row.TextContent);
                    Assert.Equal("/chat/" + b.Symbols, row.GetAttribute("href"));
                }, TimeSpan.FromSeconds(10));
            }
        }
        finally
        {
            // Runs after the inner await using has disposed the context and its session, which
            // lets the folder be removed.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void A_search_typed_with_a_separate_accent_marks_the_accented_word_at_the_end_of_the_preview()
    {
        using var context = new BunitContext();
        var row = context.Render<ChatRow>(parameters => parameters
            .Add(p => p.Title, "Carol")
            .Add(p => p.Preview, "see you at the café")
            .Add(p => p.Sought, "cafe\u0301"));

        // "cafe" followed by the combining acute accent U+0301 must match the precomposed "café"
        // in the preview, and the highlighted span holds the preview's own spelling.
        Assert.Equal("café", row.Find("span[class='font-semibold text-label']").TextContent);
    }
}
