/*
 * Draws the end-of-temporary confirmation as a blocking Dialog whose visibility comes only from
 * the IsOpen parameter. The dialog's own close request, the Cancel button and the End button all
 * lead back to the parent's OnClose callback, so the parent decides when IsOpen turns false. Only
 * the Danger-toned End button goes on to EndAsync, which notifies the parent before asking the
 * session to end the temporary address.
 */
#pragma warning disable 1591

namespace Pelratix.UI.Entry
{
    #line default
    using Microsoft.AspNetCore.Components;
#nullable restore
#line (1,2)-(2,47) "Entry\TemporaryEnd.razor"
using Pelratix.Client.Sessions;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(5,37) "Entry\TemporaryEnd.razor"
using Pelratix.UI.Glass;

#line default
#line hidden
#nullable disable
    public partial class TemporaryEnd : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Pelratix.UI.Glass.Dialog>(0);
            __builder.AddComponentParameter(1, "IsOpen", 
#nullable restore
#line (11,24)-(11,31) "Entry\TemporaryEnd.razor"
 IsOpen

#line default
#line hidden
#nullable disable
            );
            // The dialog is opened with IsBlocking set, leaving what that blocks to Dialog.
            __builder.AddComponentParameter(2, "IsBlocking", 
#nullable restore
#line (12,33)-(12,37) "Entry\TemporaryEnd.razor"
 true

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(3, "Title", 
#nullable restore
#line (13,28)-(13,55) "Entry\TemporaryEnd.razor"
 Messages.Temporary.EndQuestion

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(4, "Message", 
#nullable restore
#line (14,30)-(14,53) "Entry\TemporaryEnd.razor"
 Messages.Temporary.EndLead

#line default
#line hidden
#nullable disable
            );
            // Handing OnClose straight to Dialog means any close the dialog raises itself reaches
            // the same parent handler as Cancel.
            __builder.AddComponentParameter(5, "OnClose", 
#nullable restore
#line (15,30)-(15,39) "Entry\TemporaryEnd.razor"
 OnClose

#line default
#line hidden
#nullable disable
            );
            // The Buttons fragment holds both actions, with Cancel rendered first and End second.
            __builder.AddAttribute(6, "Buttons", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Button>(7);
                // Cancel only runs the parent's OnClose and ends nothing.
                __builder2.AddComponentParameter(8, "OnClick", 
#nullable restore
#line (18,29)-(18,38) "Entry\TemporaryEnd.razor"
 Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClose)

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(10, 
#nullable restore
#line (20,24)-(20,44) "Entry\TemporaryEnd.razor"
        Messages.Common.Cancel

#line default
#line hidden
#nullable disable
                    );
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(11, "\r\n        ");
                __builder2.OpenComponent<global::Pelratix.UI.Glass.Button>(12);
                __builder2.AddComponentParameter(13, "Tone", 
#nullable restore
#line (25,30)-(25,50) "Entry\TemporaryEnd.razor"
 ButtonTone.Danger

#line default
#line hidden
#nullable disable
                );
                // End runs EndAsync, where OnClose is awaited first so the parent can close the
                // dialog before Session.EndTemporaryAsync starts.
                __builder2.AddComponentParameter(14, "OnClick", 
#nullable restore
#line (26,29)-(26,38) "Entry\TemporaryEnd.razor"
 Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EndAsync)

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(15, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(16, 
#nullable restore
#line (28,24)-(28,39) "Entry\TemporaryEnd.razor"
        Messages.Temporary.End

#line default
#line hidden
#nullable disable
                    );
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
