using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Pelratix.Core.Identities;

/// An identity frozen as bytes, in the form the platform keeps a secret in.
///
/// <c>Dispose</c> wipes both keys, so the value does not outlive its use.
public sealed record IdentitySecret(byte[] Signing, byte[] Agreement) : IDisposable
{
  const char Separator = '.';

  /// <summary>
  /// '.' is not in the base64 alphabet, so the pair always splits back at exactly one point.
  /// </summary>
  public string Encode() => $"{Convert.ToBase64String(Signing)}{Separator}{Convert.ToBase64String(Agreement)}";

  /// The same pair as <c>Encode</c>, without ever turning either key into a
  /// string, so no copy of a key is left in memory the garbage collector
  /// chooses when to drop; the caller can wipe the bytes it gets.
  public byte[] EncodeUtf8()
  {
    // For padded base64 the maximum is the exact length: 32 bytes take 44 characters. The extra
    // byte is for the separator.
    var encoded = new byte[
      Base64.GetMaxEncodedToUtf8Length(Signing.Length) + 1
      + Base64.GetMaxEncodedToUtf8Length(Agreement.Length)
    ];

    Base64.EncodeToUtf8(Signing, encoded, out _, out var signing, isFinalBlock: true);
    // signing is the count written, so the separator lands right after the first half.
    encoded[signing] = (byte)Separator;
    Base64.EncodeToUtf8(
      Agreement, encoded.AsSpan(signing + 1), out _, out _, isFinalBlock: true
    );

    return encoded;
  }

  public static IdentitySecret? Decode(string encoded)
  {
    // A null string gives an empty array and so null, not an exception.
    var pair = encoded?.Split(Separator) ?? [];

    if (pair.Length != 2) return null;

    try
    {
      return new(
        Convert.FromBase64String(pair[0]),
        Convert.FromBase64String(pair[1])
      );
    }
    catch (FormatException) { return null; }
  }

  public static IdentitySecret? Decode(ReadOnlySpan<byte> encoded)
  {
    var split = encoded.IndexOf((byte)Separator);
    // Exactly one separator is allowed; a second one rejects the whole value.
    if (split < 0 || encoded[(split + 1)..].Contains((byte)Separator))
      return null;

    var signing = Half(encoded[..split]);
    if (signing == null) return null;

    var agreement = Half(encoded[(split + 1)..]);
    if (agreement != null) return new(signing, agreement);

    // The half already decoded is wiped, so a failed decode leaves no key bytes behind.
    CryptographicOperations.ZeroMemory(signing);
    return null;
  }

  public void Dispose()
  {
    CryptographicOperations.ZeroMemory(Signing);
    CryptographicOperations.ZeroMemory(Agreement);
  }

  private static byte[]? Half(ReadOnlySpan<byte> encoded)
  {
    // The maximum can exceed the real length because of padding. Only the used part is copied,
    // then the scratch buffer is wiped.
    var decoded = new byte[Base64.GetMaxDecodedFromUtf8Length(encoded.Length)];

    var ok = Base64.DecodeFromUtf8(
      encoded, decoded, out _, out var length, isFinalBlock: true
    ) == OperationStatus.Done;

    var half = ok ? decoded[..length] : null;
    CryptographicOperations.ZeroMemory(decoded);

    return half;
  }
}
