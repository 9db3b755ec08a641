using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Device-list replication — every device of the account
/// shows the same device list. Carries the serialized device list;
/// quiet and never kept.</summary>
public sealed record DevicesChanged(string List) : Letter
{
    [JsonIgnore]
    public override bool IsQuiet => true;

    public override bool IsKept => false;
}
