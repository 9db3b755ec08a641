using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Messaging;

partial class Correspondence
{
	/// <remarks>The resources a correspondence keeps until it is disposed of.</remarks>
	public void Dispose()
	{
		_relay.Arrived -= OnArrivedAsync;
		_relay.Delivered -= OnDeliveredAsync;
		_relay.Hinted -= OnHintedAsync;
		_hintKeys.Dispose();
		Groups.Dispose();
		_gate.Dispose();
		_sealing.Dispose();
		_retrying.Dispose();
		_resending.Dispose();
		_contacts.Dispose();
		_unsent.Dispose();
	}

	private async Task<Keyring> RotatedKeyringAsync(CancellationToken cancellationToken)
	{
		//Only one rotation can be in progress at a time, and never while a letter is being received.
		await _gate.WaitAsync(cancellationToken);
		try
		{
			//Read again under the lock, so that two calls which were both overdue together are not two rotations in a row.
			Keyring current = await _archive.KeyringAsync(cancellationToken);
			if (!current.IsDue(_clock.GetUtcNow()))
				return current;

			Keyring rotated = await current.RotateAsync(_clock.GetUtcNow());
			await _archive.SaveKeyringAsync(rotated, cancellationToken);
			return rotated;
		}
		finally
		{
			_gate.Release();
		}
	}

	private static Task RaiseAsync(Func<Address, Task>? handler, Address address) => AsyncEvents.RaiseAsync(handler, address);

	/// <summary>
	/// Sweeps what has expired out of the archive, and tells about the holes that have stayed open too long.
	/// </summary>
	/// <returns>How many were swept and reported together.</returns>
	public async Task<int> SweepAsync(CancellationToken cancellationToken)
	{
		int swept = await _archive.SweepAsync(_clock.GetUtcNow(), cancellationToken);
		int reported = await ReportHolesAsync(cancellationToken);
		return swept + reported;
	}
}
