using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>The orbit beside empty state text: two rings and a scatter of stars around a bare moon.</summary>
public class EmptyOrbit : ComponentBase
{
    /// <summary>The coordinates behind the moon, from the account identifier. Kept whole; <see cref="Moon"/> derives the palette.</summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // 176 pt: the two rings and five accent stars.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "relative inline-block size-44 shrink-0");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddMarkupContent(3, "<svg class=\"absolute inset-0 size-full\" viewBox=\"0 0 176 176\" fill=\"none\"><circle cx=\"88\" cy=\"88\" r=\"87.6\" class=\"stroke-tint/14\" stroke-width=\"0.8\"></circle>\r\n        <circle cx=\"88\" cy=\"88\" r=\"62.1\" class=\"stroke-tint/14\" stroke-width=\"0.8\"></circle>\r\n        <circle cx=\"19.5\" cy=\"57.5\" r=\"1.5\" class=\"fill-accent\"></circle>\r\n        <circle cx=\"153\" cy=\"39\" r=\"1\" class=\"fill-accent\"></circle>\r\n        <circle cx=\"161.5\" cy=\"121.5\" r=\"1.5\" class=\"fill-accent\"></circle>\r\n        <circle cx=\"49\" cy=\"158\" r=\"1\" class=\"fill-accent\"></circle>\r\n        <circle cx=\"107\" cy=\"7\" r=\"1\" class=\"fill-accent\"></circle></svg>\r\n    ");

        // The 77 pt moon, 50 pt in from the top and leading edges.
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "absolute top-[50px] left-[50px] flex");
        builder.OpenComponent<Moon>(6);
        builder.AddComponentParameter(7, nameof(Moon.Seed), Seed);
        builder.AddComponentParameter(8, nameof(Moon.Size), 77);
        builder.AddComponentParameter(9, nameof(Moon.IsBare), true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
