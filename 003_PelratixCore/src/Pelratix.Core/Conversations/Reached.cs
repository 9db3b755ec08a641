using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Delivery confirmation — names the message that was
/// reached. Quiet and never kept.</summary>
public sealed record Reached(Guid Message) : Letter
{
    [JsonIgnore]
    public override bool IsQuiet => true;

    public override bool IsKept => false;
}
