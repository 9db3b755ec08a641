using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>The filtering field of HIG search: a lens, with a clear that appears only while there is text.</summary>
public class SearchField : ComponentBase
{
    /// <summary>Shown while the field is empty, and its accessible name unless a label is given.</summary>
    [Parameter]
    public string Placeholder { get; set; } = Messages.Common.Search;

    private ElementReference _input;
    // The text as the user has typed it, kept separate from the bound query: a
    // refused query must leave the typed letters on the glass, not revert to it.
    private string? _typed;
    /// <summary>
    /// The last Value received from the parent, kept so that a changed binding can be told apart
    /// from a re-render.
    /// </summary>
    private string? _given;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public string? Label { get; set; }

    /// <summary>The key that focuses the field, printed at its end while the field is empty.</summary>
    [Parameter]
    public string? Shortcut { get; set; }

    /// <summary>Raised by Escape on an empty field; Escape on a written query only clears it.</summary>
    [Parameter]
    public EventCallback OnEscape { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>The full-screen filter prints as a prominent 40-px edit target;
    /// the sidebar list's keeps the quiet 32-px field.</summary>
    [Parameter]
    public bool IsLarge { get; set; }

    protected override void OnParametersSet()
    {
        // The bound text comes from elsewhere (query restored from the page's
        // memory): show it, but only when it actually changed — otherwise every parent
        // render (any keystroke anywhere) would echo the typed value back underneath an
        // in-flight IME composition and corrupt it.
        if (Value == _given) return;
        _given = Value;
        _typed = Value;
    }

    // A refused query (too long) must leave the text on the glass rather than
    // revert to the last query that won, which would silently discard what was
    // typed — so the bound value and the display part ways.
    private Task InputAsync(string? value)
    {
        // Null becomes empty, so the clear button and Escape checks only ever see a string.
        _typed = value ?? string.Empty;
        return ValueChanged.InvokeAsync(_typed);
    }

    /// <summary>
    /// The value is cleared first, then focus returns to the input so typing can continue. _input
    /// is only set after the first render.
    /// </summary>
    private async Task ClearAsync()
    {
        await InputAsync(string.Empty);
        await _input.FocusAsync();
    }

    private Task KeyDownAsync(KeyboardEventArgs key)
    {
        // Only Escape is handled here. Every other key passes through untouched.
        if (!string.Equals(key.Key, "Escape", StringComparison.Ordinal)) return Task.CompletedTask;

        // Escape first clears a written query; only on an empty field does it reach the host.
        return string.IsNullOrEmpty(_typed) ? OnEscape.InvokeAsync() : InputAsync(string.Empty);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "search");
        builder.AddAttribute(2, "class", $"group relative flex w-full items-center bg-tint/7 pr-1.5 pl-3 transition {(IsLarge ? "h-10 gap-2 rounded-[12px]" : "h-8 gap-1 rounded-field")} hover:bg-tint/10 has-focus-visible:outline-2 has-focus-visible:outline-offset-2 has-focus-visible:outline-accent {(IsDisabled ? "pointer-events-none opacity-35" : null)}");

        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Shape", "<path d=\"m21 21-4.34-4.34\" /> <circle cx=\"11\" cy=\"11\" r=\"8\" />");
        builder.AddComponentParameter(5, "Class", "size-4 shrink-0 text-label-secondary");
        builder.CloseComponent();

        builder.OpenElement(7, "input");
        // The native cancel button is hidden in the class list, so only the custom clear button
        // appears.
        builder.AddAttribute(8, "type", "search");
        builder.AddAttribute(9, "class", $"h-full min-w-0 flex-1 appearance-none border-0 bg-transparent p-0 {(IsLarge ? "text-message" : "text-body")} text-label outline-none placeholder:text-label-secondary [&::-webkit-search-cancel-button]:hidden");
        builder.AddAttribute(10, "placeholder", Placeholder);
        // The placeholder doubles as the accessible name when no label is given.
        builder.AddAttribute(11, "aria-label", Label ?? Placeholder);
        builder.AddAttribute(12, "disabled", IsDisabled);
        builder.AddAttribute(13, "enterkeyhint", "search");
        builder.AddAttribute(14, "maxlength", "200");
        builder.AddAttribute(15, "autocomplete", "off");
        builder.AddAttribute(16, "autocapitalize", "off");
        builder.AddAttribute(17, "spellcheck", "false");
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDownAsync));
        // The input shows _typed, not Value, so a refused query stays visible.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_typed));
        builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, InputAsync, _typed));
        // This marks value as updated by the browser on input, as the @bind pattern does.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(21, reference => _input = reference);
        builder.CloseElement();

        // The clear button and the shortcut hint never show together. The hint appears only while
        // the field is empty.
        if (!string.IsNullOrEmpty(_typed))
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "focus-ring grid size-5 shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-transparent p-0 text-label-secondary hover:text-label");
            builder.AddAttribute(25, "aria-label", Messages.Common.Clear);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Shape", "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"m15 9-6 6\" /> <path d=\"m9 9 6 6\" />");
            builder.AddComponentParameter(29, "Class", "size-4");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Shortcut is not null)
        {
            builder.OpenElement(30, "kbd");
            builder.AddAttribute(31, "class", "mr-1 shrink-0 font-sans text-callout text-label-tertiary");
            builder.AddContent(32, Shortcut);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
