using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	/// <summary>
	/// Adds (or, when <paramref name="emoji"/> is null, takes away) a reaction to a message, from either side. Only emoji, never anything longer.
	/// </summary>
	public async Task<Message?> ReactAsync(Guid id, string? emoji, CancellationToken cancellationToken)
	{
		if (emoji is not null && !Reaction.IsSoundEmoji(emoji))
			return null;
		if (await _archive.MessageAsync(id, cancellationToken) is not { } message)
			return null;

		Reaction reaction = new(id, emoji) { WrittenAt = _clock.GetUtcNow(), Group = message.Group };
		Message reacted = await FileReactionAsync(message, Address, emoji, cancellationToken);
		if (message.Group is { } group)
			await Groups.SendAsync(group, reaction, cancellationToken);
		else
			await SendAsync(message.Peer, reaction, cancellationToken);
		await CopyAsync(message.Group is null ? message.Peer : null, reaction, cancellationToken);
		return reacted;
	}

	/// <summary>
	/// Takes in a reaction, from somebody else or already filed by a device of ours.
	/// </summary>
	internal async Task<Reception> TakeReactionAsync(Address author, Reaction reaction, Address? peer, CancellationToken cancellationToken)
	{
		Message? message = await _archive.MessageAsync(reaction.Message, cancellationToken);
		if (message is not null && message.Group == reaction.Group && (peer is null || message.Peer == peer))
			await FileReactionAsync(message, author, reaction.Emoji, cancellationToken);

		return new Reception(ReceptionOutcome.Signalled, null, null);
	}

	/// <summary>
	/// Writes the new set down, and reports the message.
	/// </summary>
	private async Task<Message> FileReactionAsync(Message message, Address author, string? emoji, CancellationToken cancellationToken)
	{
		Message reacted = message.ReactedBy(author, emoji);
		await _archive.ReactAsync(reacted.Id, reacted.Reactions, cancellationToken);
		await RaiseChangedAsync(reacted);
		return reacted;
	}
}
