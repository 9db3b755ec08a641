/*
 * Shows a bottom sheet with the files that the page script has staged for sharing, and lets the
 * user pick a chat to send them to. Initialization opens the inbox only when the session is open
 * and otherwise sends the user home. After the first render, the staged shelf is read through JS
 * interop, and if nothing is staged the page moves on to the chat list. The dialog stays shut
 * until that shelf arrives, then shows previews, a file count, a search box and the filtered chat
 * rows. Inbox change events re-render the sheet, and disposal unsubscribes, closes the inbox only
 * if this page opened it, and releases the preview URLs.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Design;
using Moon = Pelratix.UI.Glass.Moon;
using MoonGroup = Pelratix.UI.Glass.MoonGroup;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chats;

/// <summary>
/// The share sheet opened from the OS share menu: it shows the staged files and lets the user
/// send them on to any chat.
/// </summary>
[Route("/share")]
public class SharePage : ComponentBase, IAsyncDisposable
{
    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private Inbox Inbox { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    /// <summary>
    /// Search text bound to the search field; each change re-renders the sheet, so the chat list is
    /// filtered again.
    /// </summary>
    private string _query = string.Empty;
    /// <summary>
    /// Null until the first-render peek returns a shelf. While it is null, the dialog is closed and
    /// its content is empty.
    /// </summary>
    private SharedShelf? _shelf;
    /// <summary>
    /// Set only after the session check passes, so disposal closes the inbox only when this page
    /// opened it.
    /// </summary>
    private bool _isOpened;

    /// <summary>
    /// Rebuilt on every access. A null inbox list counts as empty, and blocked chats and those not
    /// matching the query are dropped.
    /// </summary>
    private IReadOnlyList<ChatLine> Shown
    {
        get
        {
            var shown = new List<ChatLine>();
            shown.AddRange((Inbox.Lines ?? Array.Empty<ChatLine>())
                .Where(line => !line.IsBlocked && IsSought(line)));
            return shown;
        }
    }

    /// <summary>
    /// Dissolves every staged shelf on every way out — the sheet's close, sending to a chat, and
    /// plainly navigating away (back, a tapped link) — so the blobs never outlive the share.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        Inbox.Changed -= OnChanged;
        // Skipped when initialization redirected home, because the inbox was never opened in that
        // case.
        if (_isOpened) Inbox.Close();
        // Only a shelf that was actually peeked has URLs to release.
        if (_shelf is { } shelf) await ReleaseAsync(shelf);
    }

    protected override async Task OnInitializedAsync()
    {
        if (Session.Stage != Stage.Open)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }
        // The subscription and the flag are set before the await. If the page is disposed while
        // the inbox is still opening, it still unsubscribes and closes the inbox.
        Inbox.Changed += OnChanged;
        _isOpened = true;
        await Inbox.OpenAsync(CancellationToken.None);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is only reliable once the component has rendered, so the shelf is read here,
        // once, and not when the session check failed.
        if (!firstRender || !_isOpened) return;
        try
        {
            _shelf = await Script.InvokeAsync<SharedShelf?>("pelratix.shelf.peek");
        }
        catch (JSException)
        {
            // A failing script call is treated the same as having nothing staged.
            _shelf = null;
        }
        if (_shelf is null)
        {
            // With no staged files there is nothing to share. The replace flag keeps this empty
            // sheet out of the back history.
            Navigation.NavigateTo("/chats", replace: true);
            return;
        }
        // This component has to re-render itself because the first render ran with a null shelf
        // and a closed dialog.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Dialog>(0);
        // The dialog opens only once the shelf is known, so it never flashes open empty.
        builder.AddComponentParameter(1, "IsOpen", _shelf is not null);
        builder.AddComponentParameter(2, "IsSheet", true);
        builder.AddComponentParameter(3, "Title", Messages.Share.SendTo);
        builder.AddComponentParameter(4, "CloseLabel", Messages.Common.Close);
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(sheet =>
        {
            if (_shelf is not { } shelf) return;

            sheet.OpenElement(7, "div");
            sheet.AddAttribute(8, "class", "flex items-center gap-2");
            sheet.AddAttribute(9, "data-shared");
            sheet.OpenElement(10, "span");
            sheet.AddAttribute(11, "class", "flex shrink-0 -space-x-3");
            // Stacked previews: an item with a URL shows as an image, and one without shows an
            // icon chosen by its video flag.
            foreach (var item in shelf.Shown)
            {
                sheet.OpenElement(12, "span");
                sheet.AddAttribute(13, "class", "grid size-11 place-items-center overflow-hidden rounded-[10px] bg-tint/12 text-label-secondary shadow-[0_0_0_2px_var(--a-water-bg-elevated)]");
                if (item.Url is not null)
                {
                    sheet.OpenElement(14, "img");
                    sheet.AddAttribute(15, "src", item.Url);
                    sheet.AddAttribute(16, "alt");
                    sheet.AddAttribute(17, "draggable", "false");
                    sheet.AddAttribute(18, "class", "size-full object-cover");
                    sheet.CloseElement();
                }
                else
                {
                    sheet.OpenComponent<Icon>(19);
                    sheet.AddComponentParameter(20, "Shape", item.IsVideo
                        ? "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />"
                        : "<path d=\"M6 22a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h8a2.4 2.4 0 0 1 1.704.706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1-2 2z\" /> <path d=\"M14 2v5a1 1 0 0 0 1 1h5\" />");
                    sheet.AddComponentParameter(21, "Class", "size-5");
                    sheet.CloseComponent();
                }
                sheet.CloseElement();
            }
            sheet.CloseElement();
            sheet.AddMarkupContent(22, "\r\n            ");
            sheet.OpenElement(23, "span");
            sheet.AddAttribute(24, "class", "min-w-0 truncate text-body text-label-secondary");
            // The count text uses the shelf's own Count, not the number of preview items, and
            // picks the one, few or many word form.
            sheet.AddContent(25, Counts.Of(shelf.Count, Messages.Share.FileOne, Messages.Share.FileFew, Messages.Share.FileMany));
            sheet.CloseElement();
            sheet.CloseElement();
            sheet.AddMarkupContent(26, "\r\n        ");

            sheet.OpenComponent<SearchField>(27);
            sheet.AddComponentParameter(28, "Value", _query);
            // Storing the query is enough, because the EventCallback re-renders this component and
            // Shown filters again.
            sheet.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, query => { _query = query; }));
            sheet.AddComponentParameter(30, "Placeholder", Messages.Groups.Search);
            sheet.CloseComponent();
            sheet.AddMarkupContent(31, "\r\n        ");

            sheet.OpenElement(32, "nav");
            sheet.AddAttribute(33, "class", "-mx-2 flex max-h-[min(420px,55dvh)] flex-col overflow-y-auto");
            sheet.AddAttribute(34, "aria-label", Messages.Chats.Title);
            foreach (var line in Shown)
            {
                sheet.OpenElement(35, "div");
                sheet.AddAttribute(36, "class", "pb-0.5");
                // Keying each row by the chat key lets rows keep their identity as the list is
                // filtered.
                sheet.SetKey(line.Key);
                sheet.OpenComponent<ChatRow>(37);
                sheet.AddComponentParameter(38, "Title", line.Title);
                sheet.AddComponentParameter(39, "IsAddress", line.IsAddress);
                sheet.AddComponentParameter(40, "Preview", VerifiedOf(line));
                sheet.AddComponentParameter(41, "PreviewShape", IsVerified(line)
                    ? "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> <path d=\"m16 9-5.5 5.5L8 12\" />"
                    : null);
                // The lambda captures this iteration's line, so each row sends to its own chat.
                sheet.AddComponentParameter(42, "OnPress", EventCallback.Factory.Create(this, () => SendTo(line)));
                sheet.AddComponentParameter(43, "PressLabel", LabelOf(line));
                sheet.AddAttribute(44, "Avatar", (RenderFragment)(avatar =>
                {
                    if (line.IsGroup)
                    {
                        avatar.OpenElement(45, "span");
                        avatar.AddAttribute(46, "class", "flex [--ring:var(--a-water-bg-secondary)]");
                        avatar.OpenComponent<MoonGroup>(47);
                        avatar.AddComponentParameter(48, "Seeds", line.Seeds);
                        avatar.AddComponentParameter(49, "Size", 40);
                        avatar.CloseComponent();
                        avatar.CloseElement();
                        return;
                    }
                    avatar.OpenElement(50, "span");
                    avatar.AddAttribute(51, "class", "flex");
                    avatar.OpenComponent<Moon>(52);
                    // A chat that is not a group must have at least one seed, because the first
                    // one seeds its avatar.
                    avatar.AddComponentParameter(53, "Seed", line.Seeds[0]);
                    avatar.AddComponentParameter(54, "Size", 40);
                    avatar.CloseComponent();
                    avatar.CloseElement();
                }));
                sheet.CloseComponent();
                sheet.CloseElement();
            }
            // The empty message waits for a loaded inbox list, so it does not appear while the
            // chats are still loading.
            if (Shown.Count == 0 && Inbox.Lines is not null)
            {
                sheet.OpenElement(55, "p");
                sheet.AddAttribute(56, "class", "m-0 px-2 py-6 text-center text-body text-label-secondary");
                sheet.AddContent(57, Messages.Search.Nothing);
                sheet.CloseElement();
            }
            sheet.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private bool IsSought(ChatLine line)
    {
        // Example: the query " ab cd " trims to "ab cd" for the title match. It becomes "abcd" for
        // the seed match, which is ordinal and ignores case.
        var query = _query.Trim();
        return query.Length == 0
            || line.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || line.Seeds.Any(seed => seed.Contains(query.Replace(" ", string.Empty, StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing entry, a missing contact or an unset VerifiedAt all give false.
    /// </summary>
    private bool IsVerified(ChatLine line) => Inbox.Of(line.Key)?.Contact?.VerifiedAt.HasValue == true;

    private string VerifiedOf(ChatLine line)
    {
        // Groups show their member count in place of a verification word.
        if (Inbox.Of(line.Key)?.Group is { } group)
            return Counts.Of(group.Members.Count, Messages.Groups.MemberOne, Messages.Groups.MemberFew, Messages.Groups.MemberMany);
        var word = IsVerified(line) ? Messages.Common.Verified : Messages.Common.Unverified;
        // Upper-cases only the first character with the current culture, so "verified" becomes
        // "Verified".
        return char.ToUpper(word[0]) + word[1..];
    }

    private static string LabelOf(ChatLine line) => Messages.Share.SendTo + " · " + line.Title;

    private void SendTo(ChatLine line)
    {
        // The shelf is not cleared here, unlike on close. The chat route gets the flag, and
        // disposal releases the preview URLs.
        Navigation.NavigateTo(line.Route + "?shared=1");
    }

    private async Task CloseAsync()
    {
        try
        {
            // Clearing is best effort. A script error must not stop the navigation below.
            await Script.InvokeVoidAsync("pelratix.shelf.clear");
        }
        catch (JSException)
        {
        }
        Navigation.NavigateTo("/chats");
    }

    private async Task ReleaseAsync(SharedShelf shelf)
    {
        try
        {
            // Every preview URL is passed, including nulls. The listed errors, raised when the
            // script side is gone or the call is cancelled during teardown, are ignored.
            await Script.InvokeVoidAsync("pelratix.shelf.release", shelf.Shown.Select(item => item.Url).ToArray());
        }
        catch (Exception exception) when (exception is JSException or JSDisconnectedException or TaskCanceledException)
        {
        }
    }

    // The staged files — exactly what the sheet offers to send.
    private sealed record SharedShelf(int Count, IReadOnlyList<SharedItem> Shown);

    /// <summary>
    /// Url is null when the item has no image preview, and IsVideo then picks the icon.
    /// </summary>
    private sealed record SharedItem(string? Url, bool IsVideo);
}
