namespace Pelratix.Core.Conversations;

using Pelratix.Core.Identities;

/// <summary>
/// Whom the user has shut out. Kept apart from the contacts on purpose: you block
/// strangers, and a stranger is by definition someone you never checked out - so a block
/// made from a request has nothing of theirs worth keeping, only the address whose stream
/// is refused and the name shown by. When blocking turns a contact into this, the contact
/// record - which also kept their mute and their draft - goes in the same step.
/// </summary>
/// <param name="Address">Whom is refused.</param>
/// <param name="At">When the block was made.</param>
/// <param name="Name">How they were shown then, if they were.</param>
public sealed record Blocked(Address Address, DateTimeOffset At, string? Name)
{
    /// <summary>How they are shown: the name they were known by, else their address.</summary>
    public string Title => string.IsNullOrWhiteSpace(Name) ? Address.Short : Name;
}
