using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Glass;

/// <summary>
/// One open request to a <see cref="Menu"/>: the element that asked for it,
/// and whether a keyboard user opened it, so the menu can move focus to its
/// first row only then.
/// </summary>
public readonly record struct MenuOpening(ElementReference Anchor, bool IsByKeyboard);
