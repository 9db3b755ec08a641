namespace Pelratix.UI.Design;

/// <summary>A row in a <see cref="SettingsCard"/>.</summary>
/// <remarks>Passing <see cref="IsOn"/> makes the whole row a fat tap target for its toggle; <see cref="Href"/> makes it a link; <see cref="OnClick"/> makes it a button. Anything else is a plain display row.</remarks>
public partial class SettingRow : ComponentBase
{
    /// <summary>The leading glyph.</summary>
    [Parameter]
    public Glyph? Glyph { get; set; }

    /// <summary>The row's title.</summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>An optional secondary line under the title, in faint ink.</summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>The trailing value text.</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>The toggle's state. Supplying it turns the whole row into a fat tap target for that toggle.</summary>
    [Parameter]
    public bool? IsOn { get; set; }

    /// <summary>Raised when the toggle flips.</summary>
    [Parameter]
    public EventCallback<bool> IsOnChanged { get; set; }

    /// <summary>Whether the title wears the danger colour, for destructive choices.</summary>
    [Parameter]
    public bool IsDanger { get; set; }

    /// <summary>Whether the row is disabled.</summary>
    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>Whether to show the trailing chevron. On by default for rows that navigate or detail.</summary>
    [Parameter]
    public bool HasChevron { get; set; } = true;

    /// <summary>Raised when a button row is pressed.</summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>The destination, when the row is a link.</summary>
    [Parameter]
    public string? Href { get; set; }
}
