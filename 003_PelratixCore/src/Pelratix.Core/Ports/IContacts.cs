using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ports;

/// The contacts this end keeps, each identified by its person's own
/// <see cref="Address" />, never by a device.
public interface IContacts
{
	Task<Contact?> ContactAsync(Address address, CancellationToken cancellationToken);
	Task SaveAsync(Contact contact, CancellationToken cancellationToken);

	/// <c>null</c> — until turned off; a past date is allowed, and has no effect.
	Task MuteAsync(Address peer, DateTimeOffset? until, CancellationToken cancellationToken);

	/// Null erases the draft.
	Task KeepDraftAsync(Address peer, string? draft, CancellationToken cancellationToken);

	/// Sending and receiving stop at once, for as long as the block stands.
	Task BlockAsync(Address peer, DateTimeOffset at, CancellationToken cancellationToken);

	/// Lifts a block, and the conversation resumes.
	Task UnblockAsync(Address peer, CancellationToken cancellationToken);

	Task<bool> IsBlockedAsync(Address peer, CancellationToken cancellationToken);

	/// Everybody blocked, for the list of them.
	Task<IReadOnlyList<Blocked>> BlockedAsync(CancellationToken cancellationToken);

	Task ForgetAsync(Address peer, CancellationToken cancellationToken);
}
