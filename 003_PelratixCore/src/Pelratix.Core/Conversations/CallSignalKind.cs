namespace Pelratix.Core.Conversations;

/// What a signal says for itself.
public enum CallSignalKind
{
	/// "Call me." — the calling signal.
	Offer,

	/// "It is ringing here now."
	Ringing,

	/// "Connect" — the accepting signal.
	Answer,

	/// A description of the media path — one word per candidate, since any one
	/// of them may be the one that lands.
	Candidate,

	/// Refusing a call that was still coming in.
	Decline,

	Busy,

	/// Leaving a call that was under way, or already connected.
	Hangup,

	Invite,

	Join,

	/// Another device of the same owner answered or declined the call.
	Elsewhere,

	/// Adding video to a call under way.
	Video,

	/// A group call's ring, for a member who has not joined yet.
	Ring,

	/// The end of a call, told to the other end.
	End,
}
