using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Sent copy — replication of an outgoing letter: the peer
/// the copy was sent to and the copy itself. Quiet and never
/// kept.</summary>
public sealed record SentCopy(string? Peer, Letter Copy) : Letter
{
    [JsonIgnore]
    public override bool IsQuiet => true;

    public override bool IsKept => false;
}
