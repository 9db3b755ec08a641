namespace Pelratix.UI.Calls;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// The stage behind a call card — stars for a voice call, and for a video call only at night —
/// holding the card in its column. Render-only.
/// </summary>
public class CallStage : ComponentBase
{
    /// <summary>
    /// Whether the stage is for a video call, otherwise voice.
    /// </summary>
    [Parameter]
    public bool IsVideo { get; set; }

    /// <summary>
    /// Whether it is night.
    /// </summary>
    [Parameter]
    public bool IsNight { get; set; }

    /// <summary>
    /// What the stage holds in its column.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed per position, so the optional stars at 3 never shift the
        // column's numbers and the renderer can match them across renders.
        __builder.OpenElement(0, "div");
        // A false flag puts nothing in its slot, so a voice call by day gets "call-stage" followed
        // by two spaces.
        __builder.AddAttribute(1, "class", $"call-stage {(IsVideo ? "is-video" : null)} {(IsNight ? "is-night" : null)}");
        __builder.AddAttribute(2, "b-3ggi5m81nf");
        // Stars show for every voice call, and for a video call only at night.
        if (!IsVideo || IsNight)
        {
            __builder.AddMarkupContent(3, "<span class=\"stars\" aria-hidden=\"true\" b-3ggi5m81nf></span>");
        }

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "column");
        __builder.AddAttribute(6, "b-3ggi5m81nf");
        __builder.AddContent(7, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
