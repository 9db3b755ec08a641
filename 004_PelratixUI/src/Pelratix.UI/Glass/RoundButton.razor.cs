using System.Collections.Generic;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>The round, vibrant glass button of every full screen's title strip.</summary>
public class RoundButton : ComponentBase
{
    private const string Frame = "focus-ring disabled-dim inline-grid shrink-0 cursor-pointer place-items-center rounded-full transition active:scale-97 phone:tap-target phone:press-tint";

    /// <summary>The Lucide icon's inner markup.</summary>
    [Parameter, EditorRequired]
    public string Shape { get; set; } = "";

    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>An icon drawn only on a phone, for a button whose beside glyph does not read as a small-screen one.</summary>
    [Parameter]
    public string? PhoneShape { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter]
    public bool IsSmall { get; set; }

    /// <summary>Shrinks the plate and glyph only beside (above the phone width); on a phone the plate stays 45px and the glyph 22px.</summary>
    [Parameter]
    public bool IsSmallBeside { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>Markup attributes: a tooltip or ARIA state.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? Attributes { get; set; }

    /// <summary>
    /// IsSmall takes precedence over IsSmallBeside.
    /// </summary>
    private string IconSize => IsSmall ? "size-4 phone:size-5" : IsSmallBeside ? "size-[22px] beside:size-4" : "size-[22px] beside:size-[18px]";

    private string Classes
    {
        get
        {
            // Plate sizes pair with the icon sizes above. Only IsSmall shrinks the plate on a
            // phone.
            var size = IsSmall ? "size-8 phone:size-10" : IsSmallBeside ? "size-[45px] beside:size-8" : "size-[45px] beside:size-9";

            return $"{Frame} {size} glass-round text-label";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", Classes);
        builder.AddAttribute(3, "aria-label", Label);
        // The label doubles as the hover tooltip.
        builder.AddAttribute(4, "title", Label);
        builder.AddAttribute(5, "disabled", IsDisabled);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // Added after the fixed attributes, so a captured attribute of the same name, such as
        // class or title, replaces the fixed one.
        builder.AddMultipleAttributes(7, Attributes);

        // With a phone glyph, two icons render, each hidden at the other breakpoint.
        if (PhoneShape is null)
        {
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Shape", Shape);
            builder.AddComponentParameter(10, "Class", IconSize);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Shape", Shape);
            builder.AddComponentParameter(13, "Class", $"{IconSize} phone:hidden");
            builder.CloseComponent();

            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Shape", PhoneShape);
            builder.AddComponentParameter(17, "Class", $"{IconSize} beside:hidden");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
