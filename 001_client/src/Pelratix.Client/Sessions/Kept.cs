/*
 * Names the archive's stored-value keys and converts times, integers and flags to and from bytes.
 * Each decoder returns null when the input is null or has the wrong length.
 */
using System.Buffers.Binary;
using Pelratix.Core.Identities;
using Pelratix.Storage;

namespace Pelratix.Client.Sessions;

internal static class Kept
{
    public const string Identity = "identity";
    public const string Theme = "theme";
    public const string GuestKey = "guest-key";
    public const string Erases = "erases-after-failures";
    public const string Duress = "duress-code";
    public const string Wake = "wake-signals";
    public const string TemporaryKey = "temporary-key";
    public const string TemporarySince = "temporary-since";
    public const string TemporaryUntil = "temporary-until";

    /// <summary>
    /// Stores UTC ticks as eight big-endian bytes. Decoding yields offset zero, so the original
    /// offset is lost but the instant is kept.
    /// </summary>
    public static byte[] Moment(DateTimeOffset value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value.UtcTicks);
        return bytes;
    }

    public static DateTimeOffset? Moment(byte[]? bytes) => bytes is { Length: 8 }
        ? new DateTimeOffset(BinaryPrimitives.ReadInt64BigEndian(bytes), TimeSpan.Zero)
        : null;

    public static byte[] Number(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Only exactly four bytes decode; for example, three bytes give null.
    /// </summary>
    public static int? Number(byte[]? bytes) => bytes is { Length: 4 }
        ? BinaryPrimitives.ReadInt32BigEndian(bytes)
        : null;

    public static byte[] Flag(bool value) => [(byte)(value ? 1 : 0)];

    /// <summary>
    /// Any nonzero byte reads as true.
    /// </summary>
    public static bool? Flag(byte[]? bytes) => bytes is { Length: 1 } ? bytes[0] != 0 : null;
}
