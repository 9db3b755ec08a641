using System.Runtime.InteropServices;

namespace Pelratix.Storage;

/// <summary>
/// libsodium's Argon2id, used when the native library is at hand.
/// </summary>
internal static partial class Sodium
{
    private const string Library = "libsodium";

    private const int Argon2id13 = 2;

    /// <summary>Whether libsodium loaded and initialized.</summary>
    public static bool IsHere => Presence.Value;

    /// <summary>The one place the library is asked for, once per process.</summary>
    private static readonly Lazy<bool> Presence = new(Initialize);

    /// <returns>
    /// Null when <paramref name="cost"/> asks for other than one lane, or when libsodium is not at
    /// hand.
    /// </returns>
    public static byte[]? Stretch(Stretching cost, string passcode, byte[] salt, int length)
    {
        // libsodium's crypto_pwhash always uses a single lane, so any other lane count cannot be
        // reproduced here. Null leaves the caller to stretch the passcode another way.
        if (cost.Lanes != 1 || !IsHere)
        {
            return null;
        }

        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(passcode);
        byte[] output = new byte[length];
        try
        {
            int status = PasswordHash(output, (ulong)length, utf8, (ulong)utf8.Length,
                salt, (ulong)cost.Iterations, (UIntPtr)cost.MemoryKiB * 1024, Argon2id13);
            if (status != 0)
            {
                throw new System.Security.Cryptography.CryptographicException(
                    "libsodium could not stretch the passcode.");
            }

            return output;
        }
        finally
        {
            // Only this byte copy of the passcode can be wiped. The output belongs to the caller.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>
    /// <c>sodium_init</c> answers zero on the first initialization, one when libsodium is already
    /// initialized and minus one on failure.
    /// </summary>
    [LibraryImport("libsodium", EntryPoint = "sodium_init")]
    private static partial int Init();

    [LibraryImport("libsodium", EntryPoint = "crypto_pwhash")]
    private static partial int PasswordHash(
        Span<byte> output,
        ulong outputLength,
        ReadOnlySpan<byte> passcode,
        ulong passcodeLength,
        ReadOnlySpan<byte> salt,
        ulong iterations,
        nuint memoryBytes,
        int algorithm);

    /// <summary>
    /// False in the browser, or when the library or its entry point cannot be found.
    /// </summary>
    private static bool Initialize()
    {
        // The browser has no native library, so no load is attempted.
        if (OperatingSystem.IsBrowser())
        {
            return false;
        }

        try
        {
            // Zero and one both leave libsodium ready, so an earlier initialization elsewhere in
            // the process still counts as present.
            return Init() >= 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
