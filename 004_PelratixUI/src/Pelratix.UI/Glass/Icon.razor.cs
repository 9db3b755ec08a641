using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>A stroke icon, an SVG drawn on the current text colour from the shape the caller passes. Sizes and colours arrive as classes, since Tailwind discovers utilities by reading source.</summary>
public partial class Icon : ComponentBase
{
    /// <summary>The inner SVG elements of the 24-unit viewBox: paths and their primitives, drawing in currentColor.</summary>
    [Parameter, EditorRequired]
    public string Shape { get; set; } = "";

    /// <summary>The Tailwind classes carrying its size and colour.</summary>
    [Parameter]
    public string Class { get; set; } = "size-4 shrink-0";

    /// <summary>The stroke width, in the 24-unit viewBox. 1.75 is the default.</summary>
    [Parameter]
    public double Stroke { get; set; } = 1.75;

    /// <summary>The name announced to VoiceOver. Absent, the icon names what it adorns and stays hidden.</summary>
    [Parameter]
    public string? Label { get; set; }

    private string StrokeWidth => Stroke.ToString(CultureInfo.InvariantCulture);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", Class);
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        builder.AddAttribute(3, "fill", "none");
        builder.AddAttribute(4, "stroke", "currentColor");
        builder.AddAttribute(5, "stroke-width", StrokeWidth);
        builder.AddAttribute(6, "stroke-linecap", "round");
        builder.AddAttribute(7, "stroke-linejoin", "round");
        builder.AddAttribute(8, "role", Label is null ? null : "img");
        builder.AddAttribute(9, "aria-label", Label);
        builder.AddAttribute(10, "aria-hidden", Label is null ? "true" : null);
        builder.AddAttribute(11, "focusable", "false");
        // A shape written in a .razor attribute keeps its quotes as &quot;, which the SVG would not read.
        builder.AddContent(12, (MarkupString)Shape.Replace("&quot;", "\"", StringComparison.Ordinal));
        builder.CloseElement();
    }
}
