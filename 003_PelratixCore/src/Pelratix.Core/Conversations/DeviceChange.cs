/*
 * An enum with two values, for a device that was linked or unlinked.
 */
namespace Pelratix.Core.Conversations;

public enum DeviceChange
{
	Linked,
	Unlinked,
}
