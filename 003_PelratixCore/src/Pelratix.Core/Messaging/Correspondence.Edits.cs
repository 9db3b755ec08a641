using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	/// <summary>
	/// Edits one of what is sent, and puts the word on to everyone else.
	/// </summary>
	public async Task<Message?> EditAsync(Guid id, string body, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(body))
			return null;

		Message? message = await _archive.MessageAsync(id, cancellationToken);
		if (message?.Direction != Direction.Outgoing || message.Letter is not Note note)
			return null;
		DateTimeOffset now = _clock.GetUtcNow();
		if (!Edit.IsOpen(message.At, now))
			return null;
		if (note.Body == body)
			return message;

		Edit edit = new(id, body) { WrittenAt = now, Group = message.Group };
		Message edited = await FileEditAsync(message, note, edit, cancellationToken);
		if (message.Group is { } group)
			await Groups.SendAsync(group, edit, cancellationToken);
		else
			await SendAsync(message.Peer, edit, cancellationToken);
		await CopyAsync(message.Group is null ? message.Peer : null, edit, cancellationToken);
		return edited;
	}

	/// <summary>
	/// Takes in an edit that was sent, or that was already filed by a device of ours.
	/// </summary>
	internal async Task<Reception> TakeEditAsync(Address author, Edit edit, Address? peer, CancellationToken cancellationToken)
	{
		Message? message = await _archive.MessageAsync(edit.Message, cancellationToken);
		if (message?.Letter is Note note && message.Group == edit.Group && (peer is null || message.Peer == peer)
			&& Author(message) == author && edit.WrittenAt - message.At <= Edit.Window + Edit.ClockSlack
			&& (note.EditedAt is not { } previous || previous < edit.WrittenAt))
		{
			await FileEditAsync(message, note, edit, cancellationToken);
		}

		return new Reception(ReceptionOutcome.Signalled, null, null);
	}

	private Address Author(Message message) => message.Direction == Direction.Outgoing ? Address : message.Peer;

	/// <summary>
	/// Writes the new wording, and reports the edited message.
	/// </summary>
	private async Task<Message> FileEditAsync(Message message, Note note, Edit edit, CancellationToken cancellationToken)
	{
		Message edited = message with { Letter = note with { Body = edit.Body, EditedAt = edit.WrittenAt } };
		await _archive.RewriteAsync(edited.Id, edited.Letter, cancellationToken);
		await RaiseChangedAsync(edited);
		return edited;
	}
}
