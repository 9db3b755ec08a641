namespace Pelratix.UI.Design;

/// <summary>A deterministic look.</summary>
///
/// <remarks>
/// The hash is FNV-1a (32-bit), fixed: it runs over the key's UTF-16
/// characters, with the offset basis 2166136261 and the prime 16777619.
/// Change any of those and every look changes.
///
/// The channels are read from the hash:
/// hue = (hash>>15)%8+1, phase = (hash>>8)%360 rounded to 30-degree slots,
/// halo = (hash>>5)%3+1, creature = select from the hash's bits twenty and up,
/// mirrored when phase >= 180.
/// </remarks>
public readonly record struct MoonLook(int Hue, int Phase, Halo Halo, Creature Kind = Creature.Moon, bool IsMirrored = false)
{
    /// <summary>The smallest size, in pixels, at which a halo is drawn.</summary>
    public const int HaloSize = 96;

    /// <summary>The mark face: not a hash product, in the brand colour at its
    /// own phase; the logo uses it.</summary>
    public static MoonLook Mark { get; } = new(0, 30, Halo.None);

    /// <summary>The face for no one: not a hash product, muted, with no
    /// halo.</summary>
    public static MoonLook Nobody { get; } = new(-1, 0, Halo.None);

    /// <summary>The disc's colour: the brand coral for the mark, a muted tone
    /// for any negative hue (the nobody face), else the avatar token for the
    /// hue.</summary>
    public string Color => Hue switch
    {
        0 => "var(--brand-coral)",
        < 0 => "#d9d1c7",
        var h => $"var(--avatar-{Hue})"
    };

    /// <remarks>
    /// Pure arithmetic over the fixed FNV-1a hash of the seed.
    /// </remarks>
    public static MoonLook Of(string seed)
    {
        uint hash = Hash(seed);

        // Rounded to 30-degree slots.
        int phase = (int)(Math.Round(((hash >> 8) % 360) / 30.0) * 30) % 360;

        // Hash-first channels: the creature (a plain moon for half the range),
        // eight hues and three halos.
        int creatures = (int)(((hash >> 20) % 12) < 6 ? 0 : (hash >> 20) % 12 - 5);
        return new MoonLook(
            (int)((hash >> 15) % 8) + 1,
            phase,
            (Halo)((int)((hash >> 5) % 3) + 1),
            (Creature)creatures,
            phase >= 180);
    }

    public static uint Hash(string seed)
    {
        const uint OffsetBasis = 2166136261;
        const uint Prime = 16777619;

        uint hash = OffsetBasis;
        foreach (char character in seed)
        {
            hash ^= character;
            hash *= Prime;
        }

        return hash;
    }
}
