using Pelratix.Core.Conversations;


namespace Pelratix.Core.Calls;

/// Where a call is with the two ends.
///
/// <para>Monotone, in that order: nothing recalls a ringing phone into silence,
/// nor reopens one that ended.</para>
public enum CallState
{
	/// This end placed it and the other end has not yet said it rings — and a
	/// call that has no arrangement at all yet belongs here too (see
	/// <see cref="Call.IsOffered" />).
	Dialing,

	/// The peer's devices said it is ringing there
	/// (see <see cref="CallSignalKind.Ringing" />).
	Alerting,

	Ringing,

	/// Past "ringing", short of a connection: one end accepted, see
	/// <see cref="Call.Accept" />.
	Connecting,

	Active,

	Ended,
}
