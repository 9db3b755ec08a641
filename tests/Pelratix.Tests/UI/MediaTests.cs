/*
 * Covers photos, files and voice notes sent from the chat page, and the chat list's row menu, with
 * two signed-in sessions: mine, resolved from AddPelratixHost services, and bob's, created on the
 * relay fixture. InitializeAsync opens both, waits for the link and both prekeys, and adds each to
 * the other's contacts, so every test starts with a known chat between _a and _b. Each test sets
 * up the script calls a browser would answer, such as voice start and stop and photo re-encoding,
 * through bUnit's interop, with Handed wrapping the returned bytes as a stream reference. Results
 * are read back from the archives through Kept, Dialogue and Contact.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Pelratix.App;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Tests.Client;
using Pelratix.UI;
using Pelratix.UI.Chat;
using Pelratix.UI.Chats;
using Pelratix.UI.Platform.Media;

namespace Pelratix.Tests.UI;

/// <summary>
/// Photos, files and voice notes sent from the chat page, and the chat list's row menu, over the program's own
/// registration with a session opened against the relay stand-in; the other side is a second session.
/// </summary>
public sealed class MediaTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly BunitContext _context = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-ui-").FullName;
    private Session _session = null!;
    private HostedSession _bob = null!;
    /// <summary>
    /// _a is my address and _b bob's, both set once the two sessions have them.
    /// </summary>
    private Address _a, _b;

    public async Task InitializeAsync()
    {
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddPelratixHost(_folder);
        _session = _context.Services.GetRequiredService<Session>();
        await HostedSession.OpenAsync(_session, relay.Endpoint);
        _bob = await HostedSession.CreateAsync(relay.Endpoint);
        (_a, _b) = (_session.Address!.Value, _bob.Session.Address!.Value);
        await RelayFixture.UntilAsync(() => _session.Link.IsConnected && relay.HasPrekey(_a) && relay.HasPrekey(_b), "both signed in");
        await _session.Correspondence!.AddAsync(_b, None);
        await _bob.Session.Correspondence!.AddAsync(_a, None);
    }

    public async Task DisposeAsync()
    {
        // Bob's session is closed before the context and the folder go.
        await _bob.DisposeAsync();
        await _context.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task A_voice_note_left_from_a_call_records_as_its_chat_opens()
    {
        // Starting the microphone succeeds for any arguments.
        _context.JSInterop.SetupVoid("pelratix.voice.start", _ => true).SetVoidResult();
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        // The voice=1 query asks the page to start recording as soon as it opens.
        navigation.NavigateTo(navigation.Uri + "?voice=1");
        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, _b.Symbols));
        page.WaitForElement("[data-composer]");
        // The recording has gone straight to the Locked stage.
        page.WaitForAssertion(() => Assert.Equal(RecordingStage.Locked, _context.Services.GetRequiredService<Recording>().Stage));
    }

    [Fact]
    public async Task A_photo_and_a_file_picked_on_the_page_arrive_whole_and_one_over_the_limit_gets_its_sheet()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3], text = "plain file body"u8.ToArray();
        // Whatever the page asks to re-encode comes back as these bytes, so the sent photo is
        // checked against them.
        _context.JSInterop.Setup<IJSStreamReference>("pelratix.photo.reencode", _ => true).SetResult(new Handed(jpeg));
        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, _b.Symbols));
        page.WaitForElement("[data-composer]");
        // The test uses the picker at index 0 for the photo and the one at index 2 for the file.
        var pickers = page.FindComponent<AttachMenu>().FindComponents<InputFile>();

        // 16 * 1024 * 1024 + 1 = 16,777,217 bytes; this file is not sent, and the too-large sheet
        // opens holding it.
        pickers[2].UploadFiles(InputFileContent.CreateFromBinary(new byte[16 * 1024 * 1024 + 1], "big.bin"));
        page.WaitForAssertion(() => Assert.Equal("big.bin", page.FindComponent<TooLargeSheet>().Instance.File?.Name));
        // A smaller file chosen from the sheet's own picker replaces it, and the sheet clears its
        // File.
        page.FindComponent<TooLargeSheet>().FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(text, "notes.txt", contentType: "text/plain"));
        page.WaitForAssertion(() => Assert.Null(page.FindComponent<TooLargeSheet>().Instance.File));
        pickers[0].UploadFiles(InputFileContent.CreateFromBinary([0x89, 0x50, 0x4E, 0x47], "pic.png", contentType: "image/png"));
        // Sending only starts once the picked photo gives the composer its single send button.
        page.WaitForAssertion(() => Assert.Single(page.FindAll($"[data-composer] button[title='{Messages.Dialogue.Send}']")));
        await page.Find($"[data-composer] button[title='{Messages.Dialogue.Send}']").ClickAsync(new());

        await RelayFixture.UntilAsync(async () => (await Kept<Attachment>(_bob.Session, _a)).Length == 2, "bob keeps the file and the photo");
        var kept = await Kept<Attachment>(_bob.Session, _a);
        Assert.Contains(kept, file => file is { Name: "notes.txt", MediaType: "text/plain" } && file.Content.SequenceEqual(text));
        // The photo arrives as pic.jpg with image/jpeg and the re-encoded bytes, not as the png
        // that was picked.
        Assert.Contains(kept, photo => photo is { Name: "pic.jpg", MediaType: "image/jpeg" } && photo.Content.SequenceEqual(jpeg));
        // The rejected file never went out.
        Assert.DoesNotContain(kept, file => file.Name == "big.bin");
    }

    [Fact]
    public async Task A_voice_note_recorded_on_the_page_arrives_whole_and_a_refused_microphone_gets_its_sheet()
    {
        byte[] clip = [0x1A, 0x45, 0xDF, 0xA3, 9, 8, 7];
        // The first start fails as a refused microphone does, which must open the NoMic sheet.
        _context.JSInterop.SetupVoid("pelratix.voice.start", _ => true).SetException(new JSException("NotAllowedError"));
        var page = _context.Render<ChatPage>(parameters => parameters.Add(p => p.Symbols, _b.Symbols));
        page.WaitForElement("[data-composer]");
        var recorder = page.FindComponent<VoiceRecorder>();
        await recorder.InvokeAsync(recorder.Instance.PressAsync);
        page.WaitForAssertion(() => Assert.True(page.FindComponent<NoMicSheet>().Instance.IsOpen));

        // The same calls are set up again, this time to succeed; stop returns the clip as
        // audio/webm lasting 1500 ms.
        _context.JSInterop.SetupVoid("pelratix.voice.start", _ => true).SetVoidResult();
        _context.JSInterop.Setup<BrowserVoiceRecorder.Recorded?>("pelratix.voice.stop", _ => true)
            .SetResult(new BrowserVoiceRecorder.Recorded(new Handed(clip), "audio/webm", 1500));
        // Found again after the render that showed the sheet, rather than reusing the earlier
        // handle.
        recorder = page.FindComponent<VoiceRecorder>();
        await recorder.InvokeAsync(recorder.Instance.PressAsync);
        // The press is held 100 ms past Recording.Shortest before it is released.
        await Task.Delay(Recording.Shortest + TimeSpan.FromMilliseconds(100));
        await recorder.InvokeAsync(recorder.Instance.ReleaseAsync);

        await RelayFixture.UntilAsync(async () => (await Kept<VoiceNote>(_bob.Session, _a)).Length == 1, "bob keeps the voice note");
        var voice = (await Kept<VoiceNote>(_bob.Session, _a)).Single();
        // The 1500 ms that stop reported becomes the note's Duration.
        Assert.Equal(("audio/webm", TimeSpan.FromMilliseconds(1500)), (voice.MediaType, voice.Duration));
        Assert.Equal(clip, voice.Content);
    }

    [Fact]
    public async Task The_row_menu_marks_read_and_unread_mutes_sets_the_lifetime_blocks_clears_and_deletes()
    {
        await Say("unread");
        // Bob's note must be unseen first, so Mark read has something to change.
        await RelayFixture.UntilAsync(async () => (await Dialogue()).HasUnseen, "bob's note unseen");
        var list = _context.Render<ChatList>();
        // Waits until bob's row appears, which needs the archive to load.
        list.WaitForAssertion(() => list.Find($"[data-chat='{_b.Symbols}']"), TimeSpan.FromSeconds(10));
        // The menu as ChatMenu opens it on a right-click, opened again until the list has caught up with the last change.
        async Task Choose(string item, string? confirm = null)
        {
            AngleSharp.Dom.IElement? row = null;
            await RelayFixture.UntilAsync(async () =>
            {
                // Opens the menu the way a right-click does, reopening it on each round until it
                // offers the item, since the list may not have drawn the last change yet.
                await list.InvokeAsync(() => list.Instance.OpenMenuAsync(_b.Symbols, 0, 0, 300, 80, 1100, 800));
                // The prefix match also finds menuitemcheckbox and menuitemradio entries.
                return (row = list.FindAll("[role^=menuitem]").FirstOrDefault(row => row.TextContent.Trim() == item)) is not null;
            }, "the menu offers " + item);
            await row!.ClickAsync(new());
            // Some actions ask for confirmation in a dialog, whose button has the given text.
            if (confirm is not null)
                await list.FindAll("dialog button").First(button => button.TextContent.Trim() == confirm).ClickAsync(new());
        }

        await Choose(Messages.Chats.MarkRead);
        await RelayFixture.UntilAsync(async () => !(await Dialogue()).HasUnseen, "marked read");
        await Choose(Messages.Chats.MarkUnread);
        await RelayFixture.UntilAsync(async () => (await Dialogue()).HasUnseen, "marked unread");
        await Choose(Messages.Contact.Mute);
        // Muting sets MutedUntil to a time in the future, and unmuting clears it.
        await RelayFixture.UntilAsync(async () => (await Contact())?.MutedUntil > DateTimeOffset.UtcNow, "muted");
        await Choose(Messages.Contact.Unmute);
        await RelayFixture.UntilAsync(async () => (await Contact())?.MutedUntil is null, "unmuted");
        await Choose(Messages.Contact.LifetimeHour);
        await RelayFixture.UntilAsync(async () => (await Contact())?.Lifetime == TimeSpan.FromHours(1), "a lifetime of an hour");

        // The block confirmation button has the same text as the menu item.
        await Choose(Messages.Contact.Block, Messages.Contact.Block);
        await RelayFixture.UntilAsync(async () => (await Contact())?.BlockedAt is not null, "blocked");
        // Bob's side sees this note as Delivered, yet my archive must never keep it.
        var hidden = await Say("while blocked");
        await RelayFixture.UntilAsync(async () => (await _bob.Session.Archive!.MessageAsync(hidden!.Id, None))?.Delivery == Delivery.Delivered,
            "the note while blocked taken");
        await Choose(Messages.Contact.Unblock);
        await RelayFixture.UntilAsync(async () => (await Contact())?.BlockedAt is null, "unblocked");
        await Say("after");
        // Notes sent after unblocking are kept again.
        await RelayFixture.UntilAsync(async () => (await Kept<Note>(_session, _b)).Any(note => note.Body == "after"), "the note after the block");
        Assert.DoesNotContain(await Kept<Note>(_session, _b), note => note.Body == "while blocked");

        await Choose(Messages.Contact.Clear, Messages.Contact.Clear);
        // Clear empties the chat's messages, and Delete then removes the contact itself.
        await RelayFixture.UntilAsync(async () => (await _session.Archive!.MessagesAsync(_b, 10, None)).Count == 0, "cleared");
        await Choose(Messages.Contact.Delete, Messages.Contact.Delete);
        await RelayFixture.UntilAsync(async () => await Contact() is null, "deleted");
    }

    private Task<Message?> Say(string text) =>
        _bob.Session.Correspondence!.SendAsync(_a, new Note(text) { WrittenAt = _bob.Clock.GetUtcNow() }, None);

    /// <summary>
    /// Throws unless there is exactly one dialogue with bob.
    /// </summary>
    private async Task<Dialogue> Dialogue() => (await _session.Archive!.DialoguesAsync(None)).Single(dialogue => dialogue.Contact.Address == _b);

    private Task<Contact?> Contact() => _session.Archive!.ContactAsync(_b, None);

    /// <summary>
    /// Reads at most 10 of the chat's messages and keeps only the letters of type T.
    /// </summary>
    private static async Task<T[]> Kept<T>(Session session, Address peer) where T : Letter =>
        (await session.Archive!.MessagesAsync(peer, 10, None)).Select(message => message.Letter).OfType<T>().ToArray();

    /// <summary>Bytes as the page hands them to .NET: a stream reference.</summary>
    private sealed class Handed(byte[] bytes) : IJSStreamReference
    {
        public long Length => bytes.Length;
        /// <summary>
        /// Every call opens a new MemoryStream over the same array, so the bytes can be read more
        /// than once.
        /// </summary>
        public ValueTask<Stream> OpenReadStreamAsync(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<Stream>(new MemoryStream(bytes));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
