using System.Security.Cryptography;
using Pelratix.Core.Primitives;
using Pelratix.Storage;

namespace Pelratix.Client.Locking;

/// <summary>
/// What the duress code's verifier is, kept where only the writer and the reader of it both have to agree.
///
/// The vault header is a plain-JSON file the whole device can read, so the code can never live there — but a
/// verifier the attacker can brute-force offline is no defence at all for a four-digit code, so a bare code is
/// refused outright (<c>IVaultService.ConfigureDuressAsync</c>). Instead the device keeps, on the host (one per
/// device, so one per install): the Argon2id cost, a random per-code salt, and
/// <c>HMAC-SHA256(key, Argon2id(code, salt))</c>, held in the 256-bit device <c>key</c>. Checking a guess
/// therefore costs the same as the real thing and is confirmed by no public value. And the record binds itself
/// to every setting it was made under: change the memory, the iterations, the lanes, the salt, or the verifier,
/// and the code no longer matches.
///
/// Records that stretched their code with PBKDF2 alone, with no Argon2id stage, are still read.
/// </summary>
internal static class DuressCode
{
    private const string Version = "2";
    private const int LegacyIterations = 210_000;
    private const int HashLength = 32;

    /// <summary>The record remembered on this device for <paramref name="code"/>, so what is stored is not the user's own field.</summary>
    public static async Task<string> SealAsync(
        string code,
        byte[] key,
        KeyStretch stretch,
        CancellationToken cancellationToken)
    {
        var cost = stretch.Cost;
        var salt = stretch.Salt;
        var verifier = await VerifierAsync(code, key, cost, salt, null, cancellationToken);
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Version}:{cost.MemoryKiB}:{cost.Iterations}:{cost.Lanes}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(verifier)}");
    }

    /// <summary>Whether <paramref name="sealed"/> records <paramref name="code"/>, re-deriving it under exactly the settings the record names.</summary>
    public static async Task<bool> MatchesAsync(
        string @sealed,
        string code,
        byte[] key,
        StretchedPasscode? stretched,
        CancellationToken cancellationToken)
    {
        var parts = @sealed.Split(':');
        switch (parts)
        {
            case ["2", var memory, var iterations, var lanes, var salt, var expected]
                when key is not null
                     && Cost(memory, iterations, lanes) is { } cost
                     && Encoded.FromBase64(salt) is { Length: 16 } saltBytes
                     && Encoded.FromBase64(expected) is { } expectedBytes:
            {
                var counted = await VerifierAsync(code, key, cost, saltBytes, stretched, cancellationToken);
                return CryptographicOperations.FixedTimeEquals(counted, expectedBytes);
            }
            case [var salt, var expected]
                when Encoded.FromBase64(salt) is { } saltBytes
                     && Encoded.FromBase64(expected) is { } expectedBytes:
                return CryptographicOperations.FixedTimeEquals(
                    Rfc2898DeriveBytes.Pbkdf2(
                        System.Text.Encoding.UTF8.GetBytes(code),
                        saltBytes,
                        LegacyIterations,
                        HashAlgorithmName.SHA512,
                        HashLength),
                    expectedBytes);
            default:
                return false;
        }
    }

    /// <summary>
    /// The cost as it stood when the record was written, if the record names one this reader will re-run.
    /// An unbounded cost is never returned: reading a field says how long to grind, and re-grinding a Code
    /// under a cost nothing ever set would hand every record this device is handed a free amount of work.
    /// </summary>
    private static Stretching? Cost(string memory, string iterations, string lanes) =>
        int.TryParse(memory, System.Globalization.CultureInfo.InvariantCulture, out var mem)
        && int.TryParse(iterations, System.Globalization.CultureInfo.InvariantCulture, out var iter)
        && int.TryParse(lanes, System.Globalization.CultureInfo.InvariantCulture, out var par)
        && new Stretching(mem, iter, par) is { IsBounded: true } cost
            ? cost
            : null;

    private static async Task<byte[]> VerifierAsync(
        string code,
        byte[] key,
        Stretching cost,
        byte[] salt,
        StretchedPasscode? stretched,
        CancellationToken cancellationToken)
    {
        var counted = stretched?.For(cost, salt) ?? await cost.StretchAsync(code, salt, cancellationToken);
        try
        {
            return HMACSHA256.HashData(key, counted);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(counted);
        }
    }
}
