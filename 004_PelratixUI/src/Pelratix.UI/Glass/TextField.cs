/*
 * A single-line input that keeps its own typed text, _typed, so a stale Value from the parent does
 * not overwrite keystrokes while the parent catches up. _given records the last Value received.
 * OnParametersSet takes on a new Value only when it differs from that one, and each keystroke
 * updates _typed before reporting it through ValueChanged. Enter pressed outside IME composition
 * calls OnSubmit. FocusAsync works through the element reference captured during render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>A single-line text input — no autocorrect, autocapitalisation or spellcheck,
/// and Enter submits through <see cref="OnSubmit"/>. Sits in the 44pt touch row, with the
/// glass tile wrapped around it.</summary>
public class TextField : ComponentBase
{
    /// <summary>
    /// Filled in by the reference capture during render, so it points at the input only once the
    /// component has rendered.
    /// </summary>
    private ElementReference _input;
    /// <summary>
    /// _typed is the text shown in the box, and _given is the last Value that arrived from the
    /// parent.
    /// </summary>
    private string? _typed, _given;

    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool IsSecret { get; set; }
    [Parameter] public bool IsMono { get; set; }
    [Parameter] public bool IsInvalid { get; set; }
    [Parameter] public string? DescribedBy { get; set; }
    [Parameter] public bool IsAutofocus { get; set; }
    [Parameter] public bool IsInGroup { get; set; }
    [Parameter] public bool IsDisabled { get; set; }

    /// <summary>The on-screen keyboard to open, such as "text", "decimal" or "url".</summary>
    [Parameter] public string InputMode { get; set; } = "text";
    /// <summary>
    /// Sets the label of the Enter key on on-screen keyboards, through the enterkeyhint attribute.
    /// </summary>
    [Parameter] public string EnterKey { get; set; } = "done";
    [Parameter] public int MaxLength { get; set; } = 256;
    [Parameter] public EventCallback OnSubmit { get; set; }

    /// <summary>
    /// Inside a group the field drops its own tile and becomes a transparent 50px row.
    /// </summary>
    private string Frame => IsInGroup
        ? "h-[50px] rounded-none bg-transparent px-4"
        : "h-11 rounded-menu bg-tint/7 px-3.5 hover:bg-tint/10 phone:h-[50px] phone:rounded-[12px] phone:px-4";

    /// <summary>Puts the caret in the field, so a phone's on-screen keyboard comes up.</summary>
    public ValueTask FocusAsync() => _input.FocusAsync();

    protected override void OnParametersSet()
    {
        // Suppose the parent passed "ab" and the user has typed "abc". If the parent re-renders
        // still passing "ab", Value equals _given and "abc" stays. If the parent then passes "",
        // that differs from "ab", so both fields reset to "".
        if (Value == _given)
            return;
        _given = Value;     // The parent has moved on; go back to following it.
        _typed = Value;
    }

    private Task InputAsync(string? value)
    {
        // A null input becomes "", so ValueChanged never receives null.
        _typed = value ?? string.Empty;
        return ValueChanged.InvokeAsync(_typed);
    }

    /// <summary>
    /// IsComposing is checked so that an Enter which confirms an IME composition does not submit,
    /// and a null event does nothing.
    /// </summary>
    private Task KeyDownAsync(KeyboardEventArgs? key) =>
        key is { Key: "Enter", IsComposing: false } ? OnSubmit.InvokeAsync() : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", IsSecret ? "password" : "text");
        __builder.AddAttribute(2, "placeholder", Placeholder);
        __builder.AddAttribute(3, "aria-label", Label);
        __builder.AddAttribute(4, "autocomplete", "off");
        __builder.AddAttribute(5, "autocapitalize", "off");
        __builder.AddAttribute(6, "autocorrect", "off");
        __builder.AddAttribute(7, "spellcheck", "false");
        __builder.AddAttribute(8, "data-1p-ignore");
        __builder.AddAttribute(9, "data-lpignore", "true");
        __builder.AddAttribute(10, "inputmode", InputMode);
        __builder.AddAttribute(11, "enterkeyhint", EnterKey);
        // The browser stops input at MaxLength characters, which is 256 unless it is set
        // otherwise.
        __builder.AddAttribute(12, "maxlength", MaxLength);
        __builder.AddAttribute(13, "disabled", IsDisabled);
        __builder.AddAttribute(14, "autofocus", IsAutofocus);
        __builder.AddAttribute(15, "aria-invalid", IsInvalid ? "true" : null);
        __builder.AddAttribute(16, "aria-describedby", DescribedBy);
        __builder.AddAttribute(17, "class", Frame + " w-full min-w-0 appearance-none border-0 text-label caret-accent transition "
                + "placeholder:text-label-secondary focus:outline-2 focus:outline-solid focus:-outline-offset-2 "
                + "focus:outline-accent disabled:pointer-events-none disabled:opacity-35 "
                + "aria-invalid:caret-danger aria-invalid:outline-2 aria-invalid:outline-solid "
                + "aria-invalid:-outline-offset-2 aria-invalid:outline-danger "
                + (IsMono ? "font-code text-mono-body" : "text-title3"));
        __builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDownAsync));
        // The same pattern @bind produces, but on oninput, so _typed and the parent update on
        // every keystroke rather than on change.
        __builder.AddAttribute(19, "value", BindConverter.FormatValue(_typed));
        __builder.AddAttribute(20, "oninput",
            EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(InputAsync), _typed));
        // Tells the renderer that the browser itself changes "value", so the diff compares against
        // the live input rather than the last rendered value.
        __builder.SetUpdatesAttributeName("value");
        __builder.AddElementReferenceCapture(21, value => _input = value);
        __builder.CloseElement();
    }
}
