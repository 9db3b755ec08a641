using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// A popup menu button: the chosen option on the button's LEFT, a
/// pair-of-arrows chevron at its RIGHT, and a checkmark beside the CURRENT
/// option inside the list.
/// </summary>
public class Picker<TValue> : ComponentBase
{
    ElementReference _button;
    Menu? _menu;

    /// <summary>The current option; the checkmark sits beside this one's row.</summary>
    [Parameter]
    public TValue? Value { get; set; }

    /// <summary>
    /// Paired with Value for two-way binding. The picker never writes Value itself.
    /// </summary>
    [Parameter]
    public EventCallback<TValue> ValueChanged { get; set; }

    /// <summary>Every choosable option, in display order.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<TValue> Options { get; set; } = [];

    /// <summary>One option's display label — the control and each row in the
    /// list speak the same string.</summary>
    [Parameter, EditorRequired]
    public Func<TValue, string> Text { get; set; } = (TValue option) => $"{option}";

    /// <summary>The accessible name the button and its list both carry.</summary>
    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>
    /// A click whose detail is 0 came from keyboard activation, not a pointer, so the menu is told
    /// it was opened by keyboard. Before the menu reference is captured, nothing opens.
    /// </summary>
    Task OpenAsync(MouseEventArgs click) =>
        _menu?.OpenAsync(_button, click.Detail == 0, false) ?? Task.CompletedTask;

    /// <summary>
    /// Only reports the choice. The checkmark moves once the parent passes the new Value back.
    /// </summary>
    Task ChooseAsync(TValue option) => ValueChanged.InvokeAsync(option);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "focus-ring disabled-dim inline-flex h-6 shrink-0 cursor-pointer items-center gap-3 rounded-menu-item bg-tint/7 pr-2.5 pl-2.5 text-body text-label transition hover:bg-tint/12 active:scale-97 active:bg-tint/16 phone:h-7 phone:rounded-[7.5px]");
        builder.AddAttribute(3, "aria-haspopup", "menu");
        builder.AddAttribute(4, "aria-label", Label);
        // False leaves the disabled attribute out.
        builder.AddAttribute(5, "disabled", IsDisabled);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddElementReferenceCapture(7, __value => _button = __value);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "truncate");
        // A null Value shows an empty label and never reaches Text.
        builder.AddContent(10, Value is null ? string.Empty : Text(Value));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Shape", "<path d=\"m7 15 5 5 5-5\" /> <path d=\"m7 9 5-5 5 5\" />");
        builder.AddComponentParameter(14, "Class", "size-[11px] shrink-0 text-label-secondary phone:size-3.5");
        builder.AddComponentParameter(15, "Stroke", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n");
        builder.OpenComponent<Menu>(17);
        builder.AddComponentParameter(18, "Label", Label);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(row =>
        {
            foreach (var option in Options)
            {
                row.OpenComponent<MenuItem>(20);
                // The cast to bool? makes every row a menuitemradio, even the unchosen ones,
                // because false is non-null.
                row.AddComponentParameter(21, "IsChecked", (bool?)EqualityComparer<TValue>.Default.Equals(option, Value));
                // foreach gives each iteration its own variable, so every row's callback chooses
                // its own option.
                row.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(option)));
                row.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, Text(option))));
                row.CloseComponent();
            }
        }));
        builder.AddComponentReferenceCapture(25, __value => _menu = (Menu)__value);
        builder.CloseComponent();
    }
}
