using System;
using System.Collections.Generic;

namespace Pelratix.Protocol;

/// <summary>
/// A user files a report against a chat box. <c>Letters</c> is the set of letters the
/// reporter chose to disclose.
/// </summary>
public sealed record ReportSubmitted(
    string Address,
    ReportReason Reason,
    IReadOnlyList<ReportedLetter> Letters)
{
    /// <summary>Upper bound on how many letters one report carries.</summary>
    public const int MaxLetters = 20;

    /// <summary>Longest accepted disclosed-letter text.</summary>
    public const int MaxTextLength = 4000;

    /// <summary>
    /// The chat box the handle was reached through. Absent on the wire from an older client.
    /// </summary>
    public Guid? Group { get; init; }
}

/// <summary>One decrypted letter inside a report, with when it was sent.</summary>
public sealed record ReportedLetter(DateTimeOffset SentAt, string Text);
