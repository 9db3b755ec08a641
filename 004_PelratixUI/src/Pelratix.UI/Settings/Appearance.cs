using System.Globalization;
using Pelratix.Client.Preferences;
using Pelratix.Client.Sessions;
using Microsoft.JSInterop;

namespace Pelratix.UI.Settings;

/// <summary>
/// The visual settings of one device: color scheme, accent and chat background.
/// The theme and the chat background are kept locally, in <see cref="ISettings"/>.
/// The accent of a logged-in user is no local setting:
/// it lives on the profile, so every device of the user shows it.
/// </summary>
public sealed class Appearance
{
    /// <summary>The accent used when no other applies.</summary>
    public const int DefaultPalette = 205;

    /// <summary>The accents a profile may pick, in the order they are offered.</summary>
    public static IReadOnlyList<int> Palettes { get; } = [220, 205, 190, 268, 320, 341, 242, 138, 244, 191, 322, 134, 69];

    /// <summary>
    /// These keys name stored values; renaming one loses what a device already saved.
    /// </summary>
    private const string ThemeKey = "theme";
    private const string PaletteKey = "palette";
    private const string ChatBackgroundKey = "chat-background";
    private const string Off = "off";

    private readonly ISettings settings;
    private readonly IJSRuntime script;
    private readonly Session session;

    private int? _painted;

    public Appearance(ISettings settings, IJSRuntime script, Session session)
    {
        this.settings = settings;
        this.script = script;
        this.session = session;
    }

    /// <summary>Choice of the theme; dark when none was made.</summary>
    public ThemeMode Theme => Enum.TryParse<ThemeMode>(settings.Get(ThemeKey), true, out var chosen)
                              && Enum.IsDefined(chosen)
        ? chosen
        : ThemeMode.Dark;

    /// <summary>
    /// The accent in use: the profile's for a ready session, the temporary one while
    /// a temporary account is awaited, else the default.
    /// </summary>
    public int Palette =>
        session.Stage is not Stage.Open
            ? (session.WaitingTemporaryExpiresAt is not null ? 1000 : DefaultPalette)
        : session.Theme is 1000 ||
          Palettes.Contains(session.Theme) ? session.Theme
        : DefaultPalette;

    /// <summary>Whether chats show their background: on unless it was turned off.</summary>
    public bool HasChatBackground => settings.Get(ChatBackgroundKey) != Off;

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or spaces, and the value must also be
    /// among Palettes.
    /// </summary>
    private int? DevicePalette => int.TryParse(settings.Get(PaletteKey), NumberStyles.None,
                                      CultureInfo.InvariantCulture, out var picked) && Palettes.Contains(picked)
        ? picked
        : null;

    /// <summary>Picking a theme applies right away: there is nothing to confirm, so there is nothing to lose.</summary>
    public ValueTask ChooseAsync(ThemeMode theme)
    {
        // Stored lowercase; Theme parses case-insensitively, and IsDefined rejects numeric strings
        // that TryParse would accept.
        settings.Set(ThemeKey, theme.ToString().ToLowerInvariant());
        return ApplyAsync();
    }

    /// <summary>
    /// The account's accent, published for every device of the user.
    /// On a device without an account there is no account to publish it to, and a
    /// number that changes nothing is still work — so there it is a no-op.
    /// </summary>
    public async ValueTask ChoosePaletteAsync(int palette)
    {
        // An accent outside Palettes, or one picked without an open session, changes nothing.
        if (!Palettes.Contains(palette) || session.Stage is not Stage.Open)
            return;

        await session.SetThemeAsync(palette, CancellationToken.None);
        await ApplyAsync();
    }

    public ValueTask UseChatBackgroundAsync(bool isOn)
    {
        // Null removes the key, so "on" is the absence of "off".
        settings.Set(ChatBackgroundKey, isOn ? null : Off);
        return ApplyAsync();
    }

    /// <summary>
    /// Moves a leftover device accent to the profile, then paints the theme,
    /// the accent and the chat background.
    /// </summary>
    public async ValueTask ApplyAsync()
    {
        // Adoption goes first, so the accent painted is the profile's.
        await AdoptDevicePaletteAsync();

        // Recorded so FollowAsync can skip an unchanged accent.
        _painted = Palette;

        await script.InvokeVoidAsync("pelratix.looks.apply",
            Theme.ToString().ToLowerInvariant(), Palette, !HasChatBackground);
    }

    /// <summary>
    /// Called as the live page opens. The look is painted again only when the
    /// accent differs from the one painted last.
    /// </summary>
    public async ValueTask FollowAsync()
    {
        await AdoptDevicePaletteAsync();

        if (Palette != _painted)
            await ApplyAsync();
    }

    /// <summary>
    /// An accent picked on this device before it had an account moves to the profile
    /// once the account is ready and has no accent of its own, and is then forgotten locally.
    /// </summary>
    private async ValueTask AdoptDevicePaletteAsync()
    {
        // Only an open, non-burner session whose theme is 0 adopts the local accent, and only a
        // valid one.
        if (session.Stage is not Stage.Open || session.IsBurner || session.Theme is not 0 ||
            DevicePalette is not { } palette)
            return;

        // The local key is cleared before publishing, so the accent is adopted at most once.
        settings.Set(PaletteKey, null);
        await session.SetThemeAsync(palette, CancellationToken.None);
    }
}
