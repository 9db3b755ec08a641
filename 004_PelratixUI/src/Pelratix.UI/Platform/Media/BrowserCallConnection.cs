using Pelratix.Client.Media;
using Pelratix.Protocol;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Runs the call's <c>RTCPeerConnection</c> in the browser, which is the
/// only place there is one to run.
/// </summary>
public sealed class BrowserCallConnection : ICallConnection, IDisposable
{
    private readonly IJSRuntime _script;
    private DotNetObjectReference<BrowserCallConnection>? _self;

    public BrowserCallConnection(IJSRuntime script) => _script = script;

    /// <summary>
    /// A candidate gathered here, which the session carries to the other side.
    /// </summary>
    public event Func<string, Task>? Candidate;

    /// <summary>
    /// The peer connection reporting its own account of the route.
    /// </summary>
    public event Func<string, Task>? StateChanged;

    /// <summary>
    /// How loud the microphone is right now, from 0 to 1.
    /// </summary>
    public event Action<double>? LevelChanged;

    /// <summary>
    /// Whether the other caller's picture is arriving under the call.
    /// </summary>
    public event Action<bool>? PeerVideoChanged;

    /// <summary>
    /// Always <see langword="true"/> in the browser.
    /// </summary>
    public bool AddsVideo => true;

    public async Task<bool> OpenAsync(
        IReadOnlyList<IceServer> servers,
        bool isRelayOnly,
        bool hasVideo,
        CancellationToken cancellationToken)
    {
        _self ??= DotNetObjectReference.Create(this);

        var arguments = servers
            .Select(server => new { Urls = server.Urls,
                                    Username = server.Username,
                                    Credential = server.Credential });

        try
        {
            await _script.InvokeVoidAsync("pelratix.rtc.open", cancellationToken,
                _self, arguments, isRelayOnly, hasVideo);

            return true;
        }
        catch (JSException)
        {
            // Without the microphone there is no call to go on with, so whatever
            // the open got as far as is put away again.
            await _script.InvokeVoidAsync("pelratix.rtc.close", cancellationToken);

            return false;
        }
    }

    public Task<string> OfferAsync(CancellationToken cancellationToken)
        => _script.InvokeAsync<string>("pelratix.rtc.offer", cancellationToken).AsTask();

    public Task<string> AnswerAsync(string offer, CancellationToken cancellationToken)
        => _script.InvokeAsync<string>("pelratix.rtc.answer", cancellationToken, offer).AsTask();

    public Task AcceptAsync(string answer, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.accept", cancellationToken, answer).AsTask();

    public Task AddCandidateAsync(string candidate, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.candidate", cancellationToken, candidate).AsTask();

    public Task MuteAsync(bool isMuted, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.mute", cancellationToken, isMuted).AsTask();

    public Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.camera", cancellationToken, isOn).AsTask();

    public Task FlipAsync(CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.flip", cancellationToken).AsTask();

    public Task<bool> AddCameraAsync(CancellationToken cancellationToken)
        => _script.InvokeAsync<bool>("pelratix.rtc.addCamera", cancellationToken).AsTask();

    public Task AttachAsync(CancellationToken cancellationToken)
        => _script.InvokeVoidAsync("pelratix.rtc.attach", cancellationToken).AsTask();

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        try
        {
            ValueTask done = _script.InvokeVoidAsync("pelratix.rtc.close", cancellationToken);

            await done;
        }
        catch (Exception exception) when (
            exception is JSDisconnectedException ||
            exception is TaskCanceledException)
        {
            // Hanging up is the last thing a call does, so it must work in the end
            // even when the line has already gone.
        }
    }

    [JSInvokable]
    public Task OnCandidate(string candidate)
        => Candidate?.Invoke(candidate) ?? Task.CompletedTask;

    [JSInvokable]
    public Task OnState(string state)
        => StateChanged?.Invoke(state) ?? Task.CompletedTask;

    [JSInvokable]
    public void OnLevel(double level)
        => LevelChanged?.Invoke(level);

    [JSInvokable]
    public void OnPeerVideo(bool isOn)
        => PeerVideoChanged?.Invoke(isOn);

    /// <summary>
    /// Lets the reference go. The connection is already gone by the time a call
    /// ends; this only frees the reference the circuit was holding.
    /// </summary>
    public void Dispose() => _self?.Dispose();
}
