/*
 * Renders one settings row as a link, a button or a static div, and the choice is made in that
 * order: an Href wins over OnClick, and with neither the row cannot be clicked. All three forms
 * share the Content fragment. The two clickable forms add the hover and press classes from Leading
 * and a trailing chevron. A disabled link is marked with aria-disabled and left out of Tab order.
 * A disabled button uses the native disabled attribute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// A settings row: leading icon, title + subtitle, then trailing content — a control
/// (Switch, Icon) or muted value text.
/// </summary>
public class SettingRow : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string? Shape { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment? Trailing { get; set; }
    [Parameter] public bool IsDisabled { get; set; }
    [Parameter] public bool IsDanger { get; set; }

    private bool IsOutside => Href?.StartsWith("http", StringComparison.Ordinal) is true;

    private const string Frame =
        "relative flex min-h-12 w-full items-center gap-[12.5px] border-0 bg-transparent px-[17.5px] " +
        "py-2.5 text-left font-sans phone:py-3 [&+&]:before:absolute [&+&]:before:inset-x-[17.5px] " +
        "[&+&]:before:top-0 [&+&]:before:h-px [&+&]:before:bg-tint/8 beside:min-h-[38px] " +
        "beside:gap-2.5 beside:px-3.5 beside:[&+&]:before:inset-x-3.5";

    /// <summary>
    /// Begins with a space so it can be appended straight onto Frame.
    /// </summary>
    private const string Leading =
        " focus-ring-inset disabled-dim cursor-pointer no-underline transition hover:bg-tint/4 active:bg-tint/8";

    /// <summary>
    /// A row gets the interactive classes only when one of the two clickable branches below will
    /// render it.
    /// </summary>
    private string Classes => Href is not null || OnClick.HasDelegate ? Frame + Leading : Frame;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Each branch and Content use their own fixed sequence numbers, so the diff can line up
        // frames between renders even when the row switches form.
        if (Href is not null)
        {
            __builder.OpenElement(0, "a");
            __builder.AddAttribute(1, "href", Href);
            __builder.AddAttribute(2, "class", Classes);
            // A null value makes Blazor leave the attribute out, so same-site links carry no
            // target or rel.
            __builder.AddAttribute(3, "target", IsOutside ? "_blank" : null);
            __builder.AddAttribute(4, "rel", IsOutside ? "noopener" : null);
            __builder.AddAttribute(5, "aria-disabled", IsDisabled ? "true" : null);
            // An anchor has no disabled attribute, so the state is shown with aria-disabled and by
            // taking the link out of Tab order.
            __builder.AddAttribute(6, "tabindex", IsDisabled ? "-1" : null);
            __builder.AddContent(7, Content(isLeading: true));
            __builder.CloseElement();
            return;
        }
        if (OnClick.HasDelegate)
        {
            __builder.OpenElement(8, "button");
            __builder.AddAttribute(9, "type", "button");
            __builder.AddAttribute(10, "class", Classes);
            // A false bool makes Blazor omit the attribute entirely, so an enabled button carries
            // no disabled.
            __builder.AddAttribute(11, "disabled", IsDisabled);
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.AddContent(13, Content(isLeading: true));
            __builder.CloseElement();
            return;
        }
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", Classes);
        __builder.AddContent(16, Content(isLeading: false));
        __builder.CloseElement();
    }

    /// <summary>The icon, the title and subtitle, the trailing content, and — only when the
    /// row leads somewhere — a chevron.</summary>
    private RenderFragment Content(bool isLeading) => __builder =>
    {
        // The icon column appears only when Shape is given, and IsDanger paints it in the danger
        // colour instead of the accent.
        if (Shape is not null)
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "grid w-7 shrink-0 place-items-center beside:w-5");
            __builder.OpenComponent<Icon>(19);
            __builder.AddComponentParameter(20, "Shape", Shape);
            __builder.AddComponentParameter(21, "Class", "size-[22px] beside:size-4 " + (IsDanger ? "text-danger" : "text-accent"));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        // min-w-0 lets this flex child shrink below its content width, which the truncate on the
        // title needs in order to clip.
        __builder.OpenElement(22, "span");
        __builder.AddAttribute(23, "class", "flex min-w-0 flex-1 flex-col gap-px");
        __builder.OpenElement(24, "span");
        __builder.AddAttribute(25, "class", "truncate text-body " + (IsDanger ? "text-danger" : "text-label"));
        __builder.AddContent(26, Title);
        __builder.CloseElement();
        if (Subtitle is not null)
        {
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "text-subheadline text-label-secondary");
            __builder.AddContent(29, Subtitle);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (Value is not null)
        {
            __builder.OpenElement(30, "span");
            // The value text may take at most half the row and is cut off beyond that, so a long
            // value cannot push the title out.
            __builder.AddAttribute(31, "class", "max-w-[50%] shrink-0 truncate text-body text-label-secondary");
            __builder.AddContent(32, Value);
            __builder.CloseElement();
        }
        // Trailing comes after Value, so both can show together, and a null Trailing adds nothing.
        __builder.AddContent(33, Trailing);
        // The chevron is drawn only for the link and button forms, and never for the static div.
        if (isLeading)
        {
            __builder.OpenComponent<Icon>(34);
            __builder.AddComponentParameter(35, "Shape", "<path d=\"m9 18 6-6-6-6\" />");
            __builder.AddComponentParameter(36, "Class", "size-3.5 shrink-0 text-label-tertiary beside:size-3");
            __builder.AddComponentParameter(37, "Stroke", 2.5);
            __builder.CloseComponent();
        }
    };
}
