/*
 * Renders a glyph as a fixed-style stroked SVG. The glyph's markup is looked up by `Glyph` and
 * placed inside a 24-unit viewBox. The `Size` parameter sets both width and height, so the drawing
 * scales while the stroke style stays the same.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>One of the app's own glyphs, drawn from the project-owned set.</summary>
public class Icon : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public required Glyph Glyph { get; set; }

    [Parameter]
    public int Size { get; set; } = 24;

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Wrapping the lookup in `MarkupString` inserts the glyph's SVG children as raw markup rather
    /// than escaped text.
    /// </summary>
    private MarkupString Markup =>
        new(Glyphs.Markup[Glyph]);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // When `Class` is null the concatenation still yields "glyph ", so the base class is
        // always present.
        builder.AddAttribute(1, "class", "glyph " + Class);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "1.5");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Hides the decorative SVG from assistive technology; the accessible name belongs to
        // whatever contains it.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddAttribute(11, "focusable", "false");
        builder.AddContent(13, Markup);
        builder.CloseElement();
    }
}
