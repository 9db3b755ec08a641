/*
 * An enum with two values, for something incoming to or outgoing from this end.
 */
namespace Pelratix.Core.Conversations;

public enum Direction
{
	Incoming,
	Outgoing,
}
