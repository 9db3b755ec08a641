namespace Pelratix.UI.Design;

/// <summary>Where a menu opens: the anchoring element's box and the viewport
/// it has to fit in.</summary>
public readonly record struct MenuAnchor(
    double Top,
    double Left,
    double Width,
    double Height,
    double ViewportWidth,
    double ViewportHeight);
