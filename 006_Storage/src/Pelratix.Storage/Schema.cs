/*
 * Brings a SQLite file up to the shape this build reads, in four steps on one connection. First,
 * it runs the table script. Second, it adds each listed column a table lacks. Third, it creates
 * indexes that depend on those columns. Last, once per file, it backfills search text. Each step
 * relies on the one before, so the order in ApplyAsync cannot be rearranged. Every statement goes
 * through RunAsync or a small query helper on the caller's connection, and no transaction is
 * opened here.
 */
using Pelratix.Core.Conversations;
using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

/// <summary>
/// Every table the app keeps, and how to bring an older one up to date: a table an earlier version
/// created keeps its original shape, so each column added since is added to it when missing.
/// </summary>
internal static class Schema
{
    /// <summary>
    /// Run as one command text; the CREATE ... IF NOT EXISTS statements leave an existing table
    /// untouched, which is why later columns need the Added list. The keyring CHECK (id = 1) allows
    /// at most one row.
    /// </summary>
    private const string Tables =
        """
        PRAGMA journal_mode = WAL;
        PRAGMA foreign_keys = ON;
        PRAGMA secure_delete = ON;

        CREATE TABLE IF NOT EXISTS contacts (
            address     TEXT PRIMARY KEY,
            signing     BLOB NOT NULL,
            agreement   BLOB NOT NULL,
            name        TEXT,
            verified_at INTEGER,
            lifetime    INTEGER,
            listed      INTEGER NOT NULL DEFAULT 1,
            devices     BLOB,
            muted_until INTEGER
        );

        CREATE TABLE IF NOT EXISTS blocked (
            address     TEXT PRIMARY KEY,
            at          INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS messages (
            id          TEXT PRIMARY KEY,
            peer        TEXT NOT NULL,
            direction   INTEGER NOT NULL,
            letter      BLOB NOT NULL,
            at          INTEGER NOT NULL,
            delivery    INTEGER NOT NULL,
            seen        INTEGER NOT NULL,
            expires_at  INTEGER,
            group_id    TEXT,
            recipients  INTEGER NOT NULL DEFAULT 0,
            reached     INTEGER NOT NULL DEFAULT 0,
            words       TEXT,
            played      INTEGER NOT NULL DEFAULT 0,
            reactions   TEXT,
            lifetime    INTEGER
        );

        CREATE INDEX IF NOT EXISTS messages_by_peer ON messages (peer, at);
        CREATE INDEX IF NOT EXISTS messages_by_expiry ON messages (expires_at) WHERE expires_at IS NOT NULL;
        CREATE INDEX IF NOT EXISTS messages_failed ON messages (at) WHERE delivery = 3 AND direction = 1;

        CREATE TABLE IF NOT EXISTS heads (
            peer        TEXT PRIMARY KEY,
            sequence    INTEGER NOT NULL,
            hash        BLOB NOT NULL,
            unsent      BLOB
        );

        CREATE TABLE IF NOT EXISTS links (
            peer        TEXT NOT NULL,
            sequence    INTEGER NOT NULL,
            hash        BLOB NOT NULL,
            previous    BLOB NOT NULL,
            PRIMARY KEY (peer, sequence)
        );

        CREATE TABLE IF NOT EXISTS sessions (
            peer        TEXT PRIMARY KEY,
            state       BLOB NOT NULL
        );

        CREATE TABLE IF NOT EXISTS groups (
            id          TEXT PRIMARY KEY,
            state       BLOB NOT NULL,
            muted_until INTEGER
        );

        CREATE TABLE IF NOT EXISTS transfers (
            id          TEXT PRIMARY KEY,
            message     TEXT NOT NULL,
            member      TEXT NOT NULL,
            delivery    INTEGER NOT NULL
        );

        CREATE INDEX IF NOT EXISTS transfers_by_message ON transfers (message);

        CREATE TABLE IF NOT EXISTS devices_seen (
            device      INTEGER PRIMARY KEY,
            at          INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS keyring (
            id          INTEGER PRIMARY KEY CHECK (id = 1),
            state       BLOB NOT NULL
        );

        CREATE TABLE IF NOT EXISTS received (
            id          TEXT PRIMARY KEY,
            sender      TEXT NOT NULL,
            plaintext   BLOB NOT NULL,
            at          INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS kept (
            name        TEXT PRIMARY KEY,
            value       BLOB NOT NULL
        );
        """;

    /// <summary>
    /// Entries already in the CREATE statements are skipped on a fresh file, while the two draft
    /// columns appear only here, so even a new file gets them through ALTER TABLE. SQLite rejects
    /// adding a NOT NULL column without a non-null default, which is why each NOT NULL entry
    /// carries a DEFAULT.
    /// </summary>
    private static readonly (string Table, string Column, string Definition)[] Added =
    [
        ("contacts", "listed", "INTEGER NOT NULL DEFAULT 1"),
        ("contacts", "devices", "BLOB"),
        ("messages", "group_id", "TEXT"),
        ("messages", "recipients", "INTEGER NOT NULL DEFAULT 0"),
        ("messages", "reached", "INTEGER NOT NULL DEFAULT 0"),
        ("contacts", "muted_until", "INTEGER"),
        ("groups", "muted_until", "INTEGER"),
        ("messages", "words", "TEXT"),
        ("messages", "played", "INTEGER NOT NULL DEFAULT 0"),
        ("messages", "reactions", "TEXT"),
        ("heads", "unsent", "BLOB"),
        ("messages", "lifetime", "INTEGER"),
        ("contacts", "draft", "TEXT"),
        ("groups", "draft", "TEXT"),
    ];

    /// <summary>
    /// Covers group_id, a column older messages tables gain only through Added, so it is kept apart
    /// from Tables.
    /// </summary>
    private const string Indexes =
        "CREATE INDEX IF NOT EXISTS messages_by_group ON messages (group_id, at) WHERE group_id IS NOT NULL;";

    /// <summary>The schema this build writes and reads, recorded in the file itself.</summary>
    private const int Version = 1;

    public static async Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await RunAsync(connection, Tables, cancellationToken);

        foreach ((string table, string column, string definition) in Added)
        {
            // Checked per entry, so a file missing only some columns gets exactly those, and
            // reapplying on an up-to-date file alters nothing.
            if (!await HasColumnAsync(connection, table, column, cancellationToken))
            {
                // The table, column and definition are interpolated into the SQL. They come only
                // from the constant Added array.
                await RunAsync(connection,
                    $"ALTER TABLE {table} ADD COLUMN {column} {definition};",
                    cancellationToken);
            }
        }

        // After the addition: an index over a column the table might not yet have would abort the
        // open on any file an earlier version of the app wrote.
        await RunAsync(connection, Indexes, cancellationToken);

        // Once per file: fill in the search text of rows written before this schema version.
        if (await UserVersionAsync(connection, cancellationToken) < Version)
        {
            // A brand-new file reports user_version 0 too, so it also passes through here, with no
            // rows to fill.
            await IndexWordsAsync(connection, cancellationToken);
            // Written only after the backfill completes; if the backfill throws, the version stays
            // below 1 and the next open runs it again.
            await RunAsync(connection, $"PRAGMA user_version = {Version};", cancellationToken);
        }
    }

    /// <summary>
    /// Backfills the search text of every note or attachment letter that has none yet, so a search
    /// needs only the table's query.
    /// </summary>
    private static async Task IndexWordsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Every row is gathered before any update, so the reader is disposed before the UPDATE
        // statements touch the same table.
        List<(string Id, string Words)> indexed = [];

        SqliteCommand read = connection.CreateCommand();
        await using (read.ConfigureAwait(false))
        {
            // A cheap prefilter on the first 32 bytes of the letter cast to text; a row it passes
            // still has to decode and yield words below.
            read.CommandText =
                """
                SELECT id, letter FROM messages
                WHERE words IS NULL
                  AND (instr(CAST(substr(letter, 1, 32) AS TEXT), '"note"') > 0 OR instr(CAST(substr(letter, 1, 32) AS TEXT), '"attachment"') > 0);
                """;
            await using SqliteDataReader reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                Letter? letter = Letter.Decode(reader.GetFieldValue<byte[]>(1));
                // Rows whose letter does not decode, or for which Words.Of gives null, keep NULL
                // words. Since the version is then recorded, this pass does not revisit them.
                if (letter != null && Words.Of(letter) is { } text)
                {
                    indexed.Add((reader.GetString(0), text));
                }
            }
        }

        // One UPDATE per collected row, keyed by the primary key id; with nothing collected, no
        // statement runs.
        foreach ((string id, string words) in indexed)
        {
            read = connection.CreateCommand();
            await using (read.ConfigureAwait(false))
            {
                // Parameters carry the values, so quotes or tabs in the search text need no
                // escaping.
                read.CommandText = "UPDATE messages SET words = $words WHERE id = $id;";
                read.Parameters.AddWithValue("$words", words);
                read.Parameters.AddWithValue("$id", id);
                await read.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    private static async Task<long> UserVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = "PRAGMA user_version;";
            object? value = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static async Task<bool> HasColumnAsync(
        SqliteConnection connection, string table, string column, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = "SELECT count(*) FROM pragma_table_info($table) WHERE name = $column;";
            command.Parameters.AddWithValue("$table", table);
            command.Parameters.AddWithValue("$column", column);
            object? value = await command.ExecuteScalarAsync(cancellationToken);
            // A count above zero means the column exists; for example, a file written before
            // muted_until counts 0 for ("contacts", "muted_until") and gets the ALTER.
            return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) > 0;
        }
    }

    private static async Task RunAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = sql;
            // Microsoft.Data.Sqlite runs every statement in the command text, which is how the
            // whole Tables script runs in one call.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
