using System.Collections.Generic;

namespace Pelratix.UI.Calling;

/// <summary>One row of the call log: a contact (replying starts the call) or a group (it joins).</summary>
public sealed record CallLine(System.Guid Id, string Route, string Title, bool IsAddress, IReadOnlyList<string> Seeds, bool IsGroup, string Text, string Shape, bool IsMissed, string Time);
