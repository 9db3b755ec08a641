using Pelratix.Client.Preferences;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;
using Pelratix.Protocol;
using Pelratix.Transport;
using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Relay;

/// <summary>
/// The client's one connection to the relay, held across a dropped line,
/// with the rest of the client waiting on it instead of failing at once.
/// </summary>
public sealed partial class RelayLink : IRelay, IAsyncDisposable
{
    /// <summary>
    /// Both the wait between attempts and how often the loop checks the line.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long an established connection may stay down before the client
    /// starts over rather than waits: the socket may have died in a way the
    /// stream does not notice, with no error to show for it.
    /// </summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long a fetched set of TURN details is kept before it is asked for
    /// again.
    /// </summary>
    public static readonly TimeSpan IceKept = TimeSpan.FromHours(1);

    /// <summary>
    /// How long a request for TURN details waits for the relay after a call
    /// is opened, since the socket is opened just beforehand.
    /// </summary>
    public static readonly TimeSpan IceWait = TimeSpan.FromSeconds(5);

    private readonly ILoggerFactory _logging;
    private readonly TimeProvider _clock;
    private readonly ILogger<RelayLink> _logger;
    private CancellationTokenSource? _running;
    private RelayConnection? _connection;
    /// <summary>
    /// The last non-empty set of servers, with when it was fetched.
    /// </summary>
    private (IceServers Servers, DateTimeOffset At)? _ice;

    /// <summary>Releases each waiter when a connection is made.</summary>
    private TaskCompletionSource _connected =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RelayLink(ILoggerFactory logging, TimeProvider clock)
    {
        _logging = logging;
        _clock = clock;
        _logger = logging.CreateLogger<RelayLink>();
    }

    /// <summary>
    /// Whether there is a connection to the relay now.
    /// </summary>
    public bool IsConnected => _connection?.IsConnected == true;

    /// <summary>
    /// Why the last attempt to connect did not give a connection, if it did not
    /// and the service said why.
    /// </summary>
    public RelayFailure? LastFailure { get; private set; }

    /// <summary>
    /// What the service last said of its status, if it spoke.
    /// </summary>
    public RelayStatus? LastStatus { get; private set; }

    /// <summary>
    /// Connects to the address given, and keeps trying until stopped.
    /// </summary>
    public void Start(RelayEndpoint endpoint, Self identity)
    {
        // Any earlier loop is cancelled first, so two loops never swap connections under each
        // other.
        _running?.Cancel();
        _running?.Dispose();
        _running = new CancellationTokenSource();
        _ = KeepConnectedAsync(endpoint, identity, _running.Token);
    }

    /// <summary>
    /// Ends the connection, and stops trying to make another.
    /// </summary>
    public async Task StopAsync()
    {
        // A cached set belongs to the old connection, so the next start fetches its own.
        _ice = null;
        if (_running is not null) await _running.CancelAsync();
        await DropAsync();
        Changed?.Invoke();
    }

    /// <inheritdoc />
    public async Task<PublicKeys> KeysOfAsync(Address address, CancellationToken cancellationToken) =>
        await (_connection
            ?? throw new HttpRequestException("The relay is not reachable.")).KeysOfAsync(address,
            cancellationToken);

    /// <inheritdoc />
    public async Task<DeviceList> DevicesOfAsync(Address address, CancellationToken cancellationToken) =>
        await (_connection
            ?? throw new HttpRequestException("The relay is not reachable.")).DevicesOfAsync(address,
            cancellationToken);

    /// <inheritdoc />
    public async Task<SignedPrekey> PrekeyOfAsync(DeviceAddress device, CancellationToken cancellationToken) =>
        await (_connection
            ?? throw new HttpRequestException("The relay is not reachable.")).PrekeyOfAsync(device,
            cancellationToken);

    /// <inheritdoc />
    public Task<bool> PublishAsync(SignedPrekey prekey, CancellationToken cancellationToken) =>
        _connection is null ? Task.FromResult(false) : _connection.PublishAsync(prekey, cancellationToken);

    /// <inheritdoc />
    public Task<bool> PublishAsync(DeviceList devices, CancellationToken cancellationToken) =>
        _connection is null ? Task.FromResult(false) : _connection.PublishAsync(devices, cancellationToken);

    /// <inheritdoc />
    public Task<bool> SendAsync(DeviceAddress recipient, Guid letterId, byte[] envelope, CancellationToken cancellationToken)
        => _connection is null
            ? Task.FromResult(false) : _connection.SendAsync(recipient, letterId, envelope, cancellationToken);

    /// <inheritdoc />
    public Task<bool> SendAsync(DeviceAddress recipient, Guid letterId, byte[] envelope, IProgress<double>? progress,
        CancellationToken cancellationToken) => _connection is null
            ? Task.FromResult(false) : _connection.SendAsync(recipient, letterId, envelope, progress, cancellationToken);

    /// <inheritdoc />
    public Task<bool> SendQuietlyAsync(DeviceAddress recipient, Guid letterId, byte[] envelope, IProgress<double>? progress,
        CancellationToken cancellationToken) => _connection is null
            ? Task.FromResult(false) : _connection.SendQuietlyAsync(recipient, letterId, envelope, progress, cancellationToken);

    /// <inheritdoc />
    public Task HintAsync(DeviceAddress recipient, byte[] hint, CancellationToken cancellationToken) =>
        _connection is null ? Task.CompletedTask : _connection.HintAsync(recipient, hint, cancellationToken);

    /// <inheritdoc />
    public Task RingAsync(DeviceAddress recipient, Guid letterId, CancellationToken cancellationToken) =>
        _connection is null ? Task.CompletedTask : _connection.RingAsync(recipient, letterId, cancellationToken);

    /// <inheritdoc />
    public Task<bool> IsAnsweredAwayAsync(Guid letterId, CancellationToken cancellationToken) =>
        _connection is null ? Task.FromResult(false) : _connection.IsAnsweredAwayAsync(letterId, cancellationToken);

    /// <inheritdoc />
    public Task EndRingAsync(Guid letterId, CancellationToken cancellationToken) =>
        _connection is null ? Task.CompletedTask : _connection.EndRingAsync(letterId, cancellationToken);

    /// <inheritdoc />
    public async Task<IceServers> IceAsync(CancellationToken cancellationToken)
    {
        // A set fetched 59 minutes ago is reused. One 60 minutes old is asked for again.
        if (_ice is { } kept && _clock.GetUtcNow() - kept.At < IceKept)
        {
            return kept.Servers;
        }

        // A call may be opened just as the connection is being made: wait a
        // moment for it rather than go without.
        if (_connection is not { IsConnected: true })
        {
            try
            {
                // Waits at most IceWait on the given clock. A cancellation is not caught here and
                // passes to the caller.
                await _connected.Task.WaitAsync(IceWait, _clock, cancellationToken);
            }
            catch (TimeoutException)
            {
                // The call then starts without any, and reaches the other side
                // peer to peer alone.
            }
        }

        if (_connection is not { IsConnected: true })
        {
            // Not cached, so the next call asks again.
            return new IceServers([]);
        }

        var servers = await _connection.IceAsync(cancellationToken);
        // An empty set is not kept either, for the same reason.
        _ice = servers.Servers.Count > 0 ? (servers, _clock.GetUtcNow()) : null;
        return servers;
    }

    /// <inheritdoc />
    public Task<bool> ReportAsync(ReportSubmitted report, CancellationToken cancellationToken) => _connection is null
        ? Task.FromResult(false) : _connection.ReportAsync(report, cancellationToken);

    /// <summary>
    /// The key to subscribe a browser's notifications with, as the relay is
    /// what sends them.
    /// </summary>
    public async Task<string?> WebPushKeyAsync(CancellationToken cancellationToken) =>
        _connection is { IsConnected: true } connection
            ? await connection.WebPushKeyAsync(cancellationToken)
            : null;

    /// <summary>
    /// Gives the service what to show for each waiting letter, for when a
    /// device is waked.
    /// </summary>
    public async Task RegisterDeviceAsync(DeviceRegistration registration, CancellationToken cancellationToken)
    {
        if (_connection is { IsConnected: true } connection)
        {
            await connection.RegisterDeviceAsync(registration, cancellationToken);
        }
    }

    /// <summary>
    /// Takes back how to wake a device.
    /// </summary>
    public async Task ForgetTokenAsync(DeviceRegistration registration, CancellationToken cancellationToken)
    {
        if (_connection is { IsConnected: true } connection)
        {
            await connection.ForgetTokenAsync(registration, cancellationToken);
        }
    }

    /// <summary>
    /// Has the service take back how to wake this device, when asked to while
    /// the app is still open.
    /// </summary>
    public async Task ForgetDeviceAsync(CancellationToken cancellationToken)
    {
        if (_connection is { IsConnected: true } connection)
        {
            await connection.ForgetDeviceAsync(cancellationToken);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _running?.Dispose();
    }

    private async Task KeepConnectedAsync(RelayEndpoint endpoint, Self identity, CancellationToken cancellationToken)
    {
        // A connection left by an earlier loop is let go before this one starts.
        await DropAsync();
        var wasConnected = false;
        RelayFailure? toldFailure = null;
        RelayStatus? toldStatus = null;

        // When the last connection was seen, for noticing one that died without
        // the stream noticing: then this gives up on it and starts one again
        // rather than wait on the same dead line for ever.
        var lastConnected = _clock.GetTimestamp();

        while (!cancellationToken.IsCancellationRequested)
        {
            if (IsConnected)
            {
                // Refreshed on every pass while connected, so the minute counts only time spent
                // down.
                lastConnected = _clock.GetTimestamp();
            }

            // With a pass every 5 seconds, a line down for over a minute is dropped and made again
            // within about 65 seconds.
            if (_connection is null || _connection.IsClosed || _clock.GetElapsedTime(lastConnected) > GiveUpAfter)
            {
                await ReconnectAsync(endpoint, identity, cancellationToken);
                // Reset after each attempt, so a new connection gets a full minute to come up.
                lastConnected = _clock.GetTimestamp();
            }

            // Raised only when something changed, not on every pass.
            if (IsConnected != wasConnected || LastFailure != toldFailure || LastStatus != toldStatus)
            {
                wasConnected = IsConnected;
                toldFailure = LastFailure;
                toldStatus = LastStatus;
                Changed?.Invoke();
            }

            try
            {
                // Waits on the injected clock, and a stop ends the wait at once.
                await Task.Delay(RetryEvery, _clock, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReconnectAsync(RelayEndpoint endpoint, Self identity, CancellationToken cancellationToken)
    {
        try
        {
            await DropAsync();
            var (outcome, connection) =
                await RelayConnection.ConnectAsync(endpoint, identity, cancellationToken, _logging, _clock);
            LastFailure = outcome.Failure;
            // A reply that says nothing of status keeps the last one known.
            LastStatus = outcome.Status ?? LastStatus;
            if (connection is null)
            {
                return;
            }

            // A stop that came during connecting leaves the new connection unused.
            if (cancellationToken.IsCancellationRequested)
            {
                await connection.DisposeAsync();
                return;
            }

            // Handlers are attached before the connection is published, so nothing that arrives is
            // missed.
            connection.Arrived += OnArrivedAsync;
            connection.Delivered += OnDeliveredAsync;
            connection.Hinted += OnHintedAsync;
            _connection = connection;
            // Releases anyone waiting in IceAsync. TrySetResult tolerates a source already set.
            _connected.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt is counted as unreachable but is not logged.
            LastFailure = RelayFailure.Unreachable;
        }
        catch (Exception failure)
        {
            LastFailure = RelayFailure.Unreachable;
            LogConnectFailed(failure);
        }
    }

    private async Task DropAsync()
    {
        if (_connection is not { } connection) return;
        // Cleared first, so callers already see no connection while it is being disposed.
        _connection = null;
        // A fresh source is made only once the old one has fired. An unfired one keeps its waiters
        // for the next connection.
        if (_connected.Task.IsCompleted)
        {
            _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        await connection.DisposeAsync();
        connection.Arrived -= OnArrivedAsync;
        connection.Delivered -= OnDeliveredAsync;
        connection.Hinted -= OnHintedAsync;
    }

    /// <summary>
    /// Raised when something arrives through the relay.
    /// </summary>
    public event Func<Arrival, Task>? Arrived;

    /// <summary>
    /// Raised when a letter left is no longer waiting for its recipient, as they
    /// have taken it.
    /// </summary>
    public event Func<Guid, Task>? Delivered;

    /// <summary>
    /// Raised when the relay passes on a hint.
    /// </summary>
    public event Func<SealedHint, Task>? Hinted;

    /// <summary>
    /// Raised when the connection, or what the relay last said of it, changes.
    /// </summary>
    public event Action? Changed;

    [LoggerMessage(Level = LogLevel.Warning, Message = "Connecting to the relay failed; trying again")]
    private partial void LogConnectFailed(Exception failure);

    /// <summary>
    /// The connection's events are passed on to this link's own subscribers.
    /// </summary>
    private Task OnArrivedAsync(Arrival arrival) => AsyncEvents.RaiseAsync(Arrived, arrival);
    private Task OnDeliveredAsync(Guid letterId) => AsyncEvents.RaiseAsync(Delivered, letterId);
    private Task OnHintedAsync(SealedHint hint) => AsyncEvents.RaiseAsync(Hinted, hint);
}
