using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// An in-call action: a circular fill holding a glyph, captioned beneath, tapped to flip a lit
/// state or press a destructive end — Speaker, Mute, Hold, Cancel.
/// </summary>
/// <remarks>
/// The chat's <see cref="Button"/> is far too small to press from a distance, so a
/// call's controls are their own component.
/// </remarks>
public class CallControl : ComponentBase
{
    private bool _isRunning;

    /// <summary>The glyph inside the fill (required).</summary>
    [Parameter]
    [EditorRequired]
    public string Shape { get; set; } = "";

    /// <summary>The caption beneath the fill (required).</summary>
    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>The fill's colour scheme.</summary>
    [Parameter]
    public CallTone Tone { get; set; }

    /// <summary>
    /// Whether the control is switched on, for Speaker and Mute. <c>null</c> renders a plain button
    /// (Hold), announced without an on/off state.
    /// </summary>
    [Parameter]
    public bool? IsOn { get; set; }

    /// <summary>Whether the control is inert — Mute while the connection holds the call.</summary>
    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>Raised when the control is activated (click, or <c>Enter</c><c>Space</c>).</summary>
    /// <remarks>
    /// Returning a task keeps the control busy until it finishes, and a second click while busy is
    /// ignored — so an action that publishes a state and waits on the host's acknowledgement cannot
    /// be double-toggled by a genuine double press. A synchronous handler completes at once and
    /// imposes no lock.
    /// </remarks>
    [Parameter]
    public EventCallback OnClick { get; set; }

    private string Fill => Tone switch
    {
        CallTone.On => "bg-white text-black",
        CallTone.Danger => "bg-danger text-white group-enabled/call:group-hover/call:bg-danger-hover",
        CallTone.Accept => "bg-success text-white group-enabled/call:group-hover/call:brightness-110",
        _ => "bg-white/16 text-white shadow-[inset_0_0_0_1px_rgb(255_255_255/0.14)] "
           + "[-webkit-backdrop-filter:blur(17px)] [backdrop-filter:blur(17px)] "
           + "group-enabled/call:group-hover/call:bg-white/22"
    };

    /// <summary>A toggle's pressed state for assistive technology; <c>null</c> omits it.</summary>
    private string? Pressed => IsOn switch { true => "true", false => "false", null => null };

    private async Task ClickAsync()
    {
        if (_isRunning || IsDisabled) return;

        _isRunning = true;
        try { await OnClick.InvokeAsync(); }
        finally { _isRunning = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "group/call flex w-[84px] shrink-0 cursor-pointer flex-col items-center gap-2 beside:w-[71px] beside:gap-1.5 border-0 bg-transparent p-0 font-sans text-subheadline text-white outline-none disabled:cursor-default disabled:opacity-35");
        builder.AddAttribute(3, "disabled", IsDisabled);
        builder.AddAttribute(4, "aria-pressed", Pressed);
        builder.AddAttribute(5, "aria-busy", _isRunning ? "true" : null);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "grid size-[70px] place-items-center rounded-full beside:size-[60px] transition group-focus-visible/call:outline-2 group-focus-visible/call:outline-offset-2 group-focus-visible/call:outline-accent group-focus-visible/call:outline-solid group-enabled/call:group-active/call:scale-95 " + Fill);
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Shape", Shape);
        builder.AddComponentParameter(11, "Class", "size-7 beside:size-6");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "max-w-full truncate first-letter:uppercase phone:line-clamp-2 phone:text-center phone:whitespace-normal");
        builder.AddContent(15, Label);
        builder.CloseElement();

        builder.CloseElement();
    }
}
