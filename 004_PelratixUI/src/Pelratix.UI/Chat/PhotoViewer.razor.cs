/*
 * Shows one message's photo, video or file in a dialog and offers reply, save, delete and close
 * actions through the parent's callbacks. The dialog is opened and closed by a JavaScript module,
 * which is imported once on first use and reused afterwards. Each parameter change resolves the
 * media URL, and each render after that opens or closes the dialog only if whether a message is
 * set has changed. Disposal marks the component as disposed and releases the module and the .NET
 * reference that was handed to script.
 */
using Pelratix.Core.Conversations;
using Pelratix.UI.Layout;
using Pelratix.UI.Glass;
using Pelratix.UI.Platform.Media;
using Pelratix.UI.Words;
using static Pelratix.UI.Messages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chat;

public partial class PhotoViewer : ComponentBase, IAsyncDisposable
{
    ElementReference Dialog;
    IJSObjectReference? Module;
    Task<IJSObjectReference>? Importing;
    DotNetObjectReference<PhotoViewer>? Owner;
    string? Url;
    bool IsShown;
    ElementReference More;
    Glass.Menu? Menu;
    bool IsDisposed;
    [Parameter] public Message? Message { get; set; }
    [Parameter] public string? Author { get; set; }
    [Parameter] public EventCallback OnReply { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }
    [Parameter] public EventCallback OnDelete { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] Photos? Photos { get; set; }

    bool IsFile => Message?.Letter is Attachment file && !Photos.IsPhoto(file) && !Photos.IsVideo(file);
    bool IsVideo => Message?.Letter is { } letter && Photos.IsVideo(letter);
    string? FileName => (Message?.Letter as Attachment)?.Name;
    [Inject] WindowSize? WindowSize { get; set; }
    /// <summary>
    /// On a phone, a photo or video fills the screen, so the header is laid out over the media
    /// instead of taking its own row.
    /// </summary>
    bool IsOnBlack => WindowSize!.IsPhone && Message != null && !IsFile;
    string HeaderPlace => IsOnBlack
        ? "absolute inset-x-0 top-0 z-10 items-start px-[76px] pt-[calc(16px+var(--safe-top))]"
        : WindowSize!.IsPhone
            ? "relative h-[calc(68px+var(--safe-top))] items-center px-[76px] pt-[var(--safe-top)]"
            : "relative h-[84px] items-center px-24";

    [Inject] IJSRuntime? Script { get; set; }

    [JSInvokable]
    public Task DismissAsync() => OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        IsDisposed = true;
        await ReleaseAsync();
    }

    protected override async Task OnParametersSetAsync()
        => Url = Message is { } message ? await Photos.UrlOfAsync(message) : null;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var isOpen = Message is not null;
        // Only a change between shown and hidden reaches script, so ordinary re-renders with the
        // same message do nothing here.
        if (isOpen == IsShown)
            return;

        IsShown = isOpen;
        // The pending import task is kept so renders that arrive before it finishes await the same
        // import instead of starting another.
        Module ??= await (Importing ??= Script!.InvokeAsync<IJSObjectReference>("import",
            $"./_content/Pelratix.UI/{nameof(Glass)}/{nameof(Dialog)}.razor.js").AsTask());
        // Disposal can happen while the import is awaited, so a module obtained after that point
        // is released at once.
        if (IsDisposed)
        {
            await ReleaseAsync();
            return;
        }
        Owner ??= DotNetObjectReference.Create(this);
        await Module.InvokeVoidAsync(isOpen ? "open" : "close", Dialog, Owner, false);
    }

    async Task ReleaseAsync()
    {
        if (Module is { } module)
        {
            // The field is cleared before any await, so a second call finds nothing to forget or
            // dispose.
            Module = null;
            try { await module.InvokeVoidAsync("forget", Dialog); await module.DisposeAsync(); }
            catch (Exception error) when (error is JSDisconnectedException or TaskCanceledException) { }
        }
        Owner?.Dispose();
        Owner = null;
    }

    /// <summary>
    /// A click whose Detail is 0 was not counted as a pointer click, and that flag is passed on to
    /// the menu.
    /// </summary>
    Task OpenMenuAsync(MouseEventArgs click) => Menu?.OpenAsync(More, click.Detail == 0, true) ?? Task.CompletedTask;

    Task SaveAsync() => OnSave.InvokeAsync();

    /// <summary>
    /// Compares local calendar dates, so a message from yesterday at 21:05 reads as the yesterday
    /// label, a comma and the clock time, and older ones show their day.
    /// </summary>
    static string When(DateTimeOffset at)
    {
        var day = at.ToLocalTime().Date;
        var today = DateTime.Now.Date;
        return (day == today ? Common.Today
            : day == today.AddDays(-1) ? Common.YesterdayCapital
            : Times.Day(at)) + ", " + Times.Clock(at);
    }
}
