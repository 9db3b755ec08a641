using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ports;

/// A peer's chain at this end — what this end last knew of it and what it
/// wants the other end to resend.
///
/// <para>The peer is always one device's own chain, never a person's: what is
/// written here, and read back, belongs to exactly one device.</para>
public interface IChains
{
	Task<ChainHead?> HeadAsync(DeviceAddress peer, CancellationToken cancellationToken);
	Task SaveHeadAsync(DeviceAddress peer, ChainHead head, CancellationToken cancellationToken);

	/// Empty, not null, where nothing is wanted.
	Task<IReadOnlyList<ulong>> UnsentAsync(DeviceAddress peer, CancellationToken cancellationToken);

	/// What this end still wants said: empty is remembering nothing.
	Task SaveUnsentAsync(DeviceAddress peer, IReadOnlyList<ulong> places, CancellationToken cancellationToken);

	/// The peer's chain — empty where nothing has been seen, and where this end
	/// has seen two of the peer's envelopes at the same place, a fork whose two
	/// sides are both remembered.
	Task<Chain> ChainAsync(DeviceAddress peer, CancellationToken cancellationToken);

	Task SaveChainAsync(DeviceAddress peer, Chain chain, CancellationToken cancellationToken);
}
