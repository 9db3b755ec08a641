/*
 * Renders the consent block: a checkbox bound to IsAccepted, the acceptance sentence with the
 * terms link placed between Before and After, and a note below. The checkbox is one-way, because a
 * change runs ChangeAsync, which only reports the new value through IsAcceptedChanged, so the box
 * stays in step only if the parent feeds that value back into IsAccepted. IsCentered adds a class
 * on the outer block.
 */
#pragma warning disable 1591

namespace Pelratix.UI.Entry
{
    #line default
    using Microsoft.AspNetCore.Components;
    public partial class TermsConsent : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            // When IsCentered is false the null concatenates as empty, leaving the class as "terms
            // " with a trailing space.
            __builder.AddAttribute(1, "class", "terms " + (
#nullable restore
#line (1,16)-(1,41) "Entry\TermsConsent.razor"
                 IsCentered ? "is-centered" : null

#line default
#line hidden
#nullable disable
            ));
            // This attribute repeats on every element so that the component's scoped stylesheet
            // from Blazor CSS isolation applies to it.
            __builder.AddAttribute(2, "b-s7ptqu9210");
            __builder.OpenElement(3, "label");
            __builder.AddAttribute(4, "class", "consent");
            __builder.AddAttribute(5, "b-s7ptqu9210");
            __builder.OpenElement(6, "input");
            __builder.AddAttribute(7, "type", "checkbox");
            __builder.AddAttribute(8, "class", "consent-box");
            __builder.AddAttribute(9, "checked", 
#nullable restore
#line (3,41)-(3,52) "Entry\TermsConsent.razor"
                   IsAccepted

#line default
#line hidden
#nullable disable
            );
            // The handler receives ChangeEventArgs, whose Value ChangeAsync tests for a boolean
            // true.
            __builder.AddAttribute(10, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line (3,65)-(3,75) "Entry\TermsConsent.razor"
                                      ChangeAsync

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(11, "b-s7ptqu9210");
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n        ");
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "consent-text");
            __builder.AddAttribute(15, "b-s7ptqu9210");
            // Before, the link text and After are added as separate text nodes, so the message's
            // own wording on each side of {0} surrounds the link.
            __builder.AddContent(16, 
#nullable restore
#line (5,13)-(5,19) "Entry\TermsConsent.razor"
                 Before

#line default
#line hidden
#nullable disable
            );
            __builder.OpenElement(17, "a");
            __builder.AddAttribute(18, "href", TermsPage);
            // The terms open in a new tab, and rel keeps that tab from getting a reference to this
            // page or a referrer.
            __builder.AddAttribute(19, "target", "_blank");
            __builder.AddAttribute(20, "rel", "noopener noreferrer");
            __builder.AddAttribute(21, "b-s7ptqu9210");
            __builder.AddContent(22, 
#nullable restore
#line (6,11)-(6,47) "Entry\TermsConsent.razor"
                          Messages.Welcome.TermsLink

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddContent(23, 
#nullable restore
#line (6,61)-(6,66) "Entry\TermsConsent.razor"
                         After

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n    ");
            __builder.OpenElement(25, "p");
            __builder.AddAttribute(26, "class", "terms-note");
            __builder.AddAttribute(27, "b-s7ptqu9210");
            __builder.AddContent(28, 
#nullable restore
#line (8,36)-(8,58) "Entry\TermsConsent.razor"
                                    Messages.Welcome.TermsNote

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
