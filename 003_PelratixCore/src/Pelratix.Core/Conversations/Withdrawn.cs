using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Retraction — the sender's copy is withdrawn. Carries the
/// sequence number identifying the letter; quiet and never
/// kept.</summary>
public sealed record Withdrawn(ulong Sequence) : Letter
{
    [JsonIgnore]
    public override bool IsQuiet => true;

    public override bool IsKept => false;
}
