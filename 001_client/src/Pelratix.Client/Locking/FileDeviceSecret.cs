using Pelratix.Storage;

namespace Pelratix.Client.Locking;

/// <summary>
/// Keeps the device secret in a file only its owner may read, so a vault still opens after the
/// program starts again — for a platform with no secure keystore to hold it.
/// </summary>
public sealed class FileDeviceSecret(string path) : IDeviceSecret
{
    /// <inheritdoc/>
    public async Task<byte[]?> ReadAsync(CancellationToken cancellationToken) =>
        File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken) : null;

    /// <inheritdoc/>
    public Task WriteAsync(byte[] secret, CancellationToken cancellationToken) => WriteOwnAsync(path, secret, cancellationToken);

    /// <inheritdoc/>
    public Task ForgetAsync(CancellationToken cancellationToken)
    {
        // File.Delete throws nothing when the file is already gone, so forgetting twice does no
        // harm.
        File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>Writes a file that only the user running the program may read or write.</summary>
    internal static async Task WriteOwnAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // The full path is taken first, so a bare file name still gives a folder to create; the
        // folder may not exist on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Create truncates an existing file, so a shorter secret leaves none of the old bytes
        // behind.
        FileStreamOptions options = new() { Mode = FileMode.Create, Access = FileAccess.Write };
        // Setting UnixCreateMode on Windows throws. On Unix the mode applies only when the file is
        // newly made.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        await using FileStream file = new(path, options);
        await file.WriteAsync(bytes, cancellationToken);
    }
}
