/*
 * Renders the browser welcome screen inside a Water component: a logo, an alert shown only when
 * WasErased is set, a title, a lead, one wide primary button and a closing note. The button's
 * click goes straight to the parent through OnLink, so the component keeps no state of its own and
 * decides nothing beyond what its two parameters say.
 */
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.SignIn;

/// <summary>Sends a person without a copy of Pelratix where their existing copy is, and makes no claim about a device a browser cannot see.</summary>
/// <remarks>Everything on it is offered evenly, so which copy a person holds cannot be read off what this screen lets them do.</remarks>
public class BrowserWelcome : ComponentBase
{
    /// <summary>
    /// When true, a paragraph with role alert carrying Messages.Unlock.Erased is rendered above the
    /// title, so assistive technology announces it.
    /// </summary>
    [Parameter] public bool WasErased { get; set; }

    [Parameter] public EventCallback OnLink { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Water>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(2, "section");
            __builder2.AddAttribute(3, "class", "flex w-full max-w-[500px] flex-col items-center gap-3 text-center");
            // Names the section by the h1 whose id is set further down; both strings must stay
            // equal or the label points at nothing.
            __builder2.AddAttribute(4, "aria-labelledby", "welcome-title");
            __builder2.OpenComponent<Logo>(5);
            __builder2.CloseComponent();
            // Sequence numbers 6 to 9 stay fixed whether or not this branch runs, so the renderer
            // can diff the tree correctly when WasErased flips.
            if (WasErased)
            {
                __builder2.OpenElement(6, "p");
                __builder2.AddAttribute(7, "class", "m-0 text-body text-warning");
                __builder2.AddAttribute(8, "role", "alert");
                __builder2.AddContent(9, Messages.Unlock.Erased);
                __builder2.CloseElement();
            }
            __builder2.OpenElement(10, "h1");
            __builder2.AddAttribute(11, "id", "welcome-title");
            __builder2.AddAttribute(12, "class", "m-0 mt-2.5 text-large-title");
            __builder2.AddContent(13, Messages.Welcome.WebTitle);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(14, "\r\n        ");
            __builder2.OpenElement(15, "p");
            __builder2.AddAttribute(16, "class", "m-0 text-title3 text-label-secondary");
            __builder2.AddContent(17, Messages.Welcome.WebLead);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\r\n        ");
            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "mt-3.5 w-full");
            __builder2.OpenComponent<Button>(21);
            __builder2.AddComponentParameter(22, "Tone", ButtonTone.Primary);
            __builder2.AddComponentParameter(23, "IsWide", true);
            // Wraps the parameterless OnLink as a mouse-click callback, so the click's event
            // arguments are dropped and the parent only learns that a click happened.
            __builder2.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLink));
            __builder2.AddAttribute(25, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(26, Messages.Welcome.LinkToPhone);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(27, "\r\n        ");
            __builder2.OpenElement(28, "p");
            __builder2.AddAttribute(29, "class", "m-0 mt-1 text-callout text-label-secondary");
            __builder2.AddContent(30, Messages.Welcome.WebNote);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }
}
