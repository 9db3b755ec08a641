/*
 * Describes a conversation-list row whose title prefers the group's name over the contact's and
 * which carries an unseen count.
 */
namespace Pelratix.Core.Conversations;

using Pelratix.Core.Identities;

/// <summary>One row of the conversations view.</summary>
public sealed record Dialogue(Contact Contact, Message Latest, int Unseen)
{
    public Group? Group { get; init; }

    /// <summary>
    /// Falls back to an empty string when neither the group nor the contact supplies a title.
    /// </summary>
    public string Title => this.Group?.Name ?? this.Contact?.Title ?? string.Empty;

    public bool HasUnseen => this.Unseen > 0;
}
