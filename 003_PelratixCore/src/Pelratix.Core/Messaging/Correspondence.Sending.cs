using System.Collections.Concurrent;
using System.Security.Cryptography;
using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	private const int ResendLimit = 64;
	private const int WaysOfALetter = 2;
	private const int ResendDoublings = 5;

	/// <summary>
	/// A gap in somebody's chain that is open no longer than this is not told about: what arrives slightly out of order is normal, and reporting every
	/// one of them would train everybody to ignore the one that matters.
	/// </summary>
	public static readonly TimeSpan HolePatience = TimeSpan.FromMinutes(10);
	private static readonly TimeSpan ResendPause = TimeSpan.FromMinutes(1);
	//The longest a failed letter waits before it is tried again.
	private static readonly TimeSpan LongestResendPause = TimeSpan.FromMinutes(30);

	/// <remarks>
	/// How many times this process has already tried a failed letter again without success, so that each next try waits longer. Remembered only in
	/// memory, and lost on a restart.
	/// </remarks>
	private readonly ConcurrentDictionary<Guid, Refused> _refused = new();

	/// <summary>
	/// The attachments still being sent that can be stopped, by letter.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _stops = new();

	private readonly SemaphoreSlim _unsent = new(1, 1);
	//The devices that are being told about unsent places right now.
	private readonly ConcurrentDictionary<DeviceAddress, bool> _telling = new();

	/// <remarks>
	/// A transfer that can be stopped until it is disposed of.
	/// </remarks>
	internal sealed class Stoppable(Correspondence correspondence, Guid id, CancellationTokenSource stop) : IDisposable
	{
		public CancellationToken Token { get; } = stop.Token;
		public bool IsStopped => Token.IsCancellationRequested;

		public void Dispose()
		{
			correspondence._stops.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(id, stop));
			stop.Dispose();
		}
	}

	private readonly record struct Parcel(Guid Transfer, Envelope Envelope, bool IsQuiet);

	private sealed record Refused(int Times, DateTimeOffset DueAt);

	private async Task<Reception> ReceiveOneAsync(Arrival arrival, CancellationToken cancellationToken)
	{
		if (!Envelope.TryRead(arrival.Envelope, out Envelope? envelope, out EnvelopeRefusal refusal))
			return Reception.Refused(refusal.ToString());

		//Checked before anything is looked up or proved, so a forged sender changes nothing.
		if (envelope.From != arrival.Sender)
			return Reception.Refused("WrongSender");

		//Our own devices are known before the archive is asked at all.
		bool isSibling = envelope.Sender == Address;
		Contact? stored = isSibling ? Siblings : await _archive.ContactAsync(envelope.Sender, cancellationToken);
		Contact? contact = stored ?? await LookUpOnceAsync(envelope.Sender, cancellationToken);
		if (contact is null)
			return Reception.Refused("UnknownSender");

		//A device that is not yet known is looked up again now and then, so that a device somebody has only just linked is not refused.
		if (contact.KeysOf(envelope.SenderDevice, _clock.GetUtcNow()) is null && stored is not null && IsRefreshDue(envelope.Sender))
		{
			contact = isSibling && await RefreshDevicesAsync(cancellationToken)
				? Siblings
				: await RefreshDevicesAsync(contact, cancellationToken);
		}

		PublicKeys? signer = contact.KeysOf(envelope.SenderDevice, _clock.GetUtcNow());
		if (signer is null)
			return Reception.Refused("UnknownDevice");

		Chain chain = await _archive.ChainAsync(envelope.From, cancellationToken);
		ChainVerdict verdict = chain.Accept(envelope);
		if (verdict is ChainVerdict.Duplicate or ChainVerdict.OutOfOrder or ChainVerdict.Rewound)
			return Reception.Refused(verdict.ToString());

		//The tag and the signature, before the ratchet is touched.
		if (await envelope.InspectAsync(Here, contact.Keys, signer) is { } inspection)
			return Reception.Refused(inspection.ToString());

		//A forked chain is opened only to tell about it, and nothing of it is kept.
		bool isForked = verdict == ChainVerdict.Forked;
		(Envelopes.Opening opening, Received? received) = await OpenAsync(envelope, signer, isForked ? null : chain, cancellationToken);
		if (isForked && opening.IsOpened)
			await NoteForkAsync(contact, envelope.From, cancellationToken);
		if (isForked)
			return Reception.Refused(verdict.ToString());
		if (received is null)
			return Reception.Refused(opening.Refusal!.Value.ToString());

		//Somebody not yet known is only kept as a contact once their letter has been opened.
		if (stored is null)
		{
			_strangers.Remove(contact.Address);
			contact = await ChangeContactAsync(contact.Address, kept => kept ?? contact, cancellationToken) ?? contact;
		}

		Watch(envelope.From, chain.Missing);
		_forks.Remove(envelope.From);
		return await TakeInAsync(contact, isSibling, received, cancellationToken);
	}

	/// <summary>
	/// Looks somebody up at the relay: their keys, and their devices when those are current and signed by them.
	/// </summary>
	private async Task<ContactSearch> LookUpAsync(Address address, bool isListed, CancellationToken cancellationToken)
	{
		PublicKeys? keys;
		DeviceList? devices;
		try
		{
			keys = await _relay.KeysOfAsync(address, cancellationToken);
			devices = keys is null ? null : await _relay.DevicesOfAsync(address, cancellationToken);
		}
		catch (HttpRequestException)
		{
			return new(ContactSearchOutcome.Unreachable, null);
		}

		if (keys is null)
			return new(ContactSearchOutcome.Unknown, null);

		//Keys that do not match the address are not theirs.
		if (!keys.Matches(address))
			return new(ContactSearchOutcome.Counterfeit, null);

		//A list that is not current or not signed by them is taken as no list at all.
		bool devicesOk = devices is not null && devices.IsCurrentAt(_clock.GetUtcNow()) && await devices.IsSignedByAsync(keys);
		Contact contact = new(address, keys) { IsListed = isListed, Devices = devicesOk ? devices : null };
		return new(ContactSearchOutcome.Found, contact);
	}

	/// <summary>
	/// Sets how long the messages with somebody last, and tells them.
	/// </summary>
	public async Task<Message?> SetLifetimeAsync(Address peer, TimeSpan? lifetime, CancellationToken cancellationToken)
	{
		//Nothing is changed for somebody unknown.
		if (await ChangeContactAsync(peer, stored => stored is null ? null : stored with { Lifetime = lifetime }, cancellationToken) is null)
			return null;

		return await SendAsync(peer, new LifetimeChange(lifetime) { WrittenAt = _clock.GetUtcNow() }, cancellationToken);
	}

	/// <summary>
	/// Marks somebody as verified now.
	/// </summary>
	public async Task VerifyAsync(Address peer, CancellationToken cancellationToken)
	{
		DateTimeOffset now = _clock.GetUtcNow();
		await ChangeContactAsync(peer, stored => stored is null ? null : stored with { VerifiedAt = now }, cancellationToken);
	}

	public async Task RenameAsync(Address peer, string? name, CancellationToken cancellationToken)
	{
		string? named = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
		await ChangeContactAsync(peer, stored => stored is null ? null : stored with { Name = named }, cancellationToken);
	}

	/// <summary>
	/// Publishes a prekey right away, rotated first when it is due: nobody new is able to write to us without one.
	/// </summary>
	/// <returns>False when the relay refused it.</returns>
	public async Task<bool> PublishPrekeyAsync(CancellationToken cancellationToken)
	{
		Keyring keyring = await RotatedKeyringAsync(cancellationToken);
		return await _relay.PublishAsync(await keyring.Current.SignAsAsync(_self.Keys), cancellationToken);
	}

	/// <summary>
	/// Rotates the prekey when it is due. Ask about it every so often (on startup, and after a while running).
	/// </summary>
	/// <returns>False when it was not due, or when the relay refused the key.</returns>
	public async Task<bool> RotatePrekeyAsync(CancellationToken cancellationToken)
	{
		if (!(await _archive.KeyringAsync(cancellationToken)).IsDue(_clock.GetUtcNow()))
			return false;

		return await PublishPrekeyAsync(cancellationToken);
	}

	/// <summary>
	/// Sends a letter to a group member, who is looked up and kept when not yet known.
	/// </summary>
	internal async Task<Delivery> DispatchAsync(Address member, Letter letter, Guid transfer, Passage passage, CancellationToken cancellationToken)
	{
		Contact? contact = await AdmitAsync(member, isListed: false, cancellationToken);
		return contact is not null
			? await DispatchAsync(contact, letter, transfer, passage, cancellationToken)
			: Delivery.Failed;
	}

	public bool IsStoppable(Guid id) => _stops.ContainsKey(id);

	/// <summary>
	/// Stops an attachment that is still being sent.
	/// </summary>
	/// <returns>False when there is nothing to stop.</returns>
	public async Task<bool> StopAsync(Guid id)
	{
		if (!_stops.TryGetValue(id, out CancellationTokenSource? stop))
			return false;

		try
		{
			await stop.CancelAsync();
		}
		catch (ObjectDisposedException)
		{
			return false;
		}

		return true;
	}

	/// <returns>Null for a letter that is not sizeable: it cannot be stopped.</returns>
	internal Stoppable? StoppableOf(Letter letter)
	{
		if (letter is not (Attachment or VoiceNote or VideoNote))
			return null;

		CancellationTokenSource stop = new();
		_stops[letter.Id] = stop;
		return new Stoppable(this, letter.Id, stop);
	}

	/// <summary>
	/// Removes a message that was stopped before anybody got it.
	/// </summary>
	internal async Task TakeBackAsync(Message message, CancellationToken cancellationToken)
	{
		await _archive.RemoveAsync(message.Id, cancellationToken);
		await Primitives.AsyncEvents.RaiseAsync(Stopped, message);
	}

	/// <summary>
	/// Sends a letter to all of somebody's devices. A letter that is kept is written down first, and copied to our own other devices afterwards.
	/// </summary>
	/// <returns>The kept message; null for somebody unknown, for a letter that is not kept, or for one that was stopped.</returns>
	public async Task<Message?> SendAsync(Address peer, Letter letter, CancellationToken cancellationToken)
	{
		Contact? contact = await _archive.ContactAsync(peer, cancellationToken);
		if (contact is null)
			return null;

		if (letter.IsKept && !contact.IsListed)
			contact = await ListAsync(peer, cancellationToken) ?? contact;

		DateTimeOffset now = _clock.GetUtcNow();
		Message? message = letter.IsKept
			? new Message
			{
				Peer = peer,
				Direction = Direction.Outgoing,
				Letter = letter,
				At = now,
				Delivery = Delivery.Sending,
				IsSeen = true,
				ExpiresAt = contact.Lifetime is { } lifetime ? now + lifetime : null
			}
			: null;
		if (message is not null)
		{
			await _archive.AppendAsync(message, cancellationToken);
			await RaiseChangedAsync(message);
		}

		//The progress is shared between the contact's devices and our own.
		Share? share = message is null ? null : ShareOf(letter, WaysOfALetter);
		Delivery delivery;
		using (Stoppable? stoppable = message is null ? null : StoppableOf(letter))
		{
			delivery = await DispatchAsync(contact, letter, letter.Id, new Passage(share?.Next(), stoppable?.Token ?? default), cancellationToken);
			if (message is not null && stoppable is not null && stoppable.IsStopped && delivery == Delivery.Failed)
			{
				await TakeBackAsync(message, cancellationToken);
				return null;
			}
		}

		if (message is null)
			return null;

		await CopyAsync(peer, letter, share?.Next(), cancellationToken);
		await _archive.MarkAsync(message.Id, delivery, cancellationToken);
		message = message with { Delivery = delivery };
		await RaiseChangedAsync(message);
		return message;
	}

	public async Task<Message?> RetryAsync(Guid id, CancellationToken cancellationToken)
	{
		await _retrying.WaitAsync(cancellationToken);
		try
		{
			return await RetryOnceAsync(id, cancellationToken);
		}
		finally
		{
			_retrying.Release();
		}
	}

	/// <summary>
	/// Tries the failed messages again whose turn it is. Nothing is done while another resend is still going.
	/// </summary>
	/// <returns>How many were accepted this time.</returns>
	public async Task<int> ResendAsync(CancellationToken cancellationToken)
	{
		if (!await _resending.WaitAsync(0, cancellationToken))
			return 0;

		try
		{
			int accepted = 0;
			foreach (Message failed in await _archive.FailedAsync(ResendLimit, cancellationToken))
			{
				if (!IsResendDue(failed.Id))
					continue;

				Message? retried = await RetryAsync(failed.Id, cancellationToken);
				if (retried is not null && retried.Delivery != Delivery.Failed)
					accepted++;
				else
					Postpone(failed.Id);
			}

			return accepted;
		}
		finally
		{
			_resending.Release();
		}
	}

	private async Task<Message?> RetryOnceAsync(Guid id, CancellationToken cancellationToken)
	{
		Message? message = await _archive.MessageAsync(id, cancellationToken);
		if (message is null || message.Delivery != Delivery.Failed || message.Direction != Direction.Outgoing)
			return message;

		if (message.Group is not null)
			return await Groups.RetryAsync(message, cancellationToken);

		if (await _archive.ContactAsync(message.Peer, cancellationToken) is not { } contact)
			return message;

		Delivery delivery = await DispatchAsync(contact, message.Letter, cancellationToken);
		await _archive.MarkAsync(id, delivery, cancellationToken);
		if (delivery != Delivery.Failed)
			_refused.TryRemove(id, out _);

		Message retried = message with { Delivery = delivery };
		await RaiseChangedAsync(retried);
		return retried;
	}

	private Task<Delivery> DispatchAsync(Contact contact, Letter letter, CancellationToken cancellationToken) =>
		DispatchAsync(contact, letter, letter.Id, Passage.Unwatched, cancellationToken);

	internal Task CopyAsync(Address? peer, Letter letter, CancellationToken cancellationToken) => CopyAsync(peer, letter, null, cancellationToken);

	/// <summary>
	/// Sends a copy of a letter to every other device of our own, saying who it was for.
	/// </summary>
	internal async Task CopyAsync(Address? peer, Letter letter, IProgress<double>? progress, CancellationToken cancellationToken)
	{
		Contact siblings = Siblings;
		List<DeviceAddress> others = siblings.ReachAt(_clock.GetUtcNow()).Where(device => device != Here).ToList();
		Share? share = progress is null ? null : new Share(others.Count, progress.Report);
		foreach (DeviceAddress sibling in others)
		{
			IProgress<double>? part = share?.Next();
			SentCopy copy = new(peer?.Symbols, letter) { WrittenAt = letter.WrittenAt };
			Envelope? envelope = await SealAsync(siblings, sibling, copy, cancellationToken);
			if (envelope is null)
				continue;

			if (await HandOrKeepAsync(sibling, new Parcel(Guid.CreateVersion7(), envelope, copy.IsQuiet), Passage.Unwatched.Through(part), cancellationToken))
				await TellOfUnsentAsync(siblings, sibling, cancellationToken);
		}

		progress?.Report(1d);
	}

	/// <summary>
	/// Seals and hands a letter to each of somebody's devices.
	/// </summary>
	/// <returns>Sent when at least one device took it, otherwise failed.</returns>
	private async Task<Delivery> DispatchAsync(Contact contact, Letter letter, Guid transfer, Passage passage, CancellationToken cancellationToken)
	{
		bool isAccepted = false;
		List<DeviceAddress> devices = contact.ReachAt(_clock.GetUtcNow()).ToList();
		Share? share = passage.Progress is { } progress ? new Share(devices.Count, progress.Report) : null;
		foreach (DeviceAddress device in devices)
		{
			Passage part = passage.Through(share?.Next());
			if (passage.IsStopped || await IsWastedOnAsync(device, letter, cancellationToken))
				continue;

			Envelope? envelope = await SealAsync(contact, device, letter, cancellationToken);
			if (envelope is null)
				continue;

			if (letter.IsRinging)
				await _relay.RingAsync(device, transfer, cancellationToken);
			bool isTaken = await HandOrKeepAsync(device, new Parcel(transfer, envelope, letter.IsQuiet), part, cancellationToken);
			isAccepted |= isTaken;
			if (isTaken || passage.IsStopped)
				await TellOfUnsentAsync(contact, device, cancellationToken);
		}

		if (!passage.IsStopped)
			passage.Progress?.Report(1d);
		return isAccepted ? Delivery.Sent : Delivery.Failed;
	}

	private Task<bool> PassAsync(DeviceAddress device, Parcel parcel, IProgress<double>? progress, CancellationToken cancellationToken) =>
		parcel.IsQuiet
			? _relay.SendQuietlyAsync(device, parcel.Transfer, parcel.Envelope.Encode(), progress, cancellationToken)
			: _relay.SendAsync(device, parcel.Transfer, parcel.Envelope.Encode(), progress, cancellationToken);

	/// <summary>
	/// Hands a parcel to the relay. A stop ends it without an error.
	/// </summary>
	private async Task<bool> HandAsync(DeviceAddress device, Parcel parcel, Passage passage, CancellationToken cancellationToken)
	{
		if (!passage.Stopped.CanBeCanceled)
			return await PassAsync(device, parcel, passage.Progress, cancellationToken);

		using CancellationTokenSource either = CancellationTokenSource.CreateLinkedTokenSource(passage.Stopped, cancellationToken);
		try
		{
			return await PassAsync(device, parcel, passage.Progress, either.Token);
		}
		catch (OperationCanceledException) when (passage.IsStopped && !cancellationToken.IsCancellationRequested)
		{
			return false;
		}
	}

	/// <summary>
	/// Seals a letter for one device, with the prekey looked up and the session set up when one has to begin.
	/// </summary>
	/// <returns>Null when the relay is not connected, the device is not known, or no session can begin.</returns>
	private async Task<Envelope?> SealAsync(Contact contact, DeviceAddress device, Letter letter, CancellationToken cancellationToken)
	{
		if (!_relay.IsConnected || contact.KeysOf(device.Device, _clock.GetUtcNow()) is not { } keys)
			return null;

		await _sealing.WaitAsync(cancellationToken);
		try
		{
			DateTimeOffset now = _clock.GetUtcNow();
			Sessions sessions = await _archive.SessionsAsync(device, cancellationToken);
			Ratchet? ratchet = sessions.NeedsBeginning(now) ? await BeginAsync(device, keys, cancellationToken) : sessions.Current;
			if (ratchet is null)
				return null;

			ChainHead head = await _archive.HeadAsync(device, cancellationToken);
			RatchetStep step = ratchet.Next();
			Envelope envelope = await Envelope.SealAsync(_self.Keys, Here, device, head, step, letter.Encode());
			CryptographicOperations.ZeroMemory(step.Key);
			await _archive.SaveSessionsAsync(device, sessions.Promote(step.Next).Aged(now), cancellationToken);
			await _archive.SaveHeadAsync(device, head.After(envelope), cancellationToken);
			return envelope;
		}
		finally
		{
			_sealing.Release();
		}
	}

	private async Task<Ratchet?> BeginAsync(DeviceAddress device, PublicKeys keys, CancellationToken cancellationToken)
	{
		SignedPrekey? prekey;
		try
		{
			prekey = await _relay.PrekeyOfAsync(device, cancellationToken);
		}
		catch (HttpRequestException)
		{
			return null;
		}

		return prekey is not null && await prekey.IsSignedByAsync(keys)
			? await Ratchet.BeginAsync(_self.Keys, Here, keys, device, prekey, _clock.GetUtcNow())
			: null;
	}

	/// <summary>
	/// The relay delivered something of ours: a group transfer goes to the groups, a message is marked delivered and our own devices are told.
	/// </summary>
	private async Task OnDeliveredAsync(Guid id)
	{
		Message? message = await _archive.MessageAsync(id, CancellationToken.None);
		if (message is null && await _archive.TransferAsync(id, CancellationToken.None) is { } transfer)
		{
			await Groups.DeliveredAsync(transfer, CancellationToken.None);
			return;
		}

		if (message is null || message.Direction != Direction.Outgoing)
			return;

		await _archive.MarkAsync(id, Delivery.Delivered, CancellationToken.None);
		await RaiseChangedAsync(message with { Delivery = Delivery.Delivered });
		await CopyAsync(message.Peer, new Reached(id) { WrittenAt = _clock.GetUtcNow() }, CancellationToken.None);
	}

	/// <summary>
	/// Hands a parcel on, and remembers its place in the chain as unsent when it was not taken.
	/// </summary>
	private async Task<bool> HandOrKeepAsync(DeviceAddress device, Parcel parcel, Passage passage, CancellationToken cancellationToken)
	{
		bool isTaken = false;
		try
		{
			isTaken = await HandAsync(device, parcel, passage, cancellationToken);
		}
		finally
		{
			if (!isTaken)
				await ChangeUnsentAsync(device, places => [.. places.Append(parcel.Envelope.Sequence).TakeLast(512)], CancellationToken.None);
		}

		return isTaken;
	}

	/// <summary>
	/// Tells a device about the places in our chain that were never sent to it, so it stops waiting for them.
	/// </summary>
	private async Task TellOfUnsentAsync(Contact contact, DeviceAddress device, CancellationToken cancellationToken)
	{
		if (!_telling.TryAdd(device, true))
			return;

		try
		{
			foreach (ulong place in await _archive.UnsentAsync(device, cancellationToken))
			{
				Withdrawn word = new(place) { WrittenAt = _clock.GetUtcNow() };
				Envelope? envelope = await SealAsync(contact, device, word, cancellationToken);
				if (envelope is null)
					return;
				if (!await HandOrKeepAsync(device, new Parcel(Guid.CreateVersion7(), envelope, word.IsQuiet), Passage.Unwatched, cancellationToken))
					return;

				await ChangeUnsentAsync(device, places => [.. places.Where(kept => kept != place)], cancellationToken);
			}
		}
		finally
		{
			_telling.TryRemove(device, out _);
		}
	}

	//Typing is not worth sending to a device that still has unsent places waiting.
	private async Task<bool> IsWastedOnAsync(DeviceAddress device, Letter letter, CancellationToken cancellationToken) =>
		letter is Typing && (await _archive.UnsentAsync(device, cancellationToken)).Count > 0;

	private bool IsResendDue(Guid id) => !_refused.TryGetValue(id, out Refused? refused) || _clock.GetUtcNow() >= refused.DueAt;

	/// <summary>
	/// Doubles the pause before the next try, up to <see cref="LongestResendPause"/>.
	/// </summary>
	private void Postpone(Guid id)
	{
		int times = _refused.TryGetValue(id, out Refused? refused) ? refused.Times + 1 : 1;
		TimeSpan pause = TimeSpan.FromTicks(Math.Min(ResendPause.Ticks << Math.Min(times - 1, ResendDoublings), LongestResendPause.Ticks));
		_refused[id] = new Refused(times, _clock.GetUtcNow() + pause);
	}

	private async Task ChangeUnsentAsync(DeviceAddress device, Func<IReadOnlyList<ulong>, IReadOnlyList<ulong>> change, CancellationToken cancellationToken)
	{
		await _unsent.WaitAsync(cancellationToken);
		try
		{
			IReadOnlyList<ulong> places = await _archive.UnsentAsync(device, cancellationToken);
			await _archive.SaveUnsentAsync(device, change(places), cancellationToken);
		}
		finally
		{
			_unsent.Release();
		}
	}
}
