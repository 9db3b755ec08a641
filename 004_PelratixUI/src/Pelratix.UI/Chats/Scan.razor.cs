using Pelratix.Client.Preferences;
using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Pelratix.UI.Glass;

namespace Pelratix.UI.Chats;

/// <summary>
/// The Scan surface — laser viewfinder, full bleed.
/// </summary>
/// <remarks>
/// <para>
/// Two ways in: scanning a contact's link opens a new chat; scanning another device's own
/// link invites it here. Which one is expected decides what this page does with a code,
/// not where reading comes from.
/// </para>
/// <para>
/// The reader lives on the script side. Where the camera is refused, the page says so and
/// the typed entry stays available, so nothing is dead.
/// </para>
/// </remarks>
[Route("/scan")]
public partial class Scan : ComponentBase, IAsyncDisposable
{
    private const string VideoId = "scan-video";

    /// <summary>
    /// Why the camera was asked for: <c>link</c> to invite another device, anything else
    /// (including nothing) for a contact's link.
    /// </summary>
    [SupplyParameterFromQuery(Name = "for")]
    public string? Purpose { get; set; }

    [Inject] private IJSRuntime Script { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private Session Session { get; set; } = default!;

    [Inject] private ISystemSettings Settings { get; set; } = default!;

    private bool IsLinking => Purpose == "link";

    private DotNetObjectReference<Scan>? _self;
    private string? _note;
    private string _pasted = "";
    private bool _isRefused, _isDone;

    /// <summary>
    /// The decoder has something to offer. Only the first usable one counts; a reading that
    /// doesn't fit says so as the moving label, and scanning starts again.
    /// </summary>
    [JSInvokable]
    public async Task OnScanned(string text)
    {
        // Set once a reading has been used, or on disposal. Readings the decoder still delivers
        // after that are ignored.
        if (_isDone)
            return;

        // In link mode only an invitation counts, and in contact mode only an address. A valid
        // code of the other kind is treated as unusable.
        if (IsLinking && Session.ReadInvitation(text) is not null)
        {
            _isDone = true;
            Navigation.NavigateTo("/devices/link");
            return;
        }

        if (!IsLinking && Address.TryParse(text, out var address))
        {
            _isDone = true;
            // The symbols are escaped so they survive as a query value. The new-chat page parses
            // them back from the query.
            Navigation.NavigateTo($"/new?address={Uri.EscapeDataString(address.Symbols)}");
            return;
        }

        _note = IsLinking ? Messages.Devices.NotAnInvitation : Messages.Scan.NotAnAddress;
        // Called from script, so the render goes through the component's dispatcher.
        await InvokeAsync(StateHasChanged);
        // After a miss the reader is started again, so scanning continues.
        await StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _isDone = true;

        // Stopping can fail once the script side is gone. That failure is ignored so disposal
        // still releases the reference.
        try { await Script.InvokeVoidAsync("pelratix.scan.stop"); }
        catch (Exception e) when (e is JSDisconnectedException or TaskCanceledException)
        {
        }

        _self?.Dispose();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Created once, before the reader starts, because the script needs it to call back into
        // this component.
        _self = DotNetObjectReference.Create(this);
        await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            await Script.InvokeVoidAsync("pelratix.scan.start", _self, VideoId);
            _isRefused = false;
        }
        catch (JSException)
        {
            // A failed start is taken to mean the camera was refused. The page then shows the
            // refusal, and typed entry stays reachable.
            _isRefused = true;
            StateHasChanged();
        }
    }

    private Task OpenSettingsAsync() => Settings.OpenAsync(CancellationToken.None);

    private void Close() => Navigation.NavigateTo(IsLinking ? "/devices" : "/new");

    private void TypeInstead() => Navigation.NavigateTo("/new");
}
