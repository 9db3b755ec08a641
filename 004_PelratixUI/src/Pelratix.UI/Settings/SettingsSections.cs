using System.Linq;

namespace Pelratix.UI.Settings;

/// <summary>
/// Resolves section slugs without trusting a display label as state.
/// </summary>
public static class SettingsSections
{
    /// <summary>
    /// Resolves the section a slug names, or the default section when none matches.
    /// </summary>
    public static SettingsSection Of(string slug)
        => Enum.GetValues<SettingsSection>()
            .FirstOrDefault(section => string.Equals(
                section.ToString(),
                slug,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Folds sub-sections back into the tab they belong under.
    /// </summary>
    public static SettingsSection TabOf(SettingsSection section)
        => section switch
        {
            SettingsSection.Blocked => SettingsSection.Privacy,
            SettingsSection.Help => SettingsSection.General,
            SettingsSection.Danger => SettingsSection.Protection,
            SettingsSection.Theme => SettingsSection.Appearance,
            _ => section,
        };

    /// <summary>
    /// The canonical link to a section, for references that should land on it.
    /// </summary>
    public static string Href(SettingsSection section)
        => "/settings/" + section.ToString().ToLowerInvariant();
}
