using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>A pane of glass that holds a screen's content on a wider window. A placeholder until the screens' issue writes it.</summary>
public class GlassCard : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "glass-popup flex flex-col rounded-panel p-8");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}
