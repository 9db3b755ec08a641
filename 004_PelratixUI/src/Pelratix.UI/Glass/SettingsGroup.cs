/*
 * Wraps rows in a section made of an optional heading, a rounded tinted container for
 * ChildContent, and an optional note underneath. When Title is set, the visible h2 names the
 * group. Otherwise Label becomes the section's aria-label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>
/// A titled, rounded, translucent list of rows separated by hairlines — the settings
/// grouping language.
/// </summary>
public class SettingsGroup : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Note { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "flex flex-col");
        // The accessible name comes from Label only when there is no visible Title, and with both
        // null the attribute is omitted.
        __builder.AddAttribute(2, "aria-label", Title is null ? Label : null);
        if (Title is not null)
        {
            __builder.OpenElement(3, "h2");
            __builder.AddAttribute(4, "class", "m-0 px-4 pb-2.5 text-body font-semibold text-label-secondary "
                + "beside:px-0 beside:pb-1.5 beside:text-subheadline beside:font-normal");
            __builder.AddContent(5, Title);
            __builder.CloseElement();
        }
        __builder.OpenElement(6, "div");
        // overflow-hidden clips the rows' hover and press backgrounds to the rounded corners.
        __builder.AddAttribute(7, "class", "flex flex-col overflow-hidden rounded-[15px] border border-solid border-tint/8 "
            + "bg-tint/6 beside:rounded-[12px]");
        __builder.AddContent(8, ChildContent);
        __builder.CloseElement();
        // The note sits outside the tinted container, under it.
        if (Note is not null)
        {
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "class", "m-0 px-4 pt-2 text-subheadline text-label-secondary beside:px-0");
            __builder.AddContent(11, Note);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
