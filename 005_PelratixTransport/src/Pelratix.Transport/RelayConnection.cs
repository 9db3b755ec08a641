using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;
using Pelratix.Protocol;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Snail.Toolkit.SignalR.Reactive;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Pelratix.Transport;

/// <summary>
/// One authenticated connection to a relay: the website's HTTPS surface for the keys, the bearer token
/// and the push channel that stays open for its whole life.
/// <para>
/// Which relay is a property of the connection, not of the program: the endpoint is the base address,
/// the transports and any handler a <see cref="RelayEndpoint"/> may override, and whether the address
/// names a relay that speaks this protocol is a question the connection answers by asking.
/// </para>
/// </summary>
public sealed partial class RelayConnection : IRelay, IAsyncDisposable
{
    /// <summary>
    /// The transfer chunk size, used by the library sender and by the send that reports progress alike.
    /// </summary>
    public const int ChunkSize = 65_536;

    /// <summary>
    /// These are hub methods the progress path calls itself, in the order initiate, chunks,
    /// complete.
    /// </summary>
    private const string InitiateTransfer = "InitiateTransfer";
    private const string SendChunk = "SendChunk";
    private const string CompleteTransfer = "CompleteTransfer";

    /// <summary>
    /// Renewed this long before the token expires, so a call or a send that starts just before the
    /// deadline does not carry it across and find the connection closed half way through.
    /// </summary>
    private static readonly TimeSpan Renewal = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a fetched key bundle is taken to still be true.
    /// <para>
    /// Long enough that a send to several devices does not fetch the same bundle for each of them; short
    /// enough that a prekey a send consumed is not served for long after it has gone.
    /// <see cref="ForgetOwnBundle"/> drops this instance's own entry as soon as it publishes.
    /// </para>
    /// </summary>
    private static readonly TimeSpan BundleLifetime = TimeSpan.FromSeconds(2);

    private readonly RelayEndpoint _endpoint;
    private readonly Self _self;
    private readonly HttpClient _http;
    private readonly ILoggerFactory _logging;
    private readonly ILogger _log;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This lets only one renewal run at a time. See TokenAsync.
    /// </summary>
    private readonly SemaphoreSlim _renewing = new(1, 1);

    private HubConnection? _hub;
    private ReactiveTransferSender? _sender;
    private ReactiveTransferReceiver? _receiver;
    /// <summary>
    /// A renewal replaces this record and never mutates it, which is what TokenAsync's reference
    /// comparison relies on.
    /// </summary>
    private Held? _admission;

    /// <summary>
    /// Bundles this connection has just fetched, still taken to be true, keyed by address.
    /// <para>
    /// Only addresses that were looked up are entered here, and entries past their lifetime are evicted
    /// on the next fetch; an address left here is simply refetched once the lifetime has passed.
    /// </para>
    /// </summary>
    private readonly ConcurrentDictionary<Address, Fetched> _bundles = new();

    /// <summary>
    /// Only whether this changes is ever looked at, never its value.
    /// </summary>
    private int _forgettings;

    private RelayConnection(RelayEndpoint endpoint, Self self, ILoggerFactory logging, TimeProvider clock)
    {
        _endpoint = endpoint;
        _self = self;
        _logging = logging;
        _log = logging.CreateLogger<RelayConnection>();
        _clock = clock;
        // This instance owns the client and disposes of it in DisposeAsync.
        _http = endpoint.Client();
    }

    #region IRelay

    /// <inheritdoc />
    public event Func<Arrival, Task>? Arrived;

    /// <inheritdoc />
    public event Func<Guid, Task>? Delivered;

    /// <inheritdoc />
    public event Func<SealedHint, Task>? Hinted;

    /// <inheritdoc />
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <inheritdoc />
    public bool IsClosed => _hub is null || _hub.State is HubConnectionState.Disconnected;

    #endregion

    /// <summary>
    /// Asks whether a website is a relay, without signing in and without holding anything.
    /// </summary>
    /// <param name="endpoint">The address to ask.</param>
    /// <param name="cancellationToken">Cancels the request, which must not outlive the screen it serves.</param>
    /// <returns>Whether it answered and what it said about itself.</returns>
    public static async Task<RelayOutcome> ProbeAsync(RelayEndpoint endpoint, CancellationToken cancellationToken)
    {
        // A throwaway client is used, disposed once the status is read. Nothing signs in.
        using var http = endpoint.Client();
        return await StatusAsync(http, cancellationToken);
    }

    /// <summary>
    /// Opens a connection to the relay and signs in as the identity's primary device.
    /// <para>
    /// Success opens the push channel and holds the connection; every failure closes whatever was opened
    /// on the way, because a half-signed-in connection is not a state this type has anywhere to put.
    /// </para>
    /// </summary>
    /// <param name="endpoint">Which relay to reach, by address and with what access to it.</param>
    /// <param name="identity">The identity to sign in as.</param>
    /// <param name="cancellationToken">Cancels the connection attempt, which must not outlive the screen it serves.</param>
    /// <param name="logging">Where to write the account's own lifecycle; quiet when none is given.</param>
    /// <param name="clock">The time source the token's expiry is read against; the system clock when none is given.</param>
    /// <returns>How far it got together with the connection, which there is only because it got far enough.</returns>
    public static Task<(RelayOutcome Outcome, RelayConnection? Connection)> ConnectAsync(
        RelayEndpoint endpoint, Identity identity, CancellationToken cancellationToken,
        ILoggerFactory? logging = null, TimeProvider? clock = null) =>
        ConnectAsync(endpoint, Self.Primary(identity), cancellationToken, logging, clock);

    /// <summary>
    /// Opens a connection as <paramref name="self"/> — possibly as one of its devices rather than as the
    /// identity itself, in which case the proof the relay checks is the device's.
    /// </summary>
    public static async Task<(RelayOutcome Outcome, RelayConnection? Connection)> ConnectAsync(
        RelayEndpoint endpoint, Self self, CancellationToken cancellationToken,
        ILoggerFactory? logging = null, TimeProvider? clock = null)
    {
        var connection = new RelayConnection(endpoint, self, logging ?? NullLoggerFactory.Instance,
            clock ?? TimeProvider.System);

        RelayOutcome outcome;
        try
        {
            outcome = await connection.OpenAsync(cancellationToken);
        }
        catch
        {
            // A throw leaves nothing open behind it. The exception still reaches the caller.
            await connection.DisposeAsync();
            throw;
        }

        // Only a successful outcome hands back the connection, and the caller then owns its
        // disposal.
        if (outcome.IsSuccess)
            return (outcome, connection);

        await connection.DisposeAsync();
        return (outcome, null);
    }

    #region Keys

    /// <summary>
    /// The public keys the relay holds for an address, or <see langword="null"/> when it knows none or
    /// they cannot be read.
    /// </summary>
    /// <param name="address">The address to look up.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The keys, or <see langword="null"/>.</returns>
    public async Task<PublicKeys?> KeysOfAsync(Address address, CancellationToken cancellationToken)
    {
        var bundle = await BundleAsync(address, cancellationToken);

        // Each step must succeed. A key that is not base64 or cannot be read gives null, the same
        // as an unknown address.
        if (bundle is not null
            && Encoded.FromBase64(bundle.SigningKey) is { } signingKey
            && Encoded.FromBase64(bundle.AgreementKey) is { } agreementKey
            && PublicKeys.TryRead(signingKey, agreementKey, out var keys))
        {
            return keys;
        }
        return null;
    }

    /// <summary>
    /// The device list an address has published, empty when it has published none.
    /// </summary>
    public async Task<DeviceList> DevicesOfAsync(Address address, CancellationToken cancellationToken) =>
        DeviceList.FromBase64((await BundleAsync(address, cancellationToken))?.Devices);

    /// <summary>
    /// The prekey a first letter to a device must open against: the identity's published prekey for the
    /// primary device, the device's own entry for any other, or <see langword="null"/> when none can be read.
    /// <para>
    /// A missing prekey is logged with which part was missing, so a disappearance shows *which* branch it
    /// takes rather than passing in silence.
    /// </para>
    /// </summary>
    public async Task<SignedPrekey?> PrekeyOfAsync(DeviceAddress device, CancellationToken cancellationToken)
    {
        var bundle = await BundleAsync(device.Address, cancellationToken);

        // A non-primary device is looked up by the same ToString form that LoginAsync sends as its
        // device name.
        var wire = device.Device.IsPrimary
            ? bundle?.Prekey
            : bundle?.DevicePrekeys?.GetValueOrDefault(device.Device.ToString());

        if (PublishedPrekeys.TryRead(wire, out var prekey))
            return prekey;

        LogNoPrekey(device.Device.IsPrimary, bundle is not null, wire is not null);
        return null;
    }

    /// <summary>
    /// Publishes this device's complete list of devices for the identity.
    /// <para>
    /// Whole-list and therefore unconditional: the relay decides whether the list is well signed and
    /// whether it applies here, and this side reports the one failure it can see — being unable to be
    /// told at all.
    /// </para>
    /// </summary>
    public async Task<bool> PublishAsync(DeviceList devices, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Put, "/keys/devices", cancellationToken);
        // The relay receives the list as base64 of its own encoding.
        request.Content = JsonContent.Create(new Protocol.DevicesPublished(Convert.ToBase64String(devices.Encode())),
            RelayJson.Default.DevicesPublished);

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        finally
        {
            // This instance's own bundle may have changed here, so it is not remembered any longer.
            ForgetOwnBundle();
        }
    }

    /// <summary>
    /// Hands a user's report of a letter to the relay.
    /// <para>
    /// Returns whether the relay took the report.
    /// </para>
    /// </summary>
    public async Task<bool> ReportAsync(ReportSubmitted report, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, "/reports", cancellationToken);
        request.Content = JsonContent.Create(report, RelayJson.Default.ReportSubmitted);

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Publishes the signed prekey that lets others start a dated conversation with this address.
    /// </summary>
    /// <param name="prekey">Built and signed by the caller.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>Whether the relay recorded it.</returns>
    public async Task<bool> PublishAsync(SignedPrekey prekey, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Put, "/keys/prekey", cancellationToken);
        request.Content = JsonContent.Create(PublishedPrekeys.Of(prekey), RelayJson.Default.PrekeyBundle);

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        finally
        {
            // Publishing a prekey changed what this address's bundle offers, so what was taken before is
            // dropped rather than restated: the write that makes a remembered fact stale is the one that
            // forgets it.
            ForgetOwnBundle();
        }
    }

    #endregion

    #region Transfers

    /// <summary>
    /// Hands a letter to the relay, addressed to one device and named by its letter.
    /// <para>
    /// A false answer covers an unavailable connection too: nothing was sent, and the retry behaviour is
    /// the same either way.
    /// </para>
    /// </summary>
    /// <param name="recipient">The device of the peer.</param>
    /// <param name="letterId">Becomes the session the relay reports the arrival under.</param>
    /// <param name="envelope">The letter, however it is encoded.</param>
    /// <param name="cancellationToken">Cancels the transfer.</param>
    /// <returns>Whether the letter was accepted for delivery.</returns>
    public Task<bool> SendAsync(
        DeviceAddress recipient, Guid letterId, byte[] envelope, CancellationToken cancellationToken) =>
        SendAsync(recipient, SessionOf(letterId), envelope, cancellationToken);

    /// <summary>
    /// <see cref="SendAsync(DeviceAddress,Guid,byte[],IProgress{double},CancellationToken)"/> under a
    /// session marked quiet.
    /// </summary>
    public Task<bool> SendQuietlyAsync(
        DeviceAddress recipient, Guid letterId, byte[] envelope, IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        SendAsync(recipient, "quiet." + SessionOf(letterId), envelope, progress, cancellationToken);

    private async Task<bool> SendAsync(
        DeviceAddress recipient, string session, byte[] envelope, CancellationToken cancellationToken)
    {
        // This also covers a channel that is still connecting, reconnecting or closed.
        if (_sender is null || !IsConnected)
            return false;

        try
        {
            // WaitAsync only stops the wait on cancellation. The library send itself is not given
            // the token.
            await _sender
                .SendAsync(recipient.Routing, envelope, ChunkSize, session)
                .WaitAsync(cancellationToken);
            return true;
        }
        catch (Exception failure) when (failure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogSendFailed(failure);
            return false;
        }
    }

    /// <summary>
    /// <see cref="SendAsync(DeviceAddress,Guid,byte[],CancellationToken)"/> with progress reported after
    /// each chunk.
    /// <para>
    /// Without progress, or for an envelope that fits one chunk, the letter goes through the library
    /// sender in one piece.
    /// </para>
    /// </summary>
    public Task<bool> SendAsync(
        DeviceAddress recipient, Guid letterId, byte[] envelope, IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        SendAsync(recipient, SessionOf(letterId), envelope, progress, cancellationToken);

    private async Task<bool> SendAsync(
        DeviceAddress recipient, string session, byte[] envelope, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // With a progress sink and an envelope of one chunk or less, no progress is ever reported.
        if (progress is null || envelope.Length <= ChunkSize)
            return await SendAsync(recipient, session, envelope, cancellationToken);

        // The hub is read once so that the check and every call below use the same instance.
        var hub = _hub;
        if (hub is null || !IsConnected)
            return false;

        try
        {
            // The same metadata every chunk carries.
            var options = TransferOptions.Default;
            // The same metadata goes with the initiate call, every chunk and the completion.
            var metadata = new TransferMetadata(
                recipient.Routing, session, options.Channel, options.IsAck, 2);

            await hub.InvokeAsync(InitiateTransfer, metadata, cancellationToken);

            // A 150,000-byte envelope goes as 65,536 + 65,536 + 18,928 bytes, reporting about
            // 0.437, 0.874 and then 1.0.
            for (var offset = 0; offset < envelope.Length; offset += ChunkSize)
            {
                var length = Math.Min(ChunkSize, envelope.Length - offset);
                // Each chunk is copied into its own array, because a span cannot be passed as a
                // hub argument.
                await hub.SendAsync(SendChunk, envelope.AsSpan(offset, length).ToArray(), metadata, cancellationToken);
                progress.Report((double)(offset + length) / envelope.Length);
            }

            // Cancellation is checked once before completing. CompleteTransfer itself gets no
            // token, so once started it is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            await hub.InvokeAsync(CompleteTransfer, metadata);
            return true;
        }
        catch (Exception failure) when (failure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogSendFailed(failure);
            return false;
        }
    }

    /// <summary>
    /// The detail of one failed hand-off, since the result alone only says that it failed.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Handing a letter to the relay failed")]
    private partial void LogSendFailed(Exception failure);

    /// <summary>Why a device's prekey could not be read.</summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "No readable prekey of a device: primary {IsPrimary}, keys found {HasBundle}, prekey published {HasPrekey}")]
    private partial void LogNoPrekey(bool isPrimary, bool hasBundle, bool hasPrekey);

    /// <summary>
    /// Passes an already-sealed hint to the relay for best-effort fan-out to
    /// <paramref name="recipient"/>'s other devices.
    /// <para>
    /// Never throws and returns nothing: a failed pass or a dropped connection only costs the hint.
    /// </para>
    /// </summary>
    /// <param name="recipient">Whose devices the hint is for; only the routing location is sent.</param>
    /// <param name="hint">The sealed hint.</param>
    /// <param name="cancellationToken">Cancels the pass.</param>
    public async Task HintAsync(DeviceAddress recipient, byte[] hint, CancellationToken cancellationToken)
    {
        var hub = _hub;
        if (hub is null || !IsConnected)
            return;

        try
        {
            // Only the routing location of the recipient is sent.
            await hub.SendAsync("Hint", recipient.Routing, hint, cancellationToken);
        }
        catch (Exception failure) when (failure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogHintFailed(failure);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Passing a hint to the relay failed")]
    private partial void LogHintFailed(Exception failure);

    /// <summary>
    /// Asks the relay to ring the addressee for a letter already handed to it with
    /// <see cref="SendAsync(DeviceAddress,Guid,byte[],CancellationToken)"/>. Nothing depends on it
    /// landing, so every failure here is swallowed.
    /// </summary>
    public async Task RingAsync(DeviceAddress recipient, Guid letterId, CancellationToken cancellationToken)
    {
        // Although the ring travels over HTTP, it is only attempted while the push channel is
        // connected.
        if (!IsConnected)
            return;

        try
        {
            using var request = await AuthorizedAsync(HttpMethod.Post, "/devices/ring", cancellationToken);
            request.Content = JsonContent.Create(
                new Protocol.RingHint(recipient.Routing, SessionOf(letterId)), RelayJson.Default.RingHint);
            // The response is disposed unread, and its status is not looked at.
            using var _ = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Whether the relay reports an active ring for a letter; false when it cannot be asked or does not
    /// say so.
    /// </summary>
    public async Task<bool> IsAnsweredAwayAsync(Guid letterId, CancellationToken cancellationToken)
    {
        if (!IsConnected)
            return false;

        try
        {
            // This is posted to the same route as RingAsync and told apart by its body.
            using var request = await AuthorizedAsync(HttpMethod.Post, "/devices/ring", cancellationToken);
            request.Content = JsonContent.Create(
                new Protocol.RingQuery(SessionOf(letterId)), RelayJson.Default.RingQuery);
            using var response = await _http.SendAsync(request, cancellationToken);
            var ring = await response.Content.ReadFromJsonAsync<Protocol.RingState>(
                RelayJson.Default.RingState, cancellationToken);

            // A missing body or a missing flag both count as not answered.
            return ring?.IsAnswered is true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Withdraws a letter's ring, best effort exactly like <see cref="RingAsync"/> raised it.
    /// </summary>
    public async Task EndRingAsync(Guid letterId, CancellationToken cancellationToken)
    {
        if (!IsConnected)
            return;

        try
        {
            using var request = await AuthorizedAsync(HttpMethod.Post, "/devices/ring/ended", cancellationToken);
            request.Content = JsonContent.Create(
                new Protocol.RingQuery(SessionOf(letterId)), RelayJson.Default.RingQuery);
            using var _ = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }

    private async Task<Protocol.KeyBundle?> BundleAsync(Address address, CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();

        // A hit is served without a request. With BundleLifetime at 2 s, an entry fetched at t=0
        // serves until just before t=2 s.
        if (_bundles.TryGetValue(address, out var seen) && now - seen.At < BundleLifetime)
            return seen.Bundle;

        // The counter is read before fetching. If ForgetOwnBundle runs during the fetch, the
        // counter no longer matches and the result is returned but not stored.
        var forgettings = Volatile.Read(ref _forgettings);
        var bundle = await FetchBundleAsync(address, cancellationToken);

        // A bundle taken while this instance's own publish was in flight must not outlive it.
        if (bundle is null || forgettings != Volatile.Read(ref _forgettings))
        {
            // A 404 clears any older entry for the address. Nothing negative is remembered.
            _bundles.TryRemove(address, out _);
            return bundle;
        }

        // Evicted here rather than only when revisited: an entry left behind would otherwise be bounded
        // only by how many distinct addresses are ever looked up.
        foreach (var stale in _bundles.Where(pair => now - pair.Value.At >= BundleLifetime).Select(pair => pair.Key).ToList())
            _bundles.TryRemove(stale, out _);

        // The entry is stamped with the time the lookup began, so its 2 s are counted from before
        // the request went out.
        _bundles[address] = new Fetched(bundle, now);
        return bundle;
    }

    /// <summary>
    /// Drops this instance's own remembered bundle and counts the forgetting, so a fetch that was already
    /// in flight does not store what a publish just made stale.
    /// </summary>
    private void ForgetOwnBundle()
    {
        Interlocked.Increment(ref _forgettings);
        _bundles.TryRemove(_self.Address, out _);
    }

    private async Task<Protocol.KeyBundle?> FetchBundleAsync(Address address, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, $"/keys/{address.Symbols}", cancellationToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        // A 404 means no bundle. Any other failure status throws HttpRequestException to the
        // caller.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Protocol.KeyBundle>(RelayJson.Default.KeyBundle, cancellationToken);
    }

    /// <summary>
    /// This gives the default guid form, which OnAcknowledgedAsync parses back.
    /// </summary>
    private static string SessionOf(Guid letterId) => letterId.ToString();

    #endregion

    #region Presence

    /// <summary>
    /// Registers this device for push wake-ups under the bearer token.
    /// </summary>
    /// <param name="registration">The registration to record.</param>
    /// <param name="cancellationToken">Cancels the request, which must not outlive the screen it serves.</param>
    public async Task RegisterDeviceAsync(DeviceRegistration registration, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, "/devices", cancellationToken);
        request.Content = JsonContent.Create(registration, RelayJson.Default.DeviceRegistration);

        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Removes this device's registration from the bearer account.
    /// </summary>
    public async Task ForgetDeviceAsync(CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Delete, "/devices", cancellationToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Asks the relay, without the bearer token, to forget a registration's token. The notification texts
    /// are left out of what is sent.
    /// </summary>
    public async Task ForgetTokenAsync(DeviceRegistration registration, CancellationToken cancellationToken)
    {
        // This is sent without the bearer header, so it works without a signed-in token.
        using var response = await _http.PostAsJsonAsync(
            "/devices/forget",
            registration with { Title = null, Body = null, Call = null },
            RelayJson.Default.DeviceRegistration,
            cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The relay's *web-push* public key, which subscribing a browser against it requires, or
    /// <see langword="null"/> when the relay does not offer one.
    /// </summary>
    public async Task<string?> WebPushKeyAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync("/devices/web-push-key", cancellationToken);
        // A failure status and an empty body both give null.
        if (response.IsSuccessStatusCode
            && await response.Content.ReadFromJsonAsync<Protocol.WebPushKey>(RelayJson.Default.WebPushKey, cancellationToken) is { } key)
        {
            return key.PublicKey;
        }
        return null;
    }

    #endregion

    #region Calls

    /// <summary>
    /// The STUN/TURN servers a call should use (`GET /calls/ice`, authorised like everything else).
    /// <para>
    /// An empty answer is the relay having none.
    /// </para>
    /// </summary>
    public async Task<Protocol.IceServers> IceAsync(CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, "/calls/ice", cancellationToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A missing body is read as an empty list.
        return await response.Content.ReadFromJsonAsync<Protocol.IceServers>(RelayJson.Default.IceServers, cancellationToken)
            ?? new Protocol.IceServers([]);
    }

    #endregion

    #region Login

    /// <summary>
    /// Signs in, then builds the push channel, opens the transfer sender and receiver and starts it.
    /// <para>
    /// The channel is given a token provider rather than a token, so each negotiation presents a bearer
    /// renewed when it is close to its deadline.
    /// </para>
    /// </summary>
    private async Task<RelayOutcome> OpenAsync(CancellationToken cancellationToken)
    {
        var login = await LoginAsync(cancellationToken);
        if (!login.IsSuccess)
            return login;

        _hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_endpoint.Address, "/transfers"), options =>
            {
                // The provider runs on every negotiation, automatic reconnects included. It has no
                // token of its own to pass on.
                options.AccessTokenProvider = () => TokenAsync(CancellationToken.None);
                options.Transports = _endpoint.Transports;

                if (_endpoint.Handler is { } create)
                    options.HttpMessageHandlerFactory = _ => create();
            })
            .AddMessagePackProtocol(protocol => protocol.SerializerOptions = TransferMetadataFormatter.HubOptions)
            .WithAutomaticReconnect()
            .Build();

        // Handlers are wired before StartAsync, so messages that arrive as soon as the channel
        // opens already have somewhere to go.
        _receiver = new ReactiveTransferReceiver(_hub, _logging.CreateLogger<ReactiveTransferReceiver>());
        _sender = new ReactiveTransferSender(_hub, _logging.CreateLogger<ReactiveTransferSender>());
        _receiver.TransferCompleted += OnTransferAsync;
        _sender.OnAcknowledgeReceipted += OnAcknowledgedAsync;
        _hub.On<string, byte[]>("Hinted", OnHintedAsync);

        try
        {
            await _hub.StartAsync(cancellationToken);
            // The login outcome carries the relay's status through to the caller.
            return login;
        }
        catch (HttpRequestException)
        {
            // Other exceptions from StartAsync propagate, and ConnectAsync then disposes of the
            // connection.
            return RelayOutcome.Failed(RelayFailure.Unreachable);
        }
    }

    /// <summary>
    /// Discovery → challenge → proof.
    /// <para>
    /// The name in the issued challenge is checked against the address the client dialled before the
    /// challenge is signed: a relay that will not name itself consistently is refused.
    /// </para>
    /// </summary>
    private async Task<RelayOutcome> LoginAsync(CancellationToken cancellationToken)
    {
        var status = await StatusAsync(_http, cancellationToken);
        if (!status.IsSuccess)
            return status;

        try
        {
            using var issuedResponse = await _http.PostAsync("/login/challenge", content: null, cancellationToken);
            issuedResponse.EnsureSuccessStatusCode();

            var issued = await issuedResponse.Content.ReadFromJsonAsync<Protocol.ChallengeIssued>(
                RelayJson.Default.ChallengeIssued, cancellationToken);
            // Only the host is compared, without regard to case. The port and scheme play no part.
            if (issued is null || !string.Equals(issued.Relay, _endpoint.Address.Host, StringComparison.OrdinalIgnoreCase))
                return RelayOutcome.Failed(RelayFailure.WrongName);

            // A nonce that is not base64 marks the site as something other than a relay.
            if (Encoded.FromBase64(issued.Nonce) is not { } nonce)
                return RelayOutcome.Failed(RelayFailure.NotARelay);

            // The proof signs the relay's name together with the nonce, both as issued.
            var proof = await _self.ProveAsync(new Challenge(issued.Relay, nonce));
            var submitted = new Protocol.ProofSubmitted(
                proof.Address.Symbols,
                Convert.ToBase64String(proof.Keys.Signing),
                Convert.ToBase64String(proof.Keys.Agreement),
                issued.Nonce,
                Convert.ToBase64String(proof.Signature),
                // Null for the primary device; any other device names itself.
                proof.Device.IsPrimary ? null : proof.Device.ToString());

            using var admitted = await _http.PostAsJsonAsync(
                "/login/proof", submitted, RelayJson.Default.ProofSubmitted, cancellationToken);
            if (!admitted.IsSuccessStatusCode)
                return RelayOutcome.Failed(RelayFailure.Refused);

            var admission = await admitted.Content.ReadFromJsonAsync<Protocol.Admission>(
                RelayJson.Default.Admission, cancellationToken);

            // Held is read against the clock now, once the admission has been received.
            _admission = admission is null ? null : Held.Of(admission, _clock.GetUtcNow());
            // On success the discovery status is returned, not a fresh outcome.
            return _admission is null ? RelayOutcome.Failed(RelayFailure.Refused) : status;
        }
        catch (HttpRequestException)
        {
            return RelayOutcome.Failed(RelayFailure.Unreachable);
        }
        catch (Exception failure) when (failure is JsonException or NotSupportedException)
        {
            // A malformed body at any step means the site is not a relay.
            return RelayOutcome.Failed(RelayFailure.NotARelay);
        }
    }

    /// <summary>
    /// The bearer the push channel presents on its next negotiation, renewed once close enough to the
    /// deadline that one expiring mid-session would drop a send that had not started yet.
    /// <para>
    /// `null` after a failed renewal is not papered over: the channel then negotiates without a token
    /// and is refused, which is an honest failure.
    /// </para>
    /// <para>
    /// Serialised, because a burst of requests crossing the deadline together would otherwise sign in
    /// once each: whoever waits behind a renewal that already happened takes its admission instead.
    /// </para>
    /// </summary>
    /// <returns>The bearer, or `null` when there is none to give.</returns>
    private async Task<string?> TokenAsync(CancellationToken cancellationToken)
    {
        var seen = _admission;
        if (IsFresh(seen))
            return seen!.Token;

        await _renewing.WaitAsync(cancellationToken);
        try
        {
            // If another caller renewed while this one waited, _admission is already a new record
            // and the login is skipped. This only works because Held is replaced and never
            // mutated.
            if (ReferenceEquals(_admission, seen))
                await LoginAsync(cancellationToken);

            var held = _admission;
            // An unexpired token is still returned after a failed renewal. With 90 s left it goes
            // out, and once past ExpiresAt this returns null.
            return held is not null && held.ExpiresAt > _clock.GetUtcNow() ? held.Token : null;
        }
        finally
        {
            _renewing.Release();
        }
    }

    private bool IsFresh(Held? admission) =>
        admission is not null && admission.ExpiresAt - _clock.GetUtcNow() >= Renewal;

    /// <summary>
    /// The bearer token together with the deadline it is renewed against.
    /// </summary>
    private sealed record Held(string Token, DateTimeOffset ExpiresAt)
    {
        public static Held Of(Protocol.Admission admission, DateTimeOffset now)
        {
            // The token's own arithmetic first. The payload's `exp` and `iat` are two unix-second readings,
            // and subtracting them gives the token's *lifetime*, which does not depend on what this
            // device's clock says or on how long the response took to arrive.
            //
            // The wire's `ExpiresAt` is the fallback for a token whose payload cannot be read here.
            var lifetime = LifetimeOf(admission.Token);

            return new Held(admission.Token,
                lifetime is { } span ? now + span : admission.ExpiresAt);
        }

        /// <summary>
        /// How long a token that names its own `exp` and `iat` was issued for, read from the token
        /// alone. `null` when it does not say both, or phrases them in anything but whole seconds.
        /// </summary>
        private static TimeSpan? LifetimeOf(string token)
        {
            var parts = token.Split('.');

            // A JSON Web Token is three dot-separated parts; anything else has no lifetime to read.
            if (parts is not [_, { } payload, _] || Encoded.FromBase64(Padded(payload)) is not { } body)
                return null;

            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("exp", out var expires)
                    && document.RootElement.TryGetProperty("iat", out var issued)
                    && expires.TryGetInt64(out var expiresSeconds)
                    && issued.TryGetInt64(out var issuedSeconds)
                    && expiresSeconds > issuedSeconds)
                {
                    return TimeSpan.FromSeconds(expiresSeconds - issuedSeconds);
                }
            }
            catch (JsonException) { }
            return null;
        }

        /// <summary>JWT segments drop the base64 padding.</summary>
        private static string Padded(string base64Url)
        {
            var standard = base64Url.Replace('-', '+').Replace('_', '/');
            // Base64 needs a multiple of 4 characters. A 10-character segment gets (4 - 2) % 4 = 2
            // "=" signs, and a 12-character one gets (4 - 0) % 4 = 0.
            return standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');
        }
    }

    /// <summary>A fetched key bundle and when it was fetched.</summary>
    private readonly record struct Fetched(Protocol.KeyBundle Bundle, DateTimeOffset At);

    #endregion

    #region Discovery

    /// <summary>
    /// The status route, which answers for every protocol generation so that an outdated relay can be
    /// *reported* rather than treated as absent.
    /// <para>
    /// Anything that is not an answer at all is a failure, not a lower version: absence and refusal are
    /// never the same thing as an old relay.
    /// </para>
    /// </summary>
    private static async Task<RelayOutcome> StatusAsync(HttpClient http, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync("/status", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return RelayOutcome.Failed(RelayFailure.NotARelay);

            var status = await response.Content.ReadFromJsonAsync<Protocol.RelayStatus>(RelayJson.Default.RelayStatus, cancellationToken);
            if (status is null)
                return RelayOutcome.Failed(RelayFailure.NotARelay);

            // Only protocol 3 succeeds. Both higher and lower answers are reported as outdated,
            // carrying the status.
            return status.Protocol == 3
                ? RelayOutcome.Success(status)
                : RelayOutcome.Outdated(status);
        }
        catch (HttpRequestException)
        {
            return RelayOutcome.Failed(RelayFailure.Unreachable);
        }
        catch (Exception failure) when (failure is JsonException or NotSupportedException or TaskCanceledException)
        {
            // A cancelled probe, whether from a timeout or the caller's own token, is reported as
            // Unreachable rather than thrown.
            return RelayOutcome.Failed(failure is TaskCanceledException ? RelayFailure.Unreachable : RelayFailure.NotARelay);
        }
    }

    #endregion

    #region Requests

    /// <summary>
    /// A request carrying the bearer token.
    /// <para>
    /// Returns a full request rather than a header set because a `HttpRequestMessage` cannot be reused
    /// and these go out one at a time.
    /// </para>
    /// </summary>
    private async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, path);
        // The token is looked up per request, so it may renew here and sign in again first.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(cancellationToken));
        return request;
    }

    #endregion

    #region Transfers — receiving

    /// <summary>
    /// A completed transfer is the arrival.
    /// <para>
    /// The sender id is the whole routing location of whoever handed this letter over, which is what a
    /// reply must be addressed to.
    /// </para>
    /// </summary>
    private async Task OnTransferAsync(string senderId, byte[] envelope)
    {
        // An arrival from a sender that cannot be parsed is dropped without a word.
        if (DeviceAddress.TryParse(senderId, out var sender))
            await AsyncEvents.RaiseAsync(Arrived, new Arrival(sender, envelope));
    }

    /// <summary>
    /// Skipped unless the hint says something.
    /// </summary>
    private async Task OnHintedAsync(string senderId, byte[] hint)
    {
        if (hint is { Length: > 0 } && DeviceAddress.TryParse(senderId, out var sender))
            await AsyncEvents.RaiseAsync(Hinted, new SealedHint(sender, hint));
    }

    private async Task OnAcknowledgedAsync(string sessionId)
    {
        // The acknowledged session is the letter's id, possibly behind the quiet prefix, which is stripped
        // to recover it. A session that is not a guid names no letter and is ignored rather than faulted.
        if (Guid.TryParse(RelayContract.IsQuiet(sessionId) ? sessionId["quiet.".Length..] : sessionId, out var letterId))
            await AsyncEvents.RaiseAsync(Delivered, letterId);
    }

    #endregion

    public async ValueTask DisposeAsync()
    {
        // The channel is stopped first, then the receiver and sender built on it, then the channel
        // itself, then the HTTP client.
        if (_hub is not null)
            await StopQuietlyAsync(_hub);

        if (_receiver is not null)
            await _receiver.DisposeAsync();

        if (_sender is not null)
            await _sender.DisposeAsync();

        if (_hub is not null)
            await _hub.DisposeAsync();

        _http.Dispose();
    }

    /// <summary>
    /// `StopAsync` is awaited quietly: the channel may already be gone when a connection is torn down,
    /// and a caller has nothing it could do with "that failed".
    /// </summary>
    private static async Task StopQuietlyAsync(HubConnection hub)
    {
        try { await hub.StopAsync(); }
        catch (Exception failure) when (failure is InvalidOperationException or HttpRequestException) { }
    }
}
