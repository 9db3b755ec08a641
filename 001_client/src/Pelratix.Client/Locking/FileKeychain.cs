using Pelratix.Core.Identities;
using Pelratix.Core.Ports;

namespace Pelratix.Client.Locking;

/// <summary>
/// The identity's secret kept in a file only its owner may read, for a platform that has no
/// keychain of its own.
/// </summary>
public sealed class FileKeychain(string path) : IKeychain
{
    /// <summary>
    /// No file reads as no secret rather than as an error.
    /// </summary>
    public async Task<IdentitySecret?> ReadAsync(CancellationToken cancellationToken) =>
        File.Exists(path) ? IdentitySecret.Decode(await File.ReadAllTextAsync(path, cancellationToken)) : null;

    /// <summary>
    /// The secret is kept as UTF-8 text, through the same owner-only writer as the device secret.
    /// </summary>
    public Task WriteAsync(IdentitySecret secret, CancellationToken cancellationToken) =>
        FileDeviceSecret.WriteOwnAsync(path, secret.EncodeUtf8(), cancellationToken);

    public Task ForgetAsync(CancellationToken cancellationToken)
    {
        File.Delete(path);
        return Task.CompletedTask;
    }
}
