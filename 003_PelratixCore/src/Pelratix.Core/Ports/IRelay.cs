/*
 * Defines the contract for a relay that moves opaque envelope bytes between device addresses and
 * fetches or publishes key material. Incoming traffic comes through async events rather than
 * polling. Keys and device lists are looked up by Address, a signed prekey by a single
 * DeviceAddress. Sends and the ringing calls (ring, answered-away check, end ring) are all keyed
 * by a caller-chosen letter Guid. Both progress-taking send methods have default bodies, so an
 * implementation only has to supply the four-argument SendAsync.
 */
using System.Runtime.CompilerServices;
using Pelratix.Core.Identities;
using Pelratix.Core.Ratchets;
namespace Pelratix.Core.Ports; public interface IRelay
{
    /// <summary>
    /// Each handler returns a Task that the raiser may await; Arrival pairs the sending device with
    /// the envelope bytes as received.
    /// </summary>
    event System.Func<Arrival, System.Threading.Tasks.Task> Arrived;
    event System.Func<System.Guid, System.Threading.Tasks.Task> Delivered;
    event System.Func<SealedHint, System.Threading.Tasks.Task> Hinted;
    bool IsConnected { get; }
    System.Threading.Tasks.Task<PublicKeys> KeysOfAsync(Address address, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<DeviceList> DevicesOfAsync(Address address, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<SignedPrekey> PrekeyOfAsync(DeviceAddress device, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<bool> PublishAsync(SignedPrekey prekey, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<bool> PublishAsync(DeviceList devices, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<bool> SendAsync(DeviceAddress recipient, System.Guid letterId, byte[] envelope, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task HintAsync(DeviceAddress recipient, byte[] hint, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task RingAsync(DeviceAddress recipient, System.Guid letterId, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<bool> IsAnsweredAwayAsync(System.Guid letterId, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task EndRingAsync(System.Guid letterId, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// The default body drops progress and forwards to the four-argument overload, so no progress
    /// is reported unless an implementation overrides this.
    /// </summary>
    System.Threading.Tasks.Task<bool> SendAsync(DeviceAddress recipient, System.Guid letterId, byte[] envelope, System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken) => SendAsync(recipient, letterId, envelope, cancellationToken);
    
    /// <summary>
    /// By default this only forwards to the progress-taking SendAsync, so it differs from a normal
    /// send only in an implementation that overrides it.
    /// </summary>
    System.Threading.Tasks.Task<bool> SendQuietlyAsync(DeviceAddress recipient, System.Guid letterId, byte[] envelope, System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken) => SendAsync(recipient, letterId, envelope, progress, cancellationToken);
}
public sealed record Arrival(DeviceAddress Sender, byte[] Envelope);
public sealed record SealedHint(DeviceAddress Sender, byte[] Bytes);
/// <summary>
/// Unlike Arrival, this holds plaintext bytes along with an Id and a timestamp rather than an
/// envelope.
/// </summary>
public sealed record Received(System.Guid Id, DeviceAddress From, byte[] Plaintext, System.DateTimeOffset At);
