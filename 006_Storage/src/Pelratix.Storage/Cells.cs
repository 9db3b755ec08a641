using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

/// <summary>
/// Reads the cells that may be empty: moments and spans are kept as ticks (moments in UTC), and
/// an empty cell is null.
/// </summary>
internal static class Cells
{
    /// <summary>
    /// Ticks are read with a zero offset, so every writer must store UtcTicks, as SqliteArchive
    /// does; local ticks would read back shifted by their offset.
    /// </summary>
    public static DateTimeOffset? Moment(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : new DateTimeOffset(reader.GetInt64(ordinal), TimeSpan.Zero);

    public static string? Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    public static TimeSpan? Span(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : TimeSpan.FromTicks(reader.GetInt64(ordinal));

    public static byte[]? Blob(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetFieldValue<byte[]>(ordinal);
}
