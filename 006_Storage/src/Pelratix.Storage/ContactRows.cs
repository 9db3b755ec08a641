using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

/// <summary>
/// Reads contact rows selected as <see cref="Columns"/> from <see cref="Source"/>: the contact with
/// its block, if any.
/// </summary>
/// <param name="stored">
/// True when the columns stand first and in the order <see cref="Columns"/> names them, as a query
/// of the contact alone selects them; false to find each by its name among other columns.
/// </param>
internal sealed class ContactRows(SqliteDataReader reader, bool stored = true)
{
    public const string Columns =
        "c.address, c.signing, c.agreement, c.name, c.verified_at, c.lifetime, c.listed, c.muted_until, c.draft, b.at AS blocked_at, c.devices";

    public const string Source = "contacts c LEFT JOIN blocked b ON b.address = c.address";

    /// <summary>
    /// Must list the result names of Columns in the same order, since _at maps each position here
    /// to an ordinal in the reader.
    /// </summary>
    private static readonly string[] Names =
        ["address", "signing", "agreement", "name", "verified_at", "lifetime", "listed", "muted_until", "draft", "blocked_at", "devices"];

    /// <summary>
    /// When not stored, every name is looked up once here, so a missing column throws when the
    /// reader is wrapped, not on the first row.
    /// </summary>
    private readonly int[] _at = stored ? [.. Enumerable.Range(0, Names.Length)] : [.. Names.Select(reader.GetOrdinal)];

    /// <summary>The row the reader is standing on, or null when its address is no address.</summary>
    public Contact? Current()
    {
        // An address that does not parse drops the whole row instead of throwing.
        if (!Address.TryParse(reader.GetString(_at[0]), out Address address))
        {
            return null;
        }

        return new Contact(address, new PublicKeys(reader.GetFieldValue<byte[]>(_at[1]), reader.GetFieldValue<byte[]>(_at[2])))
        {
            Name = Cells.Text(reader, _at[3]),
            VerifiedAt = Cells.Moment(reader, _at[4]),
            Lifetime = Cells.Span(reader, _at[5]),
            IsListed = reader.GetInt32(_at[6]) == 1,
            MutedUntil = Cells.Moment(reader, _at[7]),
            Draft = Cells.Text(reader, _at[8]),
            BlockedAt = Cells.Moment(reader, _at[9]),
            Devices = Cells.Blob(reader, _at[10]) is { } devices ? DeviceList.Decode(devices) : null,
        };
    }
}
