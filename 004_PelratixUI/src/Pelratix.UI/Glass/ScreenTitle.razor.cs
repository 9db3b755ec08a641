using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// A full screen's chrome: its title beside its back button, on a plain page
/// background (no card or toolbar).
/// </summary>
/// <remarks>Uses the fixed 45px control size rather than scaling with Dynamic Type.</remarks>
public class ScreenTitle : ComponentBase
{
    /// <summary>What the screen is about.  The back button supplies the way out, so the title never repeats the word for it.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public EventCallback<MouseEventArgs> OnBack { get; set; }

    [Parameter]
    public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended last so callers can add spacing. A null Class adds nothing.
        builder.AddAttribute(1, "class", $"flex h-[45px] items-center gap-3 {Class}");

        builder.OpenComponent<BackButton>(2);
        // With OnBack unset, the back button still renders but does nothing.
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.CloseComponent();

        builder.OpenElement(5, "h1");
        // min-w-0 lets the flex item shrink, so a long title truncates instead of widening the
        // row.
        builder.AddAttribute(6, "class", "m-0 min-w-0 truncate text-[22px]/7 font-semibold text-label");
        builder.AddContent(7, Title);
        builder.CloseElement();

        builder.CloseElement();
    }
}
