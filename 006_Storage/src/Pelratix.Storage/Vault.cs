using Konscious.Security.Cryptography;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Pelratix.Storage;

/// <summary>
/// The one place a vault is opened, and the only thing that knows the passcode or the key.
///
/// Everything below this type sees an open connection or answers nothing: the cipher is named
/// on the connection rather than left to the library's defaults, and it is version four's
/// format, so the file is read the way it was written.
///
/// The key stays with the vault and is zeroed when the vault is disposed.
/// </summary>
public sealed class Vault : IAsyncDisposable
{
    public string Path { get; }
    public SqliteArchive Archive { get; }

    /// <summary>
    /// From an encrypted database read as something else, since SQLITE_NOTADB is the library's
    /// whole answer and the one read as a wrong passcode.
    /// </summary>
    private const int NotADatabase = 26; // SQLITE_NOTADB

    /// <summary>Whether a vault exists at this path.</summary>
    public static bool Exists(string path) => System.IO.File.Exists(path);

    /// <summary>
    /// Whether a vault at <paramref name="path"/> holds its key beside itself — answered by the
    /// wrapped key file's presence.
    /// </summary>
    public static bool IsKeyed(string path) => System.IO.File.Exists(WrappedKey.PathOf(path));

    /// <summary>
    /// The costs a keyed vault's wrap was written under — stated in the file, so what opens one is
    /// what it was sealed at and not a guess at what the library's current defaults turn out to be.
    /// <c>null</c> for a vault still answering to its passcode, which has no cost of its own.
    /// </summary>
    public static KeyStretch? StretchOf(string path) => WrappedKey.Read(path)?.Stretch;

    /// <summary>
    /// Opens the vault at <paramref name="path"/> with <paramref name="passcode"/> — creating one
    /// there, off a key and device secret from the OS's CSPRNG, when no vault exists yet.
    ///
    /// A vault still answering to its passcode is moved to hold its key beside itself before this
    /// answers, and a move a crash interrupted midway is recovered first.
    ///
    /// A wrong passcode is <see cref="VaultOpening.WrongPasscode"/> and leaves the vault untouched.
    /// Banning and escalating delay is the caller's job.
    /// </summary>
    public static Task<VaultOpening> OpenAsync(string path, string passcode, IDeviceSecret device,
        CancellationToken cancellationToken)
    {
        // A null stretched value means the passcode is always derived afresh.
        return OpenAsync(path, passcode, device, stretched: null, cancellationToken);
    }

    /// <summary>
    /// Opens the vault like the other <see cref="OpenAsync"/>, reaching for the derived value
    /// only when the wrap it was sealed under answers to it; a matching one saves the derivation.
    /// </summary>
    public static async Task<VaultOpening> OpenAsync(string path, string passcode, IDeviceSecret device,
        StretchedPasscode? stretched, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(passcode);

        // Recovery runs before the existence check. A crash can leave only the copy under the
        // passcode, and recovery restores it. Otherwise the vault would look absent, and the
        // CreateAsync below would erase that copy.
        await RecoverInterruptedMoveAsync(path, passcode, cancellationToken);

        if (!Exists(path))
        {
            return VaultOpening.Opened(await CreateAsync(path, passcode, device, KeyStretch.Fresh(), cancellationToken));
        }

        // An existing vault with no wrap beside it still answers to its passcode directly.
        if (!IsKeyed(path))
        {
            return await MoveToWrappedKeyAsync(path, passcode, device, cancellationToken);
        }

        var (key, secret) = await UnwrapAsync(path, passcode, device, stretched, cancellationToken);
        // UnwrapAsync answers both or neither. A missing wrap, a device secret that reads as null,
        // or a passcode that does not unwrap all come to WrongPasscode.
        if (key is null || secret is null) return VaultOpening.WrongPasscode;

        try
        {
            // A null connection means the database refused this key. That falls through to the
            // zeroing and WrongPasscode below.
            if (await ConnectAsync(path, RawKey(key), cancellationToken) is { } connection)
            {
                return VaultOpening.Opened(new Vault(connection, path, key, secret));
            }
        }
        catch
        {
            // No vault took ownership, so the key and secret are zeroed before the error leaves.
            Forget(key, secret);
            throw;
        }

        Forget(key, secret);
        return VaultOpening.WrongPasscode;
    }

    /// <summary>
    /// Whether <paramref name="passcode"/> would open the vault at <paramref name="path"/> — for a
    /// vault already holding its key, by checking the wrap rather than the database.
    /// </summary>
    public static async Task<bool> AcceptsAsync(string path, string passcode, IDeviceSecret device,
        CancellationToken cancellationToken)
    {
        if (IsKeyed(path))
        {
            var (key, secret) = await UnwrapAsync(path, passcode, device, null, cancellationToken);
            // Forget always returns true. The last operand therefore zeroes both arrays and still
            // answers true when the passcode unwrapped the key.
            return key is not null && secret is not null && Forget(key, secret);
        }

        if (!Exists(path)) return false;

        var connection = await ConnectAsync(path, passcode, cancellationToken);
        if (connection is null) return false;

        await connection.DisposeAsync();
        return true;
    }

    /// <summary>
    /// Changes the passcode this vault answers to, keeping its data and device secret.
    ///
    /// Exclusive — see <see cref="SqliteArchive.ExclusiveAsync"/>.
    /// </summary>
    public async Task ChangePasscodeAsync(string passcode, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(passcode);

        // A vault without a key of its own still answers to its passcode directly, so the
        // database itself is rekeyed.
        if (_key is null)
        {
            // The passcode goes in as text, so the database key is derived from it exactly as when
            // the vault was opened with it.
            await Archive.ExclusiveAsync(
                async () => await ExecuteAsync(_connection, "PRAGMA rekey = " + await QuotedAsync(_connection, passcode, cancellationToken) + ";", cancellationToken),
                cancellationToken);

            return;
        }

        // The wrap's own costs are reused: they are what the vault opens under, written beside the
        // sealed key, so a change of passcode keeps the cost it was set at.
        var wrapped = await WrappedKey.WrapAsync(_key, passcode, _device, StretchOf(Path) ?? KeyStretch.Fresh(), cancellationToken);

        // Only the wrap is replaced. The database key is unchanged, so the database is not
        // touched.
        wrapped.Write(Path);
    }

    /// <summary>
    /// A copy of this vault's key, for handing it elsewhere. A vault still under its passcode
    /// throws, since it has no key of its own to give.
    /// </summary>
    public byte[] CopyKey() => _key is null
        ? throw new InvalidOperationException("A vault still under its passcode has no key to copy.")
        : _key.ToArray();

    /// <summary>
    /// A vault created on this device, writing a wrap for <paramref name="passcode"/> under
    /// <paramref name="stretch"/>.
    /// </summary>
    public static async Task<Vault> CreateAsync(string path, string passcode, IDeviceSecret device, KeyStretch stretch,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(passcode);

        // Creating erases everything at the path, including an existing vault. It also clears
        // stale journals and wraps so none of them is paired with the new database.
        Erase(path);

        var secret = await DeviceSecrets.ObtainAsync(device, cancellationToken);
        // A 32-byte key becomes 64 hex digits in RawKey. The bytes 0x0A, 0xFF, for example, would
        // be written x'0AFF'.
        var key = RandomNumberGenerator.GetBytes(32);

        // The wrap is written before the database that needs it is created.
        (await WrappedKey.WrapAsync(key, passcode, secret, stretch, cancellationToken)).Write(path);

        return await ConnectNewAsync(path, key, secret, cancellationToken);
    }

    /// <summary>
    /// A vault whose wrap no passcode opens: it is written under a random stretched value, so the
    /// file's shape is a vault's whether or not anything can be opened with it.
    /// </summary>
    public static async Task<Vault> CreateBlankAsync(string path, IDeviceSecret device,
        KeyStretch stretch, CancellationToken cancellationToken)
    {
        Erase(path);

        var secret = await DeviceSecrets.ObtainAsync(device, cancellationToken);
        var key = RandomNumberGenerator.GetBytes(32);

        // The random value is not kept, so nothing held here can unwrap this key.
        var value = RandomNumberGenerator.GetBytes(32);
        (await WrappedKey.WrapStretchedAsync(key, value, secret, stretch)).Write(path);

        return await ConnectNewAsync(path, key, secret, cancellationToken);
    }

    /// <summary>
    /// Opens the vault at <paramref name="path"/> with <paramref name="key"/> and the device's secret,
    /// or nothing when the key isn't this vault's.
    /// </summary>
    public static async Task<Vault?> OpenWithKeyAsync(string path, byte[] key, IDeviceSecret device,
        CancellationToken cancellationToken)
    {
        if (!Exists(path)) return null;

        var secret = await DeviceSecrets.ObtainAsync(device, cancellationToken);

        // Copied, because the vault zeroes its key when disposed and the caller still holds this one.
        byte[] own = key.ToArray();
        try
        {
            if (await ConnectAsync(path, RawKey(own), cancellationToken) is { } connection)
            {
                return new Vault(connection, path, own, secret);
            }
        }
        catch
        {
            Forget(own, secret);
            throw;
        }

        Forget(own, secret);
        return null;
    }

    /// <summary>
    /// Writes <paramref name="key"/> under <paramref name="passcode"/> at the file beside
    /// <paramref name="path"/>, under the device's secret.
    ///
    /// The database is left as it stands.
    /// </summary>
    public static async Task RewrapAsync(string path, byte[] key, string passcode, IDeviceSecret device,
        KeyStretch stretch, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(passcode);

        var secret = await DeviceSecrets.ObtainAsync(device, cancellationToken);
        try
        {
            (await WrappedKey.WrapAsync(key, passcode, secret, stretch, cancellationToken)).Write(path);
        }
        finally
        {
            // This copy of the secret is only needed for the wrap, so nothing outlives it.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Deletes a vault's files — the database, its write-ahead log and journals, a partly moved
    /// copy, and the wrapped key kept beside a keyed vault.
    ///
    /// Pools are released first, so a connection the runtime still holds no longer has the file
    /// open when it is deleted.
    /// </summary>
    public static void Erase(string path)
    {
        SqliteConnection.ClearAllPools();

        // Both sides of a move run (see RecoverInterruptedMoveAsync).
        var wrapped = WrappedKey.PathOf(path);
        // For a path "v.db" these are the wrap and its ".new", "v.db.unkeyed",
        // "v.db.unkeyed.partial", "v.db.partial", the database, and its -wal, -shm and -journal
        // files.
        var files = new[] { wrapped, wrapped + ".new", Unkeyed(path), Partial(Unkeyed(path)),
            Partial(path), path, path + "-wal", path + "-shm", path + "-journal" };

        // File.Delete does not fail on an absent file, so a vault with only some of these files is
        // still erased.
        foreach (var file in files) File.Delete(file);
    }

    public async ValueTask DisposeAsync()
    {
        // The archive is built on the connection, so it is disposed first.
        await Archive.DisposeAsync();
        await _connection.DisposeAsync();

        // _key is null for a vault still under its passcode. A null array converts to an empty
        // span, so this zeroes nothing rather than throwing.
        CryptographicOperations.ZeroMemory(_key);
        CryptographicOperations.ZeroMemory(_device);
    }

    private readonly SqliteConnection _connection;
    private readonly byte[]? _key;
    private readonly byte[] _device;

    // The SQLCipher bundle is initialized once, before any connection is opened.
    static Vault() => SQLitePCL.Batteries_V2.Init();

    /// <summary>
    /// The vault takes ownership of both arrays and zeroes them on dispose. A caller must not zero
    /// or reuse them after handing them over.
    /// </summary>
    private Vault(SqliteConnection connection, string path, byte[]? key, byte[] device)
    {
        _connection = connection;
        _key = key;
        _device = device;

        Path = path;
        Archive = new SqliteArchive(connection);
    }

    /// <summary>
    /// Connects to a vault just created with <paramref name="key"/>.
    ///
    /// Either this answers with the vault open or it throws: a new vault refusing the key it was
    /// created with is a fault, not a wrong passcode.
    /// </summary>
    private static async Task<Vault> ConnectNewAsync(string path, byte[] key, byte[] secret,
        CancellationToken cancellationToken)
    {
        var connection = await ConnectAsync(path, RawKey(key), cancellationToken)
            ?? throw new InvalidOperationException("A new vault refused the key it was created with.");

        return new Vault(connection, path, key, secret);
    }


    private static async Task<VaultOpening> MoveToWrappedKeyAsync(string path, string passcode, IDeviceSecret device,
        CancellationToken cancellationToken)
    {
        var connection = await ConnectAsync(path, passcode, cancellationToken);
        // Nothing has been written yet, so a wrong passcode leaves every file as it was.
        if (connection is null) return VaultOpening.WrongPasscode;

        var secret = await DeviceSecrets.ObtainAsync(device, cancellationToken);
        var key = RandomNumberGenerator.GetBytes(32);

        var wrapped = await WrappedKey.WrapAsync(key, passcode, secret, KeyStretch.Fresh(), cancellationToken);
        var pending = WrappedKey.PathOf(path) + ".new";

        try
        {
            // The write-ahead log is folded into the database first, so the rekey leaves nothing
            // behind under the old passcode.
            await ExecuteAsync(connection, "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode = DELETE;", cancellationToken);

            // The copy under the passcode is what carries the vault for as long as the move isn't
            // finished, so it is completed before the wrapped key.
            await CopyWholeAsync(path, Unkeyed(path), cancellationToken);
            // The pending wrap sits beside the vault under ".new". Until it is moved into place
            // IsKeyed stays false, so a crash from here on makes recovery treat the move as
            // unfinished and restore the copy.
            await File.WriteAllBytesAsync(pending, wrapped.Encode(), cancellationToken);

            await ExecuteAsync(connection, "PRAGMA rekey = " + await QuotedAsync(connection, RawKey(key), cancellationToken) + ";", cancellationToken);

            // The write-ahead log back on the new key.
            await ExecuteAsync(connection, "PRAGMA journal_mode = WAL;", cancellationToken);

            // The last step before the answer, and a replacement inside one directory: the wrapped
            // key appears whole or not at all, and the copy is only deleted once it is in its place.
            File.Move(pending, WrappedKey.PathOf(path), true);
            File.Delete(Unkeyed(path));
        }
        // A move lost to the database or the file system is undone: the passcode stays the only
        // way in until the move completes.
        catch (Exception error) when (error is SqliteException or IOException)
        {
            // The connection is closed first because pooling is off. Disposing it releases the
            // file before recovery copies over it.
            await connection.DisposeAsync();
            await RecoverInterruptedMoveAsync(path, passcode, cancellationToken);

            // Only the key is zeroed. The secret goes on to the recovered vault, which owns it and
            // zeroes it on dispose.
            CryptographicOperations.ZeroMemory(key);

            // A move that came to nothing leaves the file answering to its passcode.
            return await ConnectAsync(path, passcode, cancellationToken) is { } recovered
                ? VaultOpening.Opened(new Vault(recovered, path, null, secret))
                : VaultOpening.WrongPasscode;
        }
        catch
        {
            // Any other failure shouldn't masquerade as WrongPasscode. Tidy up the connection and
            // the key before the error climbs.
            await connection.DisposeAsync();

            Forget(key, secret);

            throw;
        }

        // The connection, now on the raw key, becomes the vault's. The key and secret pass with
        // it.
        return VaultOpening.Opened(new Vault(connection, path, key, secret));
    }

    /// <summary>
    /// Clears away the work an interrupted move left behind, and puts back the copy under the
    /// passcode when the move never finished.
    /// </summary>
    private static async Task RecoverInterruptedMoveAsync(string path, string passcode, CancellationToken cancellationToken)
    {
        var wrapping = WrappedKey.PathOf(path) + ".new";

        // Partly written files are never read, so they are deleted unconditionally.
        foreach (var file in new[] { wrapping, Partial(Unkeyed(path)), Partial(path) })
        {
            File.Delete(file);
        }

        // With no copy under the passcode, no move was in progress, so an ordinary open returns
        // here after deleting the partial files.
        if (!File.Exists(Unkeyed(path))) return;

        // The wrapped key is in its place, so the move completed and the copy is no longer needed.
        if (IsKeyed(path))
        {
            // Deleting the copy here finishes a move that crashed after the wrap was put in place.
            File.Delete(Unkeyed(path));
            return;
        }

        // Only a copy that is whole under the old passcode is put back.
        if (!await IsWholeAsync(Unkeyed(path), passcode, cancellationToken)) return;

        // The write-ahead log and journals belong to the database being replaced, and would
        // otherwise be replayed over the copy put back in its place.
        foreach (var companion in new[] { path + "-wal", path + "-shm", path + "-journal" })
        {
            File.Delete(companion);
        }

        // The copy goes in through a partial file. A crash here leaves the copy under the passcode
        // in place for the next recovery.
        await CopyWholeAsync(Unkeyed(path), path, cancellationToken);
        File.Delete(Unkeyed(path));
    }

    /// <summary>
    /// Whether the file at <paramref name="copy"/> passes the library's integrity check under
    /// <paramref name="passcode"/>.
    /// </summary>
    private static async Task<bool> IsWholeAsync(string copy, string passcode, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(ConnectionString(copy, passcode, SqliteOpenMode.ReadOnly));
        try
        {
            await connection.OpenAsync(cancellationToken);

            await using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check;";

            // quick_check answers the single text "ok" only when it finds no problem. Any other
            // answer counts as not whole.
            return await check.ExecuteScalarAsync(cancellationToken) is string result && result == "ok";
        }
        catch (SqliteException)
        {
            // A copy that the passcode does not open, or that is not a database, is left where it
            // is rather than put back.
            return false;
        }
    }

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="target"/> whole and only then in its
    /// place, so an interruption leaves a partial file rather than one that mostly is the database.
    /// </summary>
    private static async Task CopyWholeAsync(string source, string target, CancellationToken cancellationToken)
    {
        var pending = Partial(target);
        await using (var copy = File.OpenRead(source))
        await using (var partial = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await copy.CopyToAsync(partial, cancellationToken);
            // The copy is forced to disk before the rename, so the name only ever points at
            // written contents.
            partial.Flush(flushToDisk: true);
        }

        // An existing target is replaced; this is how the copy put back by recovery overwrites the
        // database.
        File.Move(pending, target, overwrite: true);
    }

    private static async Task<(byte[]? Key, byte[]? Secret)> UnwrapAsync(string path, string passcode, IDeviceSecret device,
        StretchedPasscode? stretched, CancellationToken cancellationToken)
    {
        byte[]? secret = default;

        var wrapped = WrappedKey.Read(path);
        // The device secret is read only when a wrap exists.
        if (wrapped is null
            || (secret = await DeviceSecrets.ReadValidAsync(device, cancellationToken)) is null)
        {
            return (null, null);
        }

        var key = await wrapped.UnwrapAsync(passcode, secret, stretched, cancellationToken);
        if (key is not null) return (key, secret);

        // On failure the secret is zeroed here. On success both arrays pass to the caller, who
        // owns them from then on.
        CryptographicOperations.ZeroMemory(secret);
        return (null, null);
    }

    /// <summary>Zeroes both the key and the device's secret.</summary>
    private static bool Forget(byte[] key, byte[] secret)
    {
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(secret);
        return true;
    }

    private static async Task<SqliteConnection?> ConnectAsync(string path, string password,
        CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ConnectionString(path, password));

        try
        {
            await connection.OpenAsync(cancellationToken);

            // The first statement that reads the database reads through the passcode, so a wrong
            // one is answered here — which is what OpenAsync maps to WrongPasscode.
            await Schema.ApplyAsync(connection, cancellationToken);

            return connection;
        }
        catch (SqliteException error) when (error.SqliteErrorCode == NotADatabase)
        {
            await connection.DisposeAsync();

            return null;
        }
        catch
        {
            await connection.DisposeAsync();

            throw;
        }
    }

    // The file URI form carries SQLCipher's cipher parameters; 'cipher' and 'legacy' stay out of
    // SqliteConnectionStringBuilder, which only knows Microsoft's own keywords. Mode=ReadOnly lets
    // RecoverInterruptedMoveAsync check a copy without writing to it.
    private static string ConnectionString(string path, string password, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        return new SqliteConnectionStringBuilder
        {
            DataSource = new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri + "?cipher=sqlcipher&legacy=4",
            Mode = mode,
            Password = password,
            Pooling = false,
        }.ToString();
    }

    // SQLCipher's raw form — two hex digits per byte, between quote-x and a closing quote —
    // tells the engine the bytes are the key and nothing to derive it from.
    private static string RawKey(byte[] key) => "x'" + Convert.ToHexString(key) + "'";

    private static string Unkeyed(string path) => path + ".unkeyed";

    private static string Partial(string path) => path + ".partial";

    /// <summary>A string as SQLite spells one in statement text, per SQLite's own <c>quote()</c> rather than by hand.</summary>
    private static async Task<string> QuotedAsync(SqliteConnection connection, string value, CancellationToken cancellationToken)
    {
        await using var quote = connection.CreateCommand();
        quote.CommandText = "SELECT quote($value);";
        quote.Parameters.AddWithValue("$value", value);

        // quote() always returns text, even for NULL, so the cast cannot see null.
        return (string)(await quote.ExecuteScalarAsync(cancellationToken))!;
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}

/// <summary>
/// What a vault came to. A wrong passcode is a fact about the user's input, not a fault to be
/// caught — so it is its own value, and every caller must either open the vault or show it was told.
/// </summary>
public sealed record VaultOpening(Vault? Vault)
{
    /// <summary>The passcode was wrong: the vault is exactly as it was before the attempt.</summary>
    public static VaultOpening WrongPasscode { get; } = new(Vault: null);

    public static VaultOpening Opened(Vault vault) => new(vault);

    /// <summary>
    /// WrongPasscode is the only value built with a null vault.
    /// </summary>
    public bool IsOpened => Vault is not null;
}
