namespace Pelratix.UI.Design;

/// <summary>The ring drawn around a larger moon; <see cref="None"/> draws none.</summary>
public enum Halo
{
    None,
    Solid,
    Dashed,
    Dotted,
}
