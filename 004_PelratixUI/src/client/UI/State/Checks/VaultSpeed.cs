using Pelratix.Client.Locking;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;
using Pelratix.Storage;
using IO = System.IO;

namespace Pelratix.UI.State.Checks;

/// <summary>Times the storage step a person's action waits on, on a vault of the check's own, so it judges this device and never one of the person's conversations.</summary>
internal static class VaultSpeed
{
    /// <summary>How many transactions each timing averages over.</summary>
    private const int Letters = 30;

    /// <summary>How long a single vault write may take before a person would feel it.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(20);

    /// <returns>
    /// Whether saving a chain that moved on by one new link stays within <see cref="Budget"/>, with the cost of replacing the whole window given as detail. The two timings run one after the other, never alternating.
    /// </returns>
    public static async Task<DeviceCheck> MeasureAsync(TimeProvider clock, CancellationToken cancellationToken)
    {
        var path = IO.Path.Combine(IO.Path.GetTempPath(), $"pelratix-check-{Guid.NewGuid():N}.db");
        try
        {
            var opened = await Vault.OpenAsync(path, "self-check passcode", new MemoryDeviceSecret(), cancellationToken);
            if (opened.Vault is null)
            {
                return new DeviceCheck("vault.write", false, "a vault of its own did not open", Provides: false);
            }
            await using var vault = opened.Vault;
            var peer = DeviceAddress.PrimaryOf((await Identity.CreateAsync()).Address);
            await vault.Archive.SaveChainAsync(peer, Window(1, 1), cancellationToken);

            var oneLink = await TimeAsync(clock,
                letter => Window(2 + (ulong)letter, 1), vault, peer, cancellationToken);
            var whole = await TimeAsync(clock,
                letter => Window(1, (byte)(letter + 2)), vault, peer, cancellationToken);
            var detail = $"one new link {oneLink.TotalMilliseconds:0.00} ms, whole window {whole.TotalMilliseconds:0.00} ms per letter";
            return new DeviceCheck("vault.write", oneLink <= Budget, detail, Provides: false);
        }
        finally
        {
            Vault.Erase(path);
        }
    }

    /// <returns>The average of <see cref="Letters"/> transactions, each saving a received letter together with the chain <paramref name="chainOf"/> gives for it.</returns>
    private static async Task<TimeSpan> TimeAsync(TimeProvider clock, Func<int, Chain> chainOf, Vault vault, DeviceAddress peer, CancellationToken cancellationToken)
    {
        var started = clock.GetTimestamp();
        for (var letter = 0; letter < Letters; letter++)
        {
            var message = new Received(Guid.NewGuid(), peer, new byte[256], clock.GetUtcNow());
            await vault.Archive.SaveOpenedAsync(peer, Sessions.None, null, chainOf(letter), message, cancellationToken);
        }
        return clock.GetElapsedTime(started) / Letters;
    }

    private static Chain Window(ulong first, byte mark)
        => new(Enumerable.Range(0, 512).Select(offset =>
            new ChainLink(first + (ulong)offset, Enumerable.Repeat(mark, 32).ToArray(), new byte[32])));
}
