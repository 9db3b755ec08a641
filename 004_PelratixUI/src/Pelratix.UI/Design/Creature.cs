namespace Pelratix.UI.Design;

/// <summary>What a moon's disc carries: the plain <see cref="Moon"/> with its phase shade, or a creature's outline (<see cref="Creatures.Outline"/>).</summary>
public enum Creature
{
    Moon,
    Rabbit,
    Cat,
    Owl,
    Fox,
    Bird,
    Fish,
}
