namespace Pelratix.UI.Settings;

/// <summary>A section of the settings, named by its URL slug; <see cref="General"/> when a slug names none.</summary>
public enum SettingsSection
{
    General,
    Protection,
    Privacy,
    Appearance,
    Devices,
    Blocked,
    Help,
    Danger,
    Theme,
}
