/*
 * Renders one tab-bar link, with an icon over a caption. IsSelected gives it the tinted chip, the
 * accent colour and a semibold caption, and marks it aria-current="page". IsDisabled only sets
 * aria-disabled and takes it out of Tab order; the href stays in place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>One item in a tab bar: a 22pt icon above caption text, riding a small
/// inset glass chip when it is the viewed screen.</summary>
public class Tab : ComponentBase
{
    [Parameter, EditorRequired] public string Href { get; set; } = "";
    [Parameter, EditorRequired] public string Shape { get; set; } = "";
    [Parameter, EditorRequired] public string Text { get; set; } = "";
    [Parameter] public bool IsSelected { get; set; }
    [Parameter] public bool IsDisabled { get; set; }

    private const string Frame =
        "focus-ring disabled-dim flex h-[50px] w-[76px] shrink-0 over-chat:w-[84px] flex-col items-center " +
        "justify-center gap-0.5 rounded-[10px] no-underline transition active:scale-97";

    /// <summary>
    /// Only unselected tabs get hover and press tints, since the selected one already sits on the
    /// bg-tint/10 chip.
    /// </summary>
    private string Classes => IsSelected
        ? Frame + " bg-tint/10 text-accent"
        : Frame + " text-label-secondary hover:bg-tint/6 active:bg-tint/10";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "a");
        __builder.AddAttribute(1, "href", Href);
        __builder.AddAttribute(2, "class", Classes);
        // "page" tells assistive technology that this link is the current screen, and null drops
        // the attribute for the other tabs.
        __builder.AddAttribute(3, "aria-current", IsSelected ? "page" : null);
        __builder.AddAttribute(4, "aria-disabled", IsDisabled ? "true" : null);
        __builder.AddAttribute(5, "tabindex", IsDisabled ? "-1" : null);
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Shape", Shape);
        __builder.AddComponentParameter(8, "Class", "size-[22px]");
        __builder.CloseComponent();
        __builder.OpenElement(9, "span");
        // Selection changes the caption's weight as well as its colour.
        __builder.AddAttribute(10, "class", "text-subheadline " + (IsSelected ? "font-semibold" : "font-medium"));
        __builder.AddContent(11, Text);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
