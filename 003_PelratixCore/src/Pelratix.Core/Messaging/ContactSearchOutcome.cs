namespace Pelratix.Core.Messaging;

public enum ContactSearchOutcome
{
	/// A genuine contact.
	Found,

	/// Not in this directory — <i>unknown</i>, not unreachable.
	Unknown,

	/// Signed by a key the genuine entry contradicts.
	Counterfeit,
	Unreachable,
}
