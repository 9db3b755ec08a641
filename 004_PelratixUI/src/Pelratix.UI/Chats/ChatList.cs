/*
 * Shows the conversation list and its row menu, taking the rows, the search state and the query
 * from the injected Inbox, which it opens on start and closes on disposal. Inbox.Changed only
 * re-renders, because the list keeps no copy of its own. After the first render a script module
 * watches the row container and calls OpenMenuAsync back, which anchors the menu below the row's
 * centre: a row at top 100, left 20, width 300, height 60 opens it at 170, 160. The more button
 * reaches the same ChatMenu directly, and the key ChatMenu reports marks the row.
 */
using Pelratix.UI.Design;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chats;

/// <summary>
/// The list pane of the chats: the way to a new chat and to the settings, the switch to the calls, the banners,
/// the search, and one row for each conversation, the open one marked; a long press, a right-click or the row's
/// more button opens the row's menu. It holds the inbox open while shown.
/// </summary>
public class ChatList : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured from the rendered ChatMenu; until then, menu requests finish without doing
    /// anything.
    /// </summary>
    private ChatMenu? _menu;
    /// <summary>
    /// Set through ChatMenu.OnOpenChanged; null when no menu is open.
    /// </summary>
    private string? _menuKey;
    /// <summary>
    /// The nav that holds the rows, handed to the script so that one watcher covers every row.
    /// </summary>
    private ElementReference _rows;
    private IJSObjectReference? _module;
    private IJSObjectReference? _presses;
    /// <summary>
    /// Lets script call back into this component; it is disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<ChatList>? _owner;

    /// <summary>The key of the row a chat is open on.</summary>
    [Parameter] public string? Selected { get; set; }

    [Inject] private Inbox Inbox { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime Script { get; set; } = default!;

    /// <summary>Called from the page on a long press or a right-click on a row, with the row's rectangle.</summary>
    [JSInvokable]
    public Task OpenMenuAsync(string key, double top, double left, double width, double height, double viewportWidth, double viewportHeight)
        => _menu?.OpenAsync(key, left + width / 2, top + height) ?? Task.CompletedTask;

    /// <summary>
    /// Releases the inbox before any script call, so it is closed even if the window is already
    /// gone. The watcher is told to dispose in script before its reference is released, and only
    /// disconnect or cancellation errors are swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Inbox.Changed -= OnChanged;
        Inbox.Close();
        try
        {
            if (_presses is not null)
            {
                await _presses.InvokeVoidAsync("dispose");
                await _presses.DisposeAsync();
            }
            if (_module is not null) await _module.DisposeAsync();
        }
        catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException)
        {
            // The window is gone already.
        }
        _owner?.Dispose();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before opening, so a Changed raised while the inbox opens still re-renders
        // the list.
        Inbox.Changed += OnChanged;
        await Inbox.OpenAsync(CancellationToken.None);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, because _rows is filled by the first render; running it again would call
        // watch a second time.
        if (!firstRender) return;
        _owner = DotNetObjectReference.Create(this);
        _module = await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/modules/presses.js");
        // The callback name comes from nameof, so it always matches the JSInvokable method.
        _presses = _module is null ? null : await _module.InvokeAsync<IJSObjectReference>("watch", _rows, _owner, "chat", nameof(OpenMenuAsync));
    }

    /// <summary>
    /// Inbox may raise Changed off the renderer's context; InvokeAsync brings the re-render back
    /// onto it.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    private void Go(string place) => Navigation.NavigateTo(place);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex min-h-0 flex-1 flex-col");

        builder.OpenComponent<TopBar>(2);
        builder.AddComponentParameter(3, nameof(TopBar.ChildContent), (RenderFragment)(bar =>
        {
            bar.OpenElement(0, "div");
            bar.AddAttribute(1, "class", "flex items-center gap-2 px-4 pt-3 pb-2");
            bar.OpenElement(2, "h1");
            bar.AddAttribute(3, "class", "m-0 min-w-0 flex-1 truncate text-[22px]/7 font-semibold text-label");
            bar.AddContent(4, Messages.Chats.Title);
            bar.CloseElement();
            bar.OpenComponent<RoundButton>(5);
            bar.AddComponentParameter(6, nameof(RoundButton.Shape), Glyphs.Markup[Glyph.Edit]);
            bar.AddComponentParameter(7, nameof(RoundButton.Label), Messages.Chats.NewTitle);
            bar.AddComponentParameter(8, nameof(RoundButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/new")));
            bar.CloseComponent();
            bar.OpenComponent<RoundButton>(9);
            bar.AddComponentParameter(10, nameof(RoundButton.Shape), Glyphs.Markup[Glyph.Settings]);
            bar.AddComponentParameter(11, nameof(RoundButton.Label), Messages.Settings.Title);
            bar.AddComponentParameter(12, nameof(RoundButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/settings")));
            bar.CloseComponent();
            bar.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PlaceSwitch>(15);
        builder.CloseComponent();
        builder.OpenComponent<ListBanners>(16);
        builder.CloseComponent();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "shrink-0 px-4 pb-2");
        builder.OpenComponent<SearchField>(19);
        builder.AddComponentParameter(20, nameof(SearchField.Value), Inbox.Query);
        // Typing goes straight to Inbox.Search, and the field's value is read back from
        // Inbox.Query on each render.
        builder.AddComponentParameter(21, nameof(SearchField.ValueChanged), EventCallback.Factory.Create<string>(this, Inbox.Search));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "nav");
        builder.AddAttribute(23, "class", "flex min-h-0 flex-1 flex-col overflow-y-auto px-2");
        builder.AddAttribute(24, "aria-label", Messages.Chats.Title);
        builder.AddElementReferenceCapture(25, reference => _rows = reference);
        // While searching, results replace the rows entirely. The empty message shows only when
        // lines are loaded and there are none; null lines render nothing.
        if (Inbox.IsSearching)
        {
            builder.OpenComponent<SearchResults>(26);
            builder.AddComponentParameter(27, nameof(SearchResults.Selected), Selected);
            builder.CloseComponent();
        }
        else if (Inbox.Lines is { Count: 0 })
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "flex flex-col items-center gap-2 px-6 pt-10 text-center");
            builder.OpenElement(30, "h2");
            builder.AddAttribute(31, "class", "m-0 text-empty-title");
            builder.AddContent(32, Messages.Chats.Empty);
            builder.CloseElement();
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "m-0 text-body text-label-secondary");
            builder.AddContent(35, Messages.Chats.EmptyLead);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (ChatLine line in Inbox.Lines ?? [])
            {
                builder.OpenComponent<ConversationRow>(36);
                builder.AddComponentParameter(37, nameof(ConversationRow.Line), line);
                builder.AddComponentParameter(38, nameof(ConversationRow.IsSelected), line.Key == Selected);
                // Keeps the row marked while its menu is open, whichever way the menu was opened.
                builder.AddComponentParameter(39, nameof(ConversationRow.IsMenuOpen), line.Key == _menuKey);
                // The more button passes its own key and opening, so this path needs no rectangle
                // from script.
                builder.AddComponentParameter(40, nameof(ConversationRow.OnMore), EventCallback.Factory.Create<(string Key, MenuOpening Opening)>(this,
                    more => _menu?.OpenAsync(more.Key, more.Opening) ?? Task.CompletedTask));
                // Keyed by conversation, so rows keep their state as the inbox reorders them.
                builder.SetKey(line.Key);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        // Rendered after the nav so that one menu serves every row; its reference capture fills
        // _menu.
        builder.OpenComponent<ChatMenu>(41);
        builder.AddComponentParameter(42, nameof(ChatMenu.OnOpenChanged), EventCallback.Factory.Create<string?>(this, key => _menuKey = key));
        builder.AddComponentReferenceCapture(43, reference => _menu = (ChatMenu)reference);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
