using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Group departure — leaving a conversation that carries a
/// group. It carries no fields and is never kept.</summary>
public sealed record GroupLeave : Letter
{
    [JsonIgnore]
    public override bool IsKept => false;
}
