/*
 * Keeps an in-memory archive of contacts, groups, messages, transfers, received envelopes,
 * per-device ratchet state and the keyring, all in concurrent dictionaries, and nothing outlives
 * the instance. Contacts and groups are stored without mute, block and draft values. The Kept
 * overloads add those values back from side tables on every read, so they change only through
 * their own methods. A message update copies the record with a with-expression and stores the copy
 * back under its id. Every method does its work before returning and never reads the cancellation
 * token.
 */
using System.Collections.Concurrent;
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;

namespace Pelratix.Storage;

public sealed class MemoryArchive : IArchive
{
    /// <summary>
    /// Reading goes through Kept, so the result shows the current mute, block and draft entries; an
    /// unknown address gives null.
    /// </summary>
    public Task<Contact?> ContactAsync(Address address, CancellationToken cancellationToken) =>
        Task.FromResult(_contacts.TryGetValue(address, out var contact) ? Kept(contact) : null);

    public Task SaveAsync(Contact contact, CancellationToken cancellationToken)
    {
        // Mute, block and draft are kept beside the contact, not in it.
        _contacts[contact.Address] = contact with { MutedUntil = null, BlockedAt = null, Draft = null };
        return Task.CompletedTask;
    }

    public Task MuteAsync(Address peer, DateTimeOffset? until, CancellationToken cancellationToken)
    {
        // A value replaces any earlier mute, whether it is earlier or later, and null removes it.
        // No saved contact is needed, and Kept shows the mute once the contact is saved.
        if (until is { } value) _muted[peer] = value;
        else _muted.TryRemove(peer, out _);
        return Task.CompletedTask;
    }

    public Task MuteGroupAsync(Guid group, DateTimeOffset? until, CancellationToken cancellationToken)
    {
        if (until is { } value) _mutedGroups[group] = value;
        else _mutedGroups.TryRemove(group, out _);
        return Task.CompletedTask;
    }

    public Task KeepDraftAsync(Address peer, string? draft, CancellationToken cancellationToken)
    {
        // Null always clears. A non-null draft is kept only for an address that already has a
        // saved contact, and for any other address it is dropped without notice.
        if (draft is null) _drafts.TryRemove(peer, out _);
        else if (_contacts.ContainsKey(peer)) _drafts[peer] = draft;
        return Task.CompletedTask;
    }

    public Task KeepGroupDraftAsync(Guid group, string? draft, CancellationToken cancellationToken)
    {
        // Groups follow the same rule as contacts: a draft is stored only for a group already
        // saved.
        if (draft is null) _groupDrafts.TryRemove(group, out _);
        else if (_groups.ContainsKey(group)) _groupDrafts[group] = draft;
        return Task.CompletedTask;
    }

    // A second call keeps the time of the first.
    public Task BlockAsync(Address peer, DateTimeOffset at, CancellationToken cancellationToken)
    {
        // Blocking does not need a saved contact; BlockedAsync then lists the peer with a null
        // name.
        _blocked.TryAdd(peer, at);
        return Task.CompletedTask;
    }

    public Task UnblockAsync(Address peer, CancellationToken cancellationToken)
    {
        _blocked.TryRemove(peer, out _);
        return Task.CompletedTask;
    }

    public Task SeeDeviceAsync(DeviceId device, DateTimeOffset at, CancellationToken cancellationToken)
    {
        // Keeps the later of the known and the new time, so an older sighting that arrives late
        // never moves the time back: with 10:05 known, a call at 10:00 leaves 10:05.
        _seen.AddOrUpdate(device, at, (_, known) => known > at ? known : at);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies into a plain dictionary, so the caller holds a snapshot that later sightings do not
    /// change.
    /// </summary>
    public Task<IReadOnlyDictionary<DeviceId, DateTimeOffset>> DevicesSeenAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyDictionary<DeviceId, DateTimeOffset>>(new Dictionary<DeviceId, DateTimeOffset>(_seen));

    public Task<bool> IsBlockedAsync(Address peer, CancellationToken cancellationToken) =>
        Task.FromResult(_blocked.ContainsKey(peer));

    public Task<IReadOnlyList<Blocked>> BlockedAsync(CancellationToken cancellationToken)
    {
        // Newest block first; the name comes from the saved contact if there is one, else it is
        // null.
        var all = _blocked
            .OrderByDescending(blocked => blocked.Value)
            .Select(blocked => new Blocked(blocked.Key, blocked.Value,
                _contacts.GetValueOrDefault(blocked.Key)?.Name))
            .ToList();
        return Task.FromResult<IReadOnlyList<Blocked>>(all);
    }

    // The needle is the same the disk matches on, so one word found here is one found there.
    public Task<IReadOnlyList<Message>> SearchAsync(string query, int limit, CancellationToken cancellationToken)
    {
        var wanted = Words.Query(query);
        // An empty needle would match every message, because any string contains the empty string,
        // so an empty needle returns nothing instead.
        if (wanted.Length == 0) return Task.FromResult<IReadOnlyList<Message>>(Array.Empty<Message>());

        // A message for which Words.Of gives null fails the == true test and is skipped. Matches
        // are ordinal and returned newest first, at most limit of them.
        var found = _messages.Values
            .Where(message => Words.Of(message.Letter)?.Contains(wanted, StringComparison.Ordinal) == true)
            .OrderByDescending(message => message.At)
            .Take(limit)
            .ToList();
        return Task.FromResult<IReadOnlyList<Message>>(found);
    }

    public Task<IReadOnlyList<Dialogue>> DialoguesAsync(CancellationToken cancellationToken)
    {
        // Each dialogue scans every stored message, so the cost grows with dialogues times
        // messages.
        var direct = _contacts.Values
            // Only a listed contact has a dialogue.
            .Where(contact => contact.IsListed)
            .Select(contact => Summary([.. _messages.Values.Where(message => message.Group is null && message.Peer == contact.Address)], Kept(contact), group: null));

        var grouped = _groups.Values
            .Select(group => Summary([.. _messages.Values.Where(message => message.Group == group.Id)], contact: null, group: Kept(group)));

        // A dialogue with no messages sorts as MinValue and ends up last, but it is still listed.
        var all = direct.Concat(grouped).OrderByDescending(dialogue => dialogue.Latest?.At ?? DateTimeOffset.MinValue).ToList();
        return Task.FromResult<IReadOnlyList<Dialogue>>(all);
    }

    public Task AppendAsync(Message message, CancellationToken cancellationToken)
    {
        // The indexer overwrites, so appending a message whose id is already stored replaces it.
        _messages[message.Id] = message;
        return Task.CompletedTask;
    }

    public Task<Message?> MessageAsync(Guid id, CancellationToken cancellationToken) =>
        Task.FromResult(_messages.GetValueOrDefault(id));

    public Task RemoveAsync(Guid id, CancellationToken cancellationToken)
    {
        _messages.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public Task MarkAsync(Guid id, Delivery delivery, CancellationToken cancellationToken)
    {
        // An unknown id does nothing; RewriteAsync, ReactAsync, PlayedAsync and ReachAsync follow
        // the same pattern.
        if (_messages.TryGetValue(id, out var message)) _messages[id] = message with { Delivery = delivery };
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Message>> FailedAsync(int limit, CancellationToken cancellationToken)
    {
        // Sorting oldest first and then taking the last items keeps the newest failures in time
        // order: five failures with limit 2 return the fourth, then the fifth.
        var failed = _messages.Values
                .Where(message => message is { Direction: Direction.Outgoing, Delivery: Delivery.Failed })
                .OrderBy(message => message.At)
                .TakeLast(limit)
                .ToList();
        return Task.FromResult<IReadOnlyList<Message>>(failed);
    }

    public Task<IReadOnlyList<Message>> CallsAsync(int limit, CancellationToken cancellationToken)
    {
        // Calls come newest first, unlike the conversation lists, which are oldest first.
        var calls = _messages.Values
            .Where(message => message.Letter is CallRecord)
            .OrderByDescending(message => message.At)
            .Take(limit)
            .ToList();
        return Task.FromResult<IReadOnlyList<Message>>(calls);
    }

    public Task<IReadOnlyList<Message>> MessagesAsync(Address peer, int limit, CancellationToken cancellationToken)
    {
        // Group messages are left out even when their Peer matches; the same TakeLast pattern
        // keeps the newest limit messages in time order.
        var conversation = _messages.Values
            .Where(message => message.Group is null && message.Peer == peer)
            .OrderBy(message => message.At)
            .TakeLast(limit)
            .ToList();
        return Task.FromResult<IReadOnlyList<Message>>(conversation);
    }

    public Task RewriteAsync(Guid id, Letter letter, CancellationToken cancellationToken)
    {
        if (_messages.TryGetValue(id, out var message)) _messages[id] = message with { Letter = letter };
        return Task.CompletedTask;
    }

    public Task ReactAsync(Guid id, IReadOnlyList<(Address From, string Emoji)> reactions, CancellationToken cancellationToken)
    {
        // The given list replaces the whole reaction list; nothing is merged.
        if (_messages.TryGetValue(id, out var message)) _messages[id] = message with { Reactions = reactions };
        return Task.CompletedTask;
    }

    public Task ClearAsync(Address peer, CancellationToken cancellationToken)
    {
        // Removing while enumerating Values is allowed on a ConcurrentDictionary. Unlike the group
        // overload, this leaves the transfers of the removed messages in place.
        foreach (var doomed in _messages.Values.Where(message => message.Group is null && message.Peer == peer))
            _messages.TryRemove(doomed.Id, out _);
        return Task.CompletedTask;
    }

    // The transfers of each message go with it.
    public Task ClearAsync(Guid group, CancellationToken cancellationToken)
    {
        foreach (var message in _messages.Values.Where(message => message.Group == group))
        {
            _messages.TryRemove(message.Id, out _);
            // Transfers are matched by the id of the message they belong to.
            foreach (var transfer in _transfers.Values.Where(transfer => transfer.Message == message.Id))
                _transfers.TryRemove(transfer.Id, out _);
        }
        return Task.CompletedTask;
    }

    public Task PlayedAsync(Guid id, CancellationToken cancellationToken)
    {
        if (_messages.TryGetValue(id, out var message)) _messages[id] = message with { IsPlayed = true };
        return Task.CompletedTask;
    }

    public Task SeeAsync(Address peer, DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var message in _messages.Values.Where(message => message.Group is null && message.Peer == peer))
            _messages[message.Id] = Seen(message, now);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks only the newest incoming direct message as unseen, so the dialogue then counts one
    /// unread.
    /// </summary>
    public Task UnseeAsync(Address peer, CancellationToken cancellationToken) =>
        Unsee(message => message.Group is null && message.Peer == peer);

    /// <summary>
    /// A device with no saved head starts from ChainHead.Origin, and nothing is stored until
    /// SaveHeadAsync.
    /// </summary>
    public Task<ChainHead> HeadAsync(DeviceAddress peer, CancellationToken cancellationToken) =>
        Task.FromResult(_heads.GetValueOrDefault(peer, ChainHead.Origin));

    public Task SaveHeadAsync(DeviceAddress peer, ChainHead head, CancellationToken cancellationToken)
    {
        _heads[peer] = head;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A device with nothing saved gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<ulong>> UnsentAsync(DeviceAddress peer, CancellationToken cancellationToken) =>
        Task.FromResult(_unsent.GetValueOrDefault(peer, []));

    public Task SaveUnsentAsync(DeviceAddress peer, IReadOnlyList<ulong> places, CancellationToken cancellationToken)
    {
        _unsent[peer] = places;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the links are stored, and each read builds a new Chain around them.
    /// </summary>
    public Task<Chain> ChainAsync(DeviceAddress peer, CancellationToken cancellationToken) =>
        Task.FromResult(new Chain(_chains.GetValueOrDefault(peer, [])));

    public Task SaveChainAsync(DeviceAddress peer, Chain chain, CancellationToken cancellationToken)
    {
        _chains[peer] = chain.Links;
        return Task.CompletedTask;
    }

    public Task<Group?> GroupAsync(Guid id, CancellationToken cancellationToken) =>
        Task.FromResult(_groups.TryGetValue(id, out var group) ? Kept(group) : null);

    // The draft is kept beside the group, not in it.
    public Task SaveGroupAsync(Group group, CancellationToken cancellationToken)
    {
        _groups[group.Id] = group with { Draft = null };
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Message>> GroupMessagesAsync(Guid group, int limit, CancellationToken cancellationToken)
    {
        // Same ordering and limit as MessagesAsync, but keyed by group id.
        var conversation = _messages.Values
            .Where(message => message.Group == group)
            .OrderBy(message => message.At)
            .TakeLast(limit)
            .ToList();
        return Task.FromResult<IReadOnlyList<Message>>(conversation);
    }

    public Task SeeGroupAsync(Guid group, DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var message in _messages.Values.Where(message => message.Group == group))
            _messages[message.Id] = Seen(message, now);
        return Task.CompletedTask;
    }

    // The lifetime starts when the message is first seen, not when it was sent.
    private static Message Seen(Message message, DateTimeOffset now) =>
        message is not { IsSeen: false } || message.ExpiresAt is not null || message.Lifetime is not { } span
            ? message with { IsSeen = true }
            : message with { IsSeen = true, ExpiresAt = now + span };

    /// <summary>
    /// Works like UnseeAsync, but over the group's messages.
    /// </summary>
    public Task UnseeGroupAsync(Guid group, CancellationToken cancellationToken) =>
        Unsee(message => message.Group == group);

    private Task Unsee(Func<Message, bool> isOfConversation)
    {
        // MaxBy gives null when the conversation has no incoming message, and then nothing
        // changes. The existing ExpiresAt stays, so an expiry timer already started keeps running.
        var last = _messages.Values
            .Where(message => isOfConversation(message) && message.Direction == Direction.Incoming)
            .MaxBy(message => message.At);
        if (last is not null) _messages[last.Id] = last with { IsSeen = false };
        return Task.CompletedTask;
    }

    // The group goes with its draft and its messages.
    public Task ForgetGroupAsync(Guid group, CancellationToken cancellationToken)
    {
        // The group's mute entry and its messages' transfers stay, so saving a group with the same
        // id again brings back the old mute through Kept.
        _groups.TryRemove(group, out _);
        _groupDrafts.TryRemove(group, out _);
        foreach (var message in _messages.Values.Where(message => message.Group == group))
            _messages.TryRemove(message.Id, out _);
        return Task.CompletedTask;
    }

    public Task SaveTransfersAsync(IReadOnlyList<Transfer> transfers, CancellationToken cancellationToken)
    {
        // Stores or replaces each transfer by id; if the list repeats an id, the last one wins.
        foreach (var transfer in transfers) _transfers[transfer.Id] = transfer;
        return Task.CompletedTask;
    }

    public Task<Transfer?> TransferAsync(Guid id, CancellationToken cancellationToken) =>
        Task.FromResult(_transfers.GetValueOrDefault(id));

    public Task<IReadOnlyList<Transfer>> TransfersAsync(Guid message, CancellationToken cancellationToken)
    {
        // ConcurrentDictionary does not define an order, so the transfers come in no defined
        // order.
        var all = _transfers.Values.Where(transfer => transfer.Message == message).ToList();
        return Task.FromResult<IReadOnlyList<Transfer>>(all);
    }

    public Task MarkTransferAsync(Guid id, Delivery delivery, CancellationToken cancellationToken)
    {
        if (_transfers.TryGetValue(id, out var transfer)) _transfers[id] = transfer with { Delivery = delivery };
        return Task.CompletedTask;
    }

    public Task ReachAsync(Guid id, int reached, Delivery delivery, CancellationToken cancellationToken)
    {
        // Reached and Delivery are set in one replacement record, so a reader never sees one
        // changed without the other.
        if (_messages.TryGetValue(id, out var message)) _messages[id] = message with { Reached = reached, Delivery = delivery };
        return Task.CompletedTask;
    }

    /// <summary>
    /// A device with no saved sessions gives Sessions.None.
    /// </summary>
    public Task<Sessions> SessionsAsync(DeviceAddress peer, CancellationToken cancellationToken) =>
        Task.FromResult(_sessions.GetValueOrDefault(peer, Sessions.None));

    public Task SaveSessionsAsync(DeviceAddress peer, Sessions sessions, CancellationToken cancellationToken)
    {
        _sessions[peer] = sessions;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the current reference; until a keyring is saved this is Keyring.Empty.
    /// </summary>
    public Task<Keyring> KeyringAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_keyring);

    public Task SaveKeyringAsync(Keyring keyring, CancellationToken cancellationToken)
    {
        _keyring = keyring;
        return Task.CompletedTask;
    }

    public async Task SaveOpenedAsync(DeviceAddress from, Sessions sessions, Keyring? keyring,
        Chain chain, Received received, CancellationToken cancellationToken)
    {
        // Four separate writes, not one atomic update: sessions, then the keyring only when one is
        // given (null keeps the current one), then the chain, then the received envelope.
        await SaveSessionsAsync(from, sessions, cancellationToken);
        if (keyring is not null) await SaveKeyringAsync(keyring, cancellationToken);
        await SaveChainAsync(from, chain, cancellationToken);
        // A received envelope with an id already stored replaces the earlier one.
        _received[received.Id] = received;
    }

    // Oldest first, ties ordered by id.
    public Task<IReadOnlyList<Received>> ReceivedAsync(CancellationToken cancellationToken)
    {
        // Sorting by Id as well gives envelopes with equal times a fixed order between calls.
        var all = _received.Values.OrderBy(received => received.At).ThenBy(received => received.Id).ToList();
        return Task.FromResult<IReadOnlyList<Received>>(all);
    }

    public Task ForgetReceivedAsync(Guid id, CancellationToken cancellationToken)
    {
        _received.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public Task<DateTimeOffset?> NextExpiryAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_messages.Values.Min(message => message.ExpiresAt));

    public Task<int> SweepAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // A null ExpiresAt compares false with <=, so a message without an expiry is never swept.
        // The ids are gathered into an array before removal, and their count is the result.
        var doomed = _messages.Values.Where(message => message.ExpiresAt <= now).Select(message => message.Id).ToArray();
        foreach (var id in doomed) _messages.TryRemove(id, out _);
        return Task.FromResult(doomed.Length);
    }

    public Task ForgetAsync(Address peer, CancellationToken cancellationToken)
    {
        // Forgetting removes the contact, its draft, the state of every device at the address,
        // pending envelopes from it and its direct messages; mute and block entries stay.
        _contacts.TryRemove(peer, out _);
        _drafts.TryRemove(peer, out _);
        // Each key list is copied with ToList before any removal.
        foreach (var device in _sessions.Keys.Where(device => device.Address == peer).ToList())
            _sessions.TryRemove(device, out _);
        foreach (var device in _chains.Keys.Where(device => device.Address == peer).ToList())
            _chains.TryRemove(device, out _);
        foreach (var device in _heads.Keys.Where(device => device.Address == peer).ToList())
        {
            _heads.TryRemove(device, out _);
            // Unsent places are removed only for devices that also have a head entry.
            _unsent.TryRemove(device, out _);
        }
        foreach (var received in _received.Values.Where(received => received.From.Address == peer).ToList())
            _received.TryRemove(received.Id, out _);
        foreach (var message in _messages.Values.Where(message => message.Group is null && message.Peer == peer))
            _messages.TryRemove(message.Id, out _);
        return Task.CompletedTask;
    }

    private Contact Kept(Contact contact)
    {
        // Overwrites whatever the stored record holds with the side-table values, and an absent
        // entry becomes null.
        var kept = contact with
        {
            MutedUntil = _muted.TryGetValue(contact.Address, out var muted) ? muted : null,
            BlockedAt = _blocked.TryGetValue(contact.Address, out var blocked) ? blocked : null,
            Draft = _drafts.TryGetValue(contact.Address, out var draft) ? draft : null
        };
        return kept;
    }

    private Group Kept(Group group)
    {
        // Groups carry only a mute and a draft from the side tables, with no block.
        var kept = group with { MutedUntil = _mutedGroups.TryGetValue(group.Id, out var muted) ? muted : null };
        return kept with { Draft = _groupDrafts.TryGetValue(group.Id, out var draft) ? draft : null };
    }

    private static Dialogue Summary(IEnumerable<Message> conversation, Contact? contact, Group? group)
    {
        // Latest is the last message by time. Unread counts incoming unseen messages: with three
        // messages, two of them incoming and one of those unseen, the count is 1.
        var ordered = conversation.OrderBy(message => message.At).ToArray();
        return new Dialogue(contact, ordered.LastOrDefault(), ordered.Count(message => message is { Direction: Direction.Incoming, IsSeen: false }))
        {
            Group = group,
        };
    }

    /// <summary>
    /// Each ratchet table below is keyed by device address, so one contact can have many entries.
    /// ForgetAsync matches them through DeviceAddress.Address.
    /// </summary>
    private readonly ConcurrentDictionary<Address, Contact> _contacts = new();
    private readonly ConcurrentDictionary<Guid, Message> _messages = new();
    private readonly ConcurrentDictionary<DeviceAddress, ChainHead> _heads = new();
    private readonly ConcurrentDictionary<DeviceAddress, IReadOnlyList<ulong>> _unsent = new();
    private readonly ConcurrentDictionary<DeviceAddress, IReadOnlyList<ChainLink>> _chains = new();
    private readonly ConcurrentDictionary<DeviceAddress, Sessions> _sessions = new();
    private readonly ConcurrentDictionary<Guid, Received> _received = new();
    private readonly ConcurrentDictionary<Guid, Group> _groups = new();
    private readonly ConcurrentDictionary<Guid, Transfer> _transfers = new();
    /// <summary>
    /// These side tables are keyed independently of _contacts and _groups, and Kept joins them in
    /// on read.
    /// </summary>
    private readonly ConcurrentDictionary<Address, DateTimeOffset> _muted = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _mutedGroups = new();
    private readonly ConcurrentDictionary<Address, string> _drafts = new();
    private readonly ConcurrentDictionary<Guid, string> _groupDrafts = new();
    private readonly ConcurrentDictionary<Address, DateTimeOffset> _blocked = new();
    private readonly ConcurrentDictionary<DeviceId, DateTimeOffset> _seen = new();
    /// <summary>
    /// A single field rather than a dictionary; SaveKeyringAsync swaps the whole reference.
    /// </summary>
    private Keyring _keyring = Keyring.Empty;
}
