using System.Text.Json.Serialization;
using Pelratix.Core.Primitives;

namespace Pelratix.Core.Ratchets;

/// <summary>
/// A key agreement key pair. The private half is held here, or, when it lives in the platform's
/// secure keystore, named by a <see cref="Handle"/>; the public point is in the clear.
/// </summary>
public sealed record KeyPair(byte[] Private, byte[] Point)
{
    /// <summary>
    /// Creates a key pair using the current <see cref="Crypto"/>.
    /// </summary>
    public static Task<KeyPair> CreateAsync()
        => Crypto.Current.CreateKeyAsync();

    /// <summary>
    /// Agrees with the given public point using the current <see cref="Crypto"/>.
    /// </summary>
    public Task<byte[]> AgreeWithAsync(byte[] point)
        => Crypto.Current.AgreeAsync(this, point);

    /// <summary>
    /// An opaque handle to the private half in the platform's secure keystore, when that is where
    /// it lives. Left out of the JSON form when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Handle { get; init; }
}
