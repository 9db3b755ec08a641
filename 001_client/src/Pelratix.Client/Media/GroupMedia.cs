using Pelratix.Core;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Telephony;
using Pelratix.Client.Sessions;
using Pelratix.Protocol;
using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Media;

/// <summary>
/// A vault's media for a group call: the engine's connections with the other
/// participants, negotiated through the offers, answers and candidates the conference
/// carries, with this end's microphone and camera switched for every connection at
/// once.
/// </summary>
public sealed class GroupMedia : IAsyncDisposable
{
    /// <summary>
    /// The level above which a participant counts as speaking.
    /// </summary>
    public const double Speaking = 0.08;

    public GroupMedia(
        IGroupConnection connection,
        Session session,
        SystemCallScreen screen,
        ICallAudio audio,
        ILogger<GroupMedia> log)
    {
        _log = log;
        _audio = audio;
        _connection = connection;

        // Engine events are subscribed once for this instance's life and do nothing while no
        // conference is bound or no media is open.
        _connection.Candidate += OnCandidateAsync;
        _connection.StateChanged += OnStateAsync;
        _connection.LevelChanged += OnLevel;

        _session = session;
        _screen = screen;

        _session.Changed += Rebind;
        _screen.Chosen += OnSystemChoice;
        // Binds the conference the session already holds.
        Rebind();
    }

    /// <summary>
    /// Raised when something a page shows changed - the state of the media, whether
    /// the microphone is muted or the camera on, who is speaking - so the page asks
    /// again.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// A participant's last reported level, at or under <see cref="Speaking"/> while
    /// they say nothing.
    /// </summary>
    public IReadOnlyDictionary<Address, double> Levels => _levels;
    private readonly Dictionary<Address, double> _levels = [];

    /// <summary>
    /// Whether the microphone is muted at this end.
    /// </summary>
    public bool IsMuted { get; private set; }

    /// <summary>
    /// Whether the media may only relay, following the vault's setting.
    /// </summary>
    public bool IsRelayed { get; private set; }

    /// <summary>
    /// Whether the camera is on at this end.
    /// </summary>
    public bool IsCameraOn { get; private set; }

    /// <summary>
    /// Whether this end opened the media with its camera.
    /// </summary>
    public bool HasCamera { get; private set; }

    /// <summary>
    /// Whether this end is joining the call it is rung with.
    /// </summary>
    public bool IsAccepting { get; private set; }

    /// <summary>
    /// Whether a call's media is open at this end.
    /// </summary>
    public bool IsOpen => _isOpen;

    /// <summary>
    /// Whether the engine's connection could not be opened, for a page to say so
    /// rather than say nothing, cleared once acknowledged or a new opening begins.
    /// </summary>
    public bool IsRefused { get; private set; }

    /// <summary>
    /// Clears the refused flag once a page has said so.
    /// </summary>
    public void Acknowledge()
    {
        // Changed is raised even when the flag was already clear.
        IsRefused = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Dials a group: opens the media, then places the call, closing the media again
    /// when the call could not be placed. Nothing is dialled while another call or
    /// group call is still going.
    /// </summary>
    /// <param name="hasVideo">Whether this end starts with its camera on.</param>
    public async Task DialAsync(Guid group, bool hasVideo)
    {
        // Returns when there is no conference, when its current call is not over, or when a
        // one-to-one call is not over; a finished group call does not block a new dial.
        if (_conference is not { Current: null or { IsOver: true } }
            || _session.Telephone?.Current is { IsOver: false })
            return;

        // False also covers an opening overtaken by a newer one or a closing, so nothing is
        // dialled then.
        if (!await OpenAsync(hasVideo)) return;

        // A null result means no call was placed; the media closes rather than stays open with no
        // call.
        if (await _conference!.DialAsync(group, hasVideo, CancellationToken.None) is null)
            await CloseAsync();
    }

    /// <summary>
    /// Joins the call that rings, with this end's camera on.
    /// </summary>
    public Task AcceptAsync() => AcceptAsync(withCamera: true);

    /// <summary>
    /// Joins the call that rings, as long as it is not being joined already.
    /// </summary>
    /// <param name="withCamera">Whether this end starts with its camera on.</param>
    public async Task AcceptAsync(bool withCamera)
    {
        // The IsAccepting guard keeps an answer from the page and one from the system screen from
        // opening the media twice.
        if (IsAccepting || _conference?.Current is not { State: GroupCallState.Ringing } call)
            return;

        // CallSounds reads IsAccepting, so raising Changed here stops the ringtone while the
        // answer is given.
        Accepting(true);
        try
        {
            await JoinAsync(_conference!, call, withCamera);
        }
        finally
        {
            // Cleared in finally so a failed join still lets the call be answered again.
            Accepting(false);
        }
    }

    /// <summary>
    /// Opens the media for a call and accepts it - declining it when the media does
    /// not open, and closing the media again when the call could not be accepted.
    /// </summary>
    private async Task JoinAsync(Conference conference, GroupCall call, bool withCamera)
    {
        // The camera starts only when the call has video and this end wants it.
        if (!await OpenAsync(call.HasVideo && withCamera))
        {
            // A call whose media cannot open is declined rather than left ringing.
            await conference.DeclineAsync(CancellationToken.None);
            return;
        }

        if (!await conference.AcceptAsync(CancellationToken.None))
            await CloseAsync();
    }

    private void Accepting(bool isAccepting)
    {
        IsAccepting = isAccepting;
        Changed?.Invoke();
    }

    /// <summary>
    /// Declines the call being rung with.
    /// </summary>
    public Task DeclineAsync()
        => _conference?.DeclineAsync(CancellationToken.None) ?? Task.CompletedTask;

    /// <summary>
    /// Hangs up the call, whether it is dialled, accepting or joined, and closes the
    /// media wherever it got.
    /// </summary>
    public async Task HangUpAsync()
    {
        if (_conference is not null)
            await _conference.HangUpAsync(CancellationToken.None);

        // Closes even without a conference, so a dial still opening is told to close.
        await CloseAsync();
    }

    /// <summary>
    /// Mutes or unmutes this end's microphone, for every connection at once.
    /// </summary>
    public async Task ToggleMuteAsync()
    {
        IsMuted = !IsMuted;
        await _connection.MuteAsync(IsMuted, CancellationToken.None);
        Changed?.Invoke();
    }

    /// <summary>
    /// Turns this end's camera on or off, for every connection at once.
    /// </summary>
    public async Task ToggleCameraAsync()
    {
        IsCameraOn = !IsCameraOn;
        await _connection.ShowCameraAsync(IsCameraOn, CancellationToken.None);
        Changed?.Invoke();
    }

    /// <summary>
    /// Attaches the media to its surface when it is open.
    /// </summary>
    public Task AttachAsync()
        => _isOpen ? _connection.AttachAsync(CancellationToken.None) : Task.CompletedTask;

    /// <summary>
    /// Closes the media and lets go of the session.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _connection.Candidate -= OnCandidateAsync;
        _connection.StateChanged -= OnStateAsync;
        _connection.LevelChanged -= OnLevel;
        _session.Changed -= Rebind;
        _screen.Chosen -= OnSystemChoice;
        // Unbound before closing, so the conference's reports no longer reach media that is
        // closing.
        Unbind();
        await CloseAsync();
    }

    /// <summary>
    /// Tells a participant's end one of our candidates through the conference.
    /// </summary>
    private Task OnCandidateAsync(string participant, string candidate)
    {
        // A participant that does not parse as an address, or a candidate with no conference
        // bound, is dropped.
        if (_conference is not null && Address.TryParse(participant, out var address))
            return _conference.SendAsync(address, CallSignalKind.Candidate, candidate, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Tells the conference the call is connected once a connection with a
    /// participant reports it is.
    /// </summary>
    private Task OnStateAsync(string participant, string state)
    {
        // Raised for each participant whose connection reports connected, not once per call.
        if (state == "connected" && _conference is not null)
            return _conference.ConnectAsync(CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Records a participant's level, and raises the change when they start or stop
    /// speaking.
    /// </summary>
    private void OnLevel(string participant, double level)
    {
        if (!Address.TryParse(participant, out var address)) return;

        // An unknown participant reads 0, so a first level above the threshold raises Changed; a
        // level of exactly 0.08 counts as silent. From 0.05 to 0.12 raises it, from 0.12 to 0.3
        // does not.
        bool wasSpeaking = _levels.GetValueOrDefault(address) > Speaking;
        _levels[address] = level;

        if ((level > Speaking) != wasSpeaking) Changed?.Invoke();
    }

    /// <summary>
    /// Opens the engine with the session's ICE servers, only through a relay when the
    /// vault asks for it and a relay with credentials is there.
    /// </summary>
    /// <returns>
    /// Whether it opened - false when the engine refused, in which case the refused
    /// flag is set for a page to show, or when a newer opening or a closing began
    /// meanwhile, in which case the media is closed again.
    /// </returns>
    private async Task<bool> OpenAsync(bool hasVideo)
    {
        // Counted before any await, so a closing or newer opening during IceAsync or OpenAsync is
        // seen. Open makes 1, a close during the wait makes 2, and this opening sees 1 ≠ 2 and
        // closes the engine.
        var opening = ++_opening;
        IsRefused = false;

        var ice = await _session.Link.IceAsync(CancellationToken.None);
        _levels.Clear();

        IsMuted = false;
        IsCameraOn = hasVideo;
        HasCamera = hasVideo;
        // Relay-only needs at least one server with a username; without one the engine opens
        // unrestricted even when the vault asks for relays.
        IsRelayed = _session.CallsThroughRelayOnly && ice.Servers.Any(server => server.Username is not null);

        var opened = await _connection.OpenAsync(ice.Servers, IsRelayed, hasVideo, CancellationToken.None);

        // Checked before the refusal, so a superseded opening closes the engine whatever it
        // answered and never sets the refused flag.
        if (opening != _opening)
        {
            await _connection.CloseAsync(CancellationToken.None);
            return false;
        }
        // A refused engine leaves the media marked closed, so no close follows.
        if (!opened)
        {
            IsRefused = true;
            Changed?.Invoke();
            return false;
        }

        _isOpen = true;
        // Begin runs only where the media is marked open, pairing it with End in CloseAsync.
        _audio.Begin();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Closes the media and forgets the levels, and makes an opening still under way
    /// close the media again when it finishes.
    /// </summary>
    private async Task CloseAsync()
    {
        // Invalidates an opening still awaiting, which closes the engine itself when it returns.
        _opening++;

        var wasOpen = _isOpen;
        // End only follows a Begin, and only while the media is marked open.
        if (_isOpen) _audio.End();
        _isOpen = false;
        _levels.Clear();

        // Only media opened here is closed: a page that has gone would hold every other page's call up.
        if (wasOpen)
            await _connection.CloseAsync(CancellationToken.None);

        // Raised even when nothing was open, so a page sees the levels cleared.
        Changed?.Invoke();
    }

    /// <summary>
    /// Follows the session: the vault's group telephony comes and goes as vaults are
    /// switched, and a call is closed when the vault it is of is about to close.
    /// </summary>
    private void Rebind()
    {
        // The same conference keeps its subscriptions and call.
        if (ReferenceEquals(_conference, _session.Conference)) return;

        // Media counts as the vault's call only while a conference was bound.
        bool wasOpen = _isOpen && _conference is not null;
        Unbind();

        if (wasOpen)
        {
            _screen.End();
            // Rebind is a synchronous handler, so the close runs in the background and its failure
            // is logged.
            Background.Forget(CloseAsync(), _log, "Closing the media of a call whose vault closed");
        }

        _conference = _session.Conference;
        if (_conference is null) return;

        _conference.Linked += OnLinkedAsync;
        _conference.Unlinked += OnUnlinkedAsync;
        _conference.Negotiated += OnNegotiatedAsync;
        _conference.Changed += OnCallChangedAsync;
    }

    private void Unbind()
    {
        if (_conference is null) return;

        _conference.Linked -= OnLinkedAsync;
        _conference.Unlinked -= OnUnlinkedAsync;
        _conference.Negotiated -= OnNegotiatedAsync;
        _conference.Changed -= OnCallChangedAsync;
        _conference = null;
    }

    /// <summary>
    /// Links with a participant, sending this end's offer when it initiates -
    /// reaching no engine while no media is open.
    /// </summary>
    private async Task OnLinkedAsync(Address participant, bool initiates)
    {
        // A participant linked before the media opened gets no offer from here.
        if (!_isOpen || _conference is null) return;

        var offer = await _connection.LinkAsync(participant.Symbols, initiates, CancellationToken.None);

        // A null offer sends nothing.
        if (offer is not null)
            await _conference.SendAsync(participant, CallSignalKind.Offer, offer, CancellationToken.None);
    }

    /// <summary>
    /// Drops a participant's connection and level when this end lets go of them, so
    /// the meter never shows one who is no longer here.
    /// </summary>
    private async Task OnUnlinkedAsync(Address participant)
    {
        // The level goes even while the media is closed, so the meter drops the participant at
        // once.
        _levels.Remove(participant);

        if (_isOpen)
            await _connection.UnlinkAsync(participant.Symbols, CancellationToken.None);
    }

    /// <summary>
    /// Negotiates with a participant: an offer is answered with an answer, an answer
    /// is set, and a candidate is added - reaching no engine while no media is open.
    /// </summary>
    private async Task OnNegotiatedAsync(Address participant, CallSignal signal)
    {
        // A signal without a description is dropped, as is any kind not handled below.
        if (!_isOpen || _conference is null || signal.Description is not { } description) return;

        switch (signal.Kind)
        {
            case CallSignalKind.Offer:
                var answer = await _connection.AnswerAsync(participant.Symbols, description, CancellationToken.None);
                await _conference.SendAsync(participant, CallSignalKind.Answer, answer, CancellationToken.None);
                break;

            case CallSignalKind.Answer:
                await _connection.AcceptAsync(participant.Symbols, description, CancellationToken.None);
                break;

            case CallSignalKind.Candidate:
                await _connection.AddCandidateAsync(participant.Symbols, description, CancellationToken.None);
                break;
        }
    }

    /// <summary>
    /// Follows a choice already made on the system's call screen when the call
    /// rings, and closes the media when the call is over.
    /// </summary>
    private async Task OnCallChangedAsync(GroupCall call)
    {
        if (call.State is GroupCallState.Ringing)
        {
            // A choice made on the system screen before the ringing reached the app is followed
            // now.
            _screen.Reached();
            FollowSystemChoice(_screen.Take());
        }

        // Only a call that is over ends the system screen and closes the media.
        if (!call.IsOver) return;

        _screen.End();

        await CloseAsync();
    }

    /// <summary>
    /// Follows an answer or a decline the person being called gave on the system's
    /// call screen instead of in the app.
    /// </summary>
    private void FollowSystemChoice(SystemCallChoice? choice)
    {
        // An answer from the system screen joins with the camera on.
        if (choice is SystemCallChoice.Answered)
            Background.Forget(AcceptAsync(), _log, "Answering from the system's call screen");

        if (choice is SystemCallChoice.Ended)
            Background.Forget(DeclineAsync(), _log, "Declining from the system's call screen");
    }

    /// <summary>
    /// Follows a choice made on the system's call screen for a call that is not over:
    /// a ringing call is answered or declined, and a call under way is hung up when
    /// it is ended there.
    /// </summary>
    private void OnSystemChoice(SystemCallChoice choice)
    {
        // No call, or one already over, leaves the choice unheard.
        if (_conference?.Current is not { IsOver: false } call) return;

        // Taken here so the ringing report does not follow the same choice again.
        _screen.Take();

        if (call.State is GroupCallState.Ringing)
        {
            FollowSystemChoice(choice);
            return;
        }

        // An answer on a call already under way does nothing.
        if (choice is SystemCallChoice.Ended)
            Background.Forget(HangUpAsync(), _log, "Hanging up from the system's call screen");
    }

    private readonly IGroupConnection _connection;
    private readonly Session _session;
    private readonly SystemCallScreen _screen;
    private readonly ILogger _log;
    private readonly ICallAudio _audio;
    private Conference? _conference;
    private bool _isOpen;

    /// <summary>
    /// The number of openings begun, so one that completes only after a newer opening
    /// - or a closing - began is closed rather than kept.
    /// </summary>
    private int _opening;
}
