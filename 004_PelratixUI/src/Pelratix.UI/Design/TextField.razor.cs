/*
 * Keeps its own copy of the typed text apart from the bound Value, and resets that copy only when
 * the parent passes a Value that differs from the one it last passed. Typing updates the copy and
 * reports it through ValueChanged, and Enter raises OnSubmit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>Labelled input with an error, warning or hint below it and an optional trailing action.</summary>
public partial class TextField
{
    /// <summary>
    /// A fresh Guid per instance, so two fields on one page never share this id.
    /// </summary>
    private readonly string _hintId = $"hint-{Guid.NewGuid():N}";
    private ElementReference _input;
    private string _typed;
    private string _given;

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public bool IsSecret { get; set; }

    [Parameter]
    public bool IsMono { get; set; }

    [Parameter]
    public bool IsTitle { get; set; }

    [Parameter]
    public string InputMode { get; set; } = "text";

    [Parameter]
    public string EnterKey { get; set; } = "done";

    [Parameter]
    public int MaxLength { get; set; } = 256;

    [Parameter]
    public bool IsDisabled { get; set; }

    [Parameter]
    public string? Hint { get; set; }

    [Parameter]
    public string? Warning { get; set; }

    [Parameter]
    public string? Error { get; set; }

    [Parameter]
    public RenderFragment? Trailing { get; set; }

    [Parameter]
    public EventCallback OnSubmit { get; set; }

    private string? HintId => Error is not null || Warning is not null || Hint is not null
        ? _hintId
        : null;

    protected override void OnParametersSet()
    {
        // This compares with the last value given, not with the typed text. If "ab" was given, the
        // user types "abc" and the parent still passes "ab", the method returns and "abc" stays.
        if (Value == _given)
        {
            return;
        }

        _given = Value;
        _typed = Value;
    }

    private Task InputAsync(string? value)
    {
        // A null value is stored and reported as an empty string.
        _typed = value ?? string.Empty;
        return ValueChanged.InvokeAsync(_typed);
    }

    // Enter submits only once composition is done; while an IME is mid-composition it commits.
    private Task KeyDownAsync(KeyboardEventArgs key)
        => key is { Key: "Enter", IsComposing: false }
            ? OnSubmit.InvokeAsync()
            : Task.CompletedTask;
}
