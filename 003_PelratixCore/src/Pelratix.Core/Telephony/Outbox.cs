using System.Threading;

namespace Pelratix.Core.Telephony;

/// <summary>
/// Orders a device's outgoing messages to one peer: each send waits for the one before it, so
/// bytes leave in the order they were produced — a hang-up cannot overtake the offer it hangs up
/// on, and a candidate cannot overtake the offer that created the attachment it lands in — while
/// the caller keeps to its own flow and nothing waits on the network.
/// </summary>
internal sealed class Outbox
{
	/// <summary>
	/// Reading and replacing _last happen together, so two concurrent sends never chain on the same
	/// predecessor.
	/// </summary>
	private readonly Lock _ordering = new();
	private Task _last = Task.CompletedTask;

	public Task Send(Func<Task> send)
	{
		using Lock.Scope _ = _ordering.EnterScope();
		// Unwrapped so the returned task is the whole send: a sender awaiting it is waiting
		// for the message to be delivered, not for its turn in line.
		Task next = _last.ContinueWith(
			_ => send(),
			CancellationToken.None,
			TaskContinuationOptions.None,
			TaskScheduler.Default).Unwrap();
		// The next send waits for this whole delivery and, with TaskContinuationOptions.None,
		// still runs if it faults.
		_last = next;
		return next;
	}
}
