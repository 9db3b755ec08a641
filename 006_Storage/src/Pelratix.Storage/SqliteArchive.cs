/*
 * Persists contacts, blocks, groups, messages, delivery transfers, hash-chain links and heads,
 * sessions, the keyring and small named blobs in one SQLite connection. Every public call passes
 * through GuardedAsync, which holds a one-slot semaphore, so only one unit of work touches the
 * connection at a time and nothing runs after DisposeAsync. Single writes go through WriteAsync,
 * which wraps the SQL in a transaction and raises Written once the gate is released. Multi-step
 * writes open their own transaction inside the gate and call the ungated helpers ExecuteAsync,
 * ReplaceLinksAsync and StoredLinksAsync, which must only run while the gate is held. Times are
 * stored as UTC ticks and read back with a zero offset.
 */
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;

using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

public sealed class SqliteArchive : IArchive
{
    /// <summary>
    /// Shared by every command; the gate below is what keeps its use to one caller at a time.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Set only under the gate by DisposeAsync and checked under the gate by GuardedAsync, so a
    /// call that is already running finishes before later calls start to fail.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// Reads one contact by address and reports null when no row matches. The left join adds
    /// blocked_at from the blocked table, so a contact can be loaded whether or not it is blocked.
    /// </summary>
    public Task<Contact?> ContactAsync(Address address, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command(
                "SELECT c.address, c.signing, c.agreement, c.name, c.verified_at, c.lifetime, c.listed, c.muted_until, c.draft, b.at AS blocked_at, c.devices " +
                "FROM contacts c LEFT JOIN blocked b ON b.address = c.address WHERE c.address = $address;",
                ("$address", address.Symbols));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Only the first row is read; address is the conflict key on upsert, so at most one
            // row can match.
            return await reader.ReadAsync(cancellationToken) ? new ContactRows(reader).Current() : null;
        }, cancellationToken);

    /// <summary>
    /// Upserts a contact keyed by address. On update, muted_until, draft and the blocked entry are
    /// left alone. A null device list keeps the stored list because of COALESCE, so saving a
    /// contact without devices never erases known devices.
    /// </summary>
    public Task SaveAsync(Contact contact, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO contacts (address, signing, agreement, name, verified_at, lifetime, listed, devices)\r\n" +
        "VALUES ($address, $signing, $agreement, $name, $verified, $lifetime, $listed, $devices)\r\n" +
        "ON CONFLICT (address) DO UPDATE SET signing = excluded.signing, agreement = excluded.agreement,\r\n" +
        "    name = excluded.name, verified_at = excluded.verified_at, lifetime = excluded.lifetime, listed = excluded.listed,\r\n" +
        "    devices = COALESCE(excluded.devices, contacts.devices);",
        cancellationToken,
        ("$address", contact.Address.Symbols),
        ("$signing", contact.Keys.Signing),
        ("$agreement", contact.Keys.Agreement),
        ("$name", contact.Name),
        ("$verified", contact.VerifiedAt is { } at ? at.UtcTicks : null),
        ("$lifetime", contact.Lifetime is { } time ? time.Ticks : null),
        ("$listed", contact.IsListed ? 1 : 0),
        ("$devices", contact.Devices?.Encode()));

    /// <summary>
    /// Plain UPDATE, so an address with no contact row changes nothing, yet Written is still
    /// raised. A null until clears the mute.
    /// </summary>
    public Task MuteAsync(Address peer, DateTimeOffset? until, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE contacts SET muted_until = $until WHERE address = $peer;",
        cancellationToken,
        ("$until", until is { } value ? value.UtcTicks : null),
        ("$peer", peer.Symbols));

    /// <summary>
    /// Raised after a committed write, outside the gate, so a handler may call back into this
    /// archive without waiting on the semaphore it would otherwise still hold.
    /// </summary>
    public event Action? Written;

    /// <summary>
    /// Returns the blob stored under name, or null when the name is absent or the value is not a
    /// blob.
    /// </summary>
    public Task<byte[]?> KeptAsync(string name, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT value FROM kept WHERE name = $name;", ("$name", name));
            return await command.ExecuteScalarAsync(cancellationToken) as byte[];
        }, cancellationToken);

    /// <summary>
    /// Upsert, so keeping the same name twice overwrites the earlier value.
    /// </summary>
    public Task KeepAsync(string name, byte[] value, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO kept (name, value) VALUES ($name, $value) ON CONFLICT (name) DO UPDATE SET value = excluded.value;",
        cancellationToken,
        ("$name", name),
        ("$value", value));

    public Task ForgetKeptAsync(string name, CancellationToken cancellationToken)
        => WriteAsync("DELETE FROM kept WHERE name = $name;", cancellationToken, ("$name", name));

    /// <summary>
    /// Like MuteAsync, an UPDATE that does nothing when the contact row is missing. A null draft
    /// clears it.
    /// </summary>
    public Task KeepDraftAsync(Address peer, string? draft, CancellationToken cancellationToken)
        => WriteAsync(
            "UPDATE contacts SET draft = $draft WHERE address = $peer;",
            cancellationToken,
            ("$draft", draft),
            ("$peer", peer.Symbols));

    /// <summary>
    /// DO NOTHING keeps the first block time when the peer is blocked again, so BlockedAsync keeps
    /// its original ordering.
    /// </summary>
    public Task BlockAsync(Address peer, DateTimeOffset at, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO blocked (address, at) VALUES ($peer, $at) ON CONFLICT (address) DO NOTHING;",
        cancellationToken,
        ("$peer", peer.Symbols),
        ("$at", at.UtcTicks));

    public Task UnblockAsync(Address peer, CancellationToken cancellationToken)
        => WriteAsync("DELETE FROM blocked WHERE address = $peer;", cancellationToken, ("$peer", peer.Symbols));

    public Task<bool> IsBlockedAsync(Address peer, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT 1 FROM blocked WHERE address = $peer;", ("$peer", peer.Symbols));
            return await command.ExecuteScalarAsync(cancellationToken) is not null;
        }, cancellationToken);

    /// <summary>
    /// Records the latest time a device was seen. MAX keeps the larger tick value, so an older
    /// sighting arriving late cannot move the time backwards.
    /// </summary>
    public Task SeeDeviceAsync(DeviceId device, DateTimeOffset at, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO devices_seen (device, at) VALUES ($device, $at) ON CONFLICT (device) DO UPDATE SET at = MAX(at, excluded.at);",
        cancellationToken,
        ("$device", (long)device.Value),
        ("$at", at.UtcTicks));

    /// <summary>
    /// Loads every device sighting into a dictionary keyed by device id. The device column is the
    /// conflict key, so no key repeats.
    /// </summary>
    public Task<IReadOnlyDictionary<DeviceId, DateTimeOffset>> DevicesSeenAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT device, at FROM devices_seen;");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var seen = new Dictionary<DeviceId, DateTimeOffset>();

            while (await reader.ReadAsync(cancellationToken))
                seen[new DeviceId((uint)reader.GetInt64(0))] = new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero);

            return (IReadOnlyDictionary<DeviceId, DateTimeOffset>)seen;
        }, cancellationToken);

    /// <summary>
    /// Lists blocked peers newest first, with the contact name when a contact row exists and null
    /// otherwise.
    /// </summary>
    public Task<IReadOnlyList<Blocked>> BlockedAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT b.address, b.at, c.name FROM blocked b LEFT JOIN contacts c ON c.address = b.address ORDER BY b.at DESC;");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var blocked = new List<Blocked>();

            // A row whose stored address does not parse is skipped rather than failing the whole
            // list.
            while (await reader.ReadAsync(cancellationToken))
                if (Address.TryParse(reader.GetString(0), out var address))
                    blocked.Add(new Blocked(address, new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero), reader.IsDBNull(2) ? null : reader.GetString(2)));

            return (IReadOnlyList<Blocked>)blocked;
        }, cancellationToken);

    /// <summary>
    /// Removes one-to-one history and the per-device chain, head, session and pending received data
    /// for a peer, then the contact row. Group messages and the blocked row are kept.
    /// </summary>
    public async Task ForgetAsync(Address peer, CancellationToken cancellationToken)
    {
        // The LIKE patterns also match device routing keys of the form "<address>.<suffix>", so
        // every device of the peer is cleared along with the bare address.
        await WriteAsync(
            "DELETE FROM messages WHERE group_id IS NULL AND peer = $peer;\r\n" +
            "DELETE FROM links WHERE peer = $peer OR peer LIKE $peer || '.%';\r\n" +
            "DELETE FROM heads WHERE peer = $peer OR peer LIKE $peer || '.%';\r\n" +
            "DELETE FROM sessions WHERE peer = $peer OR peer LIKE $peer || '.%';\r\n" +
            "DELETE FROM received WHERE sender = $peer OR sender LIKE $peer || '.%';\r\n" +
            "DELETE FROM contacts WHERE address = $peer;",
            cancellationToken,
            ("$peer", peer.Symbols));
    }

    /// <summary>
    /// The opening bytes of an encoded call-record letter. CallsAsync compares stored letter blobs
    /// against this prefix so it can filter in SQL before decoding.
    /// </summary>
    private static readonly byte[] CallRecordOpening = "{\"letter\":\"call-record\""u8.ToArray();

    /// <summary>
    /// A single slot makes this a mutex. SemaphoreSlim is not reentrant, so code that already holds
    /// it must not call back into a gated method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Builds the conversation list: one entry per listed contact and one per group that decodes,
    /// each with its newest message and a count of unseen direction-0 messages, sorted by that
    /// newest message.
    /// </summary>
    public Task<IReadOnlyList<Dialogue>> DialoguesAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            var dialogues = new List<Dialogue>();

            // The correlated subquery picks the single newest one-to-one message for each contact,
            // and its columns come back under the "latest_" prefix so they do not clash with
            // contact columns.
            await using var contacts = Command(
                $"SELECT {ContactRows.Columns},\r\n" +
                "       (SELECT count(*) FROM messages m WHERE m.group_id IS NULL AND m.peer = c.address AND m.direction = 0 AND m.seen = 0) AS " + Unseen + ",\r\n" +
                $"       {MessageRows.ColumnsOf("l", Latest)}\r\n" +
                $"FROM {ContactRows.Source}\r\n" +
                "LEFT JOIN messages l ON l.id = (SELECT id FROM messages m WHERE m.group_id IS NULL AND m.peer = c.address ORDER BY m.at DESC LIMIT 1)\r\n" +
                "WHERE c.listed = 1;");
            // The reader is disposed in its own block before the groups query runs on the same
            // connection.
            await using (var reader = await contacts.ExecuteReaderAsync(cancellationToken))
            {
                var rows = new ContactRows(reader, stored: false);
                // Reads the joined message columns by their "latest_" prefix. IsEmpty marks rows
                // where the left join found no message.
                var messages = new MessageRows(reader, Latest);
                // Ordinals are looked up once before the loop rather than on every row.
                var unread = reader.GetOrdinal(Unseen);

                while (await reader.ReadAsync(cancellationToken))
                    dialogues.Add(new Dialogue(rows.Current(), messages.IsEmpty ? null : messages.Current(), reader.GetInt32(unread)));
            }

            // The same shape for groups: an unseen count and the newest message per group id.
            await using var groups = Command(
                $"SELECT g.id, g.state, g.muted_until, g.draft,\r\n" +
                $"       (SELECT count(*) FROM messages m WHERE m.group_id = g.id AND m.direction = 0 AND m.seen = 0) AS {Unseen},\r\n" +
                $"       {MessageRows.ColumnsOf("l", Latest)}\r\n" +
                "FROM groups g\r\n" +
                "LEFT JOIN messages l ON l.id = (SELECT id FROM messages m WHERE m.group_id = g.id ORDER BY m.at DESC LIMIT 1);");
            await using (var reader = await groups.ExecuteReaderAsync(cancellationToken))
            {
                var messages = new MessageRows(reader, Latest);
                var id = reader.GetOrdinal("id");
                var state = reader.GetOrdinal("state");
                var mutedUntil = reader.GetOrdinal("muted_until");
                var draft = reader.GetOrdinal("draft");
                var unread = reader.GetOrdinal(Unseen);

                // ReadGroup returns null when the id, state or group content does not decode, and
                // such groups are left out instead of failing the whole list.
                while (await reader.ReadAsync(cancellationToken))
                    if (ReadGroup(reader.GetString(id), (byte[])reader[state], Cells.Moment(reader, mutedUntil), Cells.Text(reader, draft)) is { } group)
                        dialogues.Add(new Dialogue(null, messages.IsEmpty ? null : messages.Current(), reader.GetInt32(unread)) { Group = group });
            }

            var sorted = new List<Dialogue>();
            // Conversations with no messages sort as DateTimeOffset.MinValue, so they go last.
            // OrderByDescending is stable, so ties keep contacts ahead of groups.
            sorted.AddRange(dialogues.OrderByDescending(dialogue => dialogue.Latest?.At ?? DateTimeOffset.MinValue));
            return (IReadOnlyList<Dialogue>)sorted;
        }, cancellationToken);

    /// <summary>
    /// Group ids are stored as Guid.ToString() text, and every group query matches on that same
    /// form.
    /// </summary>
    public Task KeepGroupDraftAsync(Guid group, string? draft, CancellationToken cancellationToken)
        => WriteAsync("UPDATE groups SET draft = $draft WHERE id = $id;", cancellationToken, ("$draft", draft), ("$id", group.ToString()));

    public Task MuteGroupAsync(Guid group, DateTimeOffset? until, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE groups SET muted_until = $until WHERE id = $id;",
        cancellationToken,
        ("$until", until is { } value ? value.UtcTicks : null),
        ("$id", group.ToString()));

    /// <summary>
    /// Clears a group's messages but keeps the group. Transfers are deleted first because their
    /// subquery needs the message rows to still exist.
    /// </summary>
    public Task ClearAsync(Guid group, CancellationToken cancellationToken) => WriteAsync(
        "DELETE FROM transfers WHERE message IN (SELECT id FROM messages WHERE group_id = $group);\r\n" +
        "DELETE FROM messages WHERE group_id = $group;",
        cancellationToken,
        ("$group", group.ToString()));

    /// <summary>
    /// Loads one group and applies the stored mute and draft on top of the decoded state. Returns
    /// null when there is no row or the state does not decode.
    /// </summary>
    public Task<Group?> GroupAsync(Guid id, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT state, muted_until, draft FROM groups WHERE id = $id;", ("$id", id.ToString()));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadGroup(id.ToString(), (byte[])reader[0], Cells.Moment(reader, 1), Cells.Text(reader, 2)) : null;
        }, cancellationToken);

    /// <summary>
    /// Upserts only the encoded state, so an existing row keeps its muted_until and draft columns.
    /// </summary>
    public Task SaveGroupAsync(Group group, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO groups (id, state) VALUES ($id, $state) ON CONFLICT (id) DO UPDATE SET state = excluded.state;",
        cancellationToken,
        ("$id", group.Id.ToString()),
        ("$state", ((Letter)group.State(DateTimeOffset.UnixEpoch)).Encode()));

    /// <summary>
    /// Returns the newest limit messages of the group in chronological order; see LatestAsync.
    /// </summary>
    public Task<IReadOnlyList<Message>> GroupMessagesAsync(Guid group, int limit, CancellationToken cancellationToken)
        => LatestAsync("group_id = $key", limit, cancellationToken, ("$key", group.ToString()));

    /// <summary>
    /// Marks every unseen group message as seen. The expiry update runs first because it selects on
    /// seen = 0; reversed, it would find no rows. With now at N ticks and a one-minute lifetime of
    /// 600,000,000 ticks, expires_at becomes N + 600,000,000.
    /// </summary>
    public Task SeeGroupAsync(Guid group, DateTimeOffset now, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE messages SET expires_at = $now + lifetime\r\n" +
        "WHERE group_id = $group AND seen = 0 AND expires_at IS NULL AND lifetime IS NOT NULL;\r\n" +
        "UPDATE messages SET seen = 1 WHERE group_id = $group AND seen = 0;",
        cancellationToken,
        ("$group", group.ToString()),
        ("$now", now.UtcTicks));

    /// <summary>
    /// Marks only the newest direction-0 message of the group unseen again. An expires_at set by an
    /// earlier SeeGroupAsync stays as it was.
    /// </summary>
    public Task UnseeGroupAsync(Guid group, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE messages SET seen = 0 WHERE id = (\r\n" +
        "    SELECT id FROM messages WHERE group_id = $group AND direction = 0 ORDER BY at DESC LIMIT 1);",
        cancellationToken,
        ("$group", group.ToString()));

    /// <summary>
    /// Deletes transfers, then messages, then the group row; the transfer delete must precede the
    /// message delete for its subquery to match.
    /// </summary>
    public Task ForgetGroupAsync(Guid group, CancellationToken cancellationToken) => WriteAsync(
        "DELETE FROM transfers WHERE message IN (SELECT id FROM messages WHERE group_id = $group);\r\n" +
        "DELETE FROM messages WHERE group_id = $group;\r\n" +
        "DELETE FROM groups WHERE id = $group;",
        cancellationToken,
        ("$group", group.ToString()));

    /// <summary>
    /// Writes all transfers in one transaction, so either the whole batch is stored or none of it
    /// is. INSERT OR REPLACE keyed by id overwrites earlier copies. An empty list still commits and
    /// raises Written.
    /// </summary>
    public async Task SaveTransfersAsync(IReadOnlyList<Transfer> transfers, CancellationToken cancellationToken)
    {
        await GuardedAsync(async () =>
        {
            await using var transaction = await _connection.BeginTransactionAsync(cancellationToken);

            foreach (var transfer in transfers)
                await ExecuteAsync(
                    "INSERT OR REPLACE INTO transfers (id, message, member, delivery) VALUES ($id, $message, $member, $delivery);",
                    cancellationToken,
                    ("$id", transfer.Id.ToString()),
                    ("$message", transfer.Message.ToString()),
                    ("$member", transfer.Member.Symbols),
                    ("$delivery", (int)transfer.Delivery));

            await transaction.CommitAsync(cancellationToken);
            // The count is only there to give GuardedAsync a result type.
            return transfers.Count;
        }, cancellationToken);
        Written?.Invoke();
    }

    /// <summary>
    /// Returns null when no row matches or when the stored member address does not parse.
    /// </summary>
    public Task<Transfer?> TransferAsync(Guid id, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT id, message, member, delivery FROM transfers WHERE id = $id;", ("$id", id.ToString()));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadTransfer(reader) : null;
        }, cancellationToken);

    /// <summary>
    /// Lists all transfers of one message; rows whose member does not parse are skipped.
    /// </summary>
    public Task<IReadOnlyList<Transfer>> TransfersAsync(Guid message, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT id, message, member, delivery FROM transfers WHERE message = $message;", ("$message", message.ToString()));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var transfers = new List<Transfer>();

            while (await reader.ReadAsync(cancellationToken))
                if (ReadTransfer(reader) is { } transfer)
                    transfers.Add(transfer);

            return (IReadOnlyList<Transfer>)transfers;
        }, cancellationToken);

    /// <summary>
    /// UPDATE by id, so an unknown id changes nothing.
    /// </summary>
    public Task MarkTransferAsync(Guid id, Delivery delivery, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE transfers SET delivery = $delivery WHERE id = $id;",
        cancellationToken,
        ("$delivery", (int)delivery),
        ("$id", id.ToString()));

    /// <summary>
    /// Returns null when the id is not a Guid, the blob does not decode to GroupState, or
    /// Group.From rejects it. Mute and draft come from columns, not from the encoded state.
    /// </summary>
    private static Group? ReadGroup(string id, byte[] state, DateTimeOffset? mutedUntil, string? draft)
        => Guid.TryParse(id, out var group)
        && (Letter.Decode(state) as GroupState) is { } many
        && Group.From(group, many) is { } content
            ? content with { MutedUntil = mutedUntil, Draft = draft }
            : null;

    /// <summary>
    /// Column order must match the SELECT in TransferAsync and TransfersAsync: id, message, member,
    /// delivery. Guid.Parse throws on malformed ids, while a bad member only yields null.
    /// </summary>
    private static Transfer? ReadTransfer(SqliteDataReader reader)
        => Address.TryParse(reader.GetString(2), out var member)
            ? new Transfer(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), member, (Delivery)reader.GetInt32(3))
            : null;

    /// <summary>
    /// Full-text style search over the words column. Words.Query normalises the query; when nothing
    /// remains, an empty list is returned without running SQL.
    /// </summary>
    public Task<IReadOnlyList<Message>> SearchAsync(string query, int limit, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            var wanted = Words.Query(query);

            if (wanted.Length == 0)
                return [];

            await using var command = Command(
                "SELECT peer, direction, letter, at, delivery, seen, expires_at, group_id, recipients, reached, played, reactions, lifetime " +
                "FROM messages WHERE words IS NOT NULL AND instr(words, $wanted) > 0 ORDER BY at DESC LIMIT $limit;",
                ("$wanted", wanted),
                ("$limit", limit));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await new MessageRows(reader).RestAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// INSERT OR REPLACE keyed by id, so appending an existing id replaces the whole row, seen and
    /// reactions included. The words column is derived here from the letter so that SearchAsync can
    /// find it.
    /// </summary>
    public Task AppendAsync(Message message, CancellationToken cancellationToken) => WriteAsync(
        "INSERT OR REPLACE INTO messages (id, peer, direction, letter, at, delivery, seen, expires_at, group_id, recipients, reached, words, played, reactions, lifetime)\r\n" +
        "VALUES ($id, $peer, $direction, $letter, $at, $delivery, $seen, $expires, $group, $recipients, $reached, $words, $played, $reactions, $lifetime);",
        cancellationToken,
        ("$id", message.Id.ToString()),
        ("$peer", message.Peer.Symbols),
        ("$direction", (int)message.Direction),
        ("$letter", message.Letter.Encode()),
        ("$at", message.At.UtcTicks),
        ("$delivery", (int)message.Delivery),
        ("$seen", message.IsSeen ? 1 : 0),
        ("$expires", message.ExpiresAt is { } at ? at.UtcTicks : null),
        ("$group", message.Group?.ToString()),
        ("$recipients", message.Recipients),
        ("$reached", message.Reached),
        ("$words", Words.Of(message.Letter)),
        ("$played", message.IsPlayed ? 1 : 0),
        ("$reactions", ReactionText.Encode(message.Reactions)),
        ("$lifetime", message.Lifetime is { } time ? time.Ticks : null));

    /// <summary>
    /// Returns null when no message has that id.
    /// </summary>
    public Task<Message?> MessageAsync(Guid id, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command(
                "SELECT peer, direction, letter, at, delivery, seen, expires_at, group_id, recipients, reached, played, reactions, lifetime FROM messages WHERE id = $id;",
                ("$id", id.ToString()));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? new MessageRows(reader).Current() : null;
        }, cancellationToken);

    public Task RemoveAsync(Guid id, CancellationToken cancellationToken)
        => WriteAsync("DELETE FROM messages WHERE id = $id;", cancellationToken, ("$id", id.ToString()));

    /// <summary>
    /// Updates the words column together with the letter so that search results follow the new
    /// content.
    /// </summary>
    public Task RewriteAsync(Guid id, Letter letter, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE messages SET letter = $letter, words = $words WHERE id = $id;",
        cancellationToken,
        ("$letter", letter.Encode()),
        ("$words", Words.Of(letter)),
        ("$id", id.ToString()));

    /// <summary>
    /// Replaces the whole reaction list with the encoded form of the given one rather than merging.
    /// </summary>
    public Task ReactAsync(Guid id, IReadOnlyList<(Address From, string Emoji)> reactions, CancellationToken cancellationToken)
        => WriteAsync(
            "UPDATE messages SET reactions = $reactions WHERE id = $id;",
            cancellationToken,
            ("$reactions", ReactionText.Encode(reactions)),
            ("$id", id.ToString()));

    /// <summary>
    /// Clears one-to-one history with a peer; group messages from the same peer are kept.
    /// </summary>
    public Task ClearAsync(Address peer, CancellationToken cancellationToken)
        => WriteAsync("DELETE FROM messages WHERE group_id IS NULL AND peer = $peer;", cancellationToken, ("$peer", peer.Symbols));

    public Task MarkAsync(Guid id, Delivery delivery, CancellationToken cancellationToken)
        => WriteAsync("UPDATE messages SET delivery = $delivery WHERE id = $id;", cancellationToken, ("$delivery", (int)delivery), ("$id", id.ToString()));

    /// <summary>
    /// The enum values are put into the SQL text as integers. Only failed outgoing messages match.
    /// </summary>
    public Task<IReadOnlyList<Message>> FailedAsync(int limit, CancellationToken cancellationToken)
        => LatestAsync($"delivery = {(int)Delivery.Failed} AND direction = {(int)Direction.Outgoing}", limit, cancellationToken);

    /// <summary>
    /// Lists recent call records. The byte-prefix test narrows rows in SQL, and the decoded-type
    /// check then keeps only real CallRecord letters, so fewer than limit may be returned.
    /// </summary>
    public Task<IReadOnlyList<Message>> CallsAsync(int limit, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            // Results are newest first here, unlike LatestAsync, which returns oldest first.
            await using var command = Command(
                "SELECT peer, direction, letter, at, delivery, seen, expires_at, group_id, recipients, reached, played, reactions, lifetime " +
                "FROM messages WHERE substr(letter, 1, $length) = $kind ORDER BY at DESC LIMIT $limit;",
                ("$length", CallRecordOpening.Length),
                ("$kind", CallRecordOpening),
                ("$limit", limit));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var rows = await new MessageRows(reader).RestAsync(cancellationToken);
            var calls = new List<Message>();
            calls.AddRange(rows.Where(message => message.Letter is CallRecord));
            return (IReadOnlyList<Message>)calls;
        }, cancellationToken);

    public Task<IReadOnlyList<Message>> MessagesAsync(Address peer, int limit, CancellationToken cancellationToken)
        => LatestAsync("group_id IS NULL AND peer = $key", limit, cancellationToken, ("$key", peer.Symbols));

    public Task PlayedAsync(Guid id, CancellationToken cancellationToken)
        => WriteAsync("UPDATE messages SET played = 1 WHERE id = $id;", cancellationToken, ("$id", id.ToString()));

    /// <summary>
    /// One-to-one counterpart of SeeGroupAsync, with the same statement order and the same tick
    /// arithmetic for expiry.
    /// </summary>
    public Task SeeAsync(Address peer, DateTimeOffset now, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE messages SET expires_at = $now + lifetime\r\n" +
        "WHERE group_id IS NULL AND peer = $peer AND seen = 0 AND expires_at IS NULL AND lifetime IS NOT NULL;\r\n" +
        "UPDATE messages SET seen = 1 WHERE group_id IS NULL AND peer = $peer AND seen = 0;",
        cancellationToken,
        ("$peer", peer.Symbols),
        ("$now", now.UtcTicks));

    /// <summary>
    /// Marks only the newest direction-0 one-to-one message from the peer unseen.
    /// </summary>
    public Task UnseeAsync(Address peer, CancellationToken cancellationToken) => WriteAsync(
        "UPDATE messages SET seen = 0 WHERE id = (\r\n" +
        "    SELECT id FROM messages WHERE group_id IS NULL AND peer = $peer AND direction = 0 ORDER BY at DESC LIMIT 1);",
        cancellationToken,
        ("$peer", peer.Symbols));

    /// <summary>
    /// Deletes every message whose expiry is at or before now and returns how many were removed.
    /// Written is raised only when something was deleted, so idle sweeps do not wake listeners.
    /// </summary>
    public async Task<int> SweepAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var removed = await GuardedAsync(async () =>
        {
            // A single statement with no explicit transaction; expires_at equal to now counts as
            // expired.
            await using var command = Command("DELETE FROM messages WHERE expires_at IS NOT NULL AND expires_at <= $now;", ("$now", now.UtcTicks));
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

        if (removed > 0)
            Written?.Invoke();

        return removed;
    }

    /// <summary>
    /// Returns the earliest pending expiry, or null when none is set; min over no rows yields NULL,
    /// which fails the long pattern.
    /// </summary>
    public Task<DateTimeOffset?> NextExpiryAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT min(expires_at) FROM messages WHERE expires_at IS NOT NULL;");
            // Read back with a zero offset, so the result is in UTC.
            return await command.ExecuteScalarAsync(cancellationToken) is long ticks ? new DateTimeOffset(ticks, TimeSpan.Zero) : (DateTimeOffset?)null;
        }, cancellationToken);

    /// <summary>
    /// Updates the reached count and the delivery state together in one statement.
    /// </summary>
    public Task ReachAsync(Guid id, int reached, Delivery delivery, CancellationToken cancellationToken)
        => WriteAsync(
            "UPDATE messages SET reached = $reached, delivery = $delivery WHERE id = $id;",
            cancellationToken,
            ("$reached", reached),
            ("$delivery", (int)delivery),
            ("$id", id.ToString()));

    /// <summary>
    /// Returns the newest limit messages matching condition, in ascending time order. With messages
    /// at t1 to t5 and a limit of 2, the inner query picks t5 and t4 and the outer query returns
    /// t4, t5. condition is spliced into the SQL text, and the callers pass fixed fragments with
    /// values bound as parameters.
    /// </summary>
    private Task<IReadOnlyList<Message>> LatestAsync(
        string condition,
        int limit,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
        => GuardedAsync(async () =>
        {
            await using var command = Command(
                $"SELECT {MessageRows.Columns} FROM (\r\n" +
                $"    SELECT * FROM messages WHERE {condition} ORDER BY at DESC LIMIT $limit\r\n" +
                ") ORDER BY at;",
                [.. parameters, ("$limit", limit)]);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await new MessageRows(reader).RestAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Returns ChainHead.Origin when no head is stored for this device address.
    /// </summary>
    public Task<ChainHead> HeadAsync(DeviceAddress peer, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT sequence, hash FROM heads WHERE peer = $peer;", ("$peer", peer.Routing));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // sequence is stored as a signed long; the casts reverse the one made in
            // SaveHeadAsync.
            return await reader.ReadAsync(cancellationToken) ? new ChainHead((ulong)reader.GetInt64(0), (byte[])reader[1]) : ChainHead.Origin;
        }, cancellationToken);

    public Task SaveHeadAsync(DeviceAddress peer, ChainHead head, CancellationToken cancellationToken) => WriteAsync(
        "INSERT INTO heads (peer, sequence, hash) VALUES ($peer, $sequence, $hash) " +
        "ON CONFLICT (peer) DO UPDATE SET sequence = excluded.sequence, hash = excluded.hash;",
        cancellationToken,
        ("$peer", peer.Routing),
        ("$sequence", (long)head.Sequence),
        ("$hash", head.Hash));

    /// <summary>
    /// Reads the packed list of unsent places from the head row. Places.Of receives null when there
    /// is no row or no value.
    /// </summary>
    public Task<IReadOnlyList<ulong>> UnsentAsync(DeviceAddress peer, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT unsent FROM heads WHERE peer = $peer;", ("$peer", peer.Routing));
            return Places.Of(await command.ExecuteScalarAsync(cancellationToken) as byte[]);
        }, cancellationToken);

    /// <summary>
    /// UPDATE only, so the list is stored only after SaveHeadAsync has created the head row for
    /// this peer.
    /// </summary>
    public Task SaveUnsentAsync(DeviceAddress peer, IReadOnlyList<ulong> places, CancellationToken cancellationToken)
        => WriteAsync(
            "UPDATE heads SET unsent = $unsent WHERE peer = $peer;",
            cancellationToken,
            ("$peer", peer.Routing),
            ("$unsent", Places.Packed(places)));

    /// <summary>
    /// Loads every stored link for the device address into a Chain. The query has no ORDER BY, so
    /// links come back in whatever order SQLite returns them.
    /// </summary>
    public Task<Chain> ChainAsync(DeviceAddress peer, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT sequence, hash, previous FROM links WHERE peer = $peer;", ("$peer", peer.Routing));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var links = new List<ChainLink>();

            while (await reader.ReadAsync(cancellationToken))
                links.Add(new ChainLink((ulong)reader.GetInt64(0), (byte[])reader[1], (byte[])reader[2]));

            return new Chain(links);
        }, cancellationToken);

    /// <summary>
    /// Replaces the stored chain inside one transaction, so a failure leaves the previous links
    /// intact.
    /// </summary>
    public async Task SaveChainAsync(DeviceAddress peer, Chain chain, CancellationToken cancellationToken)
    {
        await GuardedAsync(async () =>
        {
            await using var transaction = await _connection.BeginTransactionAsync(cancellationToken);
            await ReplaceLinksAsync(peer, chain, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return chain.Links.Count;
        }, cancellationToken);
        Written?.Invoke();
    }

    /// <summary>
    /// Stores everything produced by opening one incoming envelope in one transaction: sessions, an
    /// optional keyring, chain links and the received plaintext. If any step throws, the
    /// transaction is disposed without commit, nothing is stored and Written is not raised.
    /// </summary>
    public async Task SaveOpenedAsync(DeviceAddress from, Sessions sessions, Keyring? keyring, Chain chain, Received received, CancellationToken cancellationToken)
    {
        await GuardedAsync(async () =>
        {
            await using var transaction = await _connection.BeginTransactionAsync(cancellationToken);
            await ExecuteAsync(
                SaveSessionsSql,
                cancellationToken,
                ("$peer", from.Routing),
                ("$state", sessions.Encode()));
            // A null keyring leaves the stored keyring unchanged.
            if (keyring is not null)
                await ExecuteAsync(SaveKeyringSql, cancellationToken, ("$state", keyring.Encode()));
            await ReplaceLinksAsync(from, chain, cancellationToken);
            // Plain INSERT rather than an upsert; rows stay until ForgetReceivedAsync removes
            // them.
            await ExecuteAsync(
                "INSERT INTO received (id, sender, plaintext, at) VALUES ($id, $sender, $plaintext, $at);",
                cancellationToken,
                ("$id", received.Id.ToString()),
                ("$sender", received.From.Routing),
                ("$plaintext", received.Plaintext),
                ("$at", received.At.UtcTicks));
            await transaction.CommitAsync(cancellationToken);
            return true;
        }, cancellationToken);
        Written?.Invoke();
    }

    /// <summary>
    /// Returns pending received plaintexts oldest first, with id as tiebreaker for equal times.
    /// Rows whose id or sender does not parse are skipped.
    /// </summary>
    public Task<IReadOnlyList<Received>> ReceivedAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT id, sender, plaintext, at FROM received ORDER BY at, id;");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var received = new List<Received>();

            while (await reader.ReadAsync(cancellationToken))
                if (Guid.TryParse(reader.GetString(0), out var id) && DeviceAddress.TryParse(reader.GetString(1), out var sender))
                    received.Add(new Received(id, sender, (byte[])reader[2], new DateTimeOffset(reader.GetInt64(3), TimeSpan.Zero)));

            return (IReadOnlyList<Received>)received;
        }, cancellationToken);

    public Task ForgetReceivedAsync(Guid id, CancellationToken cancellationToken)
        => WriteAsync("DELETE FROM received WHERE id = $id;", cancellationToken, ("$id", id.ToString()));

    /// <summary>
    /// Brings the stored links for a device in line with the chain by difference. Stored sequences
    /// missing from the chain are deleted, and links are written only when new or when their hash
    /// changed. Stored {1:a, 2:b, 3:c} against chain {2:b, 3:c', 4:d} deletes 1, writes 3 and 4,
    /// and leaves 2. Callers must hold the gate and an open transaction.
    /// </summary>
    private async Task ReplaceLinksAsync(DeviceAddress peer, Chain chain, CancellationToken cancellationToken)
    {
        var stored = await StoredLinksAsync(peer, cancellationToken);

        var kept = new HashSet<long>();

        // Sequences are compared as long because that is how they are stored and read back.
        foreach (var sequence in chain.Links.Select(link => (long)link.Sequence))
            kept.Add(sequence);

        // Lazy, but stored is not changed while it is enumerated below.
        var orphaned = stored.Keys.Where(sequence => !kept.Contains(sequence));

        foreach (var sequence in orphaned)
            await ExecuteAsync(
                "DELETE FROM links WHERE peer = $peer AND sequence = $sequence;",
                cancellationToken,
                ("$peer", peer.Routing),
                ("$sequence", sequence));

        // Compares hashes by content; comparing arrays by reference would rewrite every link.
        var added = chain.Links.Where(link => !stored.TryGetValue((long)link.Sequence, out var hash) || !hash.AsSpan().SequenceEqual(link.Hash));

        foreach (var link in added)
            await ExecuteAsync(
                "INSERT OR REPLACE INTO links (peer, sequence, hash, previous) VALUES ($peer, $sequence, $hash, $previous);",
                cancellationToken,
                ("$peer", peer.Routing),
                ("$sequence", (long)link.Sequence),
                ("$hash", link.Hash),
                ("$previous", link.Previous));
    }

    /// <summary>
    /// Ungated read of sequence and hash for one device; only called from ReplaceLinksAsync under
    /// the gate.
    /// </summary>
    private async Task<Dictionary<long, byte[]>> StoredLinksAsync(DeviceAddress peer, CancellationToken cancellationToken)
    {
        await using var command = Command("SELECT sequence, hash FROM links WHERE peer = $peer;", ("$peer", peer.Routing));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var stored = new Dictionary<long, byte[]>();

        while (await reader.ReadAsync(cancellationToken))
            stored[reader.GetInt64(0)] = (byte[])reader[1];

        return stored;
    }

    /// <summary>
    /// Returns Sessions.None when no state is stored for the device address.
    /// </summary>
    public Task<Sessions> SessionsAsync(DeviceAddress peer, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT state FROM sessions WHERE peer = $peer;", ("$peer", peer.Routing));
            var state = await command.ExecuteScalarAsync(cancellationToken) as byte[];
            return state is not null ? Sessions.Decode(state) : Sessions.None;
        }, cancellationToken);

    /// <summary>
    /// Uses the same SQL as SaveOpenedAsync, so both paths write sessions identically.
    /// </summary>
    public Task SaveSessionsAsync(DeviceAddress peer, Sessions sessions, CancellationToken cancellationToken)
        => WriteAsync(SaveSessionsSql, cancellationToken, ("$peer", peer.Routing), ("$state", sessions.Encode()));

    /// <summary>
    /// The keyring is a single row with id 1; Keyring.Empty is returned when it is missing.
    /// </summary>
    public Task<Keyring> KeyringAsync(CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await using var command = Command("SELECT state FROM keyring WHERE id = 1;");
            var state = await command.ExecuteScalarAsync(cancellationToken) as byte[];
            return state is not null ? Keyring.Decode(state) : Keyring.Empty;
        }, cancellationToken);

    public Task SaveKeyringAsync(Keyring keyring, CancellationToken cancellationToken)
        => WriteAsync(SaveKeyringSql, cancellationToken, ("$state", keyring.Encode()));

    /// <summary>
    /// Upsert keyed by peer, shared by SaveSessionsAsync and SaveOpenedAsync.
    /// </summary>
    private const string SaveSessionsSql =
        "INSERT INTO sessions (peer, state) VALUES ($peer, $state) " +
        "ON CONFLICT (peer) DO UPDATE SET state = excluded.state;";

    /// <summary>
    /// Always writes row id 1, keeping the keyring a single row.
    /// </summary>
    private const string SaveKeyringSql =
        "INSERT INTO keyring (id, state) VALUES (1, $state) " +
        "ON CONFLICT (id) DO UPDATE SET state = excluded.state;";

    /// <summary>
    /// The connection is taken as given; opening it and creating the schema happen outside this
    /// class.
    /// </summary>
    internal SqliteArchive(SqliteConnection connection) => _connection = connection;

    /// <summary>
    /// Column alias for the unseen counts in DialoguesAsync, read back by ordinal lookup.
    /// </summary>
    private const string Unseen = "unseen";

    /// <summary>
    /// Column prefix passed to MessageRows so the joined latest-message columns can be told apart.
    /// </summary>
    private const string Latest = "latest_";

    /// <summary>
    /// Waits for the gate so any running work finishes, then marks the archive closed; later gated
    /// calls throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        _isClosed = true;
        _gate.Release();
    }

    /// <summary>
    /// Serialises all access to the connection. The wait happens before try, so a cancelled wait
    /// throws without releasing a slot it never took. Work runs on the thread pool through Task.Run
    /// and receives the token, which can also stop the work from starting.
    /// </summary>
    private async Task<T> GuardedAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Checked after taking the gate, so it sees the value DisposeAsync set under the same
            // gate.
            ObjectDisposedException.ThrowIf(_isClosed, this);
            return await Task.Run(work, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs caller-supplied work while holding the gate. The work must not call gated members of
    /// this archive, since the semaphore is not reentrant and the call would wait forever.
    /// </summary>
    internal Task ExclusiveAsync(Func<Task> work, CancellationToken cancellationToken)
        => GuardedAsync(async () =>
        {
            await work();
            return true;
        }, cancellationToken);

    /// <summary>
    /// Runs one SQL text, which may hold several statements, in its own transaction and raises
    /// Written after the gate is released. An exception skips both the commit and the event.
    /// </summary>
    private async Task WriteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await GuardedAsync(async () =>
        {
            await using var transaction = await _connection.BeginTransactionAsync(cancellationToken);
            // The affected-row count is returned through GuardedAsync but discarded by this
            // method.
            var changed = await ExecuteAsync(sql, cancellationToken, parameters);
            await transaction.CommitAsync(cancellationToken);
            return changed;
        }, cancellationToken);
        Written?.Invoke();
    }

    /// <summary>
    /// Ungated; callers must already hold the gate, normally inside a transaction.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Builds a parameterised command. C# null is bound as DBNull.Value, because SqliteParameter
    /// needs DBNull to write SQL NULL.
    /// </summary>
    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;

        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);

        return command;
    }
}
