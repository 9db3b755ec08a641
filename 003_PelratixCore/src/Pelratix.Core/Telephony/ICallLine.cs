using System;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Telephony;

/// <summary>
/// The host-facing call API: a wired peer serviced in-process (tests and the wiring), a real
/// radio later — same calls. Letters are whole at the runtime: imprinted and sent (dot sizes,
/// PreKeys), or received from the given peer and sent on with every link sealed (arrival open,
/// addressed identity-to-identity); only the read port attaches. Global to the device: any
/// host or a headless keeper answers for it. A call is its last copy and account, not a talk.
/// </summary>
public interface ICallLine
{
    /// <summary>Send and imprint: the runtime assigns the letter's dot size from the message's own
    /// imprint (signed delete/edit letters keep <c>STUPID</c>), imprints the message for <c>Mine == true</c>,
    /// and posts; returns it.</summary>
    /// <remarks>Letters that are just our own and owned links: sent with our own chain imported.</remarks>
    Task<Message> SendAsync(Address peer, Letter letter, CancellationToken cancellationToken);

    /// <summary>Surface a device's call payload upstream: already received — a device whose chain is open
    /// copies the letter on, stored verbatim with the dates it already carries. With <c>peer</c> null (a device's
    /// devices are each other's) the letter is global: every contacts-relation card records it. A peer that sent it
    /// to us hears it as a peer arrival. Copies carry no device addresses —
    /// pruned, deliberately: handled or not, a copy that "was here" would stall the ack, and the keeper answers for
    /// the whole call by its digest.</summary>
    Task CopyAsync(Address? peer, Letter letter, CancellationToken cancellationToken);

    /// <summary>Have we answered somewhere else? Any host's closing 'end' shuts that call in the open window,
    /// so a keeper checks before asking — alert silenced, nothing owed.</summary>
    Task<bool> IsAnsweredAwayAsync(Guid letterId, CancellationToken cancellationToken);

    /// <summary>End a ring: the due alert opens anew, and backs itself off to a guard-week cadence;
    /// nothing else — device acks remove the now-letter themselves. What answering away says.</summary>
    Task EndRingAsync(Guid letterId, CancellationToken cancellationToken);

    /// <summary>A host announcing the call it just <see cref="SendAsync">sent</see>: to the paired transport (a
    /// Bluetooth sibling), if any. Not device sending.</summary>
    Task AnnounceAsync(Message message);

    /// <summary>The peer this line is serviced to.</summary>
    Address Address { get; }

    /// <summary>A signal arrived from the peer: the asking device, and the signal. The host's UI reacts
    /// and feeds its answer out through <see cref="SendAsync"/>.</summary>
    event Func<DeviceAddress, CallSignal, Task>? Signalled;
}
