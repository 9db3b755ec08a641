using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// One command in a <see cref="Menu"/>: a dropdown row or a context-menu
/// item. It reports a click and exposes <see cref="IsDisabled"/>; closing
/// afterwards is the panel's business. <see cref="IsDanger"/> or
/// <see cref="IsChecked"/> layer the row's semantics on the base row.
/// </summary>
public class MenuItem : ComponentBase
{
    /// <summary>The command's label.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>A muted note under the <see cref="ChildContent"/>. Unset, the
    /// row stays one line tall.</summary>
    [Parameter]
    public string? Note { get; set; }

    /// <summary>An <see cref="Icon"/>'s inner markup to draw at the row's left.</summary>
    [Parameter]
    public string? Shape { get; set; }

    /// <summary>Runs on activation.</summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>A destructive command: the red tone.</summary>
    [Parameter]
    public bool IsDanger { get; set; }

    /// <summary>Makes this a <c>menuitemradio</c> and picks its shown state.
    /// Unset, the row is a plain <c>menuitem</c>.</summary>
    [Parameter]
    public bool? IsChecked { get; set; }

    /// <summary>Draws the check mark at the row's LEFT instead of the trailing
    /// tick.</summary>
    [Parameter]
    public bool IsCheckLeading { get; set; }

    /// <summary>Greys the row out; a disabled command still renders but takes
    /// no click.</summary>
    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>
    /// A bool false would drop the attribute, so the state goes out as the strings "true" and
    /// "false". Null leaves aria-checked off for a plain menuitem.
    /// </summary>
    private string? Checked => IsChecked is null ? null : IsChecked.Value ? "true" : "false";

    /// <summary>
    /// Disabled rows get pointer-events-none, so a pointer click never reaches the button. A danger
    /// row keeps its red while dimmed.
    /// </summary>
    private string Tone => (IsDanger, IsDisabled) switch
    {
        (true, true) => "pointer-events-none text-danger opacity-35",
        (false, true) => "pointer-events-none text-label opacity-35",
        (true, false) => "text-danger focus:bg-danger/16",
        (false, false) => "text-label focus:bg-tint/12",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // Any IsChecked value, even false, makes the row a radio. Only null gives a plain
        // menuitem.
        builder.AddAttribute(2, "role", IsChecked is null ? "menuitem" : "menuitemradio");
        builder.AddAttribute(3, "aria-checked", Checked);
        // -1 keeps the row out of the Tab order but still lets script focus it.
        builder.AddAttribute(4, "tabindex", "-1");
        // aria-disabled is used rather than disabled, because a disabled button cannot take focus.
        // Null omits the attribute.
        builder.AddAttribute(5, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // With a Note, the fixed h-7 becomes min-h-7 plus padding, so the second line fits.
        builder.AddAttribute(7, "class", "flex " + (Note is null ? "h-7 phone:h-[35px]" : "min-h-7 py-1 phone:min-h-[35px]") + " w-full shrink-0 cursor-pointer items-center gap-2 rounded-menu-item px-2.5 text-left phone:gap-2.5 phone:rounded-[7.5px] phone:px-3 text-body outline-none phone:press-tint " + Tone);

        // The leading check takes the icon slot, so Shape is never drawn when IsCheckLeading is
        // set.
        if (IsCheckLeading)
        {
            // One reserved slot whether or not this option is the chosen one, so
            // the labels line up; only the chosen option draws the mark.
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "grid size-4 shrink-0 place-items-center");
            if (IsChecked == true)
            {
                builder.OpenComponent<Icon>(10);
                builder.AddComponentParameter(11, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
                builder.AddComponentParameter(12, "Class", "size-3.5 text-accent");
                builder.AddComponentParameter(13, "Stroke", 2.5);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else if (Shape is not null)
        {
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, "Shape", Shape);
            builder.AddComponentParameter(16, "Class", "size-4 shrink-0 phone:size-5");
            builder.CloseComponent();
        }

        if (Note is null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "min-w-0 flex-1 truncate");
            builder.AddContent(19, ChildContent);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "flex min-w-0 flex-1 flex-col");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "truncate");
            builder.AddContent(24, ChildContent);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n            ");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "text-footnote text-label-secondary");
            builder.AddContent(28, Note);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The trailing tick appears only when there is no leading slot, so the mark is never drawn
        // twice.
        if (IsChecked == true && !IsCheckLeading)
        {
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
            builder.AddComponentParameter(31, "Class", "size-3.5 shrink-0 text-accent");
            builder.AddComponentParameter(32, "Stroke", 2.5);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
