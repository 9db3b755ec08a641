using Pelratix.Core.Conversations;

namespace Pelratix.Core.Messaging;

/// <summary>
/// What taking one relayed envelope in came to.
///
/// <para>
/// Failed and Refused differ for the same reason delivery parses its answer: nothing may infer
/// that a correspondent is blocked, banned, or absent from the unreadability of a relayed
/// envelope, where the relay too could have withheld a single byte. A refusal carries the
/// reason the relay gave, which only the correspondent who sent the envelope could have added.
/// Either way the envelope stays on the server.
/// </para>
/// </summary>
public sealed record Reception(ReceptionOutcome Outcome, Message? Message = null, string? Reason = null)
{
    /// <summary>A refusal, with the reason given for it.</summary>
    public static Reception Refused(string reason) =>
        new(ReceptionOutcome.Refused, Reason: reason);
}
