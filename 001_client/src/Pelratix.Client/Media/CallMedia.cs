using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Telephony;
using Pelratix.Client.Sessions;
using Pelratix.Protocol;
using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Media;

// One call's media: the microphone, the speaker and, for video calls, the camera.
// It opens the connection when a call is placed or answered and passes the call's
// signalling between the telephone and the connection.
public sealed partial class CallMedia : IAsyncDisposable
{
    private readonly ICallConnection _connection;
    private readonly Session _session;
    private readonly SystemCallScreen _screen;
    private readonly ILogger _log;
    private readonly ICallAudio _audio;
    /// <summary>
    /// Candidates that came before the remote description was set, held until it is.
    /// </summary>
    private readonly List<string> _waitingCandidates = [];

    private Telephone? _telephone;
    private Correspondence? _correspondence;
    private string? _pendingOffer;
    private bool _hasRemoteDescription;
    private bool _isOpen;
    /// <summary>
    /// Counts openings. CloseAsync also bumps it, so an open still awaiting its devices finds the
    /// count moved and closes what it opened.
    /// </summary>
    private int _opening;

    // Level changes smaller than this are not reported.
    private const double LevelStep = 0.02;

    public CallMedia(ICallConnection connection, Session session, SystemCallScreen screen, ICallAudio audio, ILogger<CallMedia> log)
    {
        _log = log;
        _audio = audio;
        _connection = connection;
        _session = session;
        _screen = screen;
        _connection.Candidate += OnCandidateAsync;
        _connection.StateChanged += OnStateAsync;
        _connection.LevelChanged += OnLevel;
        _connection.PeerVideoChanged += OnPeerVideo;
        _session.Changed += Rebind;
        _screen.Chosen += OnSystemChoice;
        // Takes up whichever telephone the session already has.
        Rebind();
    }

    public event Action? Changed;
    public event Action? LevelChanged;
    public bool IsCameraOn { get; private set; } = true;
    public bool IsPeerVideoOn { get; private set; } = true;
    public double Level { get; private set; }
    public bool IsMuted { get; private set; }

    // The connection is unsteady, or repairing itself.
    public bool IsWeak { get; private set; }

    // The call has a picture to carry.
    public bool HasCamera { get; private set; }

    public bool IsOpen => _isOpen;

    // Picking the call up, until the media is open.
    public bool IsAccepting { get; private set; }

    // The devices could not be opened.
    public bool IsRefused { get; private set; }

    // The two devices are talking through the relay.
    public bool IsRelayed { get; private set; }

    // Clears the refusal once the user has seen it.
    public void Acknowledge()
    {
        IsRefused = false;
        Changed?.Invoke();
    }

    public Task DialAsync(Address peer, bool hasVideo) => DialAsync(peer, hasVideo, false);

    // Tries the call again, pinned entirely to the relay.
    public Task RetryThroughRelayAsync(Address peer, bool hasVideo) => DialAsync(peer, hasVideo, true);

    private async Task DialAsync(Address peer, bool hasVideo, bool isRelayForced)
    {
        // Kept in a local, since Rebind may replace or clear the field during the awaits below.
        var telephone = _telephone;
        Call? placed = null;
        if (telephone is not null)
            placed = await telephone.PlaceAsync(peer, hasVideo, CancellationToken.None);
        if (telephone is null || placed is null)
            return;

        if (!await OpenAsync(hasVideo, isRelayForced))
        {
            await telephone.HangUpAsync(CancellationToken.None);
            return;
        }

        // The placed call may have ended, or been replaced by another, while the devices were
        // opening.
        var current = telephone.Current;
        if (current is null || current.IsOver || current.Id != placed.Id)
        {
            await CloseUnlessInUseAsync(telephone);
            return;
        }

        var offer = await _connection.OfferAsync(CancellationToken.None);
        // An offer the telephone would not send leaves the media closed, unless another call still
        // uses it.
        if (!await telephone.OfferAsync(placed.Id, offer, CancellationToken.None))
            await CloseUnlessInUseAsync(telephone);
    }

    // A call that is connecting or connected keeps its media open.
    private Task CloseUnlessInUseAsync(Telephone telephone) =>
        telephone.Current is { State: CallState.Connecting or CallState.Active } ? Task.CompletedTask : CloseAsync();

    public Task AcceptAsync() => AcceptAsync(true);

    // Answered without a picture sends only the microphone.
    public async Task AcceptAsync(bool withVideo)
    {
        // Only one accept at a time, and only for a ringing call whose offer has arrived.
        if (IsAccepting || _telephone?.Current is not { State: CallState.Ringing } call || _pendingOffer is null)
            return;

        Accepting(true);
        try
        {
            await AnswerAsync(_telephone, call, _pendingOffer, withVideo);
        }
        finally
        {
            Accepting(false);
        }
    }

    public Task DeclineAsync() => _telephone?.DeclineAsync(CancellationToken.None) ?? Task.CompletedTask;

    // Refuses the waiting call, leaving the one carrying on untouched.
    public Task DeclineWaitingAsync() => _telephone?.DeclineWaitingAsync(CancellationToken.None) ?? Task.CompletedTask;

    // Sets the carried call going and picks the waiting one up.
    public async Task TakeWaitingAsync()
    {
        if (_telephone is null)
            return;

        await _telephone.TakeWaitingAsync(CancellationToken.None);
        // Taking the waiting call leaves it ringing as the current one, so it is answered like any
        // other.
        await AcceptAsync();
    }

    public async Task HangUpAsync()
    {
        if (_telephone is not null)
            await _telephone.HangUpAsync(CancellationToken.None);
        // Closed even with no telephone, so the devices are always released.
        await CloseAsync();
    }

    public async Task ToggleMuteAsync()
    {
        IsMuted = !IsMuted;
        await _connection.MuteAsync(IsMuted, CancellationToken.None);
        Changed?.Invoke();
    }

    public async Task ToggleCameraAsync()
    {
        // A call without a picture has no camera track to switch, so the camera is added instead.
        if (!HasCamera && _connection.AddsVideo)
        {
            await AddCameraAsync();
            return;
        }

        IsCameraOn = !IsCameraOn;
        await _connection.ShowCameraAsync(IsCameraOn, CancellationToken.None);
        Changed?.Invoke();
    }

    public Task FlipAsync() => _connection.FlipAsync(CancellationToken.None);

    // Adds the camera to the call after it was made.
    public async Task AddVideoAsync()
    {
        // The telephone is told of the video only once the camera is really attached.
        if (_telephone?.Current is not { CanAddVideo: true })
            return;
        if (!await AddCameraAsync())
            return;

        await _telephone.AddVideoAsync(CancellationToken.None);
    }

    // Attaches the pictures once the media is open.
    public Task AttachAsync() => _isOpen ? _connection.AttachAsync(CancellationToken.None) : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Handlers come off first, so no event acts on media that is closing.
        _connection.Candidate -= OnCandidateAsync;
        _connection.StateChanged -= OnStateAsync;
        _connection.PeerVideoChanged -= OnPeerVideo;
        _connection.LevelChanged -= OnLevel;
        _session.Changed -= Rebind;
        _screen.Chosen -= OnSystemChoice;
        Unbind();
        await CloseAsync();
    }

    // Opens the media, then takes the call up and answers it.
    private async Task AnswerAsync(Telephone telephone, Call call, string offer, bool withVideo)
    {
        // Video is sent only if the call carries it and the user answered with it.
        if (!await OpenAsync(call.HasVideo && withVideo))
        {
            await telephone.DeclineAsync(CancellationToken.None);
            return;
        }

        var current = telephone.Current;
        // Checked again after the awaits: the call may have been hung up or replaced meanwhile.
        if (current is null || current.State != CallState.Ringing || current.Id != call.Id)
        {
            await CloseAsync();
            return;
        }

        var answer = await _connection.AnswerAsync(offer, CancellationToken.None);
        // Set before the flush, so candidates arriving from now on go straight to the connection.
        _hasRemoteDescription = true;
        await telephone.AcceptAsync(answer, CancellationToken.None);
        await FlushCandidatesAsync();
    }

    // Adds the camera's track to the call; refused when there is no camera to attach.
    private async Task<bool> AddCameraAsync()
    {
        if (!await _connection.AddCameraAsync(CancellationToken.None))
        {
            IsRefused = true;
            Changed?.Invoke();
            return false;
        }
        HasCamera = true;
        IsCameraOn = true;
        Changed?.Invoke();
        return true;
    }

    private void Accepting(bool isAccepting)
    {
        IsAccepting = isAccepting;
        Changed?.Invoke();
    }

    private Task OnCandidateAsync(string candidate) =>
        _telephone?.SendCandidateAsync(candidate, CancellationToken.None) ?? Task.CompletedTask;

    private async Task OnStateAsync(string state)
    {
        // Logged before the telephone check, so states after a vault closes still show in the log.
        LogState(state, _telephone?.Current?.State);

        if (_telephone is null)
            return;

        // A disconnected connection is shown as weak while it may still recover.
        var isWeak = state is "disconnected";
        if (isWeak != IsWeak)
        {
            IsWeak = isWeak;
            Changed?.Invoke();
        }

        if (state is "connected")
            await _telephone.ConnectAsync(CancellationToken.None);
        // Unlike "disconnected", "failed" ends the call.
        if (state is "failed")
            await HangUpAsync();
    }

    private void OnPeerVideo(bool isOn)
    {
        IsPeerVideoOn = isOn;
        Changed?.Invoke();
    }

    private void OnLevel(double level)
    {
        // Compared with the last reported level, so slow drift still gets through: 0.50, 0.51,
        // 0.52 reports once, at 0.52.
        if (Math.Abs(level - Level) < LevelStep)
            return;

        Level = level;
        LevelChanged?.Invoke();
    }

    // The relay's ICE servers are fetched for each call.
    private async Task<bool> OpenAsync(bool hasVideo, bool isRelayForced = false)
    {
        // Captured before the first await and checked after the devices open.
        var opening = ++_opening;
        var started = _session.Clock.GetTimestamp();
        var ice = await _session.Link.IceAsync(CancellationToken.None);

        _hasRemoteDescription = false;
        IsMuted = false;
        IsWeak = false;
        IsPeerVideoOn = true;

        // The camera follows whether the call has a picture.
        IsCameraOn = hasVideo;
        HasCamera = hasVideo;

        // Relay-only is asked for only when some server carries a username. With none, a
        // relay-only connection would have no route at all.
        IsRelayed = (isRelayForced || _session.CallsThroughRelayOnly) && ice.Servers.Any(server => server.Username is not null);
        var isOpen = await _connection.OpenAsync(ice.Servers, IsRelayed, hasVideo, CancellationToken.None);
        if (opening != _opening)
        {
            // A call that was hung up, or superseded, while the devices were being opened.
            await _connection.CloseAsync(CancellationToken.None);
            return false;
        }
        if (!isOpen)
        {
            LogRefused(hasVideo);
            IsRefused = true;
            Changed?.Invoke();
            return false;
        }

        _isOpen = true;

        // The call's sound goes on and off with the call itself.
        _audio.Begin();

        LogOpened(hasVideo, ice.Servers.Count, IsRelayed, _session.Clock.GetElapsedTime(started).TotalMilliseconds);
        Changed?.Invoke();
        return true;
    }

    private async Task CloseAsync()
    {
        // Bumped first, so an open still in progress sees it and closes itself.
        _opening++;
        // Taken before the flag is cleared, as it decides whether the audio ends and the
        // connection closes.
        var wasOpen = _isOpen;
        if (_isOpen)
            _audio.End();

        _isOpen = false;
        _hasRemoteDescription = false;
        _pendingOffer = null;
        _waitingCandidates.Clear();
        // Only media opened here is closed: a page that has gone would hold every other page's call up.
        if (wasOpen)
            await _connection.CloseAsync(CancellationToken.None);

        Changed?.Invoke();
    }

    private void Rebind()
    {
        // The session raises Changed for more than a new telephone; the same one needs nothing.
        if (ReferenceEquals(_telephone, _session.Telephone))
            return;

        // Read before Unbind clears the field.
        var wasOpen = _isOpen && _telephone is not null;
        Unbind();

        // The telephone went away while its media was still open, so the media is closed.
        if (wasOpen)
        {
            _screen.End();
            // Rebind is a plain event handler and cannot await, so the close runs on and only its
            // failure is logged.
            Background.Forget(CloseAsync(), _log, "Closing the media of a call whose vault closed");
        }

        _telephone = _session.Telephone;
        if (_telephone is null)
            return;

        // The telephone learns whether this device can add video.
        _telephone.AddsVideo = _connection.AddsVideo;
        // Handlers are attached only after the new telephone is in the field they use.
        _telephone.Negotiated += OnNegotiatedAsync;
        _telephone.Changed += OnCallChangedAsync;

        _correspondence = _session.Correspondence;
        if (_correspondence is not null)
            _correspondence.CallIgnored += OnCallIgnoredAsync;
    }

    private void Unbind()
    {
        if (_telephone is null)
            return;

        _telephone.Negotiated -= OnNegotiatedAsync;
        _telephone.Changed -= OnCallChangedAsync;
        _telephone = null;
        if (_correspondence is not null)
            _correspondence.CallIgnored -= OnCallIgnoredAsync;
        _correspondence = null;
    }

    private Task OnCallIgnoredAsync()
    {
        // The system screen is ended only when no live call remains.
        if (_telephone?.Current is null or { IsOver: true })
            _screen.End();
        return Task.CompletedTask;
    }

    private async Task OnNegotiatedAsync(CallSignal signal)
    {
        switch (signal.Kind)
        {
            case CallSignalKind.Offer:
                // Kept until the user answers. Candidates from any earlier call are dropped with
                // it.
                _pendingOffer = signal.Description;
                _hasRemoteDescription = false;
                _waitingCandidates.Clear();

                // The relay's servers are fetched ahead while the call rings.
                Background.Forget(_session.Link.IceAsync(CancellationToken.None), _log, "Fetching the relay's TURN servers while a call rings");

                // A choice already made on the system screen before this offer came is acted on
                // now. A null choice does nothing.
                FollowSystemChoice(_screen.Take());
                break;

            case CallSignalKind.Answer:
                // An answer with no open media has nothing to apply to and is dropped.
                if (_isOpen && signal.Description is not null)
                {
                    await _connection.AcceptAsync(signal.Description, CancellationToken.None);
                    _hasRemoteDescription = true;
                    await FlushCandidatesAsync();
                }
                break;

            case CallSignalKind.Candidate:
                if (signal.Description is not null)
                {
                    // A candidate can be added only after a remote description, so earlier ones
                    // wait in the list.
                    if (_hasRemoteDescription)
                        await _connection.AddCandidateAsync(signal.Description, CancellationToken.None);
                    else
                        _waitingCandidates.Add(signal.Description);
                }
                break;
        }
    }

    // An ended call takes the system's screen away and closes the media.
    private async Task OnCallChangedAsync(Call? call)
    {
        // An incoming call that rings is reported to the system's screen.
        if (call is { IsOutgoing: false, State: CallState.Ringing })
            _screen.Reached();

        // Only a finished call closes the media.
        if (call is not { IsOver: true })
            return;

        _screen.End();
        await CloseAsync();
    }

    // The answer the user gave on the system's own call screen, if any.
    private void FollowSystemChoice(SystemCallChoice? choice)
    {
        if (choice is SystemCallChoice.Answered)
            Background.Forget(AcceptAsync(), _log, "Answering from the system's call screen");
        if (choice is SystemCallChoice.Ended)
            Background.Forget(DeclineAsync(), _log, "Declining from the system's call screen");
    }

    // A choice made on the system's call screen.
    private void OnSystemChoice(SystemCallChoice choice)
    {
        // A choice with no live call is ignored.
        var call = _telephone?.Current;
        if (call is null || call.IsOver)
            return;

        // The choice is taken here, so the same choice is not acted on again when an offer
        // arrives.
        _screen.Take();

        // Answering and declining only apply to an incoming call that rings;
        // for any other call, ending it hangs up.
        if (call is { IsOutgoing: false, State: CallState.Ringing })
        {
            FollowSystemChoice(choice);
            return;
        }

        if (choice is SystemCallChoice.Ended)
            Background.Forget(HangUpAsync(), _log, "Hanging up from the system's call screen");
    }

    private async Task FlushCandidatesAsync()
    {
        // A copy is walked, so a close that clears the list during an await cannot break the loop.
        var candidates = _waitingCandidates.ToArray();
        _waitingCandidates.Clear();
        foreach (var candidate in candidates)
            await _connection.AddCandidateAsync(candidate, CancellationToken.None);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Call media open: video {HasVideo}, {Servers} ICE servers, relayed {IsRelayed}, in {Milliseconds:0} ms")]
    private partial void LogOpened(bool hasVideo, int servers, bool isRelayed, double milliseconds);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Call media refused: video {HasVideo}")]
    private partial void LogRefused(bool hasVideo);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Call connection {State} while the call is {CallState}")]
    private partial void LogState(string state, CallState? callState);
}
