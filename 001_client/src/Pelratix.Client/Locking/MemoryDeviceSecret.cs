namespace Pelratix.Client.Locking;

using Storage;

/// <summary>
/// Keeps the device secret in memory, with nothing written to the disk — it lives
/// only as long as the process does.
/// </summary>
internal sealed class MemoryDeviceSecret : IDeviceSecret
{
    private byte[]? _secret;

    /// <inheritdoc/>
    public Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
        => Task.FromResult(_secret?.ToArray());

    /// <inheritdoc/>
    public Task WriteAsync(byte[] secret, CancellationToken cancellationToken)
    {
        // The secret is copied in, and copied out on every read, so wiping or changing an array a
        // caller holds never alters the one kept here.
        _secret = secret.ToArray();
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task ForgetAsync(CancellationToken cancellationToken)
    {
        _secret = null;
        return Task.CompletedTask;
    }
}
