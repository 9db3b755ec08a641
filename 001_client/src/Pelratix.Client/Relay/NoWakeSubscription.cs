using Pelratix.Protocol;

namespace Pelratix.Client.Relay;

/// <summary>
/// The wake subscription that does nothing: asking always succeeds, and subscribing
/// registers no device.
/// </summary>
public sealed class NoWakeSubscription : IWakeSubscription {

   public event Action? Renewed {
      add { }
      remove { }
   }

   public Task<bool> AskAsync(CancellationToken cancellationToken) => Task.FromResult(true);

   public Task<IReadOnlyList<DeviceRegistration>> SubscribeAsync(string publicKey, WakeNotice notice, CancellationToken cancellationToken)
      => Task.FromResult<IReadOnlyList<DeviceRegistration>>([ ]);

   public Task UnsubscribeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
