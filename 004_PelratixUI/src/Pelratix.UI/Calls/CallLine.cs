/*
 * Immutable positional record carrying one call entry's identifiers, flags and display strings.
 */
namespace Pelratix.UI.Calls;

public sealed record CallLine(Guid Id, string Key, string Title, bool IsAddress, IReadOnlyList<string> Seeds, bool IsGroup, string Text, string Shape, bool IsMissed, bool HasVideo, string Time);
