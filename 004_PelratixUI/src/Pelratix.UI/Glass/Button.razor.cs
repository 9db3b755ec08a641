using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// A text button in one of the tones of a related group of actions.
/// </summary>
public class Button : ComponentBase
{
    private const string Frame = "focus-ring disabled-dim inline-flex shrink-0 cursor-pointer items-center justify-center gap-1.5 whitespace-nowrap transition active:scale-97 aria-busy:pointer-events-none";
    private const string Phone = "phone:min-w-[120px] phone:px-[30px] phone:tap-target phone:press-tint";
    private const string Large = "h-10 min-w-24 rounded-[10px] px-6 text-message phone:h-[50px] phone:rounded-[12.5px] " + Phone;
    private const string Medium = "h-9 min-w-24 rounded-[10px] px-6 text-message phone:h-[45px] phone:rounded-[12.5px] " + Phone;
    private const string Small = "h-8 min-w-24 rounded-button px-6 text-body phone:h-10 phone:rounded-[10px] " + Phone;

    private bool _isRunning;

    /// <summary>Content of the button, normally a text label.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Optional input handler. Returning a task keeps the button busy until it finishes; a second
    /// click while the task is active is ignored.
    /// </summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>Whether the button is unavailable.</summary>
    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>Whether the caller keeps the button busy for an operation it owns.</summary>
    [Parameter]
    public bool IsLoading { get; set; }

    /// <summary>The HTML button type.</summary>
    [Parameter]
    public string Type { get; set; } = "button";

    /// <summary>The button's role in a related group of actions.</summary>
    [Parameter]
    public ButtonTone Tone { get; set; } = ButtonTone.Secondary;

    /// <summary>
    /// Whether this is the screen's primary commit — the one a focused <c>Enter</c><c>Return</c>
    /// activates on phone, as the DOM default does on desktop. A screen's filled accept, confirm,
    /// send or create; Cancel and every other action leave it off. Binds to the <c>data-primary</c>
    /// attribute the catcher in <c>app.js</c> reads.
    /// </summary>
    [Parameter]
    public bool IsDefault { get; set; }

    /// <summary>
    /// The tallest rung of the three-rung scale, for the few significant controls of a call.
    /// Off, the <see cref="IsMedium"/> → small ladder applies.
    /// </summary>
    [Parameter]
    public bool IsLarge { get; set; }

    /// <summary>
    /// The second rung of the three-rung scale — small, medium, large — used
    /// where a focal action needs more emphasis than the small size but less than
    /// <see cref="IsLarge"/>. Off, the button renders at its small size. <see cref="IsLarge"/> wins if
    /// both are set.
    /// </summary>
    [Parameter]
    public bool IsMedium { get; set; }

    /// <summary>
    /// Stretches the button to its container's full width — a dialog's focal action takes the panel
    /// to its edges rather than a content-width pill.
    /// </summary>
    [Parameter]
    public bool IsWide { get; set; }

    /// <summary>Additional attributes forwarded to the button element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? Attributes { get; set; }

    private bool IsBusy => IsLoading || _isRunning;
    private string Size => IsLarge ? Large : IsMedium ? Medium : Small;
    private string Width => IsWide ? "w-full" : "";
    private string Classes => Tone switch
    {
        ButtonTone.Primary => $"{Frame} {Size} {Width} bg-accent font-semibold text-on-accent hover:bg-accent-hover active:bg-accent-press phone:active:bg-accent",
        ButtonTone.Danger => $"{Frame} {Size} {Width} bg-danger font-semibold text-white hover:bg-danger-hover active:bg-danger-press phone:active:bg-danger",
        ButtonTone.Destructive => $"{Frame} {Size} {Width} glass-button font-semibold text-danger shadow-[inset_0_0_0_1px_var(--g-edge)]",
        ButtonTone.Accept => $"{Frame} {Size} {Width} bg-success font-semibold text-white hover:brightness-110 active:brightness-90",
        _ => $"{Frame} {Size} {Width} glass-button font-medium text-label shadow-[inset_0_0_0_1px_var(--g-edge)]"
    };

    private async Task ClickAsync(MouseEventArgs click)
    {
        if (IsBusy || IsDisabled) return;

        _isRunning = true;
        try { await OnClick.InvokeAsync(click); }
        finally { _isRunning = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", Type);
        builder.AddAttribute(2, "class", Classes);
        builder.AddAttribute(3, "disabled", IsDisabled);
        builder.AddAttribute(4, "data-primary", IsDefault ? "" : null);
        builder.AddAttribute(5, "aria-busy", IsBusy ? "true" : null);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        builder.AddMultipleAttributes(7, Attributes);

        if (IsBusy)
        {
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Shape", "<path d=\"M21 12a9 9 0 1 1-6.219-8.56\" />");
            builder.AddComponentParameter(10, "Class", "size-4 shrink-0 motion-safe:animate-spin");
            builder.AddComponentParameter(11, "Stroke", 2.25);
            builder.CloseComponent();
        }

        builder.AddContent(12, ChildContent);
        builder.CloseElement();
    }
}
