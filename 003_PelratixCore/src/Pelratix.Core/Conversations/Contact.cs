namespace Pelratix.Core.Conversations;

using Pelratix.Core.Identities;

/// <summary>
/// Someone the user has chosen to know. Learning an address from a request is enough for
/// deletion - because removing metadata must never require knowing more - but a signed
/// envelope names this record as owner, and signing against one learned from the network
/// would let anyone publish under that address the keys in it say. So the keys as the
/// contact answered them, and only those, may verify; what arrived without them behind it
/// is held while it is checked out, or runs as if unknown - never written under a stranger.
/// </summary>
/// <param name="Address">Who this is; the name used in storage and routing.</param>
/// <param name="Keys">Their keys as they answered: what signs on their stream must verify under.</param>
public sealed record Contact(Address Address, PublicKeys Keys)
{
    /// <summary>The name the user gave, null when none has been given.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// The moment Keys were checked out against something the user trusts to know who
    /// the address is; null until then. Keeping it apart from the keys lets a person
    /// who had to change keys be told so openly, instead of a silent reset.
    /// </summary>
    public DateTimeOffset? VerifiedAt { get; init; }

    /// <summary>
    /// How long a blob of theirs is asked to survive - null when it was never asked,
    /// which is what an old client does. It is only ever asked as worth keeping, never as
    /// demanded to be: kept never at all is how an old client keeps these, and a request
    /// from an address nobody in a conversation has on record is never kept at all - it
    /// changes who is asking, not whether it was asked. Sender's wish, not contract:
    /// storage is the side with the interest in forgetting a stranger at once.
    /// </summary>
    public TimeSpan? Lifetime { get; init; }

    /// <summary>
    /// Whether they are one of the people the user has chosen and not just someone who
    /// got through with a request. Contacts on disk predate strangers and mean exactly
    /// one thing - chosen - so the absence of this reads as true; only a record kept for
    /// someone who is not a contact says otherwise.
    /// </summary>
    public bool IsListed { get; init; } = true;

    /// <summary>
    /// The contact's devices beyond their root, as far as the note has been taken. Optional:
    /// an absent list answers as the one device every contact is assumed to have, and keeps
    /// no mail open once something arrives under a device whose entry has not.
    /// </summary>
    public DeviceList? Devices { get; init; }

    /// <summary>
    /// Until when notifications, read marks and payment requests from them are left
    /// alone - null when there is nothing scheduled. What arrives still arrives and
    /// counts as unread; nothing ever disappears because of a mute, so lifting one
    /// loses nothing.
    /// </summary>
    public DateTimeOffset? MutedUntil { get; init; }

    /// <summary>When they were blocked from this device, if they were.</summary>
    public DateTimeOffset? BlockedAt { get; init; }

    /// <summary>
    /// The draft message, if anything typed here ever left unsent. Local only - never
    /// sent, so it cannot be read from the wire. Null when there is none.
    /// </summary>
    public string? Draft { get; init; }

    /// <summary>Whether the mute is still in force at the given moment.</summary>
    public bool IsMutedAt(DateTimeOffset now) => MutedUntil > now;

    /// <summary>
    /// The addresses mail is sent to: one per known device, in a row. Composed here rather
    /// than at each sending site, so every place that sends mail - messages, key sharing,
    /// group keys, read marks, deletions, gifts - goes to the same set. A device not yet
    /// heard of gets nothing early (the delivery reply scopes outbound history to the
    /// recipient's declared devices, so an early send would land where nobody can open it),
    /// and the list is current rather than frozen from whenever a message last chained in.
    /// Passing `now` ignores a device whose entry has not matured yet.
    /// </summary>
    public IEnumerable<DeviceAddress> ReachAt(DateTimeOffset now) =>
        (Devices?.CurrentAt(now).Devices ?? [DeviceId.Primary]).Select(device => new DeviceAddress(Address, device));

    /// <summary>
    /// The keys that envelopes from one of this contact's devices must verify under right
    /// now: their own from the declaration, or the contact's own for the primary - which
    /// also stands in when nothing names the device, what the released build always did,
    /// and where the devices are not yet something the user has confirmed.
    /// </summary>
    public PublicKeys KeysOf(DeviceId device, DateTimeOffset now) =>
        device.IsPrimary ? Keys : Devices?.CurrentAt(now).KeysOf(device, Keys);

    /// <summary>How they are shown: the name the user gave, else their address.</summary>
    public string Title => string.IsNullOrWhiteSpace(Name) ? Address.Short : Name;
}
