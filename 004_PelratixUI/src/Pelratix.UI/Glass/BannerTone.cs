namespace Pelratix.UI.Glass;

/// <summary>The colour treatment of a <see cref="Banner"/>.</summary>
public enum BannerTone
{
    Default,
    Danger,
}
