using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;


namespace Pelratix.Core.Calls;

/// The moment between two people.
///
/// <para>A <i>call</i> is one thing between exactly two — no group call, by
/// design. It begins when one person <i>places</i> it and rings the other's
/// devices; it connects when one of them answers; and it ends — for good, once —
/// when either leaves, declines, misses, or the connection dies. What flows in
/// between is not in this model at all: a call's life is a sequence of
/// <i>signals</i>, and this is the state the two ends agree on.</para>
///
/// <para>It is a record: <see cref="Receive" /> performs the one transition a
/// signal is allowed to make, and every answer to it — which signal, if any,
/// this end owes the other; what to write down when it is over — is read off
/// the result.</para>
public sealed record Call
{
	/// How long a call may ring before it is missed — about a ring on a desk.
	public static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(45);

	/// How often a call still ringing says so, once both ends are linked.
	public static readonly TimeSpan AwayEvery = TimeSpan.FromSeconds(2);

	/// How long a call still dialing may wait before it is called failed — a NAT
	/// never traversed, or a peer that takes the offer and says nothing; without
	/// this it would ring for good, which is a screen someone has to dismiss.
	public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(1);

	public required Guid Id { get; init; }

	/// Whom it is between.
	public required Address Peer { get; init; }

	/// The other end's device, when it is known.
	public DeviceId? PeerDevice { get; init; }

	public required bool IsOutgoing { get; init; }

	/// Whether the media is there must be agreed by both ends, or the two ends
	/// settle on different interfaces.
	public required bool HasVideo { get; init; }

	public required CallState State { get; init; }

	/// When it was placed, on this device. Not a clock to synchronize two phones
	/// to — it only times the ring.
	public required DateTimeOffset StartedAt { get; init; }

	/// When it connected — where a call's length is measured from, not its
	/// presence on screen.
	public DateTimeOffset? ConnectedAt { get; init; }

	/// When it ended, stamped on its record when it is written down.
	public DateTimeOffset? EndedAt { get; init; }

	/// Why it ended (<see cref="CallEnding" /> spells the cases out).
	///
	/// <c>null</c> means not yet.
	public CallEnding? Ending { get; init; }

	/// Whether the other end has been told of it: a call placed with no
	/// arrangement yet (see <see cref="Place" />) is not, until
	/// <see cref="Offer" />. <c>True</c> by default.
	public bool IsOffered { get; init; } = true;

	public bool IsAnsweredAway { get; init; }

	/// Whether this end can add video to the call once it is under way.
	public bool AddsVideo { get; init; }

	/// The same for the other end, as it said in its offer or its answer.
	public bool PeerAddsVideo { get; init; }

	/// Whether this end may still add video: only to an active call without it,
	/// and only where both ends can.
	public bool CanAddVideo => !HasVideo && AddsVideo && PeerAddsVideo && State == CallState.Active;

	/// Whether the call is over — what refuses every further word with it.
	public bool IsOver => State == CallState.Ended;

	/// How long it lasted, from when it connected to when it ended; zero for a
	/// call that never connected.
	public TimeSpan Duration =>
		ConnectedAt is { } connected
			? (EndedAt ?? connected) - connected
		: TimeSpan.Zero;

	/// A call this end places with its offer: it rings, and the word that tells
	/// the other end it is being called carries the identifier every later word
	/// of the call carries too.
	public static CallTransition Dial(
		Address peer, bool hasVideo, string offer, DateTimeOffset now,
		bool addsVideo = false)
	{
		var call = new Call
		{
			Id = Guid.CreateVersion7(),
			Peer = peer,
			IsOutgoing = true,
			HasVideo = hasVideo,
			State = CallState.Dialing,
			StartedAt = now,
			AddsVideo = addsVideo,
		};

		return new CallTransition(call, call.Signal(CallSignalKind.Offer, now, offer));
	}

	/// A call this end places with no arrangement yet: it still rings, exactly
	/// as any other does — <see cref="IsOffered" /> is about when it was
	/// described, not about whether it exists — and what is sent when it is
	/// finally described is indistinguishable from what <see cref="Dial" />
	/// sends.
	public static CallTransition Place(
		Address peer, bool hasVideo, DateTimeOffset now,
		bool addsVideo = false) =>
		new(
			new Call
			{
				Id = Guid.CreateVersion7(),
				Peer = peer,
				IsOutgoing = true,
				HasVideo = hasVideo,
				State = CallState.Dialing,
				StartedAt = now,
				IsOffered = false,
				AddsVideo = addsVideo,
			},
			null);

	/// What a call that has no arrangement yet comes to say of itself: the same
	/// offer (see <see cref="Dial" />), told late — or nothing at all, where the
	/// call is no longer dialing or was already offered.
	public CallTransition Offer(string? offer, DateTimeOffset now)
	{
		if (State != CallState.Dialing || IsOffered)
			return Unchanged;

		return new CallTransition(
			this with { IsOffered = true },
			Signal(CallSignalKind.Offer, now, offer));
	}

	/// A call somebody else placed: it rings here, and says so to the other end.
	public static CallTransition Ring(Address peer, CallSignal offer, DateTimeOffset now,
		bool addsVideo = false)
	{
		var call = new Call
		{
			Id = offer.CallId,
			Peer = peer,
			IsOutgoing = false,
			HasVideo = offer.HasVideo,
			State = CallState.Ringing,
			StartedAt = now,
			AddsVideo = addsVideo,
			PeerAddsVideo = offer.AddsVideo,
		};

		return new CallTransition(call, call.Signal(CallSignalKind.Ringing, now));
	}

	/// The word a busy device sends, in the same call as everything else of it.
	public static CallSignal Busy(CallSignal offer, DateTimeOffset now) =>
		new(offer.CallId, CallSignalKind.Busy, offer.HasVideo, null) { WrittenAt = now };

	/// Accepting is <i>moving</i> to the answer, not merely sending the peer a
	/// word with it: the screen may show the call as connected only once the
	/// media is there too — until then it is negotiating, and a half-open line
	/// behind a screen that already says "connected" would be exactly the lie
	/// <see cref="CallState.Connecting" /> exists to not tell.
	public CallTransition Accept(string answer, DateTimeOffset now)
	{
		if (State != CallState.Ringing)
			return Unchanged;

		return new CallTransition(
			this with { State = CallState.Connecting },
			Signal(CallSignalKind.Answer, now, answer));
	}

	/// Declining a call still ringing here (see <see cref="CallEnding.Declined" />).
	public CallTransition Decline(DateTimeOffset now)
	{
		if (State != CallState.Ringing)
			return Unchanged;

		return new CallTransition(
			End(CallEnding.Declined, now),
			Signal(CallSignalKind.Decline, now));
	}

	/// Either end may hang up at any time.
	///
	/// <para>The ending follows the state, not the direction: a call still
	/// ringing here is declined, a connecting or active one hung up, and one
	/// still dialing unanswered.</para>
	public CallTransition HangUp(DateTimeOffset now)
	{
		if (IsOver)
			return Unchanged;

		var ending = State switch
		{
			CallState.Ringing => CallEnding.Declined,
			CallState.Connecting or CallState.Active => CallEnding.Hangup,
			_ => CallEnding.Unanswered,
		};

		return new CallTransition(
			End(ending, now),
			Told(CallSignalKind.Hangup, now));
	}

	/// Adds video mid-call. This is not a separate call — it is a change to the
	/// same one.
	public CallTransition AddVideo(DateTimeOffset now)
	{
		if (!CanAddVideo)
			return Unchanged;

		var call = this with { HasVideo = true };
		return new CallTransition(
			call,
			call.Signal(CallSignalKind.Video, now));
	}

	/// The media connected: an accepted call becomes active, and its length is
	/// measured from now.
	public CallTransition Connect(DateTimeOffset now)
	{
		if (State != CallState.Connecting)
			return Unchanged;

		return new CallTransition(
			this with { State = CallState.Active, ConnectedAt = now },
			null);
	}

	/// What a call still ringing comes to, once its <see cref="RingTimeout" />
	/// has passed; unchanged before then.
	///
	/// <para>An outgoing call tells the other end it hung up — but only where it
	/// <i>has</i> been offered: a call the peer never heard of has nothing to
	/// say.</para>
	public CallTransition Expire(DateTimeOffset now)
	{
		if (State is not (CallState.Dialing or CallState.Alerting or CallState.Ringing)
			|| now - StartedAt < RingTimeout)
			return Unchanged;

		return new CallTransition(
			End(IsOutgoing ? CallEnding.Unanswered : CallEnding.Missed, now),
			IsOutgoing ? Told(CallSignalKind.Hangup, now) : null);
	}

	/// Ends a call that never connected, whatever its time: a ring as
	/// <see cref="Expire" /> does, and a call still connecting as failed.
	public CallTransition TimeOut(DateTimeOffset now) =>
		State switch
		{
			CallState.Dialing or CallState.Alerting or CallState.Ringing => new CallTransition(
				End(IsOutgoing ? CallEnding.Unanswered : CallEnding.Missed, now),
				IsOutgoing ? Told(CallSignalKind.Hangup, now) : null),

			CallState.Connecting => new CallTransition(
				End(CallEnding.Failed, now),
				Signal(CallSignalKind.Hangup, now)),

			_ => Unchanged,
		};

	/// The one transition a received word is allowed to make. A word of another
	/// call, a word to a call that is over, or a word that does not fit the
	/// state it arrives in changes nothing.
	public CallTransition Receive(CallSignal signal, DateTimeOffset now)
	{
		if (signal.CallId != Id || IsOver)
			return Unchanged;

		return (signal.Kind, State) switch
		{
			(CallSignalKind.Ringing, CallState.Dialing) => new CallTransition(
				this with { State = CallState.Alerting },
				null),

			(CallSignalKind.Answer, CallState.Dialing or CallState.Alerting) => new CallTransition(
				this with { State = CallState.Connecting, PeerAddsVideo = signal.AddsVideo },
				null),

			(CallSignalKind.Video, CallState.Connecting or CallState.Active) when PeerAddsVideo => new CallTransition(
				this with { HasVideo = true },
				null),

			(CallSignalKind.Decline, CallState.Dialing or CallState.Alerting) => new CallTransition(
				End(CallEnding.Declined, now),
				null),

			(CallSignalKind.Busy, CallState.Dialing or CallState.Alerting) => new CallTransition(
				End(CallEnding.Busy, now),
				null),

			(CallSignalKind.Elsewhere, CallState.Ringing) => new CallTransition(
				End(CallEnding.Elsewhere, now),
				null),

			(CallSignalKind.Hangup, CallState.Ringing) => new CallTransition(
				End(CallEnding.Missed, now),
				null),

			(CallSignalKind.Hangup, CallState.Connecting or CallState.Active) => new CallTransition(
				End(CallEnding.Hangup, now),
				null),

			(CallSignalKind.Hangup, _) => new CallTransition(
				End(IsOutgoing ? CallEnding.Unanswered : CallEnding.Failed, now),
				null),

			_ => Unchanged,
		};
	}

	/// What is written down of it: an ending not yet known reads as failed, and
	/// the record is stamped when it ended — or, short of that, when it began.
	public CallRecord Record() =>
		new(Id, HasVideo, Ending ?? CallEnding.Failed, Duration)
		{
			WrittenAt = EndedAt ?? StartedAt,
		};

	CallTransition Unchanged => new(this, null);

	Call End(CallEnding ending, DateTimeOffset now) =>
		this with { State = CallState.Ended, Ending = ending, EndedAt = now };

	CallSignal Signal(CallSignalKind kind, DateTimeOffset now, string? description = null) =>
		new(Id, kind, HasVideo, description) { WrittenAt = now, AddsVideo = AddsVideo };

	/// A word to the other end — none where it never heard of the call.
	CallSignal? Told(CallSignalKind kind, DateTimeOffset now) =>
		IsOffered ? Signal(kind, now) : null;
}

public sealed record CallTransition(Call Call, CallSignal? Signal);
