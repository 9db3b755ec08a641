using Microsoft.AspNetCore.Components.Routing;
using Pelratix.Client.Media;

namespace Pelratix.UI.Design;

/// <summary>
/// A draggable bottom sheet: a handle pill and a close ×, the title as a real heading, an optional description,
/// then its content and actions. The surface is the native <c>&lt;dialog&gt;</c>, opened and closed by
/// Sheet.razor.js.
/// </summary>
/// <remarks>
/// Open and close are a change of the <c>IsOpen</c> parameter and never an imperative call. The content stays
/// rendered until the sheet has closed, which is what lets the close animation finish.
/// </remarks>
public partial class Sheet : ComponentBase, IAsyncDisposable
{
    private readonly string _titleId = $"sheet-{Guid.NewGuid():N}";
    private readonly string _descriptionId = $"sheet-{Guid.NewGuid():N}-d";

    /// <summary>
    /// The surface of the sheet.
    /// </summary>
    private ElementReference _dialog;

    /// <summary>
    /// The module, fetched once and reused for every open and close.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// The fetch of the module, so that a second open racing the first shares it rather than fetching it twice.
    /// </summary>
    private Task<IJSObjectReference>? _importing;

    /// <summary>
    /// The reference the script calls back through.
    /// </summary>
    private DotNetObjectReference<Sheet>? _owner;

    /// <summary>
    /// Whether the content is rendered: from opening until the close has finished.
    /// </summary>
    private bool _isRendered;

    /// <summary>
    /// The state the surface was last brought to, so that a render that does not change <see cref="IsOpen"/> is
    /// not answered by another open or close.
    /// </summary>
    private bool _isShown;

    /// <summary>
    /// Whether the sheet has been disposed.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Whether the sheet is, or is animating to be, open.
    /// </summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>
    /// Raised when the sheet is dismissed, by its close control, the script or a navigation away.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// The sheet’s title, as a real heading.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>
    /// Whether the title stays in the tree for the screen reader while being hidden from sight, for a sheet whose
    /// content leads and whose name should not.
    /// </summary>
    [Parameter]
    public bool IsTitleHidden { get; set; }

    /// <summary>
    /// A line of supporting text beneath the title.
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// The sheet’s content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The sheet’s footer actions.
    /// </summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IHaptics Haptics { get; set; } = null!;

    /// <summary>Dismisses the sheet; called by the close control and by the script.</summary>
    [JSInvokable]
    public Task DismissAsync() => OnClose.InvokeAsync();

    /// <summary>Plays the click haptic at the script's request.</summary>
    [JSInvokable]
    public void Cross() => Haptics.Play(Haptic.Light);

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _isDisposed = true;
        Navigation.LocationChanged -= OnLocationChanged;
        await ReleaseAsync();
    }

    protected override void OnInitialized()
    {
        // Pulling the rug out from under the sheet is an unanswerable close: navigating away mid-confirmation would
        // leave the decision unmade. Route that through the ordinary close path.
        Navigation.LocationChanged += OnLocationChanged;
    }

    protected override void OnParametersSet()
    {
        if (IsOpen)
        {
            _isRendered = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsOpen == _isShown)
        {
            return;
        }

        _isShown = IsOpen;

        _module ??= await (_importing ??= Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Design/Sheet.razor.js").AsTask());

        if (_isDisposed)
        {
            await ReleaseAsync();
            return;
        }

        _owner ??= DotNetObjectReference.Create(this);

        if (IsOpen)
        {
            await _module.InvokeVoidAsync("open", _dialog, _owner);
        }
        else
        {
            await _module.InvokeVoidAsync("close", _dialog);

            // A reopen that landed while the exit was playing keeps the sheet rendered; opening an element that is
            // already open is a no-op, and its exit has been cancelled rather than finished.
            if (IsOpen)
            {
                return;
            }

            _isRendered = false;
            StateHasChanged();
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs change)
    {
        if (IsOpen)
        {
            _ = InvokeAsync(OnClose.InvokeAsync);
        }
    }

    private async Task ReleaseAsync()
    {
        if (_module is { } module)
        {
            _module = null;

            try
            {
                await module.InvokeVoidAsync("forget", _dialog).ConfigureAwait(false);
                await module.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is JSDisconnectedException or TaskCanceledException)
            {
                // The circuit is gone and with it every subscription. The listeners die with the browser.
            }
        }

        _owner?.Dispose();
        _owner = null;
    }
}
