/*
 * Describes the host: linked-only and windowed flags, plus platform and version strings, empty
 * unless set.
 */
namespace Pelratix.Client.Sessions;

public sealed record HostKind(bool IsLinkedOnly, bool IsWindowed = false)
{
    public string Platform { get; init; } = string.Empty;

    public string AppVersion { get; init; } = string.Empty;
}
