namespace Pelratix.Client.Relay;

/// <summary>How an application sees whether its device is online, so work that the relay must reach — not local storage — waits for a connection instead of failing.</summary>
public interface INetwork
{
    /// <summary>Registered before the first check, so a change the channel misses is learned of anyway at the next check.</summary>
    event Action? Changed;

    /// <summary>Whether the device is online right now — so far as the operating system will say without being asked a question only an actual attempt answers.</summary>
    bool IsOnline { get; }

    /// <summary>Waits until the device is online.</summary>
    ValueTask WatchAsync(CancellationToken cancellationToken);
}
