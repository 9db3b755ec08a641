using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Ports;

/// <summary>
/// Everything an arriving envelope does to state, in one atomic write: its receiving
/// session and skipped keyring — so nothing of a failed open lands — plus what the letter
/// earns (a post, folded edits, an ack) and its outcome. Atomic, so a crash mid-receive
/// loses the letter rather than half of it.
/// </summary>
public interface IInbox
{
    /// <summary>The sends this device opened but hasn't posted yet, oldest first — the outgoing queue.
    /// A letter it got <em>for</em> whose chain it had to open: the port surfaces them so the runtime
    /// completes each through the shared queued helper (sent with our own dates, not the sender's).</summary>
    Task<IReadOnlyList<Received>> ReceivedAsync(CancellationToken cancellationToken);

    /// <summary>Remove an opened send once it's been posted upstream. Idempotent.</summary>
    Task ForgetReceivedAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Write what opening an envelope from <paramref name="from"/> did, in one atomic write: the receiving
    /// session, the skipped keyring, the chain and what was received.
    /// </summary>
    Task SaveOpenedAsync(
        DeviceAddress from,
        Sessions sessions,
        Keyring keyring,
        Chain chain,
        Received received,
        CancellationToken cancellationToken);
}
