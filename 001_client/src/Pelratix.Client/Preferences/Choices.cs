using System.Globalization;

namespace Pelratix.Client.Preferences;

/// <summary>
/// The holder's choices of how letters and calls go, held where the settings
/// are, one value per key, changed one at a time.
/// </summary>
internal sealed class Choices(ISettings settings, Action changed)
{
    private const string Off = "off";

    /// <summary>How long a letter lasts by default, until the holder changes it.</summary>
    public static readonly TimeSpan DefaultNewLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// How long a letter lasts by default, or <see langword="null"/> when the
    /// holder has turned that off.
    /// </summary>
    public TimeSpan? DefaultLifetime
    {
        // Checked before parsing: Span would read "off" as no value and fall back to seven days,
        // so turning it off would look unset.
        get => settings.Get("default-lifetime") == Off
            ? null
            : settings.Span("default-lifetime") ?? DefaultNewLifetime;
        // Stored as whole seconds with the fraction dropped, as Span reads it: 90.5 seconds is
        // stored as "90".
        set => settings.Set(
            "default-lifetime",
            value is { } defaultLifetime
                ? ((long)defaultLifetime.TotalSeconds).ToString(CultureInfo.InvariantCulture) : Off);
    }

    /// <summary>
    /// Whether calls go through the relay only.
    /// </summary>
    public bool CallsThroughRelayOnly
    {
        get => settings.Flag("relay-only-calls", fallback: true);
        set => settings.SetFlag("relay-only-calls", value);
    }

    /// <summary>Whether objectionable material is filtered out, held with the rest.</summary>
    public bool FiltersObjectionable
    {
        get => settings.Flag("filters-objectionable", fallback: true);
        set
        {
            settings.SetFlag("filters-objectionable", value);
            // Raised only after the value is stored, so a listener reads the new one; the relay
            // setting raises nothing.
            changed();
        }
    }

    /// <summary>Whether the holder shows when they are composing, held with the rest.</summary>
    public bool ShowsTyping
    {
        get => settings.Flag("shows-typing", fallback: true);
        set
        {
            settings.SetFlag("shows-typing", value);
            changed();
        }
    }
}
