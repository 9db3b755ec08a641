/*
 * Renders the page at /temporary from the Session's pending temporary address, and draws nothing
 * when there is none while the code-behind redirects home. Inside a Water wrapper sits one
 * labelled section holding a Moon seeded by the address symbols, the Title heading, the address
 * itself, an explanation, a warning note carrying Lead, and two buttons. The Start button calls
 * StartAsync and shows loading while _isStarting is set, and the Back button calls Back and is
 * disabled for that same time, so the two actions cannot overlap. The text properties and the
 * timer-driven re-renders come from the code-behind.
 */
#pragma warning disable 1591

namespace Pelratix.UI.Entry
{
    #line default
    using Microsoft.AspNetCore.Components;
#nullable restore
#line (1,2)-(2,47) "Entry\TemporaryAddress.razor"
using Pelratix.Client.Sessions;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(5,37) "Entry\TemporaryAddress.razor"
using Pelratix.UI.Glass;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,2)-(7,38) "Entry\TemporaryAddress.razor"
using Pelratix.UI.Layout;

#line default
#line hidden
#nullable disable
#nullable restore
#line (8,2)-(9,47) "Entry\TemporaryAddress.razor"
using Pelratix.UI.Settings;

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,2)-(11,36) "Entry\TemporaryAddress.razor"
using Pelratix.UI.Words;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/temporary")]
    public partial class TemporaryAddress : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
#nullable restore
#line (13,2)-(72,8) "Entry\TemporaryAddress.razor"
// The pattern both checks for null and captures the address once, so every use below reads the
// same value within this render.
if (Session.TemporaryAddress is { } address)
{

#line default
#line hidden
#nullable disable
            // The integer given to each builder call is a fixed sequence number that Blazor uses
            // to match nodes between renders; they must stay unique and in ascending order within
            // this method when elements are added or moved.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "contents");
            __builder.AddAttribute(2, "data-palette", 
#nullable restore
#line (18,23)-(18,27) "Entry\TemporaryAddress.razor"
                             1000

#line default
#line hidden
#nullable disable
            );
            // Everything up to the matching CloseComponent is handed to Water as its ChildContent
            // fragment.
            __builder.OpenComponent<global::Pelratix.UI.Glass.Water>(3);
            __builder.AddAttribute(4, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(5, "section");
                __builder2.AddAttribute(6, "class", "flex w-full max-w-[420px] flex-col items-center text-center phone:mt-10 phone:self-start");
                // Points screen readers at the heading below, whose id is set to the same value.
                __builder2.AddAttribute(7, "aria-labelledby", "temporary-title");
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Moon>(8);
                __builder2.AddComponentParameter(9, "Seed", 
#nullable restore
#line (20,36)-(20,50) "Entry\TemporaryAddress.razor"
 address.Symbols

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(10, "Size", 
#nullable restore
#line (21,38)-(21,41) "Entry\TemporaryAddress.razor"
 112

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(11, "IsBare", 
#nullable restore
#line (22,39)-(22,43) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(12, "IsGlowing", 
#nullable restore
#line (23,43)-(23,47) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseComponent();
                // The markup strings between elements carry only the source whitespace and line
                // breaks.
                __builder2.AddMarkupContent(13, "\r\n                ");
                __builder2.OpenElement(14, "h1");
                __builder2.AddAttribute(15, "class", "m-0 mt-7 text-title1");
                __builder2.AddAttribute(16, "id", "temporary-title");
                __builder2.AddContent(17, 
#nullable restore
#line (25,62)-(25,67) "Entry\TemporaryAddress.razor"
                                              Title

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(18, "\r\n                ");
                __builder2.OpenElement(19, "p");
                // Left-to-right direction and bidi isolation keep the address in its written order
                // inside right-to-left text, and pre-line whitespace on phones lets the line
                // breaks of the split form show.
                __builder2.AddAttribute(20, "class", "m-0 mt-3 font-code text-mono-title font-medium [direction:ltr] [unicode-bidi:isolate] phone:whitespace-pre-line");
                // Screen readers always get the one-line Display form, even when the visible text
                // is broken into lines.
                __builder2.AddAttribute(21, "aria-label", 
#nullable restore
#line (26,121)-(26,132) "Entry\TemporaryAddress.razor"
                                                 address.Display

#line default
#line hidden
#nullable disable
                );
                // On phone-sized windows the address is split through Lines, which hands it to
                // AddressLines.Of; wider windows show Display unchanged.
                __builder2.AddContent(22, 
#nullable restore
#line (27,23)-(27,66) "Entry\TemporaryAddress.razor"
WindowSize.IsPhone ? Lines(address) : address.Display

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\r\n                ");
                __builder2.OpenElement(24, "p");
                __builder2.AddAttribute(25, "class", "m-0 mt-3 text-callout text-label-secondary");
                __builder2.AddContent(26, 
#nullable restore
#line (29,77)-(29,103) "Entry\TemporaryAddress.razor"
                                                           Messages.YourAddress.Lead

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(27, "\r\n                ");
                __builder2.OpenElement(28, "p");
                __builder2.AddAttribute(29, "class", "m-0 mt-8 flex w-full gap-2.5 rounded-[16px] bg-warning/14 px-4 py-3.5 text-left text-callout text-warning");
                // Marks the warning box as a note for assistive technology; its text is Lead,
                // which gives either the expiry clock time or the one-use wording.
                __builder2.AddAttribute(30, "role", "note");
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Icon>(31);
                // Icon takes its drawing as a string of SVG path markup.
                __builder2.AddComponentParameter(32, "Shape", 
#nullable restore
#line (31,36)-(31,155) "Entry\TemporaryAddress.razor"
"<path d=\"m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3\" /> <path d=\"M12 9v4\" /> <path d=\"M12 17h.01\" />"

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(33, "Class", 
#nullable restore
#line (32,23)-(32,41) "Entry\TemporaryAddress.razor"
"size-5 shrink-0"

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(34, "\r\n                    ");
                __builder2.OpenElement(35, "span");
                __builder2.AddContent(36, 
#nullable restore
#line (34,26)-(34,30) "Entry\TemporaryAddress.razor"
  Lead

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(37, "\r\n                ");
                __builder2.OpenElement(38, "div");
                __builder2.AddAttribute(39, "class", "mt-3 flex w-full flex-col gap-2");
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Button>(40);
                __builder2.AddComponentParameter(41, "Tone", 
#nullable restore
#line (37,30)-(37,56) "Entry\TemporaryAddress.razor"
 ButtonTone.Primary

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(42, "IsLarge", 
#nullable restore
#line (38,30)-(38,33) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(43, "IsWide", 
#nullable restore
#line (39,29)-(39,32) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                // While StartAsync awaits the session, _isStarting drives the spinner here; the
                // render that shows it happens when the handler first yields.
                __builder2.AddComponentParameter(44, "IsLoading", 
#nullable restore
#line (40,33)-(40,44) "Entry\TemporaryAddress.razor"
 _isStarting

#line default
#line hidden
#nullable disable
                );
                // The factory ties the callback to this component, so it re-renders when
                // StartAsync first yields and again when its task completes.
                __builder2.AddComponentParameter(45, "OnClick", 
#nullable restore
#line (41,29)-(41,50) "Entry\TemporaryAddress.razor"
 Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StartAsync)

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(46, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(47, 
#nullable restore
#line (43,24)-(43,48) "Entry\TemporaryAddress.razor"
        Messages.Burner.Start

#line default
#line hidden
#nullable disable
                    );
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(48, "\r\n                    ");
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Button>(49);
                __builder2.AddComponentParameter(50, "IsLarge", 
#nullable restore
#line (48,30)-(48,33) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(51, "IsWide", 
#nullable restore
#line (49,29)-(49,32) "Entry\TemporaryAddress.razor"
 true

#line default
#line hidden
#nullable disable
                );
                // Back is disabled during a start so a navigation to settings cannot race the
                // navigation to /chats.
                __builder2.AddComponentParameter(52, "IsDisabled", 
#nullable restore
#line (50,33)-(50,44) "Entry\TemporaryAddress.razor"
 _isStarting

#line default
#line hidden
#nullable disable
                );
                __builder2.AddComponentParameter(53, "OnClick", 
#nullable restore
#line (51,29)-(51,34) "Entry\TemporaryAddress.razor"
 Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Back)

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(55, 
#nullable restore
#line (53,24)-(53,38) "Entry\TemporaryAddress.razor"
        Messages.Common.Back

#line default
#line hidden
#nullable disable
                    );
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            // The Water component and the outer div close last, in reverse order of opening, since
            // the builder needs balanced open and close calls.
            __builder.CloseComponent();
            __builder.CloseElement();
#nullable restore
#line (72,8)-(72,9) "Entry\TemporaryAddress.razor"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
