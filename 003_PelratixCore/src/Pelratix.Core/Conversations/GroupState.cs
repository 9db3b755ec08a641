using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Group-state event — who is in the group and under whose
/// law: its name, members, admins and version, with an optional
/// <c>Lifetime</c>. It is never kept, and it is sound only when no
/// member or admin is missing, the lifetime is sound and the version
/// does not exceed <see cref="HighestVersion"/>.</summary>
public sealed record GroupState(
    string Name,
    IReadOnlyList<string> Members,
    IReadOnlyList<string> Admins,
    ulong Version,
    TimeSpan? Lifetime) : Letter
{
    /// <summary>The highest version a sound group state may
    /// carry.</summary>
    internal const ulong HighestVersion = 1UL << 40;

    /// <summary>
    /// A fixed answer rather than data, so the serializer leaves it out.
    /// </summary>
    [JsonIgnore]
    public override bool IsKept => false;

    /// <summary>
    /// Derived from the other fields, so it stays out of JSON. A version of exactly 1UL &lt;&lt; 40
    /// (1,099,511,627,776) still passes, and one more fails.
    /// </summary>
    [JsonIgnore]
    internal override bool IsSound =>
        !Members.Contains(null)
        && !Admins.Contains(null)
        && IsSoundLifetime(Lifetime)
        && Version <= HighestVersion;
}
