using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>
/// The one skeleton every screen draws: an optional backdrop and header, then a body and an
/// optional footer. Screens hand in content; they do not each reassemble the frame around it.
/// </summary>
public class Screen : ComponentBase
{
    private const string Scope = "b-rz0x3p338z";

    [Parameter]
    public BackdropKind? Backdrop { get; set; }

    [Parameter]
    public RenderFragment? Header { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Footer { get; set; }

    /// <summary>Marks the frame as a single column.</summary>
    [Parameter]
    public bool IsColumn { get; set; } = true;

    /// <summary>
    /// Marks the frame as centred, for bodies such as prose or a loading mark.
    /// </summary>
    [Parameter]
    public bool IsCentered { get; set; }

    /// <summary>
    /// Passed through to the body as-is, so the keyboard-following logic can find the container
    /// whose height responds to the viewport.
    /// </summary>
    [Parameter]
    public string? BodyId { get; set; }

    /// <summary>
    /// Marks the frame as a hero screen.
    /// </summary>
    [Parameter]
    public bool IsHero { get; set; }

    /// <summary>
    /// The frame's children keep a fixed order: backdrop, header, body, footer.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // "bare" marks a frame with no Header. IsColumn defaults to true, so "column" is present
        // unless a screen opts out.
        builder.AddAttribute(1, "class", "frame " + (IsHero ? "is-hero" : null) + " " + (IsCentered ? "centered" : null) + " " + (IsColumn ? "column" : null) + " " + (Header is null ? "bare" : null));
        builder.AddAttribute(2, Scope);

        if (Backdrop is { } kind)
        {
            builder.OpenComponent<Backdrop>(3);
            builder.AddComponentParameter(4, "Kind", kind);
            builder.CloseComponent();
        }

        // Rendered without a wrapper, so the header's own root element (e.g. NavBar's div) sits
        // directly in the frame. A null Header adds nothing.
        builder.AddContent(5, Header);
        builder.AddMarkupContent(6, "\r\n    ");

        // The main element is always emitted, even with no ChildContent, unlike the footer wrapper
        // below.
        builder.OpenElement(7, "main");
        builder.AddAttribute(8, "class", "body");
        // A null BodyId omits the id attribute.
        builder.AddAttribute(9, "id", BodyId);
        builder.AddAttribute(10, Scope);
        builder.AddContent(11, ChildContent);
        builder.CloseElement();

        if (Footer is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "footer");
            builder.AddAttribute(14, Scope);
            builder.AddContent(15, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
