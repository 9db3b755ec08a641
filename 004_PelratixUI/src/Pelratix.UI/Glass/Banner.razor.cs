using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>
/// A strip of text giving feedback, with optional trailing content.
/// </summary>
public class Banner : ComponentBase
{
    /// <summary>The strip's text (required).</summary>
    [Parameter]
    [EditorRequired]
    public string Text { get; set; } = "";

    /// <summary>The colour treatment of the strip.</summary>
    [Parameter]
    public BannerTone Tone { get; set; }

    /// <summary>
    /// Whether a spinner leads the text, for feedback that cannot say how far along it is.
    /// </summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// A coloured glyph leading the text. Ignored while <see cref="IsBusy"/>,
    /// whose spinner already occupies that place.
    /// </summary>
    [Parameter]
    public string? Shape { get; set; }

    /// <summary>Trailing content, laid out at the strip's right edge (a <see cref="Button"/>, usually small).</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        bool isDanger = Tone == BannerTone.Danger;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex min-h-10 w-full items-center gap-2 rounded-[10px] py-1.5 pr-1.5 pl-3 phone:min-h-[50px] phone:gap-2.5 phone:rounded-[12.5px] phone:pl-[15px] text-body font-medium text-label "
                                         + (isDanger ? "bg-danger/14" : "bg-tint/8"));
        builder.AddAttribute(2, "role", isDanger ? "alert" : "status");

        if (IsBusy)
        {
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Shape", "<path d=\"M21 12a9 9 0 1 1-6.219-8.56\" />");
            builder.AddComponentParameter(5, "Class", "size-3.5 shrink-0 text-label-secondary motion-safe:animate-spin phone:size-5");
            builder.AddComponentParameter(6, "Stroke", 2.5);
            builder.CloseComponent();
        }
        else if (Shape != null)
        {
            builder.OpenComponent<Icon>(7);
            builder.AddComponentParameter(8, "Shape", Shape);
            builder.AddComponentParameter(9, "Class", isDanger ? "size-4 shrink-0 text-danger phone:size-5" : "size-4 shrink-0 text-label-secondary phone:size-5");
            builder.CloseComponent();
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "min-w-0 flex-1");
        builder.AddContent(12, Text);
        builder.CloseElement();

        builder.AddContent(14, ChildContent);
        builder.CloseElement();
    }
}
