using Pelratix.Core.Conversations;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;
using Pelratix.Core.Telephony;

namespace Pelratix.Core.Messaging;

/// <summary>
/// The whole flow of letters between two devices: seals them, sends them, and keeps every letter that comes in.
/// </summary>
/// <remarks>
/// It only ever talks about addresses, so it knows nothing about which application it is running in, or which storage is behind those addresses:
/// those are the ports.
/// </remarks>
public sealed partial class Correspondence : IDisposable, ICallLine
{
	private const int Remembered = 1024;

	private readonly Self _self;
	private readonly IArchive _archive;
	private readonly IRelay _relay;
	private readonly TimeProvider _clock;
	private readonly HintKeys _hintKeys;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly SemaphoreSlim _sealing = new(1, 1);
	private readonly SemaphoreSlim _retrying = new(1, 1);
	private readonly SemaphoreSlim _resending = new(1, 1);
	private readonly SemaphoreSlim _contacts = new(1, 1);

	/// <remarks>Who the device is, where its peers are kept, where letters go, and whose clock this follows.</remarks>
	public Correspondence(Identity identity, IArchive archive, IRelay relay, TimeProvider clock) : this(Self.Primary(identity), archive, relay, clock) { }

	public Correspondence(Self self, IArchive archive, IRelay relay, TimeProvider clock)
	{
		_self = self;
		Devices = DeviceList.None(self.Address);
		_archive = archive;
		_relay = relay;
		_clock = clock;
		_relay.Arrived += OnArrivedAsync;
		_relay.Delivered += OnDeliveredAsync;
		_relay.Hinted += OnHintedAsync;
		_hintKeys = new HintKeys(self.Keys);
		Groups = new Groups(this, archive, clock);
	}

	/// <summary>
	/// Raised for every letter that is kept: written by somebody, or written by this very user's own device on another one of them.
	/// </summary>
	public event Func<Message, Task>? Changed;

	/// <summary>
	/// A part of an attachment or voice note that has been sent, so whatever is showing its progress can show more than zero to somebody watching.
	/// Says nothing about whether the rest of what is being sent will ever be delivered.
	/// </summary>
	public event Action<Guid, double>? Leaving;

	/// <summary>
	/// A message that has stopped being sent, and has been taken back.
	/// </summary>
	public event Func<Message, Task>? Stopped;

	/// <summary>
	/// Somebody is writing a message to this user right now, from one of their devices.
	/// </summary>
	public event Func<Address, Task>? Typed;

	/// <summary>
	/// Something about a call, kept in memory rather than written into the dialogue: which device it came from is what lets ours be told when one of
	/// their own has answered it.
	/// </summary>
	public event Func<DeviceAddress, CallSignal, Task>? Signalled;

	/// <summary>
	/// One of this user's own devices has just learned it is no longer linked to their identity.
	/// </summary>
	public event Func<Task>? Unlinked;

	/// <summary>
	/// A call arrived from somebody this user has blocked. Nothing else about that is ever said anywhere.
	/// </summary>
	public event Func<Task>? CallIgnored;

	/// <summary>
	/// This very user.
	/// </summary>
	public Address Address => _self.Address;
	/// <summary>
	/// This very user's public keys.
	/// </summary>
	public PublicKeys Keys => _self.Identity;
	/// <summary>
	/// This very device.
	/// </summary>
	public DeviceAddress Here => _self.Here;

	public Groups Groups { get; }

	/// <summary>
	/// Finds somebody, and keeps them as a listed contact.
	/// </summary>
	public Task<ContactSearch> AddAsync(Address address, CancellationToken cancellationToken) => FindAsync(address, isListed: true, cancellationToken);

	/// <summary>
	/// Somebody already known, or somebody just looked up and kept.
	/// </summary>
	internal async Task<Contact?> AdmitAsync(Address address, bool isListed, CancellationToken cancellationToken) => (await FindAsync(address, isListed, cancellationToken)).Contact;

	internal Task RaiseChangedAsync(Message message) => AsyncEvents.RaiseAsync(Changed, message);

	/// <summary>Splits the progress of a sizeable letter over its parts, and reports it through <see cref="Leaving"/>.</summary>
	/// <returns>Null for a letter that is not sizeable at all: there is nothing to report.</returns>
	internal Share? ShareOf(Letter letter, int parts) => letter is Attachment or VoiceNote or VideoNote
		? new Share(parts, gone => Leaving?.Invoke(letter.Id, gone))
		: null;

	Task ICallLine.CopyAsync(Address? peer, Letter letter, CancellationToken cancellationToken) => CopyAsync(peer, letter, cancellationToken);
	Task ICallLine.AnnounceAsync(Message message) => RaiseChangedAsync(message);
	Task<bool> ICallLine.IsAnsweredAwayAsync(Guid letterId, CancellationToken cancellationToken) => _relay.IsAnsweredAwayAsync(letterId, cancellationToken);
	Task ICallLine.EndRingAsync(Guid letterId, CancellationToken cancellationToken) => _relay.EndRingAsync(letterId, cancellationToken);
	/// <summary>
	/// Tells about a call signal that arrived from one of somebody's devices.
	/// </summary>
	internal Task RaiseSignalledAsync(DeviceAddress from, CallSignal signal) => AsyncEvents.RaiseAsync(Signalled, from, signal);

	/// <summary>
	/// Writes something about a contact: what nobody is known about at all becomes one, and nothing is written when the change gives back what is
	/// already there. Returns what the contact is after the change, or what it was when nothing was changed.
	/// </summary>
	private async Task<Contact?> ChangeContactAsync(Address address, Func<Contact?, Contact?> change, CancellationToken cancellationToken)
	{
		await _contacts.WaitAsync(cancellationToken);
		try
		{
			Contact? stored = await _archive.ContactAsync(address, cancellationToken);
			Contact? changed = change(stored);
			if (changed is not null && !ReferenceEquals(changed, stored))
				await _archive.SaveAsync(changed, cancellationToken);
			return changed ?? stored;
		}
		finally
		{
			_contacts.Release();
		}
	}

	private Task<Contact?> ListAsync(Address address, CancellationToken cancellationToken) =>
		ChangeContactAsync(address, stored => stored is null || stored.IsListed ? stored : stored with { IsListed = true }, cancellationToken);

	/// <summary>
	/// Somebody already kept, listed when asked to; otherwise looked up at the relay and kept.
	/// </summary>
	private async Task<ContactSearch> FindAsync(Address address, bool isListed, CancellationToken cancellationToken)
	{
		if (await _archive.ContactAsync(address, cancellationToken) is not null)
		{
			Contact? known = await ChangeContactAsync(address,
				stored => !isListed || stored is null || stored.IsListed ? stored : stored with { IsListed = true }, cancellationToken);
			return new ContactSearch(ContactSearchOutcome.Found, known);
		}

		ContactSearch search = await LookUpAsync(address, isListed, cancellationToken);
		if (search.Contact is not { } found)
			return search;

		Contact? kept = await ChangeContactAsync(address, stored => stored ?? found, cancellationToken);
		return new ContactSearch(ContactSearchOutcome.Found, kept);
	}
}
