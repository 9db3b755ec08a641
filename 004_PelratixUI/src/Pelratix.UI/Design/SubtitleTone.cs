namespace Pelratix.UI.Design;

/// <summary>The colour of a <see cref="NavBar"/>'s subtitle.</summary>
public enum SubtitleTone
{
    /// <summary>
    /// The first member, so an unset tone falls back here.
    /// </summary>
    Default,
    Verified,
    Warn,
}
