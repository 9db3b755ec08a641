using System.Security.Cryptography;
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	/// <summary>
	/// How long a hint may take to arrive after it was written, both ways. A hint travels on its own rather than behind a letter, so how late it arrives
	/// does not depend on how badly the queue is doing.
	/// </summary>
	public static readonly TimeSpan HintPatience = TimeSpan.FromMinutes(1);

	/// <summary>
	/// Tells that somebody is writing a message. Nothing is written down, and nothing is done when nobody can be reached.
	/// </summary>
	public async Task TellTypingAsync(Address peer, CancellationToken cancellationToken)
	{
		//Nothing goes to somebody who is not a contact, or who is blocked.
		if (!_relay.IsConnected || await _archive.ContactAsync(peer, cancellationToken) is not { } contact
			|| await _archive.IsBlockedAsync(peer, cancellationToken))
		{
			return;
		}

		await HintAsync(contact, new Hint(HintKind.Typing, _clock.GetUtcNow()), cancellationToken);
	}

	/// <summary>
	/// A hint goes to every device like a letter does. A member who is not yet known is looked up and kept first.
	/// </summary>
	internal async Task HintAsync(Address member, Hint hint, CancellationToken cancellationToken)
	{
		if (!_relay.IsConnected || await AdmitAsync(member, isListed: false, cancellationToken) is not { } contact)
			return;

		await HintAsync(contact, hint, cancellationToken);
	}

	/// <summary>
	/// Whether something written then is recent enough to be told about.
	/// </summary>
	internal bool IsFresh(DateTimeOffset writtenAt) => (_clock.GetUtcNow() - writtenAt).Duration() <= HintPatience;

	private async Task HintAsync(Contact contact, Hint hint, CancellationToken cancellationToken)
	{
		DateTimeOffset now = _clock.GetUtcNow();
		foreach (DeviceAddress device in contact.ReachAt(now))
			if (contact.KeysOf(device.Device, now) is { } keys)
			{
				byte[] key = await _hintKeys.OfAsync(device, keys);
				try
				{
					await _relay.HintAsync(device, await hint.SealAsync(key, Here, device), cancellationToken);
				}
				finally
				{
					CryptographicOperations.ZeroMemory(key);
				}
			}
	}

	/// <summary>
	/// A hint passed on by the relay. It is opened with the key of the device it comes from, because only that device can have sent it.
	/// </summary>
	private async Task OnHintedAsync(SealedHint passed)
	{
		DeviceAddress from = passed.Sender;
		if (from.Address == Address || await _archive.ContactAsync(from.Address, CancellationToken.None) is not { } contact
			|| contact.KeysOf(from.Device, _clock.GetUtcNow()) is not { } keys
			|| await OpenHintAsync(from, keys, passed.Bytes) is not { } hint || hint.Kind != HintKind.Typing || !IsFresh(hint.WrittenAt))
		{
			return;
		}

		if (hint.Group is { } group)
			await Groups.TypedAsync(group, contact.Address, CancellationToken.None);
		else if (!await _archive.IsBlockedAsync(contact.Address, CancellationToken.None))
			await AsyncEvents.RaiseAsync(Typed, contact.Address);
	}

	private async Task<Hint?> OpenHintAsync(DeviceAddress from, PublicKeys keys, byte[] sealedHint)
	{
		byte[] key = await _hintKeys.OfAsync(from, keys);
		try
		{
			return await Hint.OpenAsync(key, from, Here, sealedHint);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(key);
		}
	}
}
