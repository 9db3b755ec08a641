/*
 * Draws the brand logo as a span holding a mark-style `Moon` followed by the wordmark text. The
 * `IsThumb` flag both shrinks the moon, to 39px instead of 56px, and adds a "thumb" class to the
 * outer span.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>The moon mark beside the wordmark; the thumb draws the mark
/// smaller.</summary>
public class Logo : ComponentBase
{
    [Parameter]
    public bool IsThumb { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "logo " + (IsThumb ? "thumb" : null));

        builder.OpenComponent<Moon>(3);
        // `IsMark` makes `Moon` use the fixed mark look instead of a seeded one. That look has no
        // halo at either size.
        builder.AddComponentParameter(4, "IsMark", true);
        builder.AddComponentParameter(5, "Size", IsThumb ? 39 : 56);
        builder.CloseComponent();

        // Literal whitespace keeps a visible gap between the inline mark and the wordmark span.
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "wordmark");
        builder.AddContent(10, Messages.Brand.Wordmark);
        builder.CloseElement();

        builder.CloseElement();
    }
}
