using Pelratix.Client.Locking;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;
using Pelratix.Storage;

namespace Pelratix.UI.Platform.Checks;

/// <summary>
/// Whether letters are fast enough to store, which is the one thing local encryption could break.
/// </summary>
internal static class VaultSpeed
{
    /// <summary>
    /// Only the one-new-link reading is judged against this. The whole-window time is reported but
    /// never fails the check.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(20);

    /// <summary>How many letters each reading is averaged over.</summary>
    private const int Letters = 30;

    public static async Task<DeviceCheck> MeasureAsync(TimeProvider clock, CancellationToken cancellationToken)
    {
        // A fresh file name per run keeps this vault apart from any other. The finally erases it
        // even on failure or cancellation.
        var path = Path.Combine(Path.GetTempPath(), "pelratix-check-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            var opening = await Vault.OpenAsync(path, "self-check passcode", new MemoryDeviceSecret(), cancellationToken);
            if (opening.Vault is null)
                return new DeviceCheck("vault.write", Passed: false, "a vault of its own did not open", Skipped: false);

            await using var vault = opening.Vault;

            var peer = DeviceAddress.PrimaryOf((await Identity.CreateAsync()).Address);
            // Seeds links 1 to 512 with mark 1, so both readings below overlap an existing window.
            await vault.Archive.SaveChainAsync(peer, Window(first: 1, mark: 1), cancellationToken);

            // A letter that moves the window.
            var oneLink = await TimeAsync(clock, letter => Window(first: 2 + (ulong)letter, mark: 1), vault, peer, cancellationToken);

            // A letter whose links are already here, but whose keys all change.
            var wholeWindow = await TimeAsync(clock, letter => Window(first: 1, mark: (byte)(letter + 2)), vault, peer, cancellationToken);

            var result = $"one new link {oneLink.TotalMilliseconds:0.00} ms, whole window {wholeWindow.TotalMilliseconds:0.00} ms per letter";

            return new DeviceCheck("vault.write", oneLink <= Budget, result, Skipped: false);
        }
        finally
        {
            Vault.Erase(path);
        }
    }

    private static async Task<TimeSpan> TimeAsync(TimeProvider clock, Func<int, Chain> chainOf,
        Vault vault, DeviceAddress peer, CancellationToken cancellationToken)
    {
        var started = clock.GetTimestamp();
        // For letter 0 the moving window covers links 2 to 513. Each whole-window letter uses a
        // new mark, 2 to 31, never the seeded 1.
        for (var letter = 0; letter < Letters; letter++)
        {
            var received = new Received(Guid.NewGuid(), peer, new byte[256], clock.GetUtcNow());
            await vault.Archive.SaveOpenedAsync(peer, Sessions.None, null, chainOf(letter), received, cancellationToken);
        }
        // Averages over the letters: 450 ms for 30 letters gives 15 ms, inside the 20 ms budget.
        return clock.GetElapsedTime(started) / Letters;
    }

    /// <summary>512 links from <paramref name="first"/>, each key filled with one mark.</summary>
    private static Chain Window(ulong first, byte mark) => new(Enumerable.Range(0, 512).Select(offset => new ChainLink(
        first + (ulong)offset,
        Enumerable.Repeat(mark, 32).ToArray(),
        new byte[32])));
}
