namespace Pelratix.Core.Conversations;

/// How a group conversation changed.
public enum GroupChange
{
	Created,
	Added,
	Removed,
	Left,
	Promoted,
	Renamed,
	/// <summary>
	/// Values follow declaration order, so inserting a member renumbers those after it.
	/// </summary>
	LifetimeChanged,
}
