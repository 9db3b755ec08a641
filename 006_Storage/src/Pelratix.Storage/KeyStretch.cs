using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Konscious.Security.Cryptography;

namespace Pelratix.Storage;

/// <summary>
/// The salt and costs a wrap is stretched under.
/// </summary>
public sealed record KeyStretch(Stretching Cost, byte[] Salt)
{
    /// <summary>
    /// The costs a new wrap opens under: chosen once when the passcode is set, recorded in the file,
    /// and never derived from a guess — which would take longer the further off it was, handing a
    /// wrong passcode its own difficulty signal.
    /// </summary>
    public static KeyStretch Fresh() => new(Stretching.Default, RandomNumberGenerator.GetBytes(Stretching.SaltLength));

    /// <summary>The value the passcode stretches to under these costs.</summary>
    public async Task<StretchedPasscode> StretchAsync(string passcode, CancellationToken cancellationToken)
    {
        var stretched = await Cost.StretchAsync(passcode, Salt, cancellationToken);

        return new StretchedPasscode(this, stretched);
    }

    /// <summary>
    /// Costs compare by record value across all three fields; the salt compares in fixed time, and
    /// a salt of another length never fits.
    /// </summary>
    public bool Fits(Stretching cost, byte[] salt) => Cost == cost && CryptographicOperations.FixedTimeEquals(Salt, salt);
}

/// <summary>
/// The passcode already stretched under a vault's costs, held beside them.
///
/// The value opens the wraps named with that salt and those costs and nothing else — a wrap written
/// later under another salt stretches afresh.
/// </summary>
public sealed class StretchedPasscode : IDisposable
{
    public StretchedPasscode(KeyStretch stretch, byte[] value)
    {
        Stretch = stretch;
        _value = value;
    }

    public KeyStretch Stretch { get; }

    /// <summary>
    /// Hands out a copy, so the caller can zero its own without clearing the one held here; null
    /// when the costs or salt differ.
    /// </summary>
    public byte[]? For(Stretching cost, byte[] salt) => Stretch.Fits(cost, salt) ? _value.ToArray() : null;

    public void Dispose() => CryptographicOperations.ZeroMemory(_value);

    private readonly byte[] _value;
}

/// <summary>
/// What each wrap's derivation may cost, and the defaults a new vault is created with.
/// </summary>
public sealed record Stretching(int MemoryKiB, int Iterations, int Lanes)
{
    public const int SaltLength = 16;

    private const int OutputLength = 32;

    /// <summary>
    /// The shape a new vault is created with — past the library's floor of eight MiB, and read back
    /// off the file it opens, so the vaults already made keep the shape they were made with.
    ///
    /// Lanes is the derivation's width in threads and only trades against the cores doing it, so a
    /// vault copied off a slower machine keeps the cost it was set at.
    /// </summary>
    public static Stretching Default { get; } = new(MemoryKiB: 65536, Iterations: 3, Lanes: 1);

    /// <summary>Every limit counts past the work it bounds: the memory, the passes and each lane's thread.</summary>
    public bool IsBounded => MemoryKiB is >= 8192 and <= 1048576
        && Iterations is >= 1 and <= 16
        && Lanes is >= 1 and <= 4;

    /// <summary>Off the calling thread, so the derivation does not stall it.</summary>
    public Task<byte[]> StretchAsync(string passcode, byte[] salt, CancellationToken cancellationToken)
    {
        // The token only stops the work before it starts; a derivation already running finishes.
        return Task.Run(() => StretchHereAsync(passcode, salt), cancellationToken);
    }

    private async Task<byte[]> StretchHereAsync(string passcode, byte[] salt)
    {
        var inRust = Sodium.Stretch(this, passcode, salt, OutputLength);

        // A null from Sodium.Stretch sends the same costs and salt through the managed derivation
        // instead.
        return inRust ?? await StretchManagedAsync(passcode, salt);
    }

    /// <summary>The managed derivation — the fallback where the native one is absent.</summary>
    internal async Task<byte[]> StretchManagedAsync(string passcode, byte[] salt)
    {
        // MemorySize is in KiB, so the default 65536 asks 64 MiB per derivation; the passcode goes
        // in as its UTF-8 bytes.
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(passcode))
        {
            Salt = salt,
            MemorySize = MemoryKiB,
            Iterations = Iterations,
            DegreeOfParallelism = Lanes,
        };

        return await argon.GetBytesAsync(OutputLength);
    }
}
