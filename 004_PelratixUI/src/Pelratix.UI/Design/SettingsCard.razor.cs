namespace Pelratix.UI.Design;

/// <summary>A grouped card of setting rows, plus its caption and the footnote beneath.</summary>
public partial class SettingsCard : ComponentBase
{
    private readonly string _id = $"card-{Guid.NewGuid():N}";

    /// <summary>The card's title, above its rows.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>Footnote text rendered beneath the card, in faint ink.</summary>
    [Parameter]
    public string? Note { get; set; }

    /// <summary>Whether the card wears the danger treatment, for a destructive group.</summary>
    [Parameter]
    public bool IsDanger { get; set; }

    /// <summary>The rows (and dividers) of the card.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }
}
