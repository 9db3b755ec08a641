/*
 * Creates vault files seeded with a newly generated identity and a fixed theme number, in a blank
 * form or a passcode form. Reads and writes the stored identity, clearing the raw bytes after use.
 */
using System.Security.Cryptography;
using Pelratix.Core.Identities;
using Pelratix.Storage;

namespace Pelratix.Client.Sessions;

internal static class GuestSlot
{
    public const int Theme = 0x45;

    public static async Task CreateBlankAsync(string path, IDeviceSecret device, KeyStretch stretch, CancellationToken cancellationToken)
    {
        await using var blank = await Vault.CreateBlankAsync(path, device, stretch, cancellationToken);
        await FillAsync(blank.Archive, cancellationToken);
    }

    public static async Task<byte[]> CreateAsync(string path, string passcode, IDeviceSecret device, KeyStretch stretch, CancellationToken cancellationToken)
    {
        await using var vault = await Vault.CreateAsync(path, passcode, device, stretch, cancellationToken);
        await FillAsync(vault.Archive, cancellationToken);
        // The caller owns this key copy; the vault itself is disposed when the method returns.
        return vault.CopyKey();
    }

    public static async Task<IdentitySecret?> IdentityAsync(SqliteArchive archive, CancellationToken cancellationToken)
    {
        var stored = await archive.KeptAsync(Kept.Identity, cancellationToken);
        if (stored is null) return null;
        // The finally block clears the stored bytes whether or not decoding throws.
        try { return IdentitySecret.Decode(stored); }
        finally { CryptographicOperations.ZeroMemory(stored); }
    }

    public static async Task KeepIdentityAsync(SqliteArchive archive, Identity identity, CancellationToken cancellationToken)
    {
        using var exported = identity.Export();
        var secret = exported.EncodeUtf8();
        // The encoded secret is cleared even if storing fails.
        try { await archive.KeepAsync(Kept.Identity, secret, cancellationToken); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// Writes the identity before the theme number.
    /// </summary>
    private static async Task FillAsync(SqliteArchive archive, CancellationToken cancellationToken)
    {
        using var identity = await Identity.CreateAsync();
        await KeepIdentityAsync(archive, identity, cancellationToken);
        await archive.KeepAsync(Kept.Theme, Kept.Number(Theme), cancellationToken);
    }
}
