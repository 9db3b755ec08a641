using System.Collections.Generic;
using System.Threading;
using Pelratix.Protocol;

namespace Pelratix.Client.Relay;

/// <summary>
/// A mobile device's hold on how to prod this account's own devices awake by push while it has no
/// connection: whether registering push works at all, and doing it — and undoing it — against the
/// well-known account's on-account relay. Absent on the consoles, which have no push.
/// </summary>
public interface IWakeSubscription
{
    /// <summary>What is told the caller — the first of which is Core's, and where it wants to show, is the host's.</summary>
    event Action? Renewed;

    /// <summary>
    /// Whether a new signature-scheme key can be registered for push at all — the operating system's
    /// answer, which no attempt against the relay overrides; settles nothing externally when the
    /// user then declines.
    /// </summary>
    Task<bool> AskAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Subscribes this device with this account's own relay, whose answer — the account's devices
    /// already subscribed, and so owed an ordinary wake of their own — the caller ignores.
    /// </summary>
    Task<IReadOnlyList<DeviceRegistration>> SubscribeAsync(string publicKey, WakeNotice notice, CancellationToken cancellationToken);

    /// <summary>Unsubscribes this device from the account's own relay.</summary>
    Task UnsubscribeAsync(CancellationToken cancellationToken);
}
