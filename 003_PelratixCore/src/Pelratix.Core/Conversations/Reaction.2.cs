using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents a reaction to an already received letter.
/// </summary>
public record Reaction(Guid Message, string Emoji) : Reached(Message)
{
    public override bool IsKept => false;

    [JsonIgnore]
    public override bool IsQuiet => false;
}
