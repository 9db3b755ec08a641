using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Chat;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents a piece of content received by a recipient.
/// </summary>
/// <remarks>
/// Used as app-ready data received from a package enclosed within a relay cryptodatagram.
/// </remarks>
public record Reached(Guid Message) : Letter
{
    public override bool IsKept => false;

    /// <summary>Gets a value indicating whether the letter is delivered without notifying.</summary>
    [JsonIgnore]
    public virtual bool IsQuiet => true;
}
