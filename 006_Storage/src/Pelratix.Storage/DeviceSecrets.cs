using System.Security.Cryptography;

namespace Pelratix.Storage;

/// <summary>
/// The device's half of the database key as the vault uses it: thirty-two random bytes, kept by
/// the platform's <see cref="IDeviceSecret"/>.
/// </summary>
public static class DeviceSecrets
{
    /// <summary>Bytes in a device secret.</summary>
    public const int Length = 32;

    /// <summary>
    /// The stored secret, or <see langword="null"/> when none is stored or what is stored is not
    /// one (wrong length).
    /// </summary>
    public static async Task<byte[]?> ReadValidAsync(IDeviceSecret device, CancellationToken cancellationToken)
    {
        byte[]? secret = await device.ReadAsync(cancellationToken);
        // Only exactly Length bytes pass; a value of any other length is zeroed and treated as
        // absent, so ObtainAsync replaces it.
        if (secret is { Length: Length }) return secret;

        if (secret is not null) CryptographicOperations.ZeroMemory(secret);
        return null;
    }

    /// <summary>
    /// The stored secret, or a new one from the OS's CSPRNG, written before it is answered, when
    /// none valid is stored. The caller owns the array it gets and may zero it.
    /// </summary>
    public static async Task<byte[]> ObtainAsync(IDeviceSecret device, CancellationToken cancellationToken)
    {
        if (await ReadValidAsync(device, cancellationToken) is { } stored) return stored;

        // The new secret is returned only after the write completes, so a failed write never hands
        // out a secret the device does not keep.
        byte[] secret = RandomNumberGenerator.GetBytes(Length);
        // A copy is written, so zeroing the answer never reaches what the device keeps.
        await device.WriteAsync(secret.ToArray(), cancellationToken);
        return secret;
    }
}
