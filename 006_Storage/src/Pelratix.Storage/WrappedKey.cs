using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Pelratix.Storage;

/// <summary>
/// The on-disk file that carries the database key, sealed under a key that
/// is stretched out of a passcode and mixed with a device secret.  Opening
/// the database therefore needs both the passcode and the device secret.
/// </summary>
/// <remarks>
/// Layout, in one file next to the database (<c>vault.key</c> beside
/// <c>vault.db</c>), so removing the vault takes the wrap with it:
/// <code>
/// offset  size  field
///      0     4  "ANVK"                  ASCII magic
///      4     1  format version          currently 1
///      5     4  stretching memory, KiB  big endian
///      9     4  stretching iterations   big endian
///     13     4  stretching lanes        big endian
///     17    16  stretching salt
///     33    12  nonce
///     45    48  sealed key + 16-byte tag
/// </code>
/// The header doubles as associated data, so changing any parameter the
/// unwrap depends on fails the tag check instead of merely deriving a key
/// that unlocks nothing.
/// </remarks>
internal sealed record WrappedKey(Stretching Cost, byte[] Salt, byte[] Nonce, byte[] Sealed)
{
    /// <summary>Bytes in the database key and the wrap key alike.</summary>
    public const int KeyLength = 256 / 8;

    private const byte Version = 1;
    private const int NonceLength = 96 / 8;
    private const int TagLength = 128 / 8;
    private const int ParametersLength = sizeof(int) * 3;
    private const int SaltLength = 128 / 8;
    private const int HeaderLength = sizeof(byte) * 4 + sizeof(byte) + ParametersLength + SaltLength;
    private const int FileLength = HeaderLength + NonceLength + KeyLength + TagLength;
    private static ReadOnlySpan<byte> Mark => "ANVK"u8;

    private static readonly byte[] Label = "pelratix/vault/kek/v1"u8.ToArray();

    /// <summary>The wrap file's path next to <paramref name="vault"/>.</summary>
    public static string PathOf(string vault) => Path.ChangeExtension(vault, ".key");

    /// <summary>The stretching parameters and salt this file was sealed with.</summary>
    public KeyStretch Stretch => new(Cost, Salt);

    /// <summary>
    /// Wraps <paramref name="key"/> under a key stretched out of
    /// <paramref name="passcode"/> and <paramref name="device"/>.
    /// </summary>
    public static async Task<WrappedKey> WrapAsync(byte[] key, string passcode, byte[] device, KeyStretch stretch,
        CancellationToken cancellationToken)
    {
        var stretched = await stretch.Cost.StretchAsync(passcode, stretch.Salt, cancellationToken);
        return await WrapStretchedAsync(key, stretched, device, stretch);
    }

    /// <summary>
    /// Wraps <paramref name="key"/> under an already-stretched passcode, so
    /// a caller that holds the stretched passcode does not stretch it a
    /// second time.
    /// </summary>
    public static async Task<WrappedKey> WrapStretchedAsync(byte[] key, byte[] stretched, byte[] device,
        KeyStretch stretch)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var wrapping = WrappingKey(stretched, device);
        try
        {
            var header = Header(stretch.Cost, stretch.Salt);
            var sealedKey = await Core.Primitives.Crypto.Current.SealAsync(wrapping, nonce, key, header);
            return new(stretch.Cost, [.. stretch.Salt], nonce, sealedKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    /// <summary>
    /// Recovers the wrapped key, or <see langword="null"/> — not throws —
    /// when the passcode is wrong.
    /// </summary>
    /// <remarks>
    /// When <paramref name="stretched"/> holds a stretched passcode for this
    /// file's parameters and salt, the wrapping key is derived from it
    /// without stretching the passcode a second time.
    /// </remarks>
    public async Task<byte[]> UnwrapAsync(string passcode, byte[] device, StretchedPasscode? stretched,
        CancellationToken cancellationToken)
    {
        var stretchedPasscode = stretched?.For(Cost, Salt) ??
            await Cost.StretchAsync(passcode, Salt, cancellationToken);
        var wrapping = WrappingKey(stretchedPasscode, device);
        try
        {
            var key = await Core.Primitives.Crypto.Current.OpenAsync(wrapping, Nonce, Sealed, Header(Cost, Salt));
            return key is not null && key.Length == KeyLength ? key : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    /// <summary>The wrap file, or <see langword="null"/> when the vault has none.</summary>
    public static WrappedKey Read(string vault)
    {
        var path = PathOf(vault);
        return File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null;
    }

    /// <summary>Writes the wrap file beside <paramref name="vault"/>.</summary>
    /// <remarks>
    /// Written to a temporary name and moved over the destination, so a
    /// crash mid-write leaves the previous wrap - or no wrap at all - and
    /// never half a file.
    /// </remarks>
    public void Write(string vault)
    {
        var path = PathOf(vault);
        var temporary = path + ".new";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encode());
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The exact bytes <see cref="Write"/> puts on disk.</summary>
    public byte[] Encode()
    {
        var header = Header(Cost, Salt);
        return [.. header, .. Nonce, .. Sealed];
    }

    /// <summary>Parses a wrap file, or <see langword="null"/> when it is not one.</summary>
    public static WrappedKey Decode(byte[] file)
    {
        if (file.Length != FileLength ||
            !file.AsSpan(0, Mark.Length).SequenceEqual(Mark) ||
            file[Mark.Length] != Version)
        {
            return null;
        }
        var cost = file.AsSpan(Mark.Length + 1, ParametersLength);
        var stretching = new Stretching(
            BinaryPrimitives.ReadInt32BigEndian(cost),
            BinaryPrimitives.ReadInt32BigEndian(cost[4..]),
            BinaryPrimitives.ReadInt32BigEndian(cost[8..]));
        if (!stretching.IsBounded)
        {
            return null;
        }
        return new(
            stretching,
            file[(HeaderLength - SaltLength)..HeaderLength],
            file[HeaderLength..(HeaderLength + NonceLength)],
            file[(HeaderLength + NonceLength)..]);
    }

    private static byte[] Header(Stretching cost, byte[] salt)
    {
        var header = new byte[HeaderLength];
        Mark.CopyTo(header);
        header[Mark.Length] = Version;
        var offset = Mark.Length + 1;
        var parameters = header.AsSpan(offset, ParametersLength);
        BinaryPrimitives.WriteInt32BigEndian(parameters, cost.MemoryKiB);
        BinaryPrimitives.WriteInt32BigEndian(parameters[4..], cost.Iterations);
        BinaryPrimitives.WriteInt32BigEndian(parameters[8..], cost.Lanes);
        salt.CopyTo(header, offset + ParametersLength);
        return header;
    }

    /// <summary>
    /// The key that seals and opens <see cref="Sealed"/>: the stretched
    /// passcode, mixed with the device secret through HKDF.
    /// </summary>
    private static byte[] WrappingKey(byte[] stretched, byte[] device)
    {
        byte[] secret = [.. stretched, .. device];
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeyLength, [], Label);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(stretched);
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
