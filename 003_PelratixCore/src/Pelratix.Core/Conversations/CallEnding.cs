namespace Pelratix.Core.Conversations;

/// How a call came to its end — and which story it tells when written down.
///
/// A call nobody answered was ended by a timeout — either this end's own, as
/// the caller (<see cref="Unanswered" />), or while it rang here
/// (<see cref="Missed" />) — where a declined call and a call hung up end the
/// same way at the protocol level, by somebody saying so, and a bubble that
/// wants a red mark needs to know which one it was.
public enum CallEnding
{
	/// Somebody hung up a call that was connecting or connected.
	Hangup,

	/// Somebody declined a call that was still coming in.
	Declined,

	/// The callee was already on another call.
	Busy,

	/// A call ringing here that nobody picked up.
	Missed,

	Unanswered,
	Failed,

	/// A ring another device of this end's own owner settled.
	Elsewhere,
}
