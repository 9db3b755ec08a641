using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Pelratix.UI.Glass;

/// <summary>A popover context menu beside its anchor, placed by the browser and closed by any press outside it. The consumer opens it with the anchor's reference, or at a point from a right-click, and learns from <see cref="OnClose"/> when it closed.</summary>
public class Menu : ComponentBase, IAsyncDisposable
{
    private ElementReference _menu;
    private IJSObjectReference? _module;
    private DotNetObjectReference<Menu>? _owner;

    /// <summary>The menu items.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>The wider panel of 240 pt, for items whose trailing content needs the room, instead of the <c>220</c> pt panel.</summary>
    [Parameter]
    public bool IsWide { get; set; }

    /// <summary>The element name announced to VoiceOver.</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>Raised when the menu closes, by a choice or a press outside it.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    /// <summary>Shows the menu beside the anchor. A keyboard open starts on the first item; end aligns its trailing edge with the anchor's.</summary>
    public async Task OpenAsync(ElementReference anchor, bool isByKeyboard = false, bool isEnd = false)
        => await (await ModuleAsync()).InvokeVoidAsync("openAt", _menu, anchor, isByKeyboard, _owner, isEnd);

    /// <summary>Shows the menu at a point, from a right-click. Above, when set, is handed to the script with the point.</summary>
    public async Task OpenAsync(double x, double y, double? above = null)
        => await (await ModuleAsync()).InvokeVoidAsync("openAtPoint", _menu, x, y, _owner, above);

    /// <summary>Called from script when the browser closed the menu.</summary>
    [JSInvokable]
    public Task ClosedAsync() => OnClose.InvokeAsync();

    /// <summary>Disposes the owner, and the script only when one was loaded; a window that is already gone does not fail the wind-down.</summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _owner?.Dispose();

        if (_module is null)
        {
            return;
        }

        try
        {
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The window closed underneath it; nothing runs there to release.
        }
    }

    private async Task<IJSObjectReference> ModuleAsync()
    {
        _owner ??= DotNetObjectReference.Create(this);
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Glass/Menu.razor.js");
        return _module;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "popover", "auto");
        builder.AddAttribute(2, "role", "menu");
        builder.AddAttribute(3, "aria-label", Label);
        builder.AddAttribute(4, "class", $"pop-in glass-popup fixed inset-auto m-0 outline-none open:flex {(IsWide ? "w-[240px] phone:w-[300px]" : "w-[220px] phone:w-[275px]")} flex-col overflow-visible rounded-menu p-[5px] phone:rounded-[15px] phone:p-2");
        builder.AddElementReferenceCapture(5, element => _menu = element);
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}
