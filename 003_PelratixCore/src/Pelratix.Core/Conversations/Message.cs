using Pelratix.Core.Identities;

namespace Pelratix.Core.Conversations;

/// <summary>
/// One letter as it is kept in a dialogue: who it was with, which way it went, and what became of it.
/// </summary>
public sealed record Message
{
    /// <summary>The letter's id: a letter is kept once.</summary>
    public Guid Id => Letter.Id;

    /// <summary>The other side: the contact, or in a group the member who wrote it.</summary>
    public required Address Peer { get; init; }

    public required Direction Direction { get; init; }

    public required Letter Letter { get; init; }

    /// <summary>When it was sent or received.</summary>
    public required DateTimeOffset At { get; init; }

    public Delivery Delivery { get; init; }

    public bool IsSeen { get; init; }

    /// <summary>When it disappears, once its lifetime has begun to run.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The group it belongs to, if any.</summary>
    public Guid? Group { get; init; }

    /// <summary>In a group, how many members it was sent to, and how many it has reached.</summary>
    public int Recipients { get; init; }

    public int Reached { get; init; }

    /// <summary>Whether a voice or video note has been played here.</summary>
    public bool IsPlayed { get; init; }

    /// <summary>One reaction at most from each person.</summary>
    public IReadOnlyList<(Address From, string Emoji)> Reactions { get; init; } = [];

    /// <summary>How long it is kept once seen, when it disappears.</summary>
    public TimeSpan? Lifetime { get; init; }

    /// <summary>This message with <paramref name="author"/>'s reaction set to <paramref name="emoji"/>, or taken away when it is null.</summary>
    public Message ReactedBy(Address author, string? emoji) => this with
    {
        Reactions = [.. Reactions.Where(reaction => reaction.From != author), .. emoji is null ? [] : new[] { (author, emoji) }]
    };
}
