using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace Pelratix.UI.Design;

/// <summary>The long-press actions sheet - the line kept where it is,
/// the menu opening under it with the line's own tint behind the labels,
/// on a scrim that carries whatever other lines are doing.</summary>
/// <remarks>
/// A <c>dialog</c> shown modeless and dismissed here rather than through
/// <c>Escape</c> or the backdrop - part of the page, so a focus leaving it is
/// not a reason to go, with focus trapping kept for the tab only, which a list
/// in front of the scrim gives anywhere to escape to.
/// </remarks>
public partial class ContextMenu : ComponentBase, IAsyncDisposable
{
    private const double MenuWidth = 270;
    private const double Gap = 8;
    private const double Edge = 16;
    private const double RowHeight = 52;

    private ElementReference _dialog;
    private IJSObjectReference? _module;
    private Task<IJSObjectReference>? _importing;
    private DotNetObjectReference<ContextMenu>? _owner;
    private bool _isRendered;
    private bool _isShown;
    private bool _isDisposed;

    /// <summary>Whether the menu is requested to show.</summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>Where the line the menu belongs to stands, so the lifted
    /// copy lands on it and the menu on the space under it.</summary>
    [Parameter]
    public MenuAnchor Anchor { get; set; }

    /// <summary>The line itself, set off the list in front of the scrim -
    /// the caller's copy, so a preview that changed behind the press isn't
    /// left showing what was there when the press began.</summary>
    [Parameter]
    public RenderFragment? Lifted { get; set; }

    /// <summary>The menu itself - every command the line did not give itself.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>What the dialog is, for a reader using a screen reader.</summary>
    [Parameter]
    public string Label { get; set; } = null!;

    /// <summary>Raised where the gesture asks to go - which the caller records as closing,
    /// so the request no longer holds the menu shut.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>How many commands the menu holds, so its height is known
    /// before it is drawn.</summary>
    [Parameter]
    public int Count { get; set; } = 4;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>The lifted copy's box, over <see cref="Anchor"/>'s - whatever the
    /// anchoring guess got wrong between the screen and here is covered by the
    /// copy's scrim over it, and the menu reads as attached - which a menu that
    /// guessed wrong would not.</summary>
    private string LiftedStyle =>
        $"top:{Px(Anchor.Top)};left:{Px(Anchor.Left)};width:{Px(Anchor.Width)};height:{Px(Anchor.Height)}";

    /// <summary>Beneath the line's foot with a gap, else above its head -
    /// kept on screen in either of them, and its right edge near the line's,
    /// where a command on the near edge runs from.</summary>
    private string MenuStyle
    {
        get
        {
            // This is the estimated menu height, taken before the menu is drawn. The default Count
            // of 4 gives 4 * 52 + 8 = 216.
            var height = (Count * RowHeight) + Gap;

            // The menu goes below the line if it fits above the bottom margin. Otherwise it goes
            // above, but never higher than Edge, even if that overlaps the line.
            var top = Anchor.Top + Anchor.Height + Gap + height <= Anchor.ViewportHeight - Edge
                ? Anchor.Top + Anchor.Height + Gap
                : Math.Max(Edge, Anchor.Top - Gap - height);

            // The upper bound is raised to Edge so Clamp never gets a max below its min, which
            // would throw. On a 280px viewport, 280 - 270 - 16 = -6, so the menu sits at 16.
            var left = Math.Clamp(
                Anchor.Left + Anchor.Width - MenuWidth - Edge,
                Edge,
                Math.Max(Edge, Anchor.ViewportWidth - MenuWidth - Edge));

            return $"top:{Px(top)};left:{Px(left)}";
        }
    }

    [JSInvokable]
    public Task DismissAsync() =>
        OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        // This is set before any await, so an import still in flight sees it and releases what it
        // gets.
        _isDisposed = true;

        // After disposal, navigation must not reach OnClose.
        Navigation.LocationChanged -= OnLocationChanged;

        await ReleaseAsync();
    }

    protected override void OnInitialized()
    {
        // Following a command is not a thing to leave the list under the menu
        // so it could be pressed again - so leaving closes it too, the same
        // way departing a thread closes its pane.
        Navigation.LocationChanged += OnLocationChanged;
    }

    protected override void OnParametersSet()
    {
        // Drawn one render later than shown - the dialog is empty while it
        // measures where the line is for the copy, so the anchor only arrives
        // on the first render with it true.
        if (IsOpen)
            _isRendered = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a change between shown and hidden reaches the script, so repeated renders in the
        // same state do nothing.
        if (IsOpen == _isShown)
            return;

        _isShown = IsOpen;

        // The pending import is shared, so a render arriving during the first await reuses it
        // rather than importing the module twice.
        _module ??= await (_importing ??= Script
            .InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Design/Sheet.razor.js")
            .AsTask());

        // If disposal ran while the import was pending, it found no module to release, so the one
        // that just arrived is released here.
        if (_isDisposed)
        {
            await ReleaseAsync();
            return;
        }

        _owner ??= DotNetObjectReference.Create(this);

        if (IsOpen)
            await _module.InvokeVoidAsync("open", _dialog, _owner);
        else
        {
            await _module.InvokeVoidAsync("close", _dialog);

            // Unless shown again while the closing was in flight - so a new
            // press during a dismissal keeps the lifted copy.
            if (IsOpen)
                return;

            // Nothing else triggers a render here, so this one drops the dialog's content.
            _isRendered = false;
            StateHasChanged();
        }
    }

    /// <summary>Closing a menu somebody else is paying attention to is taking
    /// them somewhere in the back - nothing to be done about it the moment it
    /// happens to be open, so the page's own menu goes with it.</summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs change)
    {
        if (IsOpen)
            InvokeAsync(OnClose.InvokeAsync);
    }

    private async Task ReleaseAsync()
    {
        if (_module is { } reference)
        {
            // Cleared before awaiting, so a second release in parallel finds nothing to dispose
            // twice.
            _module = null;

            try
            {
                // Forgotten rather than the event taken off the node - the
                // page goes on, and the host still holds the element for a
                // render after this one.
                await reference.InvokeVoidAsync("forget", _dialog);
                await reference.DisposeAsync();
            }
            catch (Exception fault) when (fault is JSDisconnectedException or TaskCanceledException)
            {
            }
        }

        _owner?.Dispose();
        _owner = null;
    }

    /// <summary>A length in CSS pixels, culture-independent.</summary>
    private static string Px(double value) =>
        value.ToString("0.#", CultureInfo.InvariantCulture) + "px";
}
