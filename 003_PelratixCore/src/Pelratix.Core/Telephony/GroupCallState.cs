namespace Pelratix.Core.Telephony;

/// <summary>
/// Where this device stands in a group's call — the card reads it, so <i>Join</i> means something
/// and a finished call stays the card it ended on rather than flashing a fresh one.
/// </summary>
public enum GroupCallState
{
    /// <summary>Heard, not joined: Join is a peek — a hope a caller's ring window is still open.</summary>
    Ringing,
    /// <summary>Joined: Join rings the members still to come (the stack deal), leave proper.</summary>
    Joined,

    /// <summary>The call is over, in one hearing or another: missed (it ran out unjoined), or — on
    /// this device — it ended.</summary>
    Ended,
}
