using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;

namespace Pelratix.Core.Messaging;

/// <summary>Keeps groups: making them, changing them, sending to them, and hearing from them.</summary>
/// <remarks>Every change of a group is made by an administrator as a whole new reading of it: the same group, a
/// higher <see cref="Group.Version"/>, with the change applied. That reading is saved and sent to the members as a
/// <see cref="GroupState"/>. A reading is taken in only from an administrator. A reading replaces the one already
/// held only when it outranks it. Only one change runs at a time.<br/>
/// A member who leaves tells the others with a <see cref="GroupLeave"/>.<br/>
/// A group message goes out once for every other member (<see cref="DispatchAsync"/>). It counts as
/// <see cref="Delivery.Delivered"/> once every member has it (<see cref="DeliveredAsync"/>).</remarks>
public sealed class Groups : IDisposable
{
    private readonly Correspondence _correspondence;
    private readonly IArchive _archive;
    private readonly TimeProvider _clock;

    private const int OwnDevicesWay = 1;

    // Every change of groups is made one at a time. A change is worked out from the last reading known. Two changes
    // running together would each start from that same reading, so the later one would drop the earlier one.
    private readonly SemaphoreSlim _changing = new(1, 1);

    internal Groups(Correspondence correspondence, IArchive archive, TimeProvider clock)
    {
        _correspondence = correspondence;
        _archive = archive;
        _clock = clock;
    }

    /// <summary>Frees what keeps changes one at a time.</summary>
    public void Dispose() => _changing.Dispose();

    /// <summary>A group has been changed, taken in from a member, or left.</summary>
    public event Func<Group, Task>? Changed;

    /// <summary>A member of a group is typing.</summary>
    public event Func<Guid, Address, Task>? Typed;

    /// <summary>Who they are.</summary>
    private Address Self => _correspondence.Address;

    // ----- Making and changing groups -----

    /// <summary>Opens a new group with its founder as its only administrator. Its first reading is saved and sent to
    /// every member.</summary>
    /// <param name="name">What it is called.</param>
    /// <param name="members">Its first members.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The group. It is <c>null</c> when the name is blank, when there are fewer than two or more than 32
    /// members, or when a member cannot be admitted.</returns>
    public async Task<Group?> CreateAsync(string name, IReadOnlyList<Address> members, CancellationToken cancellationToken)
    {
        // Self is put first and dropped from the rest, and duplicates go, so the Skip(1) below
        // admits everyone but Self. Members [B, B, Self] give [Self, B], a count of two.
        IReadOnlyList<Address> everyone = new[] { Self }.Concat(members.Where(member => member != Self)).Distinct().ToArray();
        // The count includes Self, so the smallest group is Self and one other, and 32 is the
        // most.
        if (string.IsNullOrWhiteSpace(name) || everyone.Count < 2 || everyone.Count > 32) return null;

        // A member one has never written to is admitted first.
        foreach (Address member in everyone.Skip(1))
            if (await _correspondence.AdmitAsync(member, false, cancellationToken) is null) return null;

        Group group = new()
        {
            Id = Guid.CreateVersion7(), Name = name.Trim(), Members = everyone, Admins = [Self], Version = 1
        };
        await _archive.SaveGroupAsync(group, cancellationToken);

        GroupNotice notice = new(GroupChange.Created, Self.Symbols, group.Name) { WrittenAt = _clock.GetUtcNow() };
        await NoteAsync(group.Id, notice, cancellationToken);

        await PublishAsync(group, group.Others(Self), cancellationToken);
        return group;
    }

    /// <summary>Writes a message to a group and sends one copy of it to every other member.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="letter">What is to be written.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>What was written. It is <c>null</c> when the group is not known here, when the letter is not kept,
    /// or when the letter was taken back.</returns>
    public async Task<Message?> SendAsync(Guid id, Letter letter, CancellationToken cancellationToken)
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        if (group is null || !group.Has(Self)) return null;

        // Every copy carries the group id.
        letter = letter with { Group = id };
        IReadOnlyList<Address> others = group.Others(Self);

        // One copy per other member, each with its own id, all starting as Sending.
        IReadOnlyList<Transfer> transfers = [.. others.Select(member => new Transfer(Guid.CreateVersion7(), letter.Id, member, Delivery.Sending))];
        // ExpiresAt is the send time plus the group's lifetime as held now. A group without one
        // gives no expiry.
        DateTimeOffset at = _clock.GetUtcNow();
        Message message = new()
        {
            Peer = Self, Group = id, Direction = Direction.Outgoing, Letter = letter,
            At = at, Delivery = Delivery.Sending, IsSeen = true,
            ExpiresAt = group.Lifetime is { } term ? at + term : null,
            Recipients = others.Count
        };

        // Only kept letters are stored and counted. Any other letter goes out with no record, and
        // null is returned below.
        if (letter.IsKept)
        {
            await _archive.AppendAsync(message, cancellationToken);
            await _archive.SaveTransfersAsync(transfers, cancellationToken);
            await _correspondence.RaiseChangedAsync(message);
        }

        // One share part per member copy plus one for the copy to one's own devices: three other
        // members give a share of four.
        Share? share = letter.IsKept ? _correspondence.ShareOf(letter, transfers.Count + 1) : null;

        // A kept letter can be stopped while it goes out. If it was stopped and no copy got through, it is taken back.
        Delivery delivery;
        using (Correspondence.Stoppable? stop = letter.IsKept ? _correspondence.StoppableOf(letter) : null)
        {
            Delivery[] deliveries = await DispatchAsync(letter, transfers, share, stop, cancellationToken);

            // Taken back only when stopped and no copy got through. One copy through keeps the
            // message.
            if (letter.IsKept && stop is not null && stop.IsStopped && deliveries.All(each => each is Delivery.Failed))
            {
                await _correspondence.TakeBackAsync(message, cancellationToken);
                return null;
            }

            delivery = Whole(deliveries);
        }

        if (!letter.IsKept) return null;

        // One copy goes to one's own other devices, and the message is marked with how its copies went.
        await _correspondence.CopyAsync(null, letter, share?.Next(), cancellationToken);
        // Delivery reports can arrive while the copies still go out. If they already make the
        // message delivered, that count stands and is not overwritten by how the sends went.
        Message? counted = await RecountAsync(message.Id, cancellationToken);
        if (counted is { Delivery: Delivery.Delivered }) return counted;
        int reached = counted?.Reached ?? 0;
        await _archive.ReachAsync(message.Id, reached, delivery, cancellationToken);
        message = message with { Reached = reached, Delivery = delivery };

        await _correspondence.RaiseChangedAsync(message);

        return message;
    }

    /// <summary>Tells every other member of a group that one is typing.</summary>
    /// <param name="id">Which group, as it is known here.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    public async Task TellTypingAsync(Guid id, CancellationToken cancellationToken)
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        if (group is null || !group.Has(Self)) return;

        Hint hint = new(HintKind.Typing, _clock.GetUtcNow(), id);
        foreach (Address member in group.Others(Self))
            await _correspondence.HintAsync(member, hint, cancellationToken);
    }

    /// <summary>Hears that a member of a group is typing and passes it on.</summary>
    /// <remarks>Nothing is passed on when the group is not known here, when either side is not in it, or when the
    /// member is blocked.</remarks>
    internal async Task TypedAsync(Guid id, Address member, CancellationToken cancellationToken)
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        // Both the member and this one must be in the group.
        if (group is null || !group.Has(member) || !group.Has(Self)) return;
        if (await _archive.IsBlockedAsync(member, cancellationToken)) return;
        await AsyncEvents.RaiseAsync(Typed, group.Id, member);
    }

    /// <summary>Publishes a group at a higher version with more members in it.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="members">Who is to join. Each new member is admitted first.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The new reading of it. It is <c>null</c> when nobody new is added, when the group would grow past 32,
    /// or when a member cannot be admitted.</returns>
    public Task<Group?> AddAsync(Guid id, IReadOnlyList<Address> members, CancellationToken cancellationToken) =>
        ChangeAsync(id, async group =>
        {
            List<Address> added = members.Where(member => !group.Has(member)).Distinct().ToList();
            // Thirty members and three new ones make 33, which is turned away.
            if (added.Count is 0 || group.Members.Count + added.Count > 32) return null;

            foreach (Address member in added)
                if (await _correspondence.AdmitAsync(member, false, cancellationToken) is null) return null;

            return group with { Members = [.. group.Members, .. added] };
        }, cancellationToken);

    /// <summary>Publishes a group at a higher version without one of its members. That member is not sent this
    /// reading.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="member">Who is to go.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The new reading of it.</returns>
    public Task<Group?> RemoveAsync(Guid id, Address member, CancellationToken cancellationToken) =>
        ChangeAsync(id, group =>
        {
            // One cannot remove oneself here; LeaveAsync does that. The removed member loses any
            // administrator role as well.
            if (member == Self || !group.Has(member)) return Task.FromResult<Group?>(null);
            return Task.FromResult<Group?>(group with
            {
                Members = [.. group.Members.Where(other => other != member)],
                Admins = [.. group.Admins.Where(admin => admin != member)]
            });
        }, cancellationToken);

    /// <summary>Publishes a group at a higher version with one more of its members made an administrator.</summary>
    public Task<Group?> PromoteAsync(Guid id, Address member, CancellationToken cancellationToken) =>
        ChangeAsync(id, group =>
        {
            if (!group.Has(member) || group.IsAdmin(member)) return Task.FromResult<Group?>(null);
            return Task.FromResult<Group?>(group with { Admins = [.. group.Admins, member] });
        }, cancellationToken);

    /// <summary>Publishes a group at a higher version under another name.</summary>
    public Task<Group?> RenameAsync(Guid id, string name, CancellationToken cancellationToken) =>
        ChangeAsync(id, group => Task.FromResult<Group?>(string.IsNullOrWhiteSpace(name) || name.Trim() == group.Name
                                                            ? null
                                                            : group with { Name = name.Trim() }), cancellationToken);

    /// <summary>Publishes a group at a higher version with a new lifetime for its letters.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="lifetime">How long a letter lives. Use <c>null</c> for letters that do not expire.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The new reading of it.</returns>
    public Task<Group?> SetLifetimeAsync(Guid id, TimeSpan? lifetime, CancellationToken cancellationToken) =>
        ChangeAsync(id, group => Task.FromResult<Group?>(group.Lifetime == lifetime ? null : group with { Lifetime = lifetime }), cancellationToken);

    /// <summary>Takes this one out of a group. The group is saved here without them, and every other member is sent
    /// a <see cref="GroupLeave"/>.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    public async Task LeaveAsync(Guid id, CancellationToken cancellationToken)
    {
        // The group is saved and noted under the lock. The leave notices go out after it is
        // released, to the members of the reading from before leaving.
        Group? before = await ChangingAsync<Group?>(async () =>
        {
            Group? group = await _archive.GroupAsync(id, cancellationToken);
            if (group is null || !group.Has(Self)) return (null, null);

            Group left = Without(group, Self);
            await _archive.SaveGroupAsync(left, cancellationToken);

            GroupNotice notice = new(GroupChange.Left, Self.Symbols) { WrittenAt = _clock.GetUtcNow() };
            await NoteAsync(id, notice, cancellationToken);

            return (group, left);
        }, cancellationToken);
        if (before is null) return;

        foreach (Address member in before.Others(Self))
            await _correspondence.SendAsync(member, new GroupLeave { Group = id, WrittenAt = _clock.GetUtcNow() }, cancellationToken);
    }

    /// <summary>Forgets a group one is no longer in.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>Whether it was known here and forgotten.</returns>
    public Task<bool> ForgetAsync(Guid id, CancellationToken cancellationToken) => ChangingAsync<bool>(async () =>
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        // Only a group one is no longer in can be forgotten. Nothing is published, so Changed is
        // not raised.
        if (group is null || group.Has(Self)) return (false, null);
        await _archive.ForgetGroupAsync(id, cancellationToken);

        return (true, null);
    }, cancellationToken);

    // ----- Sending into a group -----

    /// <summary>Sends a message again to the members whose every copy failed, one new copy each.</summary>
    /// <param name="failed">The group message to try again.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    public async Task<Message?> RetryAsync(Message failed, CancellationToken cancellationToken)
    {
        IReadOnlyList<Transfer> copies = await _archive.TransfersAsync(failed.Id, cancellationToken);
        // A member is retried only when every one of their copies failed. Copies Failed and Sent
        // leave that member alone. Each retried member gets one new copy.
        IReadOnlyList<Transfer> retried = [.. copies.GroupBy(copy => copy.Member).Where(member => member.All(copy => copy.Delivery == Delivery.Failed)).Select(member => new Transfer(Guid.CreateVersion7(), failed.Id, member.Key, Delivery.Sending))];
        await _archive.SaveTransfersAsync(retried, cancellationToken);

        await DispatchAsync(failed.Letter, retried, null, null, cancellationToken);
        return await RecountAsync(failed.Id, cancellationToken);
    }

    // ----- Receiving from a member of a group -----

    /// <summary>Takes in a letter that came from a member of a group.</summary>
    /// <param name="sender">Who it came from.</param>
    /// <param name="letter">What was written.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <param name="from">The device that delivered it, when known.</param>
    internal async Task<Reception> ReceiveAsync(Contact sender, Letter letter, CancellationToken cancellationToken, DeviceAddress? from = null)
    {
        // Readings and leaves change groups, so they run under the lock. Every other letter is
        // taken in outside it.
        if (letter is GroupState state) return await ChangingAsync(() => TakeStateAsync(sender.Address, state, cancellationToken), cancellationToken);
        if (letter is GroupLeave) return await ChangingAsync(() => TakeLeaveAsync(sender.Address, letter.Group!.Value, cancellationToken), cancellationToken);

        // When the delivering device is not known, the sender's primary device is assumed.
        return await TakeLetterAsync(from ?? DeviceAddress.PrimaryOf(sender.Address), letter, cancellationToken);
    }

    /// <summary>Runs a change of groups as one step that nothing else can slip between. Only one step runs at a time,
    /// and the rest wait their turn. A group the step published is raised as changed afterwards.</summary>
    /// <typeparam name="T">What the step leaves in its place.</typeparam>
    /// <param name="change">The step itself.</param>
    /// <param name="cancellationToken">Cancelling stops the wait.</param>
    /// <returns>What the step left in its place.</returns>
    private async Task<T> ChangingAsync<T>(Func<Task<(T Result, Group? Published)>> change, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a wait cancelled before the lock is held never
        // releases it.
        await _changing.WaitAsync(cancellationToken);
        T result;
        Group? published;
        try
        {
            (result, published) = await change();
        }
        finally
        {
            _changing.Release();
        }

        // Changed is raised after the lock is released. A handler that starts another change would
        // otherwise wait forever, because the semaphore does not re-enter.
        if (published is not null) await RaiseAsync(published);

        return result;
    }

    /// <summary>Applies a change to a group one administers, as one step. The changed group is saved one version up,
    /// its changes are noted, and it is published to everyone who was or is in it.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="change">Works out the changed group from the one held, or returns <c>null</c> when there is
    /// nothing to change.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The new reading. It is <c>null</c> when the group is not known, when this one is not an administrator
    /// of it, or when nothing changed.</returns>
    private Task<Group?> ChangeAsync(Guid id, Func<Group, Task<Group?>> change, CancellationToken cancellationToken) =>
        ChangingAsync<Group?>(async () =>
        {
            Group? known = await _archive.GroupAsync(id, cancellationToken);
            // Only an administrator of the held reading may change it.
            if (known is null || !known.IsAdmin(Self)) return (null, null);

            Group? changed = await change(known);
            if (changed is null) return (null, null);

            // The version is always one above the held reading, whatever the change returned.
            changed = changed with { Version = known.Version + 1 };
            await _archive.SaveGroupAsync(changed, cancellationToken);
            await NoteChangesAsync(known, changed, Self, cancellationToken);
            // New members are reached through the changed reading's list, which the held one
            // lacks.
            await PublishAsync(changed, [.. known.Others(Self).Union(changed.Others(Self))], cancellationToken);
            return (changed, changed);
        }, cancellationToken);

    /// <summary>Keeps a copy of a group message this one has sent, counted against the group's other members.</summary>
    /// <param name="id">Which group.</param>
    /// <param name="letter">What was written.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>What became of it.</returns>
    internal async Task<Reception> KeepCopyAsync(Guid id, Letter letter, CancellationToken cancellationToken)
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        if (group is null || !group.Has(Self)) return Reception.Refused("NotAMember");

        DateTimeOffset at = _clock.GetUtcNow();
        // No transfers are saved here. The message is marked Sent and counted against the group's
        // other members.
        Message message = new()
        {
            Peer = Self, Group = id, Direction = Direction.Outgoing, Letter = letter,
            At = at, Delivery = Delivery.Sent, IsSeen = true,
            ExpiresAt = group.Lifetime is { } term ? at + term : null,
            Recipients = group.Others(Self).Count
        };

        await _archive.AppendAsync(message, cancellationToken);
        await _correspondence.RaiseChangedAsync(message);
        return new Reception(ReceptionOutcome.Kept, message);
    }

    // ----- Delivery of group messages -----

    /// <summary>Hears that one copy of a group message has been delivered, and works out what that means for the
    /// whole message.</summary>
    /// <remarks>When this copy makes the whole message delivered, a <see cref="Reached"/> is copied to one's own
    /// other devices.</remarks>
    /// <param name="copy">The copy that has now been delivered.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    internal async Task DeliveredAsync(Transfer copy, CancellationToken cancellationToken)
    {
        // Read before this copy is marked, so the Reached goes out only when this report is what
        // turned the message delivered, not on later reports.
        Message? first = await _archive.MessageAsync(copy.Message, cancellationToken);
        Delivery? before = first?.Delivery;

        // The copy is recorded before the whole is counted. Otherwise two members reporting at about the same
        // moment could each count the other's copy as not yet there.
        await _archive.MarkTransferAsync(copy.Id, Delivery.Delivered, cancellationToken);

        Message? message = await RecountAsync(copy.Message, cancellationToken);
        if (message is not null && message.Delivery == Delivery.Delivered && before != Delivery.Delivered)
        {
            Reached reached = new(message.Id) { WrittenAt = _clock.GetUtcNow() };
            await _correspondence.CopyAsync(null, reached, cancellationToken);
        }
    }

    /// <summary>Works out the state of a group message as a whole from the copies handed out for it: delivered when
    /// every member has it, failed when every member's copies are delivered or failed, and otherwise sent. The count
    /// is written down and the message is raised as changed.</summary>
    /// <param name="id">Which group message.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    /// <returns>The message as it now stands, or <c>null</c> if it is not here.</returns>
    private async Task<Message?> RecountAsync(Guid id, CancellationToken cancellationToken)
    {
        Message? message = await _archive.MessageAsync(id, cancellationToken);
        if (message is null) return null;

        IReadOnlyList<Transfer> copies = await _archive.TransfersAsync(id, cancellationToken);
        IReadOnlyList<IGrouping<Address, Transfer>> members = copies.GroupBy(copy => copy.Member).ToArray();
        int reached = members.Count(member => member.Any(copy => copy.Delivery is Delivery.Delivered));
        // With Recipients 3, one member delivered and two failed gives reached 1 and Failed. A
        // member whose copies are all still Sending keeps it Sent. Members with no copies at all
        // are not in the grouping.
        Delivery delivery = reached == message.Recipients ? Delivery.Delivered
                          : members.All(member => member.Any(copy => copy is { Delivery: Delivery.Delivered or Delivery.Failed })) ? Delivery.Failed
                          : Delivery.Sent;

        await _archive.ReachAsync(id, reached, delivery, cancellationToken);

        message = message with { Reached = reached, Delivery = delivery };
        await _correspondence.RaiseChangedAsync(message);

        return message;
    }

    // ----- Taking in what members send -----

    /// <summary>Takes in a reading of a group from one of its members.</summary>
    /// <remarks>A reading is taken in only from an administrator. A group not yet known is taken in only when the
    /// reading includes this member. A known group is replaced only by a higher version, or by the same version when
    /// that one outranks it (<see cref="Group.Outranks"/>).</remarks>
    private async Task<(Reception Reception, Group? Published)> TakeStateAsync(Address sender, GroupState state, CancellationToken cancellationToken)
    {
        if (state.Group is not { } id || Group.From(id, state) is not { } arrived)
            return (Reception.Refused("MalformedGroupState"), null);

        Group? known = await _archive.GroupAsync(id, cancellationToken);
        // An unknown group is taken in only when the sender is an administrator in the arriving
        // reading and it lists this member. A known group checks the sender against the held
        // reading, so a reading cannot make its own sender an administrator. Equal versions
        // replace only when the arriving one outranks.
        if (!(known is null
                  ? arrived.IsAdmin(sender) && arrived.Has(Self)
                  : known.IsAdmin(sender) && (arrived.Version > known.Version || arrived.Version == known.Version && arrived.Outranks(known))))
            return (Reception.Refused("StaleGroupState"), null);

        // Admission results are not checked here. A member who cannot be admitted does not stop
        // the reading.
        foreach (Address member in arrived.Others(Self))
            await _correspondence.AdmitAsync(member, false, cancellationToken);

        await _archive.SaveGroupAsync(arrived, cancellationToken);

        if (known is null)
        {
            // The first reading is noted as the sender adding this member.
            GroupNotice notice = new(GroupChange.Added, sender.Symbols, Self.Symbols) { WrittenAt = _clock.GetUtcNow() };
            await NoteAsync(id, notice, cancellationToken);
        }
        else await NoteChangesAsync(known, arrived, sender, cancellationToken);

        return (new Reception(ReceptionOutcome.Signalled), arrived);
    }

    /// <summary>Takes in a member's notice that they have left a group.</summary>
    private async Task<(Reception Reception, Group? Published)> TakeLeaveAsync(Address sender, Guid id, CancellationToken cancellationToken)
    {
        Group? group = await _archive.GroupAsync(id, cancellationToken);
        // Only a member of the held reading can leave it.
        if (group is null || !group.Has(sender)) return (Reception.Refused("NotAMember"), null);

        Group left = Without(group, sender);
        await _archive.SaveGroupAsync(left, cancellationToken);

        GroupNotice notice = new(GroupChange.Left, sender.Symbols) { WrittenAt = _clock.GetUtcNow() };
        await NoteAsync(id, notice, cancellationToken);

        // An administrator publishes the group afresh without them, one version up.
        if (left.IsAdmin(Self) && left.Has(Self))
        {
            left = left with { Version = left.Version + 1 };
            await _archive.SaveGroupAsync(left, cancellationToken);
            await PublishAsync(left, left.Others(Self), cancellationToken);
        }

        // The reading after the leave is returned as published, so Changed is raised.
        return (new Reception(ReceptionOutcome.Signalled), left);
    }

    /// <summary>Takes in any other letter from a member of a group. This covers typing, call signals, reactions,
    /// edits, and messages to be kept.</summary>
    /// <param name="from">The device that delivered it.</param>
    /// <param name="letter">What was written.</param>
    /// <param name="cancellationToken">Cancelling stops the work.</param>
    private async Task<Reception> TakeLetterAsync(DeviceAddress from, Letter letter, CancellationToken cancellationToken)
    {
        Address sender = from.Address;

        Group? group = await _archive.GroupAsync(letter.Group!.Value, cancellationToken);
        if (group is null || !group.Has(sender) || !group.Has(Self)) return Reception.Refused("NotAMember");
        // A blocked sender's letter is dropped but answered as signalled, not refused.
        if (await _archive.IsBlockedAsync(sender, cancellationToken)) return new Reception(ReceptionOutcome.Signalled);

        switch (letter)
        {
            case Typing:
                // A typing letter is passed on only while fresh.
                if (_correspondence.IsFresh(letter.WrittenAt))
                    await AsyncEvents.RaiseAsync(Typed, group.Id, sender);
                return new Reception(ReceptionOutcome.Signalled);

            case CallSignal signal:
                await _correspondence.RaiseSignalledAsync(from, signal);
                return new Reception(ReceptionOutcome.Signalled);

            case Reaction reaction:
                return await _correspondence.TakeReactionAsync(sender, reaction, null, cancellationToken);

            case Edit edit:
                return await _correspondence.TakeEditAsync(sender, edit, null, cancellationToken);
        }

        DateTimeOffset at = _clock.GetUtcNow();
        Message message = new()
        {
            Peer = sender, Group = group.Id, Direction = Direction.Incoming, Letter = letter,
            At = at,
            Lifetime = group.Lifetime
        };

        await _archive.AppendAsync(message, cancellationToken);
        await _correspondence.RaiseChangedAsync(message);
        return new Reception(ReceptionOutcome.Kept, message);
    }

    // ----- The copies it puts into the queue -----

    /// <summary>The delivery of a group message as a whole. It is sent only when every one of its copies was sent.</summary>
    private static Delivery Whole(Delivery[] deliveries) =>
        deliveries.All(delivery => delivery is Delivery.Sent) ? Delivery.Sent : Delivery.Failed;

    /// <summary>Sends a letter once per copy, all at once. For a kept letter, how each copy went is written down.</summary>
    private async Task<Delivery[]> DispatchAsync(Letter letter, IReadOnlyList<Transfer> transfers, Share? share, Correspondence.Stoppable? stop, CancellationToken cancellationToken)
    {
        // All copies go out at once. Each copy draws its own share part, and without a stop the
        // token is the default one.
        Delivery[] deliveries = await Task.WhenAll(transfers.Select(copy =>
            _correspondence.DispatchAsync(copy.Member, letter, copy.Id, new Passage(share?.Next(), stop?.Token ?? default), cancellationToken)));

        // Task.WhenAll keeps the order of its tasks, so Zip pairs each copy with its own result.
        // Only kept letters have their copies recorded.
        if (letter.IsKept)
            foreach ((Transfer copy, Delivery delivery) in transfers.Zip(deliveries))
                await _archive.MarkTransferAsync(copy.Id, delivery, cancellationToken);

        return deliveries;
    }

    // ----- Publishing and noting -----

    /// <summary>Sends the group's current reading to each of the given members, and a copy of it to one's own other
    /// devices.</summary>
    private async Task PublishAsync(Group group, IReadOnlyList<Address> members, CancellationToken cancellationToken)
    {
        // One reading, stamped once, goes to every member and to one's own devices.
        GroupState state = group.State(_clock.GetUtcNow());

        foreach (Address member in members)
            await _correspondence.SendAsync(member, state, cancellationToken);

        await _correspondence.CopyAsync(null, state, cancellationToken);
    }

    /// <summary>Writes down one line of a group's chronicle.</summary>
    private async Task NoteAsync(Guid id, GroupNotice notice, CancellationToken cancellationToken)
    {
        // An actor that is not an address is written down as Self, and the direction follows the
        // actor.
        Address actor = Address.TryParse(notice.Actor, out Address author) ? author : Self;

        Message strip = new()
        {
            Peer = actor, Group = id,
            Direction = actor == Self ? Direction.Outgoing : Direction.Incoming,
            Letter = notice with { Group = id },
            At = _clock.GetUtcNow(),
            IsSeen = true
        };

        await _archive.AppendAsync(strip, cancellationToken);
        await _correspondence.RaiseChangedAsync(strip);
    }

    /// <summary>Writes down what a group's new reading adds, drops, and changes.</summary>
    private async Task NoteChangesAsync(Group before, Group after, Address actor, CancellationToken cancellationToken)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        List<GroupNotice> notices = [];

        notices.AddRange(after.Members.Except(before.Members).Select(member =>
            new GroupNotice(GroupChange.Added, actor.Symbols, member.Symbols) { WrittenAt = now }));
        notices.AddRange(before.Members.Except(after.Members).Select(member =>
            new GroupNotice(GroupChange.Removed, actor.Symbols, member.Symbols) { WrittenAt = now }));
        // Only administrators still in the group are noted as promoted.
        notices.AddRange(after.Admins.Except(before.Admins).Where(after.Has).Select(admin =>
            new GroupNotice(GroupChange.Promoted, actor.Symbols, admin.Symbols) { WrittenAt = now }));
        if (after.Name != before.Name)
            notices.Add(new GroupNotice(GroupChange.Renamed, actor.Symbols, after.Name) { WrittenAt = now });
        if (after.Lifetime != before.Lifetime)
            notices.Add(new GroupNotice(GroupChange.LifetimeChanged, actor.Symbols, Lifetime: after.Lifetime) { WrittenAt = now });

        foreach (GroupNotice notice in notices) await NoteAsync(after.Id, notice, cancellationToken);
    }

    /// <summary>Drops a member from a group, together with any administrator role they held in it. When the group
    /// names a successor for them, that successor becomes the administrator.</summary>
    private static Group Without(Group group, Address member) => group with
    {
        Members = [.. group.Members.Where(other => other != member)],
        Admins = group.Successor(member) is { } successor ? [successor] : [.. group.Admins.Where(admin => admin != member)]
    };

    private Task RaiseAsync(Group group) => AsyncEvents.RaiseAsync(Changed, group);
}
