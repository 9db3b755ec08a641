using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;

namespace Pelratix.Core.Ports;

/// <summary>
/// Per-recipient delivery for multi-device messages: a message sent to an identity with
/// several devices is one transfer per device, each with its own <see cref="Delivery"/>. A
/// message's delivery mark on the conversation is the merge across its transfers
/// (<see cref="Delivery.Consummate"/>) — recomputed whenever a transfer changes, since the
/// mark never regresses. Messages with no transfers (sent to ourselves) keep their plain mark.
/// </summary>
public interface ITransfers
{
    /// <summary>Write the transfers of one send (absent ones are fresh).</summary>
    Task SaveTransfersAsync(IReadOnlyList<Transfer> transfers, CancellationToken cancellationToken);

    /// <summary>One transfer by id, or <c>null</c>.</summary>
    Task<Transfer> TransferAsync(Guid id, CancellationToken cancellationToken);
    /// <summary>The transfers of a message, oldest attempt (lowest number) first.</summary>
    Task<IReadOnlyList<Transfer>> TransfersAsync(Guid message, CancellationToken cancellationToken);
    /// <summary>Ratchet a transfer's delivery up, never down — and refresh the message's mark from its transfers.</summary>
    Task MarkTransferAsync(Guid id, Delivery delivery, CancellationToken cancellationToken);
    /// <summary>Record how many recipients actually have the letter — an inspector detail; the message's mark is
    /// untouched (it was never a count, so a heartbeat can't ratchet it). Delivery adopts too: the probe can see the
    /// letter already arrived (vanished and swept by now) when no ack made it home.</summary>
    Task ReachAsync(Guid id, int reached, Delivery delivery, CancellationToken cancellationToken);
}
