using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Telephony;

/// <summary>
/// The signals that arrived for a call before anything knew about it. An offer can outrun whatever
/// an app was doing when it came in — especially over Tor, where two messages between the same
/// pair of devices are not kept in order: a hang-up can overtake the offer it is hanging up on,
/// and a <c>Connect</c> for a call that never rang would otherwise become a call that can be
/// answered from nowhere.
/// <para>
/// They are held briefly rather than dropped, because a missed offer is a call nobody can answer.
/// And they are held here rather than by whoever would be told about them, because that whoever is
/// often not there yet: a notification does not start the app it wakes. <c>take</c> names the call
/// a signal is for and who must have sent it, which is all that decides whether it is kept — a
/// signal for another call, or from another address, is nothing to this call.
/// </para>
/// </summary>
internal sealed class EarlySignals(TimeProvider clock)
{
	/// <summary>Bounded, so nothing can be made to remember an unlimited number of calls.</summary>
	public const int Capacity = 64;

	/// <summary>
	/// Kept in arrival order, so index 0 is always the oldest; eviction and Take both rely on that.
	/// </summary>
	private readonly List<(DeviceAddress From, CallSignal Signal, DateTimeOffset Arrived)> _held = [];

	public void Hold(DeviceAddress from, CallSignal signal)
	{
		// Pruning first lets expired entries make room, so a live signal is evicted only when all
		// 64 are still within the ring timeout.
		Prune();
		if (_held.Count >= Capacity) _held.RemoveAt(0);
		_held.Add((from, signal, clock.GetUtcNow()));
	}

	/// <summary>
	/// What is on hold for a call and who it was sent by, in arrival order, and forgotten. The
	/// sender is part of what is kept for the same reason the device is: both are reachable by
	/// whoever sent the message that would be held here.
	/// </summary>
	public IReadOnlyList<(DeviceAddress From, CallSignal Signal)> Take(Guid call, Address sender)
	{
		Prune();
		// Copied out before the removal below, which applies the same test; list order carries
		// over as arrival order.
		List<(DeviceAddress From, CallSignal Signal)> taken = [.. _held
			.Where(held => IsFor(held.Signal, held.From, call, sender))
			.Select(held => (held.From, held.Signal))];
		_held.RemoveAll(held => IsFor(held.Signal, held.From, call, sender));
		return taken;
	}

	private static bool IsFor(CallSignal signal, DeviceAddress from, Guid call, Address sender)
		=> signal.CallId == call && from.Address == sender;

	// A call that never explains itself must not be remembered forever: the peer can vanish, and
	// the machine that broadcast the signal is gone with that address, so nothing else ever says
	// the call is over. It only matters while the call could still ring.
	private void Prune()
	{
		DateTimeOffset now = clock.GetUtcNow();
		// Strictly greater: a signal exactly RingTimeout old is still kept.
		_held.RemoveAll(held => now - held.Arrived > Calls.Call.RingTimeout);
	}
}
