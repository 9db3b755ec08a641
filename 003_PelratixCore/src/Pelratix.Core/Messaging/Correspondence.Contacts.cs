using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	private readonly Lock _ownDevices = new();

	public DeviceList Devices { get; set; }

	//Our own devices, seen as a contact of ours.
	private Contact Siblings => new(Address, Keys) { Devices = Devices };

	/// <summary>
	/// Fetches our own newest devices again, and takes them in when they are current and signed by us.
	/// </summary>
	/// <returns>False only when this secondary device is no longer among them.</returns>
	public async Task<bool> RefreshDevicesAsync(CancellationToken cancellationToken)
	{
		DeviceList? devices = null;
		try
		{
			devices = await _relay.DevicesOfAsync(Address, cancellationToken);
		}
		catch (HttpRequestException)
		{
			return true;
		}

		if (devices is null || !devices.IsCurrentAt(_clock.GetUtcNow()) || !await devices.IsSignedByAsync(Keys)
			|| !TakeOwnDevices(devices, takeSameVersions: true))
		{
			return true;
		}

		//A secondary device that is no longer listed has been unlinked.
		return _self.IsPrimary || devices.KeysOf(_self.Device, Keys) is not null;
	}

	/// <summary>
	/// Signs the devices again when they are due. Only the primary one does.
	/// </summary>
	public async Task<bool> RenewDevicesAsync(CancellationToken cancellationToken)
	{
		DateTimeOffset at = _clock.GetUtcNow();
		if (!_self.IsPrimary || !Devices.IsDueAt(at))
			return false;

		DeviceList renewed = await Devices.RenewAsync(_self.Keys, at);
		return await PublishDevicesAsync(renewed, cancellationToken);
	}

	/// <summary>
	/// Puts the devices where our own ones and our contacts can find them, and tells the ones that are removed from the list.
	/// </summary>
	public async Task<bool> PublishDevicesAsync(DeviceList devices, CancellationToken cancellationToken)
	{
		//Only the primary device publishes.
		if (!_self.IsPrimary)
			return false;

		//The removed ones are told before the list is published.
		DevicesChanged announcement = new(Convert.ToBase64String(devices.Encode())) { WrittenAt = _clock.GetUtcNow() };
		await TellUnlinkedAsync(devices, announcement, cancellationToken);

		if (!await _relay.PublishAsync(devices, cancellationToken))
			return false;

		TakeOwnDevices(devices, takeSameVersions: true);
		//Our other devices get the announcement as a copy, everybody we talk to directly or in a group gets it as a letter.
		await CopyAsync(null, announcement, cancellationToken);
		IReadOnlyList<Dialogue> dialogues = await _archive.DialoguesAsync(cancellationToken);
		var beyond = dialogues.Select(dialogue => dialogue.Contact?.Address)
			.Concat(dialogues.SelectMany(dialogue => dialogue.Group?.Members ?? Array.Empty<Address>()).Select(member => (Address?)member))
			.OfType<Address>()
			.Distinct()
			.Where(address => address != Address);
		foreach (Address address in beyond.ToList())
			await SendAsync(address, announcement, cancellationToken);

		return true;
	}

	/// <summary>
	/// Announces the removal to the linked devices that are no longer in the new list.
	/// </summary>
	private async Task TellUnlinkedAsync(DeviceList devices, DevicesChanged announcement, CancellationToken cancellationToken)
	{
		Contact siblings = Siblings;
		foreach (DeviceAddress dropped in siblings.ReachAt(_clock.GetUtcNow()).Where(device => device != Here && devices.KeysOf(device.Device, Keys) is null).ToList())
		{
			SentCopy copy = new(null, announcement) { WrittenAt = announcement.WrittenAt };
			Envelopes.Envelope? envelope = await SealAsync(siblings, dropped, copy, cancellationToken);
			if (envelope is not null)
				await _relay.SendQuietlyAsync(dropped, Guid.CreateVersion7(), envelope.Encode(), null, cancellationToken);
		}
	}

	/// <summary>
	/// Takes in a new list. False when it is older than the one already kept, or of the same version when that is not taken.
	/// </summary>
	private bool TakeOwnDevices(DeviceList devices, bool takeSameVersions)
	{
		lock (_ownDevices)
		{
			if (devices.Version < Devices.Version || (devices.Version == Devices.Version && !takeSameVersions))
				return false;
			Devices = devices;
		}

		return true;
	}

	/// <summary>
	/// Takes in a new version of our own devices coming from a sibling.
	/// </summary>
	private async Task<Reception> TakeOwnDevicesAsync(DevicesChanged changed)
	{
		DeviceList? devices = DeviceList.FromBase64(changed.List);
		if (devices is null || devices.Owner != Address || !devices.IsCurrentAt(_clock.GetUtcNow()))
			return Reception.Refused("StaleDevices");

		if (!await devices.IsSignedByAsync(Keys))
			return Reception.Refused("StaleDevices");

		//Only a version that is newer than the one already kept is taken.
		if (!TakeOwnDevices(devices, takeSameVersions: false))
			return Reception.Refused("StaleDevices");

		if (!_self.IsPrimary && devices.KeysOf(_self.Device, Keys) is null)
			await AsyncEvents.RaiseAsync(Unlinked);
		return new Reception(ReceptionOutcome.Signalled, null, null);
	}

	/// <summary>
	/// Fetches somebody's devices again when a letter of theirs comes from a device not yet known, so devices they have linked since are used too.
	/// </summary>
	private async Task<Contact?> RefreshDevicesAsync(Contact contact, CancellationToken cancellationToken)
	{
		DeviceList? fresh;
		try
		{
			fresh = await _relay.DevicesOfAsync(contact.Address, cancellationToken);
		}
		catch (HttpRequestException)
		{
			return contact;
		}

		return fresh is null ? contact : await AdoptDevicesAsync(contact, fresh, cancellationToken);
	}

	/// <summary>
	/// Takes a newer list of devices in, and tells about the ones that came and went.
	/// </summary>
	private async Task<Contact?> AdoptDevicesAsync(Contact contact, DeviceList devices, CancellationToken cancellationToken)
	{
		if (devices.Owner != contact.Address || !devices.IsCurrentAt(_clock.GetUtcNow()))
			return contact;
		if (!await devices.IsSignedByAsync(contact.Keys))
			return contact;
		//What is already known decides it, even when several calls arrive at once, and even when an older list arrives after a newer one.
		if (devices.Version <= (contact.Devices?.Version ?? 0))
			return contact;

		IReadOnlyList<Identities.Device> before = Array.Empty<Identities.Device>();
		bool isAdopted = false;
		Contact? adopted = await ChangeContactAsync(contact.Address, stored =>
		{
			if (stored is null || devices.Version <= (stored.Devices?.Version ?? 0))
				return stored;
			before = stored.Devices?.Linked ?? Array.Empty<Identities.Device>();
			isAdopted = true;
			return stored with { Devices = devices };
		}, cancellationToken);

		if (!isAdopted || adopted is null)
			return adopted ?? contact;

		DateTimeOffset now = _clock.GetUtcNow();
		foreach (Identities.Device came in devices.Linked.Where(device => before.All(known => known.Id != device.Id)))
			await NoteAsync(adopted, new DeviceNotice(DeviceChange.Linked, came.Name) { WrittenAt = now }, cancellationToken);
		foreach (Identities.Device gone in before.Where(device => devices.Linked.All(known => known.Id != device.Id)))
			await NoteAsync(adopted, new DeviceNotice(DeviceChange.Unlinked, gone.Name) { WrittenAt = now }, cancellationToken);
		return adopted;
	}
}
