namespace Pelratix.UI.Design;

/// <summary>The outlines a moon's disc carries in place of its phase shade.</summary>
public static class Creatures
{
    /// <summary>The creature's outline: path data on the disc's 48-unit canvas, filled even-odd so eyes show through; <c>null</c> for the plain moon.</summary>
    public static string? Outline(Creature creature) => creature switch
    {
        Creature.Rabbit => "M17 48c0-8 2-13 5-15-2-6-3-14-1-17 2 0 4 8 4 15h2c0-7 2-15 4-15 2 3 1 11-1 17 3 2 5 7 5 15z M21 37h2v2h-2z",
        Creature.Cat => "M14 48V30l-2-11 7 5h10l7-5-2 11v18z M19 31h3v2h-3z M26 31h3v2h-3z",
        Creature.Owl => "M12 48V22l6 4h12l6-4v26z M18 33a3 3 0 1 0 6 0 3 3 0 1 0-6 0z M24 33a3 3 0 1 0 6 0 3 3 0 1 0-6 0z",
        Creature.Fox => "M9 18l9 7h12l9-7-3 15-12 15-12-15z M18 31h3v2h-3z M27 31h3v2h-3z",
        Creature.Bird => "M6 34c6-8 14-10 22-8l8-6 2 4-4 4c2 8-4 16-14 16H14z M29 26h2v2h-2z",
        Creature.Fish => "M8 30c6-8 18-10 28 0l6-6v18l-6-6c-10 10-22 8-28-6z M15 29a2 2 0 1 0 4 0 2 2 0 1 0-4 0z",
        _ => null,
    };
}
