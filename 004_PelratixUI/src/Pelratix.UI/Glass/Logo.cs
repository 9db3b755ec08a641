/*
 * Draws the brand mark beside the wordmark text as one inline group, which assistive technology
 * sees as a single image.
 */
namespace Pelratix.UI.Glass;

/// <summary>Mark plus wordmark.</summary>
public class Logo : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
        __builder.OpenElement(0, "span");
        // Under the phone variant the whole group is zoomed by 1.22, so the mark and the text grow
        // together.
        __builder.AddAttribute(1, "class", "inline-flex items-center gap-3.5 phone:[zoom:1.22]");
        // The img role, with the wordmark as aria-label, names the whole group once. The visible
        // wordmark span below is aria-hidden, so it is not read a second time.
        __builder.AddAttribute(2, "role", "img");
        __builder.AddAttribute(3, "aria-label", Messages.Brand.Wordmark);
        __builder.OpenComponent<Moon>(4);
        __builder.AddComponentParameter(5, "IsMark", true);
        __builder.AddComponentParameter(6, "Size", 50);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n    ");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "font-brand text-[36px] leading-[44px] font-medium tracking-[-0.03em] text-label");
        __builder.AddAttribute(10, "aria-hidden", "true");
        __builder.AddContent(11, Messages.Brand.Wordmark);
        __builder.CloseElement();
        __builder.CloseElement();
#pragma warning restore ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
    }
}
