namespace Pelratix.UI.Settings;

/// <summary>The light or dark look, or the system's.</summary>
public enum ThemeMode
{
    /// <summary>
    /// Automatic follows whatever light or dark look the system uses.
    /// </summary>
    Automatic,
    Light,
    Dark,
}
