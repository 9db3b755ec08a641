/*
 * Renders a round button that shows only a 24-pixel `Icon`. `Label` supplies both the accessible
 * name and the tooltip. Clicks pass through `ClickAsync`, which drops clicks while disabled or
 * while an earlier `OnClick` is still awaiting. `IsOn` becomes aria-pressed only when it is set.
 * Attributes captured from the caller are splatted just before the click handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>A round, symbol-only action.</summary>
public class IconButton : ComponentBase
{
    /// <summary>
    /// True only while an `OnClick` invocation is awaiting; it drives the re-entry guard and the
    /// aria-busy state.
    /// </summary>
    private bool _isRunning;

    [Parameter]
    [EditorRequired]
    public required Glyph Glyph { get; set; }

    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    /// <summary>Draws the button raised.</summary>
    [Parameter]
    public bool IsRaised { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>A toggle's state, exposed as aria-pressed; actions leave it
    /// out.</summary>
    [Parameter]
    public bool? IsOn { get; set; }

    [Parameter]
    public EventCallback OnClick { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object?>? Attributes { get; set; }

    /// <summary>
    /// Null makes Blazor omit aria-pressed, so plain actions don't announce a toggle state.
    /// </summary>
    private string? Pressed =>
        IsOn switch { true => "true", false => "false", null => null };

    private async Task ClickAsync()
    {
        // Prevents double submission: a second click during a slow handler returns at once instead
        // of running `OnClick` again.
        if (_isRunning || IsDisabled)
            return;

        _isRunning = true;
        try
        {
            await OnClick.InvokeAsync();
        }
        finally
        {
            // Cleared in finally so a throwing handler cannot leave the button stuck busy.
            _isRunning = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "round-button " + (IsRaised ? "is-raised" : null));
        builder.AddAttribute(3, "disabled", IsDisabled);
        // Emitted only while running, because Blazor leaves out null-valued attributes.
        builder.AddAttribute(4, "aria-busy", _isRunning ? "true" : null);
        builder.AddAttribute(5, "aria-disabled", _isRunning ? "true" : null);
        builder.AddAttribute(6, "aria-label", Label);
        builder.AddAttribute(7, "title", Label);
        builder.AddAttribute(8, "aria-pressed", Pressed);
        // Caller attributes come after type, class and the aria attributes, so they can override
        // them. The onclick that follows wins over any caller onclick.
        builder.AddMultipleAttributes(9, Attributes);
        // Passing this as the receiver re-renders this component around the awaited handler, so
        // aria-busy appears and then clears.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));

        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Glyph", Glyph);
        builder.AddComponentParameter(14, "Size", 24);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
