namespace Pelratix.Core.Conversations;

/// An entry's progress — whether the other side has yet received it.
public enum Delivery
{
	/// <summary>
	/// Declared first, so Sending is the value a default Delivery holds.
	/// </summary>
	Sending,
	Sent,
	Delivered,
	Failed,
}
