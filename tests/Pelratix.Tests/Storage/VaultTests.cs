/*
 * Exercises the encrypted Vault and both archives. A vault reopened with its passcode keeps
 * contacts and messages, and a wrong passcode is refused. The file does not open or show message
 * text without the key. The SQLite and memory archives each store a repeated message once and find
 * it by a word regardless of case. A vault keyed directly by the passcode opens and is moved to a
 * wrapped key. Each test gets its own temporary folder and an in-memory device secret.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Storage;

namespace Pelratix.Tests.Storage;

public sealed class VaultTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, removed with everything in it by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelratix-vault-").FullName;
    private readonly DeviceSecret _device = new();
    private readonly PublicKeys _keys = new(
        ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo(),
        ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());

    private string DbPath => Path.Combine(_dir, "vault.db");
    private Address Peer => Address.Of(_keys);

    /// <summary>The library's floor, so the stretching costs milliseconds rather than seconds.</summary>
    private static KeyStretch Cheap() => new(new Stretching(8192, 1, 1), RandomNumberGenerator.GetBytes(Stretching.SaltLength));

    /// <summary>
    /// Every vault in these tests uses the same passcode and device secret, with cheap stretching
    /// and a new random salt.
    /// </summary>
    private Task<Vault> CreateAsync() => Vault.CreateAsync(DbPath, "correct horse", _device, Cheap(), default);

    private Message Incoming(string body) => new()
    {
        Peer = Peer, Direction = Direction.Incoming, At = DateTimeOffset.UtcNow,
        Letter = new Note(body) { WrittenAt = DateTimeOffset.UtcNow },
    };

    public void Dispose()
    {
        // Pooled connections keep the database file open; clearing the pools first lets the folder
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task A_vault_reopened_with_its_passcode_keeps_its_contacts_and_messages()
    {
        var message = Incoming("hello");
        await using (var vault = await CreateAsync())
        {
            await vault.Archive.SaveAsync(new Contact(Peer, _keys) { Name = "Ann" }, default);
            await vault.Archive.AppendAsync(message, default);
        }

        var opening = await Vault.OpenAsync(DbPath, "correct horse", _device, default);

        // Vault is null when the opening fails, so the null-forgiving operator assumes the
        // passcode was accepted.
        await using var reopened = opening.Vault!;
        Assert.Equal("Ann", (await reopened.Archive.ContactAsync(Peer, default))?.Name);
        Assert.Equal(message.Letter, Assert.Single(await reopened.Archive.MessagesAsync(Peer, 10, default)).Letter);
    }

    [Fact]
    public async Task A_wrong_passcode_is_refused()
    {
        await (await CreateAsync()).DisposeAsync();

        Assert.False((await Vault.OpenAsync(DbPath, "wrong horse", _device, default)).IsOpened);
    }

    [Fact]
    public async Task The_file_cannot_be_read_without_its_key()
    {
        await using (var vault = await CreateAsync())
        {
            await vault.Archive.AppendAsync(Incoming("unmistakable"), default);
        }

        // A connection given no key reads the file as raw SQLite.
        await using var plain = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        await plain.OpenAsync();
        await using var read = plain.CreateCommand();
        read.CommandText = "SELECT count(*) FROM messages;";

        // SQLite error 26 (SQLITE_NOTADB) shows the encrypted file is not seen as a database; the
        // second check shows the message text appears nowhere in the file's bytes.
        Assert.Equal(26, (await Assert.ThrowsAsync<SqliteException>(() => read.ExecuteScalarAsync())).SqliteErrorCode);
        Assert.DoesNotContain("unmistakable", Encoding.UTF8.GetString(await File.ReadAllBytesAsync(DbPath)));
    }

    public static TheoryData<string> Archives => ["sqlite", "memory"];

    [Theory]
    [MemberData(nameof(Archives))]
    public async Task An_archive_keeps_a_letter_once_and_finds_it_by_a_word(string kind)
    {
        // For the memory kind no vault is made; await using accepts the null and disposes nothing.
        await using var vault = kind == "sqlite" ? await CreateAsync() : null;
        IArchive archive = vault?.Archive ?? (IArchive)new MemoryArchive();
        var message = Incoming("Hello brave World");

        await archive.AppendAsync(message, default);
        // Appending the same message, with the same Id, a second time must leave one copy.
        await archive.AppendAsync(message, default);

        Assert.Equal(message.Id, Assert.Single(await archive.MessagesAsync(Peer, 10, default)).Id);
        // Searching for "BRAVE" must find "brave", so the word search ignores case.
        Assert.Equal(message.Id, Assert.Single(await archive.SearchAsync("BRAVE", 10, default)).Id);
        Assert.Empty(await archive.SearchAsync("absent", 10, default));
    }

    [Fact]
    public async Task A_vault_keyed_by_its_passcode_opens_and_moves_to_a_wrapped_key()
    {
        // The shape of the contacts table before later columns were added, keyed by the passcode itself.
        var connection = new SqliteConnectionStringBuilder
        {
            DataSource = new Uri(DbPath).AbsoluteUri + "?cipher=sqlcipher&legacy=4", Password = "1234", Pooling = false,
        };
        await using (var old = new SqliteConnection(connection.ToString()))
        {
            await old.OpenAsync();
            await using var create = old.CreateCommand();
            create.CommandText = "CREATE TABLE contacts (address TEXT PRIMARY KEY, signing BLOB NOT NULL, agreement BLOB NOT NULL, name TEXT, verified_at INTEGER, lifetime INTEGER);"
                + "INSERT INTO contacts VALUES ($address, $signing, $agreement, 'Old', NULL, NULL);";
            create.Parameters.AddWithValue("$address", Peer.Symbols);
            create.Parameters.AddWithValue("$signing", _keys.Signing);
            create.Parameters.AddWithValue("$agreement", _keys.Agreement);
            await create.ExecuteNonQueryAsync();
        }

        // The first open of the passcode-keyed file moves it to a wrapped key; afterwards IsKeyed
        // must hold and a second open with the same passcode must still read the old contact.
        await (await Vault.OpenAsync(DbPath, "1234", _device, default)).Vault!.DisposeAsync();

        Assert.True(Vault.IsKeyed(DbPath));
        await using var moved = (await Vault.OpenAsync(DbPath, "1234", _device, default)).Vault!;
        Assert.Equal("Old", (await moved.Archive.ContactAsync(Peer, default))?.Name);
    }

    /// <summary>The device's half of the key, kept in memory.</summary>
    private sealed class DeviceSecret : IDeviceSecret
    {
        private byte[]? _secret;

        /// <summary>
        /// Hands out a copy, so a caller that clears or changes the bytes cannot alter the stored
        /// secret; before any write it returns null despite the non-null signature.
        /// </summary>
        public Task<byte[]> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(_secret?.ToArray()!);

        public Task WriteAsync(byte[] secret, CancellationToken cancellationToken)
        {
            // Stores a copy, so later changes to the caller's array do not reach the secret.
            _secret = secret.ToArray();
            return Task.CompletedTask;
        }

        public Task ForgetAsync(CancellationToken cancellationToken)
        {
            _secret = null;
            return Task.CompletedTask;
        }
    }
}
