using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Group notice — one change an administrator made to the
/// group: the kind of change, the actor who made it, an optional
/// subject the change applies to, and an optional
/// <c>Lifetime</c>.</summary>
public sealed record GroupNotice(
    GroupChange Kind,
    string Actor,
    string? Subject = null,
    TimeSpan? Lifetime = null) : Letter;
