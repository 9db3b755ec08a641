/*
 * Decodes Base64 text, returning null instead of throwing for null, empty or malformed input.
 */
namespace Pelratix.Core.Primitives;

public static class Encoded
{
    public static byte[]? FromBase64(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var bytes = new byte[text.Length];
        return Convert.TryFromBase64String(text, bytes, out var length) ? bytes[..length] : null;
    }
}
