using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;

namespace Pelratix.Core.Telephony;

/// <summary>
/// A call between two people: the one-to-one counterpart of <see cref="Conference"/>.
///
/// It keeps the <see cref="Call"/> going on and carries its signals over the
/// conversation's line. A second call that comes in while one is going on waits
/// until it is taken or declined; a third is told the line is busy. A signal that
/// arrives before its call is held back until the call is known.
///
/// When a call ends, its record is appended to the conversation and announced.
/// </summary>
public sealed class Telephone : IDisposable
{
    private readonly ICallLine _line;
    private readonly IArchive _archive;
    private readonly TimeProvider _clock;
    private readonly EarlySignals _early;
    /// <summary>
    /// One holder at a time: callers, signals from the line and the timer all change state only
    /// inside this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Events and sends are queued here while the gate is held and run only after it is released
    /// (LeaveGateAsync). A handler that calls back into this class therefore never waits on a gate
    /// its caller already holds.
    /// </summary>
    private readonly List<Func<Task>> _raised = [];
    private readonly Outbox _outbox = new();
    private readonly List<Task> _sending = [];
    /// <summary>
    /// The offer of the waiting call. It is kept so it can be raised as Negotiated when the call is
    /// taken.
    /// </summary>
    private CallSignal? _waitingOffer;
    /// <summary>
    /// The id of the offer signal that is ringing the peer. EndRing uses it once and then clears
    /// it.
    /// </summary>
    private Guid? _ringing;
    private ITimer? _timer;
    private volatile bool _isDisposed;

    public Telephone(ICallLine line, IArchive archive, TimeProvider clock)
    {
        _line = line;
        _archive = archive;
        _clock = clock;
        _early = new(clock);
        _line.Signalled += OnSignalledAsync;
    }

    /// <summary>The call, or null when there has been none. A call that is over is kept until another one begins.</summary>
    public Call? Current { get; private set; }

    /// <summary>A second call ringing while <see cref="Current"/> goes on, or null.</summary>
    public Call? Waiting { get; private set; }

    /// <summary>Whether this device can add video to a call under way.</summary>
    public bool AddsVideo { get; set; }

    /// <summary>Raised whenever the call's state changes, its end included.</summary>
    public event Func<Call?, Task>? Changed;

    /// <summary>Raised when the waiting call comes or goes.</summary>
    public event Func<Call?, Task>? WaitingChanged;

    /// <summary>Raised with the peer's offer, answer and candidates of the current call, in the order they came.</summary>
    public event Func<CallSignal, Task>? Negotiated;

    /// <summary>Places a call that is described later (<see cref="OfferAsync"/>). Null when a call is going on.</summary>
    public async Task<Call?> PlaceAsync(Address peer, bool hasVideo, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An ended call left in Current does not block a new one.
            if (Current is { IsOver: false })
                return null;
            // Only the call is kept. The offer goes out later, in OfferAsync.
            Set(Call.Place(peer, hasVideo, _clock.GetUtcNow(), AddsVideo).Call);
            StartTimer(Call.RingTimeout);
            return Current;
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Describes the placed call and rings the peer. False when that call is no longer dialing.</summary>
    public async Task<bool> OfferAsync(Guid call, string offer, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (Current is not { } current || current.Id != call)
                return false;
            CallTransition transition = current.Offer(offer, _clock.GetUtcNow());
            // A null signal means the call was not in a state to be offered, so nothing is sent.
            if (transition.Signal is null)
                return false;
            // Recorded before the send, so that any later end of the call can stop the ring.
            _ringing = transition.Signal.Id;
            // Sends and sets only. The ring end, the connect timer and the record of ApplyAsync
            // are not run here.
            Apply(transition, cancellationToken);
            return true;
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Answers the call ringing here with the media's answer.</summary>
    public Task AcceptAsync(string answer, CancellationToken cancellationToken) =>
        ChangeAsync(call => call.Accept(answer, _clock.GetUtcNow()), cancellationToken, toOwnDevices: true);

    /// <summary>Declines the call ringing here.</summary>
    public Task DeclineAsync(CancellationToken cancellationToken) =>
        ChangeAsync(call => call.Decline(_clock.GetUtcNow()), cancellationToken, toOwnDevices: true);

    /// <summary>Leaves the call, in whatever state it is.</summary>
    public Task HangUpAsync(CancellationToken cancellationToken) =>
        ChangeAsync(call => call.HangUp(_clock.GetUtcNow()), cancellationToken);

    /// <summary>The media connected.</summary>
    public Task ConnectAsync(CancellationToken cancellationToken) =>
        ChangeAsync(call => call.Connect(_clock.GetUtcNow()), cancellationToken);

    /// <summary>Adds video to the call under way.</summary>
    public Task AddVideoAsync(CancellationToken cancellationToken) =>
        ChangeAsync(call => call.AddVideo(_clock.GetUtcNow()), cancellationToken);

    /// <summary>Carries a candidate of the media to the peer.</summary>
    public async Task SendCandidateAsync(string candidate, CancellationToken cancellationToken)
    {
        // Nothing is sent when there is no call or the call is over.
        if (Current is { IsOver: false } call)
            await Send(call.Peer, new CallSignal(call.Id, CallSignalKind.Candidate, call.HasVideo, candidate) { WrittenAt = _clock.GetUtcNow() }, cancellationToken);
    }

    /// <summary>Ends the current call and takes up the one waiting, which then rings as the current call.</summary>
    public async Task TakeWaitingAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (Waiting is not { } waiting || _waitingOffer is not { } offer)
                return;
            // Hanging up first appends and announces the current call's record before the waiting
            // call replaces it.
            if (Current is { IsOver: false } current)
                await ApplyAsync(current.HangUp(_clock.GetUtcNow()), cancellationToken);
            // The waiting call becomes Current as it was built when its offer came, with no new
            // transition.
            SetWaiting(null, null);
            Set(waiting);
            StartTimer(Call.RingTimeout);
            // The offer is raised first, then the candidates held for it. Listeners see them in
            // the order they arrived.
            _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, offer));
            foreach ((DeviceAddress _, CallSignal held) in _early.Take(waiting.Id, waiting.Peer))
                _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, held));
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Declines the call waiting.</summary>
    public async Task DeclineWaitingAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (Waiting is not { } waiting)
                return;
            // The waiting call never became Current. It is declined and recorded here directly,
            // and the current call's timer is left alone.
            CallTransition transition = waiting.Decline(_clock.GetUtcNow());
            SetWaiting(null, null);
            if (transition.Signal is { } signal)
                _sending.Add(Send(waiting.Peer, signal, cancellationToken));
            await RecordAsync(transition.Call);
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    public void Dispose()
    {
        _isDisposed = true;
        // The flag is set first. A timer callback already waiting on the gate checks it again
        // inside and does nothing.
        _line.Signalled -= OnSignalledAsync;
        _timer?.Dispose();
    }

    private async Task ChangeAsync(Func<Call, CallTransition> change, CancellationToken cancellationToken, bool toOwnDevices = false)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (Current is not { IsOver: false } call)
                return;
            CallTransition transition = change(call);
            await ApplyAsync(transition, cancellationToken);
            // The owner's other devices stop ringing once this one answered or declined.
            if (toOwnDevices && transition.Signal is { } signal)
                _sending.Add(_line.CopyAsync(call.Peer, signal with { Kind = CallSignalKind.Elsewhere, Id = Guid.CreateVersion7() }, cancellationToken));
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    private async Task OnSignalledAsync(DeviceAddress from, CallSignal signal)
    {
        // Signals that carry a group belong to a conference and are ignored here.
        if (signal.Group is not null || _isDisposed)
            return;
        // There is no token here: a signal that gets this far is always handled.
        await _gate.WaitAsync();
        try
        {
            await HandleAsync(from, signal);
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    private async Task HandleAsync(DeviceAddress from, CallSignal signal)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // A repeated offer for a call that is already current or waiting falls through to the
        // handling below and does not ring again.
        if (signal.Kind == CallSignalKind.Offer && Current?.Id != signal.CallId && Waiting?.Id != signal.CallId)
        {
            CallTransition ringing = Call.Ring(from.Address, signal, now, AddsVideo);
            // Records the device that rang, which Ring is not given.
            Call call = ringing.Call with { PeerDevice = from.Device };
            if (Current is not { IsOver: false })
            {
                Set(call);
                StartTimer(Call.RingTimeout);
                _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, signal));
            }
            else if (Waiting is null)
            {
                // The second call only waits. Its offer is kept for TakeWaitingAsync and not
                // raised now.
                SetWaiting(call, signal);
            }
            else
            {
                // A third call gets only a busy reply. Its early signals stay held.
                _sending.Add(Send(from.Address, Call.Busy(signal, now), CancellationToken.None));
                return;
            }
            _sending.Add(Send(from.Address, ringing.Signal!, CancellationToken.None));
            // Signals that arrived before this offer are replayed now that the call is known.
            // Their call id now matches Current or Waiting, so they never reach this branch again.
            foreach ((DeviceAddress early, CallSignal held) in _early.Take(signal.CallId, from.Address))
                await HandleAsync(early, held);
            return;
        }

        if (Waiting is { } waiting && waiting.Id == signal.CallId)
        {
            // The waiting call is not stored back. Receive is asked only whether this signal ended
            // it.
            if (waiting.Receive(signal, now).Call is { IsOver: true } ended)
            {
                SetWaiting(null, null);
                await RecordAsync(ended);
            }
            // Its candidates wait with it, for when it is taken.
            else if (signal.Kind == CallSignalKind.Candidate)
                _early.Hold(from, signal);
            return;
        }

        if (Current is not { IsOver: false } current || current.Id != signal.CallId || current.Peer != from.Address)
        {
            // Only signals for a call other than Current are held, in case its offer comes later.
            // Signals for the current call from another address, or after it ended, are dropped.
            if (Current?.Id != signal.CallId)
                _early.Hold(from, signal);
            return;
        }

        // Candidates do not change the call's state. They go straight to the media.
        if (signal.Kind == CallSignalKind.Candidate)
        {
            _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, signal));
            return;
        }

        // An answer or a refusal for a call ringing here came from another device of this end's owner.
        CallSignal heard = !current.IsOutgoing && signal.Kind is CallSignalKind.Answer or CallSignalKind.Decline or CallSignalKind.Elsewhere
            ? signal with { Kind = CallSignalKind.Elsewhere }
            : signal;
        CallTransition transition = current.Receive(heard, now);
        // The original signal is passed on once, on the step into Connecting. Repeats while
        // already Connecting are not.
        if (transition.Call.State == CallState.Connecting && current.State != CallState.Connecting)
            _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, signal));
        await ApplyAsync(transition, CancellationToken.None);
    }

    private void Apply(CallTransition transition, CancellationToken cancellationToken)
    {
        if (transition.Signal is { } signal)
            _sending.Add(Send(transition.Call.Peer, signal, cancellationToken));
        // A transition that returns the same instance changes nothing and raises no Changed.
        if (!ReferenceEquals(transition.Call, Current))
            Set(transition.Call);
    }

    private async Task ApplyAsync(CallTransition transition, CancellationToken cancellationToken)
    {
        Call? before = Current;
        Apply(transition, cancellationToken);
        // An outgoing ring ends as soon as the call leaves Dialing or Alerting, whichever way it
        // left.
        if (before is { IsOutgoing: true, State: CallState.Dialing or CallState.Alerting } && transition.Call.State is not (CallState.Dialing or CallState.Alerting))
            EndRing();
        // The connect timer replaces the ring timer.
        if (transition.Call.State == CallState.Connecting && before?.State != CallState.Connecting)
            StartTimer(Call.ConnectTimeout);
        // Recorded only on the step from not over to over. A later transition that still reports
        // the ended call does not append it again.
        if (transition.Call is { IsOver: true } ended && before is { IsOver: false })
        {
            _timer?.Dispose();
            await RecordAsync(ended);
        }
    }

    /// <summary>The relay stops waking the peer's devices once the call is no longer ringing.</summary>
    private void EndRing()
    {
        if (_ringing is { } ringing)
            _sending.Add(_line.EndRingAsync(ringing, CancellationToken.None));
        _ringing = null;
    }

    private async Task RecordAsync(Call call)
    {
        Message record = new()
        {
            Peer = call.Peer,
            Direction = call.IsOutgoing ? Direction.Outgoing : Direction.Incoming,
            Letter = call.Record(),
            At = call.EndedAt ?? _clock.GetUtcNow(),
            IsSeen = call.Ending != CallEnding.Missed,
        };
        // There is no caller token here: the record is not abandoned when a caller cancels.
        await _archive.AppendAsync(record, CancellationToken.None);
        // The announcement runs after the gate is released, once the append has completed.
        _raised.Add(() => _line.AnnounceAsync(record));
    }

    private void StartTimer(TimeSpan after)
    {
        _timer?.Dispose();
        // Callers set Current first. Capturing the id means a timer left over from an earlier call
        // finds a different Current and does nothing.
        Guid pending = Current!.Id;
        // Fires once. There is no period.
        _timer = _clock.CreateTimer(_ => _ = TimeOutAsync(pending), null, after, Timeout.InfiniteTimeSpan);
    }

    /// <summary>A call that rang too long is missed, and one that never connected has failed.</summary>
    private async Task TimeOutAsync(Guid id)
    {
        if (_isDisposed)
            return;
        await _gate.WaitAsync();
        try
        {
            // Checked again inside the gate, because disposal or a new call may have come while
            // this was waiting.
            if (!_isDisposed && Current is { IsOver: false } call && call.Id == id)
                await ApplyAsync(call.TimeOut(_clock.GetUtcNow()), CancellationToken.None);
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    private Task Send(Address peer, CallSignal signal, CancellationToken cancellationToken) =>
        _outbox.Send(() => _line.SendAsync(peer, signal, cancellationToken));

    private void Set(Call call)
    {
        Current = call;
        _raised.Add(() => AsyncEvents.RaiseAsync(Changed, call));
    }

    private void SetWaiting(Call? call, CallSignal? offer)
    {
        Waiting = call;
        _waitingOffer = offer;
        _raised.Add(() => AsyncEvents.RaiseAsync(WaitingChanged, call));
    }

    private async Task LeaveGateAsync()
    {
        // Copied and cleared before Release, so work queued by the next holder is neither run nor
        // awaited here.
        Func<Task>[] raised = [.. _raised];
        Task[] sending = [.. _sending];
        _raised.Clear();
        _sending.Clear();
        _gate.Release();
        try
        {
            // Handlers run one at a time, in the order they were queued. If one throws, the rest
            // are skipped, but the sends are still awaited.
            foreach (Func<Task> raise in raised)
                await raise();
        }
        finally
        {
            // The caller returns only once every send started under the gate has finished. A
            // failed send surfaces here.
            await Task.WhenAll(sending);
        }
    }
}
