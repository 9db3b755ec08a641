using Pelratix.Client.Media;
using Pelratix.Protocol;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// The browser call mesh, through <c>wwwroot/media.js</c>. One connection
/// per peer — the other side of a chat, or each other member of a group.
/// The WebRTC negotiation stays in the browser, where it belongs; what
/// crosses the boundary are the signaling strings, which the browser
/// must produce regardless and which belong to no client type.
/// </summary>
public sealed class BrowserGroupConnection : IGroupConnection, IDisposable
{
    private readonly IJSRuntime _script;
    private DotNetObjectReference<BrowserGroupConnection>? _self;

    public BrowserGroupConnection(IJSRuntime script) => _script = script;

    public event Func<string, string, Task>? Candidate;
    public event Func<string, string, Task>? StateChanged;
    public event Action<string, double>? LevelChanged;

    public async Task<bool> OpenAsync(
        IReadOnlyList<IceServer> servers,
        bool isRelayOnly,
        bool hasVideo,
        CancellationToken cancellationToken
    )
    {
        // One reference serves every open. The page calls back the JSInvokable methods through it,
        // and Dispose releases it.
        _self ??= DotNetObjectReference.Create(this);
        // The lower-case names match the fields of a WebRTC ICE server entry, so the page can pass
        // each one on as it stands.
        var relays = servers.Select(server => new
        {
            urls = server.Urls,
            username = server.Username,
            credential = server.Credential,
        });
        try
        {
            // Passing the reference is what lets the page raise candidates, state changes and
            // levels back into .NET.
            await _script.InvokeVoidAsync(
                "pelratix.mesh.open",
                cancellationToken,
                _self,
                relays,
                isRelayOnly,
                hasVideo
            );
            return true;
        }
        catch (JSException)
        {
            // The environment refused to set up a call (no microphone, no
            // WebRTC). Tidy the half-made mesh and report no call.
            await _script.InvokeVoidAsync("pelratix.mesh.close", cancellationToken);
            return false;
        }
    }

    public async Task<string?> LinkAsync(
        string participant,
        bool initiates,
        CancellationToken cancellationToken
    ) =>
        await _script.InvokeAsync<string?>(
            "pelratix.mesh.link",
            cancellationToken,
            participant,
            initiates
        );

    public async Task<string?> AnswerAsync(
        string participant,
        string offer,
        CancellationToken cancellationToken
    ) =>
        await _script.InvokeAsync<string?>(
            "pelratix.mesh.answer",
            cancellationToken,
            participant,
            offer
        );

    public async Task AcceptAsync(
        string participant,
        string answer,
        CancellationToken cancellationToken
    ) => await _script.InvokeVoidAsync("pelratix.mesh.accept", cancellationToken, participant, answer);

    public async Task AddCandidateAsync(
        string participant,
        string candidate,
        CancellationToken cancellationToken
    ) =>
        await _script.InvokeVoidAsync(
            "pelratix.mesh.candidate",
            cancellationToken,
            participant,
            candidate
        );

    public async Task UnlinkAsync(string participant, CancellationToken cancellationToken) =>
        await _script.InvokeVoidAsync("pelratix.mesh.unlink", cancellationToken, participant);

    public async Task MuteAsync(bool isMuted, CancellationToken cancellationToken) =>
        await _script.InvokeVoidAsync("pelratix.mesh.mute", cancellationToken, isMuted);

    public async Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken) =>
        await _script.InvokeVoidAsync("pelratix.mesh.camera", cancellationToken, isOn);

    public async Task AttachAsync(CancellationToken cancellationToken) =>
        await _script.InvokeVoidAsync("pelratix.mesh.attach", cancellationToken);

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        // Only a gone page or a cancelled call is ignored. A JSException from the script itself
        // still reaches the caller.
        try
        {
            await _script.InvokeVoidAsync("pelratix.mesh.close", cancellationToken);
        }
        catch (Exception exception) when (exception is JSDisconnectedException or TaskCanceledException)
        {
            // The page may be gone already; the call need not be closed.
        }
    }

    /// <summary>
    /// When several handlers are attached, only the last handler's task is returned to the page to
    /// await.
    /// </summary>
    [JSInvokable]
    public Task OnMeshCandidate(string participant, string candidate) =>
        Candidate?.Invoke(participant, candidate) ?? Task.CompletedTask;

    [JSInvokable]
    public Task OnMeshState(string participant, string state) =>
        StateChanged?.Invoke(participant, state) ?? Task.CompletedTask;

    /// <summary>
    /// Levels are reported synchronously and return nothing, so the page does not wait on the
    /// handlers.
    /// </summary>
    [JSInvokable]
    public void OnMeshLevel(string participant, double level) =>
        LevelChanged?.Invoke(participant, level);

    public void Dispose() => _self?.Dispose();
}
