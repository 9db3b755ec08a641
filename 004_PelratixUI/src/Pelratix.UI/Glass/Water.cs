/*
 * Fills its container with a scrollable page on a gradient background. The page has an optional
 * header and the content centred below it. The header is rendered only when there is a Title or an
 * OnBack handler. A BackButton appears in it only when OnBack has a delegate.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>A full-screen page over the chat background: an optional header with a back
/// button and a title, and the content centred below it.</summary>
public class Water : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnBack { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "relative flex h-full min-h-0 w-full flex-col overflow-auto bg-linear-135 "
            + "from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 font-sans text-label");
        // With no title and no back handler the header is left out completely, so the main area
        // starts at the top.
        if (Title is not null || OnBack.HasDelegate)
        {
            __builder.OpenElement(2, "header");
            __builder.AddAttribute(3, "class", "flex h-[68px] shrink-0 items-center gap-2.5 pr-4 pl-[102px] "
                + "phone:gap-3 phone:pl-3");
            // HasDelegate is false for an unset EventCallback, so no back button is drawn without
            // a handler.
            if (OnBack.HasDelegate)
            {
                __builder.OpenComponent<BackButton>(4);
                __builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
                __builder.CloseComponent();
            }
            if (Title is not null)
            {
                __builder.OpenElement(6, "h1");
                __builder.AddAttribute(7, "class", "m-0 text-body font-semibold phone:text-[22px]/7");
                __builder.AddContent(8, Title);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // flex-1 makes the main area take the height left under the header, and the content is
        // centred inside it both ways.
        __builder.OpenElement(9, "main");
        __builder.AddAttribute(10, "class", "flex flex-1 items-center justify-center px-6 py-10");
        __builder.AddContent(11, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
