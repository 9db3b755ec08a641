using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Reaction — one reaction to another letter: the target
/// message and the reaction text. Quiet and never kept.</summary>
public sealed record Reaction(Guid Message, string? Emoji) : Letter
{
    /// <summary>One reaction, at most 32 characters.</summary>
    public const int MaxLength = 32;

    [JsonIgnore]
    public override bool IsQuiet => true;

    public override bool IsKept => false;

    /// <summary>Sound means no reaction at all, or a text that <see cref="IsSoundEmoji"/> accepts.</summary>
    internal override bool IsSound => Emoji == null || IsSoundEmoji(Emoji);

    /// <summary>A text that is exactly one reaction — 1 to <see cref="MaxLength"/> characters, no control character or whitespace.</summary>
    public static bool IsSoundEmoji(string emoji) =>
        emoji.Length > 0
        && emoji.Length <= MaxLength
        && !emoji.Any(char.IsControl)
        && !emoji.Any(char.IsWhiteSpace);
}
