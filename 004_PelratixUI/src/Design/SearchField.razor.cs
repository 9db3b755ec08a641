using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>
/// The app's one word-lookup control: a lens, a two-way query, and a clear that empties the
/// box without leaving it.
///
/// Escape clears before it backs out: while the box holds a query the field swallows the key
/// and empties itself; once empty, it raises <see cref="OnEscape"/>.
///
/// <see cref="IsFilter"/> carries the directory's treatment: a larger lens and the filter style.
/// </summary>
public class SearchField : ComponentBase
{
    private const string Scope = "b-yrjy8b2sv4";

    private ElementReference _input;

    private string? _typed = string.Empty;

    private string? _given;

    /// <summary>The query — bound, so the parent owns it.</summary>
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>What the empty box reads as, also used as its accessible name.</summary>
    [Parameter]
    public string Placeholder { get; set; } = Messages.Common.Search;

    /// <summary>
    /// A keyboard shortcut shown on the box's trailing edge while it is empty. Left unset,
    /// nothing renders.
    /// </summary>
    [Parameter]
    public string? Shortcut { get; set; }

    /// <summary>The directory's treatment: the filter style and the larger lens.</summary>
    [Parameter]
    public bool IsFilter { get; set; }

    /// <summary>
    /// Asks to leave. Raised only for an Escape the box did not spend clearing — a box with a
    /// query swallows the key and empties itself, so press once to start over, again to go.
    /// </summary>
    [Parameter]
    public EventCallback OnEscape { get; set; }

    protected override void OnParametersSet()
    {
        if (Value == _given)
        {
            return;
        }

        _given = Value;
        _typed = Value;
    }

    /// <summary>Every keystroke, as the parent's own value — the list narrows as you type, not at the end of it.</summary>
    private Task InputAsync(string? value)
    {
        _typed = value ?? string.Empty;

        return ValueChanged.InvokeAsync(_typed);
    }

    /// <summary>
    /// Empties the box and hands focus back, so the next keystroke lands in the field again.
    /// </summary>
    private async Task ClearAsync()
    {
        await InputAsync(string.Empty);

        await _input.FocusAsync();
    }

    /// <summary>Swallows Escape while a query is spent, so the event stops here instead of reaching the bar's own handler.</summary>
    private Task KeyDownAsync(KeyboardEventArgs key)
    {
        if (key.Key != "Escape")
        {
            return Task.CompletedTask;
        }

        return string.IsNullOrEmpty(_typed) ? OnEscape.InvokeAsync() : ClearAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "search " + (string.IsNullOrEmpty(_typed) ? null : "query") + " " + (IsFilter ? "is-filter" : null));
        builder.AddAttribute(2, "role", "search");
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "lens");
        builder.AddAttribute(6, Scope);
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Glyph", Glyph.Search);
        builder.AddComponentParameter(9, "Size", IsFilter ? 24 : 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "search");
        builder.AddAttribute(13, "placeholder", Placeholder);
        builder.AddAttribute(14, "aria-label", Placeholder);
        builder.AddAttribute(15, "enterkeyhint", "search");
        builder.AddAttribute(16, "autocomplete", "off");
        builder.AddAttribute(17, "autocapitalize", "off");
        builder.AddAttribute(18, "spellcheck", "false");
        builder.AddAttribute(19, "maxlength", "200");
        builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDownAsync));
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_typed));
        builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter(new Func<string?, Task>(InputAsync), _typed), _typed));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(23, Scope);
        builder.AddElementReferenceCapture(24, reference => _input = reference);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_typed))
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "clear");
            builder.AddAttribute(28, "aria-label", Messages.Common.Clear);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.AddAttribute(30, Scope);
            builder.OpenComponent<Icon>(31);
            builder.AddComponentParameter(32, "Glyph", Glyph.X);
            builder.AddComponentParameter(33, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Shortcut is not null)
        {
            builder.OpenElement(34, "kbd");
            builder.AddAttribute(35, "class", "shortcut");
            builder.AddAttribute(36, Scope);
            builder.AddContent(37, Shortcut);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
