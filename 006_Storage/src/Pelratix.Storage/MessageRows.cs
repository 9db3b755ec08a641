using System.Buffers.Binary;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

/// <summary>
/// Reads the conversation's rows. Every one names the same thirteen columns in the same order so
/// that one reader recovers them however the query selected them, optionally under a prefix.
/// </summary>
internal sealed class MessageRows(SqliteDataReader reader, string prefix = "")
{
    /// <summary>
    /// Every ordinal is resolved once, here, so a query that lacks one of the thirteen columns
    /// under this prefix fails when the reader is wrapped, not partway through the rows.
    /// </summary>
    private readonly int _peer = reader.GetOrdinal(prefix + "peer");
    private readonly int _direction = reader.GetOrdinal(prefix + "direction");
    private readonly int _letter = reader.GetOrdinal(prefix + "letter");
    private readonly int _at = reader.GetOrdinal(prefix + "at");
    private readonly int _delivery = reader.GetOrdinal(prefix + "delivery");
    private readonly int _seen = reader.GetOrdinal(prefix + "seen");
    private readonly int _expiresAt = reader.GetOrdinal(prefix + "expires_at");
    private readonly int _group = reader.GetOrdinal(prefix + "group_id");
    private readonly int _recipients = reader.GetOrdinal(prefix + "recipients");
    private readonly int _reached = reader.GetOrdinal(prefix + "reached");
    private readonly int _played = reader.GetOrdinal(prefix + "played");
    private readonly int _reactions = reader.GetOrdinal(prefix + "reactions");
    private readonly int _lifetime = reader.GetOrdinal(prefix + "lifetime");

    /// <summary>
    /// ColumnsOf splits on exactly ", ", so the separator must stay as written. The id and words
    /// columns are not among these.
    /// </summary>
    public const string Columns =
        "peer, direction, letter, at, delivery, seen, expires_at, group_id, recipients, reached, played, reactions, lifetime";

    /// <summary>
    /// peer is NOT NULL in messages, so a null here means the query produced this row without a
    /// message, as on the empty side of an outer join.
    /// </summary>
    public bool IsEmpty => reader.IsDBNull(_peer);

    /// <summary>
    /// Each of <see cref="Columns"/> with <paramref name="table"/> in front and selected under
    /// <paramref name="prefix"/>.
    /// </summary>
    public static string ColumnsOf(string table, string prefix) =>
        string.Join(", ", Columns.Split(", ").Select(column =>
            $"{table}.{column} AS {prefix}{column}"));

    /// <summary>
    /// The row the reader is standing on, or null when its letter does not decode or its peer is
    /// no address.
    /// </summary>
    public Message? Current()
    {
        // letter is NOT NULL in the table, so the byte read never meets a null.
        Letter? letter = Letter.Decode(reader.GetFieldValue<byte[]>(_letter));
        if (letter == null ||
            !Address.TryParse(reader.GetString(_peer), out Address peer))
        {
            // Unreadable rows are skipped rather than thrown, so one bad row does not hide the
            // rest of the conversation.
            return null;
        }

        // at holds ticks read at offset zero. Direction and Delivery are cast without a range
        // check, so an unknown stored number passes through as is.
        return new Message
        {
            Peer = peer,
            Direction = (Direction)reader.GetInt32(_direction),
            Letter = letter,
            At = new(reader.GetInt64(_at), TimeSpan.Zero),
            Delivery = (Delivery)reader.GetInt32(_delivery),
            IsSeen = reader.GetInt32(_seen) == 1,
            ExpiresAt = Cells.Moment(reader, _expiresAt),
            Group = Cells.Text(reader, _group) is { } group ? Guid.Parse(group) : null,
            Recipients = reader.GetInt32(_recipients),
            Reached = reader.GetInt32(_reached),
            IsPlayed = reader.GetInt32(_played) == 1,
            Reactions = ReactionText.Decode(Cells.Text(reader, _reactions)),
            Lifetime = Cells.Span(reader, _lifetime),
        };
    }

    /// <summary>The rows not yet read, in the order the reader gives them.</summary>
    public async Task<IReadOnlyList<Message>> RestAsync(CancellationToken cancellationToken)
    {
        List<Message> messages = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            // Skipped rows leave no gap, so the list can be shorter than the rows read.
            if (Current() is { } message)
            {
                messages.Add(message);
            }
        }

        return messages;
    }
}

/// <summary>
/// A list of unsigned 64-bit numbers kept in one cell, eight little-endian bytes apiece.
/// </summary>
internal static class Places
{
    /// <summary>The numbers of the cell, in the order they were written.</summary>
    public static IReadOnlyList<ulong> Of(byte[]? packed)
    {
        if (packed == null)
        {
            return [];
        }

        List<ulong> numbers = [];
        // A trailing run shorter than eight bytes is ignored: twenty bytes give two numbers and
        // drop the last four.
        for (int offset = 0; offset + 8 <= packed.Length; offset += 8)
        {
            numbers.Add(BinaryPrimitives.ReadUInt64LittleEndian(packed.AsSpan(offset)));
        }

        return numbers;
    }

    /// <summary>The numbers as a cell, or null for none at all.</summary>
    public static byte[]? Packed(IReadOnlyList<ulong> places)
    {
        if (places.Count == 0)
        {
            // Null stands for no numbers, and Of reads null back as an empty list, so an empty
            // list round-trips.
            return null;
        }

        byte[] cell = new byte[places.Count * 8];
        for (int index = 0; index < places.Count; index++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(cell.AsSpan(index * 8), places[index]);
        }

        return cell;
    }
}

/// <summary>
/// A message's reactions as one line apiece: the author's address and the reaction, separated by a
/// tab.
/// </summary>
internal static class ReactionText
{
    private const char Field = '\t';
    private const char Line = '\n';

    /// <summary>
    /// Neither the address nor the reaction may hold a tab or a newline. Decode keeps only lines
    /// that split into exactly two fields.
    /// </summary>
    public static string? Encode(IReadOnlyList<(Address Author, string Reaction)> reactions) =>
        reactions.Count == 0
            ? null
            : string.Join(Line, reactions.Select(reaction =>
                $"{reaction.Author.Symbols}{Field}{reaction.Reaction}"));

    public static IReadOnlyList<(Address Author, string Reaction)> Decode(string? text)
    {
        // Both null and empty mean no reactions, matching the null that Encode writes for none.
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        List<(Address Author, string Reaction)> reactions = [];
        foreach (string line in text.Split(Line))
        {
            string[] fields = line.Split(Field);
            if (fields.Length == 2 && Address.TryParse(fields[0], out Address author))
            {
                reactions.Add((author, fields[1]));
            }
        }

        return reactions;
    }
}
