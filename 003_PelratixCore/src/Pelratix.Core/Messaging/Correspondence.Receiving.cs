using System.Security.Cryptography;
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	//The holes in each sender's chain, and since when they have been open.
	private readonly Dictionary<DeviceAddress, Hole> _holes = new();
	//The devices whose forked chain has already been told about.
	private readonly HashSet<DeviceAddress> _forks = new();
	private bool _mayHaveReceived = true;

	/// <summary>
	/// Takes one arrival apart, files what is addressed to us, and tells the relay when that is done.
	/// </summary>
	public async Task<Reception> ReceiveAsync(Arrival arrival, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			if (_mayHaveReceived)
				await TakeUpReceivedAsync(cancellationToken);

			return await ReceiveOneAsync(arrival, cancellationToken);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// How long a look-up of somebody not yet known is remembered, so that many queued arrivals from them do not look them up again each time.
	/// </summary>
	private static readonly TimeSpan LookUpPatience = TimeSpan.FromSeconds(30);
	//In memory only: after a restart it begins empty.
	private readonly Dictionary<Address, (Contact Contact, DateTimeOffset FetchedAt)> _strangers = new();

	/// <summary>
	/// Looks up somebody who is not yet a contact, or gives back what was found for them a short while ago.
	/// </summary>
	private async Task<Contact?> LookUpOnceAsync(Address address, CancellationToken cancellationToken)
	{
		DateTimeOffset now = _clock.GetUtcNow();
		if (_strangers.TryGetValue(address, out var remembered) && now - remembered.FetchedAt < LookUpPatience)
			return remembered.Contact;

		if (_strangers.Count >= Remembered)
			Forget(_strangers, entry => now - entry.FetchedAt >= LookUpPatience);

		Contact? contact = (await LookUpAsync(address, isListed: false, cancellationToken)).Contact;
		if (contact is null)
			return null;

		_strangers[address] = (contact, now);
		return contact;
	}

	/// <summary>
	/// When each address last had its devices fetched again for a device not yet known, so it is not done for every letter.
	/// </summary>
	private readonly Dictionary<Address, DateTimeOffset> _refreshed = new();

	private bool IsRefreshDue(Address address)
	{
		DateTimeOffset now = _clock.GetUtcNow();
		if (_refreshed.TryGetValue(address, out DateTimeOffset refreshedAt) && now - refreshedAt < LookUpPatience)
			return false;

		if (_refreshed.Count >= Remembered)
			Forget(_refreshed, at => now - at >= LookUpPatience);
		_refreshed[address] = now;
		return true;
	}

	private static void Forget<T>(Dictionary<Address, T> remembered, Func<T, bool> isStale)
	{
		foreach (Address address in remembered.Where(entry => isStale(entry.Value)).Select(entry => entry.Key).ToArray())
			remembered.Remove(address);
	}

	/// <summary>
	/// Keeps a letter that has just been opened. A letter waits until it is kept before it is forgotten, so that a crash between the two only ever
	/// leaves the same letter to be taken up again, never one that nothing else holds.
	/// </summary>
	private async Task<Reception> TakeInAsync(Contact contact, bool isSibling, Received received, CancellationToken cancellationToken)
	{
		Reception reception;
		try
		{
			reception = await KeepOpenedAsync(contact, isSibling, received, cancellationToken);
		}
		catch
		{
			//It is taken up again before the next letter is received.
			_mayHaveReceived = true;
			throw;
		}

		//The chain has already been saved against the letter, so this only takes back what is still waiting to be taken in.
		await _archive.ForgetReceivedAsync(received.Id, cancellationToken);
		return reception;
	}

	private async Task<Reception> KeepOpenedAsync(Contact contact, bool isSibling, Received received, CancellationToken cancellationToken)
	{
		if (Letter.Decode(received.Plaintext) is not { } letter)
			return Reception.Refused("Malformed");

		//A sender takes back a place in its chain that was never sent.
		if (letter is Withdrawn withdrawn)
			return await TakeWithdrawnAsync(received.From, withdrawn, cancellationToken);

		//A device of our own only ever sends copies of what it has sent.
		if (isSibling)
		{
			await _archive.SeeDeviceAsync(received.From.Device, _clock.GetUtcNow(), cancellationToken);
			return letter is SentCopy sentCopy
				? await KeepCopyAsync(sentCopy, received.At, cancellationToken)
				: Reception.Refused("NotACopy");
		}

		return await KeepAsync(contact, received.From, letter, received.At, cancellationToken);
	}

	/// <summary>
	/// Takes everything that has been opened but not kept in again, so a letter is only ever acted on once but nothing goes missing. A letter that
	/// cannot be taken in is tried no more. Call signals and typing are brief by design, so they are forgotten rather than taken in late.
	/// </summary>
	private async Task TakeUpReceivedAsync(CancellationToken cancellationToken)
	{
		foreach (Received received in await _archive.ReceivedAsync(cancellationToken))
		{
			bool isSibling = received.From.Address == Address;
			Contact? contact = isSibling ? Siblings : await AdmitAsync(received.From.Address, isListed: false, cancellationToken);
			if (contact is null || Letter.Decode(received.Plaintext) is CallSignal or Typing)
			{
				await _archive.ForgetReceivedAsync(received.Id, cancellationToken);
				continue;
			}

			try
			{
				await TakeInAsync(contact, isSibling, received, cancellationToken);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				//Something that cannot be taken in would otherwise be tried again and again.
				await _archive.ForgetReceivedAsync(received.Id, cancellationToken);
			}
		}

		_mayHaveReceived = false;
	}

	/// <summary>
	/// Takes in a letter one of our own devices sent to somebody: "I sent this letter to that contact", so it belongs in that contact's dialogue here too.
	/// Never delivered anywhere.
	/// </summary>
	private async Task<Reception> KeepCopyAsync(SentCopy copy, DateTimeOffset at, CancellationToken cancellationToken)
	{
		switch (copy.Copy)
		{
			case DevicesChanged changed:
				return await TakeOwnDevicesAsync(changed);
			case SentCopy:
				return Reception.Refused("NotACopy");
			case Reached reached:
				return await TakeReachedAsync(reached.Message, cancellationToken);
			case GroupState or GroupLeave:
				return await Groups.ReceiveAsync(Siblings, copy.Copy, cancellationToken, null);
			case CallSignal { Kind: CallSignalKind.Elsewhere } signal when Address.TryParse(copy.Peer, out Address user):
				await RaiseSignalledAsync(DeviceAddress.PrimaryOf(user), signal);
				return new Reception(ReceptionOutcome.Signalled, null, null);
			case Reaction copiedReaction:
				return await TakeCopiedReactionAsync(copy.Peer, copiedReaction, cancellationToken);
			case Edit copiedEdit:
				return await TakeCopiedEditAsync(copy.Peer, copiedEdit, cancellationToken);
		}

		if (!copy.Copy.IsKept)
			return Reception.Refused("NotACopy");

		if (copy.Copy.Group is { } group)
			return await Groups.KeepCopyAsync(group, copy.Copy, cancellationToken);

		//A device of our own may have written to somebody this one does not know yet: they are looked up and kept.
		if (!Address.TryParse(copy.Peer, out Address peer) || await AdmitAsync(peer, isListed: true, cancellationToken) is not { } contact)
			return Reception.Refused("UnknownPeer");

		//One of our own devices changed this contact's lifetime, so it is changed here too.
		if (copy.Copy is LifetimeChange copyChange)
			contact = await ChangeContactAsync(peer, stored => stored is null ? null : stored with { Lifetime = copyChange.Lifetime }, cancellationToken) ?? contact;

		Message message = new()
		{
			Peer = peer,
			Direction = Direction.Outgoing,
			Letter = copy.Copy,
			At = at,
			Delivery = Delivery.Sent,
			//What one of our devices wrote is already seen.
			IsSeen = true,
			ExpiresAt = contact.Lifetime is { } copiedLifetime ? at + copiedLifetime : null
		};
		await _archive.AppendAsync(message, cancellationToken);
		await RaiseChangedAsync(message);
		return new Reception(ReceptionOutcome.Kept, message, null);
	}

	private async Task<Reception> TakeCopiedReactionAsync(string? peer, Reaction reaction, CancellationToken cancellationToken)
	{
		if (reaction.Group is not null)
			return await TakeReactionAsync(Address, reaction, null, cancellationToken);

		return Address.TryParse(peer, out Address parsed)
			? await TakeReactionAsync(Address, reaction, parsed, cancellationToken)
			: Reception.Refused("UnknownPeer");
	}

	private async Task<Reception> TakeCopiedEditAsync(string? peer, Edit edit, CancellationToken cancellationToken)
	{
		if (edit.Group is not null)
			return await TakeEditAsync(Address, edit, null, cancellationToken);

		return Address.TryParse(peer, out Address parsed)
			? await TakeEditAsync(Address, edit, parsed, cancellationToken)
			: Reception.Refused("UnknownPeer");
	}

	/// <summary>
	/// A sender tells that a place in its chain was never sent, so it is no longer waited for.
	/// </summary>
	private async Task<Reception> TakeWithdrawnAsync(DeviceAddress from, Withdrawn withdrawn, CancellationToken cancellationToken)
	{
		Chain chain = await _archive.ChainAsync(from, cancellationToken);
		if (chain.Withdraw(withdrawn.Sequence))
		{
			await _archive.SaveChainAsync(from, chain, cancellationToken);
			//The holes that are left are watched again.
			Watch(from, chain.Missing);
		}

		return new Reception(ReceptionOutcome.Signalled, null, null);
	}

	/// <summary>
	/// One of our own devices has been told that a message reached somebody, so it is marked delivered here too.
	/// </summary>
	private async Task<Reception> TakeReachedAsync(Guid id, CancellationToken cancellationToken)
	{
		Message? message = await _archive.MessageAsync(id, cancellationToken);
		if (message?.Direction == Direction.Outgoing && message.Delivery != Delivery.Delivered)
		{
			//A group message has reached everyone it was for.
			if (message.Group is not null)
			{
				await _archive.ReachAsync(id, message.Recipients, Delivery.Delivered, cancellationToken);
			}
			else
			{
				await _archive.MarkAsync(id, Delivery.Delivered, cancellationToken);
			}

			await RaiseChangedAsync(message with { Delivery = Delivery.Delivered, Reached = message.Group is null ? message.Reached : message.Recipients });
		}

		return new Reception(ReceptionOutcome.Signalled, null, null);
	}

	/// <summary>
	/// Tells once for each device that its chain was forked.
	/// </summary>
	private async Task NoteForkAsync(Contact contact, DeviceAddress device, CancellationToken cancellationToken)
	{
		if (contact.Address == Address || !_forks.Add(device))
			return;

		await NoteAsync(contact, new ChainNotice(ChainTrouble.Forked, 0) { WrittenAt = _clock.GetUtcNow() }, cancellationToken);
	}

	/// <summary>
	/// Remembers the holes in a sender's chain. A hole that is new starts its clock again.
	/// </summary>
	private void Watch(DeviceAddress peer, IReadOnlyList<ulong> missing)
	{
		if (missing.Count == 0)
		{
			_holes.Remove(peer);
			return;
		}

		bool isNew = !_holes.TryGetValue(peer, out Hole? hole) || missing.Except(hole.Missing).Any();
		_holes[peer] = isNew ? new Hole(missing, _clock.GetUtcNow(), false) : hole! with { Missing = missing };
	}

	/// <summary>
	/// Tells about the holes that have stayed open longer than <see cref="HolePatience"/>, once each.
	/// </summary>
	private async Task<int> ReportHolesAsync(CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			DateTimeOffset now = _clock.GetUtcNow();
			int reported = 0;
			foreach ((DeviceAddress device, Hole hole) in _holes.Where(pair => !pair.Value.IsReported && now - pair.Value.Since >= HolePatience).ToList())
			{
				_holes[device] = hole with { IsReported = true };
				if (await _archive.ContactAsync(device.Address, cancellationToken) is { } contact)
				{
					await NoteAsync(contact, new ChainNotice(ChainTrouble.Missing, hole.Missing.Count) { WrittenAt = now }, cancellationToken);
					reported++;
				}
			}

			return reported;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Writes a notice into somebody's dialogue.
	/// </summary>
	private async Task NoteAsync(Contact contact, Letter notice, CancellationToken cancellationToken)
	{
		Message message = new()
		{
			Peer = contact.Address,
			Direction = Direction.Incoming,
			Letter = notice,
			At = _clock.GetUtcNow(),
			Lifetime = contact.Lifetime
		};
		await _archive.AppendAsync(message, cancellationToken);
		await RaiseChangedAsync(message);
	}

	/// <summary>
	/// Opens an envelope with the session it names, or with a new one it introduces. Without a chain nothing is saved.
	/// </summary>
	private async Task<(Opening Opening, Received? Received)> OpenAsync(Envelope envelope, PublicKeys signer, Chain? chain, CancellationToken cancellationToken)
	{
		await _sealing.WaitAsync(cancellationToken);
		try
		{
			DateTimeOffset now = _clock.GetUtcNow();
			Sessions sessions = await _archive.SessionsAsync(envelope.From, cancellationToken);
			Keyring? keyring = null;
			Ratchet? ratchet = sessions.Find(envelope.Ratchet.Session);
			if (ratchet is null)
			{
				keyring = await _archive.KeyringAsync(cancellationToken);
				ratchet = await Ratchet.AcceptAsync(_self.Keys, Here, signer, envelope.From, envelope.Ratchet, keyring, now);
			}

			if (ratchet is null)
				return (Opening.Refused(EnvelopeRefusal.UnknownSession), null);

			RatchetStep? step = await ratchet.ReceiveAsync(envelope.Ratchet, now);
			if (step is null)
				return (Opening.Refused(EnvelopeRefusal.Undecryptable), null);

			Opening opening = await envelope.OpenAsync(step.Key);
			CryptographicOperations.ZeroMemory(step.Key);
			if (opening.Plaintext is not { } plaintext || chain is null)
				return (opening, null);

			Received received = new(Guid.CreateVersion7(), envelope.From, plaintext, now);
			await _archive.SaveOpenedAsync(envelope.From, sessions.Promote(step.Next).Aged(now), keyring?.Spend(envelope.Ratchet.Introduction), chain, received,
				cancellationToken);
			return (opening, received);
		}
		finally
		{
			_sealing.Release();
		}
	}

	/// <summary>
	/// Keeps a letter from a contact, or hands it to the groups when it belongs to one.
	/// </summary>
	private async Task<Reception> KeepAsync(Contact contact, DeviceAddress from, Letter letter, DateTimeOffset at, CancellationToken cancellationToken)
	{
		if (letter is GroupState or GroupLeave)
			return await Groups.ReceiveAsync(contact, letter, cancellationToken, from);
		if (letter.Group is { } group)
			return await Groups.ReceiveAsync(contact, letter, cancellationToken, from);

		//A blocked contact's letters are not kept at all; only their devices are still followed.
		if (letter is not DevicesChanged && await _archive.IsBlockedAsync(contact.Address, cancellationToken))
		{
			if (letter is CallSignal { Kind: CallSignalKind.Ring })
				await AsyncEvents.RaiseAsync(CallIgnored);
			return new Reception(ReceptionOutcome.Signalled, null, null);
		}

		//Somebody who writes something worth keeping becomes a listed contact.
		if (letter.IsKept && !contact.IsListed)
			contact = await ListAsync(contact.Address, cancellationToken) ?? contact;

		switch (letter)
		{
			case Typing:
				//Typing is told about here rather than recorded: it is not part of the conversation, so there is nothing to write down.
				if (IsFresh(letter.WrittenAt))
					await AsyncEvents.RaiseAsync(Typed, contact.Address);
				return new Reception(ReceptionOutcome.Signalled, null, null);
			case CallSignal signal:
				//Passed on with the device it came from, so the others can be told who has already taken the call.
				await RaiseSignalledAsync(from, signal);
				return new Reception(ReceptionOutcome.Signalled, null, null);
			case Reaction reaction:
				return await TakeReactionAsync(contact.Address, reaction, contact.Address, cancellationToken);
			case Edit edit:
				return await TakeEditAsync(contact.Address, edit, contact.Address, cancellationToken);
			case LifetimeChange change:
				//Kept in the contact too, so what comes later lasts as long.
				contact = await ChangeContactAsync(contact.Address, stored => stored is null ? null : stored with { Lifetime = change.Lifetime }, cancellationToken) ?? contact;
				break;
			case DevicesChanged change:
				//Taken in only when it is current and signed by them.
				if (DeviceList.FromBase64(change.List) is { } announced)
					await AdoptDevicesAsync(contact, announced, cancellationToken);
				return new Reception(ReceptionOutcome.Signalled, null, null);
		}

		Message message = new()
		{
			Peer = contact.Address,
			Direction = Direction.Incoming,
			Letter = letter,
			At = at,
			Lifetime = contact.Lifetime
		};
		await _archive.AppendAsync(message, cancellationToken);
		await RaiseChangedAsync(message);
		return new Reception(ReceptionOutcome.Kept, message, null);
	}

	private async Task OnArrivedAsync(Arrival arrival) => await ReceiveAsync(arrival, CancellationToken.None);

	private sealed record Hole(IReadOnlyList<ulong> Missing, DateTimeOffset Since, bool IsReported);
}
