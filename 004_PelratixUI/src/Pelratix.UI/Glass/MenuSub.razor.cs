using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>
/// One submenu header inside a <see cref="Menu"/>: a row with a chevron,
/// followed by a nested <c>popover="auto"</c> panel that holds its
/// <see cref="ChildContent"/>.
/// </summary>
public class MenuSub : ComponentBase
{
    /// <summary>The header's own label.</summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>A leading <see cref="Icon"/> mark's inner markup.</summary>
    [Parameter]
    public string? Shape { get; set; }

    /// <summary>The header's current value, trailing and muted, next to the
    /// chevron. Unset, the row carries only the chevron.</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>This sub-menu's own items, rendered into its own panel.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "role", "menuitem");
        builder.AddAttribute(3, "aria-haspopup", "menu");
        // This render always writes "false". The aria-expanded:bg-tint/12 class keys the header's
        // highlight off this attribute.
        builder.AddAttribute(4, "aria-expanded", "false");
        builder.AddAttribute(5, "tabindex", "-1");
        builder.AddAttribute(6, "data-submenu");
        builder.AddAttribute(7, "class", "flex h-7 w-full shrink-0 cursor-pointer items-center gap-2 rounded-menu-item px-2.5 text-left text-body text-label outline-none focus:bg-tint/12 aria-expanded:bg-tint/12");
        if (Shape is not null)
        {
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Shape", Shape);
            builder.AddComponentParameter(10, "Class", "size-4 shrink-0");
            builder.CloseComponent();
        }
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "min-w-0 flex-1 truncate");
        builder.AddContent(13, Label);
        builder.CloseElement();
        if (Value is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "shrink-0 text-label-secondary");
            builder.AddContent(16, Value);
            builder.CloseElement();
        }
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Shape", "<path d=\"m9 18 6-6-6-6\" />");
        builder.AddComponentParameter(19, "Class", "size-3 shrink-0 text-label-secondary");
        builder.AddComponentParameter(20, "Stroke", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
        // The panel is the button's next sibling, not its child, because a button must not contain
        // the menu's own buttons.
        builder.AddMarkupContent(21, "\r\n");
        builder.OpenElement(22, "div");
        // popover="auto" gives light dismiss. Opening another auto popover that is not nested in
        // this one closes it.
        builder.AddAttribute(23, "popover", "auto");
        builder.AddAttribute(24, "role", "menu");
        // The panel is named after its header, so both speak the same Label.
        builder.AddAttribute(25, "aria-label", Label);
        // fixed, inset-auto and m-0 clear the browser's default popover centering (inset 0, margin
        // auto) so the panel can be placed.
        builder.AddAttribute(26, "class", "pop-in glass-popup fixed inset-auto m-0 open:flex w-[180px] flex-col overflow-visible rounded-menu p-[5px] outline-none");
        builder.AddContent(27, ChildContent);
        builder.CloseElement();
    }
}
