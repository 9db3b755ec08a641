namespace Pelratix.Storage;

/// <summary>
/// The other half of the database key: a secret the device keeps alongside
/// the passcode.
/// </summary>
public interface IDeviceSecret
{
    /// <summary>The stored secret, or <see langword="null"/> when none is stored.</summary>
    Task<byte[]> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Stores <paramref name="secret"/>, replacing any stored secret.</summary>
    Task WriteAsync(byte[] secret, CancellationToken cancellationToken);

    /// <summary>Deletes the stored secret; absence succeeds silently.</summary>
    Task ForgetAsync(CancellationToken cancellationToken);
}
