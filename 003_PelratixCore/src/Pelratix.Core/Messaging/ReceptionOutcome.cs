namespace Pelratix.Core.Messaging;

/// What came of a reception.
public enum ReceptionOutcome
{
	/// Kept: in place, or late.
	Kept,

	/// Kept no entry at all, though a fork or a call signal came of it.
	Signalled,

	/// Refused as a whole.
	Refused,
}
