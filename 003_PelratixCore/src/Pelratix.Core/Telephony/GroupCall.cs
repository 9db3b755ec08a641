using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Telephony;

/// <summary>
/// One call between several participants of a conversation, from its ringing to its end.
/// <seealso cref="MaxParticipants"/> bounds who can be on it.
/// </summary>
public sealed record GroupCall
{
	/// <summary>The most participants a call holds.</summary>
	public const int MaxParticipants = 4;

	public required Guid Id { get; init; }

	/// <summary>
	/// The conversation this call was started from, and the one its record is filed under.
	/// </summary>
	public required Guid Group { get; init; }

	public required bool HasVideo { get; init; }

	public required Address Caller { get; init; }

	public required GroupCallState State { get; init; }

	/// <summary>
	/// This device's <em>own</em> view of who is on the call.
	/// </summary>
	public IReadOnlyList<Address> Joined { get; init; } = [];

	public required DateTimeOffset StartedAt { get; init; }

	public DateTimeOffset? ConnectedAt { get; init; }

	public DateTimeOffset? EndedAt { get; init; }

	/// <summary>
	/// This device's own record of how the call ended, once it has.
	/// </summary>
	public CallEnding? Ending { get; init; }

	public bool IsOver => State is GroupCallState.Ended;

	/// <summary>Whether another participant can still join.</summary>
	public bool HasRoom => Joined.Count < MaxParticipants;

	/// <summary>
	/// Zero until connected, and while still going on. Connected 12 s after the start and ended 212
	/// s after it gives 200 s.
	/// </summary>
	public TimeSpan Duration => ConnectedAt is { } connected ? (EndedAt ?? connected) - connected : TimeSpan.Zero;

	/// <summary>
	/// The local record of a completed group call, marked with its <see cref="Group"/>. A call
	/// with no recorded ending counts as failed.
	/// </summary>
	public CallRecord Record()
		=> new(Id, HasVideo, Ending ?? CallEnding.Failed, Duration)
		{
			WrittenAt = EndedAt ?? StartedAt,
			Group = Group,
		};

	/// <summary>
	/// Which of two peers is the one that initiates between them. Both sides evaluate this from
	/// nothing but the two addresses, so exactly one of any pair does.
	/// </summary>
	public static bool Initiates(Address self, Address peer)
		=> string.CompareOrdinal(self.Symbols, peer.Symbols) < 0;
}

