using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Protocol;
using Pelratix.Transport;

namespace Pelratix.UI.Entry;

/// <summary>
/// Checks the relay address typed on the server screen: it waits out the
/// typing, probes the relay, follows this device's network and keeps what
/// the screen should say about it. The probe, the connection retry and the
/// decision to stop checking are this class's to run and stop, which is why
/// the renderer only carries a relay and reads back what to say about it.
/// </summary>
public sealed class ServerCheck(Session session, INetwork network, TimeProvider clock) : IDisposable
{
    /// <summary>
    /// The short gap after the member has typed before the field is checked,
    /// so the verdict is never chasing the last keystroke.
    /// </summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(700);

    /// <summary>How long a relay has to answer before it counts as unreachable.</summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Something the owner shows moved and wants redrawing: the state of this
    /// device's network, or that a relay has answered.
    /// </summary>
    public event Action? Changed;

    /// <summary>The relay as the member has typed it, or the one filled in when checking starts.</summary>
    public string Typed { get; private set; } = string.Empty;

    /// <summary>Whether the relay is checking, has answered, or the reason it could not.</summary>
    public ServerState State { get; private set; }

    /// <summary>What the relay answered to, when it did.</summary>
    public RelayStatus? Status { get; private set; }

    /// <summary>The reason the relay could not be checked, in a shape the owner words.</summary>
    public RelayFailure? Failure { get; private set; }

    /// <summary>Whether the relay answered without transport security - HTTP, with the connection in clear text.</summary>
    public bool IsUnsecured { get; private set; }

    /// <summary>Holds the work between its begin and its end, on the latest of them only.</summary>
    private CancellationTokenSource? _probe;

    /// <summary>The pause waiting out the member's typing; its timer fires off the renderer.</summary>
    private ITimer? _typing;

    /// <summary>The renderer a relay is checked on, to bracket the timer's callbacks, taken when it starts.</summary>
    private SynchronizationContext? _renderer;

    /// <summary>
    /// Starts checking the pre-filled relay and keeps watching this device's
    /// network, so going online checks the relay again now. Safe to call more
    /// than once, since the subscription is cleared first.
    /// </summary>
    public void Start()
    {
        _renderer = SynchronizationContext.Current;
        network.Changed -= OnNetworkChanged;
        network.Changed += OnNetworkChanged;

        // The device's relay, or the default one when it has none yet.
        Typed = session.Relay?.Address.ToString().TrimEnd('/') ?? DefaultRelay.Address;
        _ = CheckAsync(CancellationToken.None);
    }

    /// <summary>
    /// The new text, waiting for the member to stop typing before checking it.
    /// Any check already under way is cancelled too, since it is an answer to
    /// text that is no longer there.
    /// </summary>
    public void Type(string typed)
    {
        Typed = typed;

        Cancel();
        Reset(ServerState.Idle);
        _typing = clock.CreateTimer(_ => OnRenderer(() => _ = CheckAsync(CancellationToken.None)), null, Pause, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Checks what is in the field and says. Text that is no relay address
    /// fails at once, and offline skips the attempt entirely.
    /// </summary>
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        Cancel();

        var endpoint = RelayEndpoint.FromTyped(Typed);
        if (endpoint is null)
        {
            Reset(ServerState.Failed);
            return;
        }

        if (!network.IsOnline)
        {
            Reset(ServerState.Offline);
            return;
        }

        Reset(ServerState.Checking);

        var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probe.CancelAfter(Patience);
        _probe = probe;

        RelayOutcome? outcome = null;
        try
        {
            outcome = await ProbeAsync(endpoint, probe.Token);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Anything the client still lets through - a socket failing under
            // the operating system - leaves the check failed.
        }

        if (!ReferenceEquals(_probe, probe))
        {
            // An edit or an outside cancellation landed while it was answering,
            // and it has had its say already, so there is nothing for it.
            return;
        }

        _probe = null;
        probe.Dispose();

        if (outcome is { } result)
        {
            Show(endpoint, result);
        }
        else
        {
            Reset(ServerState.Failed);
        }
    }

    /// <summary>
    /// Chooses the checked relay for this device, and says whether there was
    /// one that answered.
    /// </summary>
    public bool Use()
    {
        if (State != ServerState.Answers || RelayEndpoint.FromTyped(Typed) is not { } endpoint)
        {
            return false;
        }

        session.UseRelay(endpoint);
        return true;
    }

    /// <summary>Stops watching the network and any check under way.</summary>
    public void Stop()
    {
        network.Changed -= OnNetworkChanged;
        Cancel();
    }

    /// <inheritdoc />
    public void Dispose() => Stop();

    /// <summary>
    /// Asks the relay through the session, a cancellation or timeout counting
    /// as the relay being unreachable.
    /// </summary>
    private async Task<RelayOutcome> ProbeAsync(RelayEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            return await session.ProbeAsync(endpoint, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return RelayOutcome.Failed(RelayFailure.Unreachable);
        }
    }

    /// <summary>Settles the screen once a check has answered.</summary>
    private void Show(RelayEndpoint endpoint, RelayOutcome outcome)
    {
        if (outcome.IsSuccess)
        {
            Status = outcome.Status;
            IsUnsecured = endpoint.Address.Scheme != Uri.UriSchemeHttps;
            State = ServerState.Answers;
            Changed?.Invoke();
            return;
        }

        // A relay being unreachable while this device has no network at all is
        // more honestly said of this device - the client cannot tell the two
        // apart once its connections stop answering.
        if (outcome.Failure == RelayFailure.Unreachable && !network.IsOnline)
        {
            Reset(ServerState.Offline);
            return;
        }

        Reset(ServerState.Failed);
        Failure = outcome.Failure;
        Changed?.Invoke();
    }

    /// <summary>Clears what an earlier state had filled in, and says the screen moved.</summary>
    private void Reset(ServerState state)
    {
        State = state;
        Status = null;
        Failure = null;
        IsUnsecured = false;
        Changed?.Invoke();
    }

    /// <summary>Stops any check under way, whether it is still waiting or already probing.</summary>
    private void Cancel()
    {
        _typing?.Dispose();
        _typing = null;

        _probe?.Cancel();
        _probe?.Dispose();
        _probe = null;
    }

    /// <summary>
    /// Checks again once the device comes back online, rather than leaving an
    /// "offline" verdict standing while the window is open. Some platforms
    /// raise the event from off the renderer, so it is bracketed there.
    /// </summary>
    private void OnNetworkChanged() =>
        OnRenderer(() => { if (State == ServerState.Offline && network.IsOnline) _ = CheckAsync(CancellationToken.None); });

    /// <summary>Runs the action on the renderer's synchronization context when it has one, else in place.</summary>
    private void OnRenderer(Action act)
    {
        if (_renderer is null)
        {
            act();
        }
        else
        {
            _renderer.Post(_ => act(), null);
        }
    }
}
