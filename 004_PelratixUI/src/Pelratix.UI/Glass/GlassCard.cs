using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>A pane of glass that holds a screen's content, centred on a wider window, as the dialogs' panel does.</summary>
public class GlassCard : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "glass-popup flex w-[440px] max-w-[calc(100vw-32px)] flex-col items-center gap-4 rounded-window p-8 text-center");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}
