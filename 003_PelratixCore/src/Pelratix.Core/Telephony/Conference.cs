using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;

namespace Pelratix.Core.Telephony;

/// <summary>
/// A group call: a conversation in which several members of a group are on the
/// line together.
///
/// Like the call, a conference has no wire of its own. Every signal that
/// belongs to it rides the conversation's line.
///
/// It keeps the state of the conference going on. A signal that arrives before
/// the conference or the member it belongs to is known is held back until it
/// is. A signal of a conference that is over is dropped.
///
/// When a conference ends, its record is appended to the group's conversation
/// and announced.
/// </summary>
public sealed class Conference : IDisposable
{
    private readonly ICallLine _line;
    private readonly IArchive _archive;
    private readonly TimeProvider _clock;
    private readonly EarlySignals _early;
    /// <summary>
    /// One caller at a time changes the state. Events and sends queued while it is held run only
    /// after release, so a handler may call back into the conference without waiting on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Ids of the last conferences that ended. Their late signals are dropped instead of starting a
    /// new ringing.
    /// </summary>
    private readonly Queue<Guid> _ended = new();
    private readonly List<Func<Task>> _raised = [];
    private readonly Outbox _outbox = new();
    private readonly List<Task> _sending = [];
    private ITimer? _ringTimer;
    /// <summary>
    /// Volatile because the ring timer's callback reads it without holding the gate.
    /// </summary>
    private volatile bool _isDisposed;

    public Conference(ICallLine line, IArchive archive, TimeProvider clock)
    {
        _line = line;
        _archive = archive;
        _clock = clock;
        _early = new(clock);
        _line.Signalled += OnSignalledAsync;
    }

    /// <summary>The conference's state, or null when there has been none. A
    /// conference that is over is kept until another one begins.</summary>
    public GroupCall? Current { get; private set; }

    /// <summary>Raised whenever the conference's state changes, its end
    /// included.</summary>
    public event Func<GroupCall, Task>? Changed;

    /// <summary>
    /// Raised when a member is on the conference together with this side, once
    /// for each member. The flag tells whether this side starts the call with it.
    /// </summary>
    public event Func<Address, bool, Task>? Linked;

    /// <summary>When a member is no longer on the conference.</summary>
    public event Func<Address, Task>? Unlinked;

    /// <summary>
    /// Raised when a negotiation signal belongs to the call of a member of the
    /// conference, in the order it was sent.
    /// </summary>
    public event Func<Address, CallSignal, Task>? Negotiated;

    private Address Self => _line.Address;

    /// <summary>
    /// Starts a conference in one of the conversation's groups. Returns null
    /// when a conference is going on, or the group is not one of the
    /// conversation's.
    /// </summary>
    public async Task<GroupCall?> DialAsync(Guid group, bool hasVideo, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A conference that is over counts as none, so dialing replaces it.
            if (Current is { IsOver: false })
            {
                return null;
            }
            var archived = await _archive.GroupAsync(group, cancellationToken);
            if (archived is null || !archived.Has(Self))
            {
                return null;
            }
            var call = new GroupCall
            {
                Id = Guid.CreateVersion7(),
                Group = group,
                HasVideo = hasVideo,
                Caller = Self,
                State = GroupCallState.Joined,
                StartedAt = _clock.GetUtcNow(),
            };
            Set(call);
            foreach (var member in archived.Others(Self))
            {
                Signal(member, call, CallSignalKind.Invite, description: null, cancellationToken);
            }
            // Runs after Set because it reads the id from Current.
            StartRinging();
            return call;
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Joins the conference that is ringing, when it has room.
    /// Returns true when it did.</summary>
    public async Task<bool> AcceptAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var call = Current;
            if (call is not { State: GroupCallState.Ringing } || !call.HasRoom)
            {
                return false;
            }

            var archived = await _archive.GroupAsync(call.Group, cancellationToken);
            if (archived is null)
            {
                return false;
            }

            _ringTimer?.Dispose();
            call = call with { State = GroupCallState.Joined };
            Set(call);
            foreach (var member in archived.Others(Self))
            {
                Signal(member, call, CallSignalKind.Join, description: null, cancellationToken);
            }

            // The signals of these members were held while this side was only ringing. Now that it
            // has joined, each member is linked and its signals are replayed.
            foreach (var participant in call.Joined)
            {
                RaiseLinked(participant);
                await ReplayAsync(call.Id, participant);
            }
            return true;
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Declines the conference that has been offered.</summary>
    public Task DeclineAsync(CancellationToken cancellationToken)
        => EndAsync(CallEnding.Declined, notify: false, cancellationToken);

    /// <summary>Leaves the conference for the others.</summary>
    public Task HangUpAsync(CancellationToken cancellationToken)
        => EndAsync(CallEnding.Hangup, notify: true, cancellationToken);

    /// <summary>
    /// Marks a joined conference as connected, at the moment this side is on
    /// the line with a member. Has no effect on a conference that is over, has
    /// not been joined yet, or is connected already.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var call = Current;
            if (call is { State: GroupCallState.Joined, ConnectedAt: null })
            {
                Set(call with { ConnectedAt = _clock.GetUtcNow() });
            }
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>Carries a negotiation signal of the screen to a member.</summary>
    public async Task SendAsync(Address participant, CallSignalKind kind, string? description, CancellationToken cancellationToken)
    {
        var call = Current;
        if (call is { State: GroupCallState.Joined } && call.Joined.Contains(participant))
        {
            // Through the outbox, in the order the signals were sent.
            await _outbox.Send(() => _line.SendAsync(participant, SignalOf(call, kind, description), cancellationToken));
        }
    }

    public void Dispose()
    {
        _isDisposed = true;
        _line.Signalled -= OnSignalledAsync;
        _ringTimer?.Dispose();
    }

    private async Task OnSignalledAsync(DeviceAddress from, CallSignal signal)
    {
        if (signal.Group is not { } group)
        {
            return;
        }
        // The group is looked up before taking the gate, so the lookup never holds it.
        var archived = await _archive.GroupAsync(group, CancellationToken.None);
        if (archived is null || !archived.Has(Self) || !archived.Has(from.Address))
        {
            // A signal of a group this side or the sender is not a member of.
            return;
        }
        await _gate.WaitAsync();
        try
        {
            await HandleAsync(from, group, signal);
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    private Task HandleAsync(DeviceAddress from, Guid group, CallSignal signal)
    {
        var sender = from.Address;
        // Checked first so that a late Invite or Ring of an ended conference cannot start it
        // ringing again.
        if (_ended.Contains(signal.CallId))
        {
            // A signal of a conference that is over.
            return Task.CompletedTask;
        }
        if (signal.Kind is CallSignalKind.Invite or CallSignalKind.Ring)
        {
            // Invite and Ring only open a conference when none is going on. Any signals already
            // held from the group's members for this call are then replayed.
            if (Current is not { } existing || existing.IsOver)
            {
                Set(new GroupCall
                {
                    Id = signal.CallId,
                    Group = group,
                    HasVideo = signal.HasVideo,
                    Caller = sender,
                    State = GroupCallState.Ringing,
                    Joined = new[] { sender },
                    StartedAt = _clock.GetUtcNow(),
                });
                StartRinging();
                return ReplayGroupAsync(signal.CallId, group);
            }
        }
        if (Current is not { } call || call.IsOver || call.Id != signal.CallId)
        {
            // A signal of a conference not known yet is kept until it begins. Invite and Ring are
            // not kept, since they would start it.
            if (signal.Kind is not (CallSignalKind.Invite or CallSignalKind.Ring))
            {
                _early.Hold(from, signal);
            }
            return Task.CompletedTask;
        }
        if (call.Group != group)
        {
            // A signal that names another group than the conference's.
            return Task.CompletedTask;
        }

        var negotiating = signal.Kind is CallSignalKind.Offer or CallSignalKind.Answer or CallSignalKind.Candidate;
        // Join always passes this check. Negotiation also waits until this side has joined.
        if (signal.Kind is not (CallSignalKind.Invite or CallSignalKind.Ring or CallSignalKind.Join)
            && (!call.Joined.Contains(sender) || (negotiating && call.State != GroupCallState.Joined)))
        {
            // A signal of a member that is not on the conference yet, or a
            // negotiation before this side has joined: held until then.
            _early.Hold(from, signal);
            return Task.CompletedTask;
        }

        switch (signal.Kind)
        {
            case CallSignalKind.Join:
                // Joined does not hold this side, hence the +1. With three others on it, 3 + 1 =
                // 4, so a fourth is sent Hangup. While this side is still ringing, no limit is
                // applied.
                if (!call.Joined.Contains(sender) && call.State == GroupCallState.Joined && call.Joined.Count + 1 >= 4)
                {
                    // A conference that is full turns the member away.
                    Signal(sender, call, CallSignalKind.Hangup, description: null, CancellationToken.None);
                    return Task.CompletedTask;
                }
                // A repeated Join changes nothing.
                if (call.Joined.Contains(sender))
                {
                    return Task.CompletedTask;
                }
                // The first member to join stops the caller's ring window.
                if (call.State == GroupCallState.Joined)
                {
                    _ringTimer?.Dispose();
                }
                var joined = call with
                {
                    Joined = call.Joined.Concat([sender]).ToArray(),
                };
                Set(joined);
                // While this side is ringing, members are only recorded here. AcceptAsync links
                // them later.
                if (call.State == GroupCallState.Joined)
                {
                    RaiseLinked(sender);
                    return ReplayAsync(call.Id, sender);
                }
                return Task.CompletedTask;
            case CallSignalKind.Offer:
            case CallSignalKind.Answer:
            case CallSignalKind.Candidate:
                // Raised after the gate is released, in the order the signals arrived.
                _raised.Add(() => AsyncEvents.RaiseAsync(Negotiated, sender, signal));
                return Task.CompletedTask;
            case CallSignalKind.Hangup:
                return LeftAsync(call, sender);
            default:
                return Task.CompletedTask;
        }
    }

    private async Task ReplayGroupAsync(Guid call, Guid group)
    {
        var archived = await _archive.GroupAsync(group, CancellationToken.None);
        if (archived is null)
        {
            return;
        }
        foreach (var member in archived.Others(Self))
        {
            await ReplayAsync(call, member);
        }
    }

    /// <summary>
    /// Held signals are handled as though they had just arrived, so a signal whose conditions still
    /// do not hold is held again. Only signals with a group are ever held, so Group is set.
    /// </summary>
    private async Task ReplayAsync(Guid call, Address participant)
    {
        foreach (var (from, signal) in _early.Take(call, participant))
        {
            await HandleAsync(from, signal.Group!.Value, signal);
        }
    }

    private async Task LeftAsync(GroupCall call, Address participant)
    {
        var rest = call with
        {
            Joined = call.Joined.Where((other) => other != participant).ToArray(),
        };
        Set(rest);
        // Unlinked is raised only when this side has joined, because Linked is only raised then.
        if (call.State == GroupCallState.Joined)
        {
            _raised.Add(() => AsyncEvents.RaiseAsync(Unlinked, participant));
        }
        if (rest.Joined.Count == 0)
        {
            if (rest.State == GroupCallState.Ringing)
            {
                // Everyone on it left before it was answered.
                await FinishAsync(rest, CallEnding.Missed);
            }
            else if (!rest.ConnectedAt.HasValue && rest.Caller == Self)
            {
                // Nobody has answered the caller yet: it goes on ringing.
                StartRinging();
            }
            else
            {
                // Everyone else left.
                await FinishAsync(rest, CallEnding.Hangup);
            }
        }
    }

    private async Task EndAsync(CallEnding ending, bool notify, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var call = Current;
            if (call is not { IsOver: false })
            {
                return;
            }
            // Only hangup tells the others. A decline sends nothing.
            if (notify && await _archive.GroupAsync(call.Group, cancellationToken) is { } archived)
            {
                foreach (var member in archived.Others(Self))
                {
                    Signal(member, call, CallSignalKind.Hangup, description: null, cancellationToken);
                }
            }
            await FinishAsync(call, ending);
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    /// <summary>
    /// The id is remembered before any await so later signals of this call are dropped. The record
    /// is appended even if the caller cancelled. Set comes last so that Changed carries the ended
    /// state.
    /// </summary>
    private async Task FinishAsync(GroupCall call, CallEnding ending)
    {
        _ringTimer?.Dispose();
        _ringTimer = null;
        call = call with { State = GroupCallState.Ended, Ending = ending, EndedAt = _clock.GetUtcNow() };
        var conversation = new Message
        {
            Peer = call.Caller,
            Group = call.Group,
            Direction = call.Caller == Self ? Direction.Outgoing : Direction.Incoming,
            Letter = call.Record(),
            At = call.EndedAt!.Value,
            IsSeen = ending != CallEnding.Missed,
        };
        Remember(call.Id);
        await _archive.AppendAsync(conversation, CancellationToken.None);
        _raised.Add(() => _line.AnnounceAsync(conversation));
        Set(call);
    }

    private void Remember(Guid ended)
    {
        _ended.Enqueue(ended);
        // At most 16 ids are kept. A signal of an older ended conference is then no longer
        // recognised as ended.
        if (_ended.Count > 16)
        {
            _ended.Dequeue();
        }
    }

    /// <summary>
    /// The timer fires once. Its expiry carries this conference's id, so a later conference is
    /// never ended by it.
    /// </summary>
    private void StartRinging()
    {
        _ringTimer?.Dispose();
        var pending = Current!.Id;
        _ringTimer = _clock.CreateTimer(
            _ => _ = ExpireAsync(pending),
            state: null,
            Call.RingTimeout,
            Timeout.InfiniteTimeSpan);
    }

    private async Task ExpireAsync(Guid id)
    {
        if (_isDisposed)
        {
            return;
        }
        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate because Dispose can run while ExpireAsync is waiting.
            if (_isDisposed || Current is not { } call || call.Id != id)
            {
                return;
            }
            // A ringing conference that nobody answered is missed. A dialled conference that
            // nobody joined is unanswered. Anything else is left as it is.
            if (call.State == GroupCallState.Ringing)
            {
                await FinishAsync(call, CallEnding.Missed);
            }
            else if (call is { State: GroupCallState.Joined, Joined.Count: 0 })
            {
                await FinishAsync(call, CallEnding.Unanswered);
            }
        }
        finally
        {
            await LeaveGateAsync();
        }
    }

    private void Signal(Address member, GroupCall call, CallSignalKind kind, string? description, CancellationToken cancellationToken)
    {
        var signal = SignalOf(call, kind, description);
        // Sending starts now but is awaited only after the gate is released.
        _sending.Add(_outbox.Send(() => _line.SendAsync(member, signal, cancellationToken)));
    }

    private CallSignal SignalOf(GroupCall call, CallSignalKind kind, string? description)
        => new(call.Id, kind, call.HasVideo, description)
        {
            Group = call.Group,
            WrittenAt = _clock.GetUtcNow(),
        };

    private void RaiseLinked(Address participant)
    {
        // The flag comes from the two addresses alone, so each pair agrees on which side starts.
        _raised.Add(() => AsyncEvents.RaiseAsync(Linked, participant, GroupCall.Initiates(Self, participant)));
    }

    private async Task LeaveGateAsync()
    {
        // Both lists are copied and cleared before release, so the next holder starts with empty
        // ones.
        var raised = _raised.ToArray();
        var sending = _sending.ToArray();
        _raised.Clear();
        _sending.Clear();
        _gate.Release();
        try
        {
            foreach (var raise in raised)
            {
                await raise();
            }
        }
        finally
        {
            // Waits for the signals sent while the gate was held, even when a
            // handler failed.
            await Task.WhenAll(sending);
        }
    }

    /// <summary>
    /// Every change queues its own Changed with that exact state, raised in order after release.
    /// </summary>
    private void Set(GroupCall call)
    {
        Current = call;
        _raised.Add(() => AsyncEvents.RaiseAsync(Changed, call));
    }
}
