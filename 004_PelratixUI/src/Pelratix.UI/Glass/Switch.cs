/*
 * Draws a native checkbox with role switch as a track and thumb, and keeps a local _shown state
 * apart from IsOn. A tap moves the thumb at once, plays a light haptic, reports the new value
 * through IsOnChanged, and then settles on whatever IsOn is afterwards. The two spans after the
 * input are styled entirely by peer-* classes that read the input's checked, hover, focus and
 * active state, so no C# code moves the thumb.
 */
using Pelratix.Client.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>A switch styled to the system switch — a native checkbox drawn as a pill, with
/// a haptic tick when it is flipped.</summary>
public class Switch : ComponentBase
{
    /// <summary>
    /// The state drawn on screen, which for a moment during a change may differ from IsOn.
    /// </summary>
    private bool _shown;

    [Parameter] public bool IsOn { get; set; }
    [Parameter] public EventCallback<bool> IsOnChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool IsDisabled { get; set; }
    [Inject] private IHaptics Haptics { get; set; } = default!;

    /// <summary>
    /// Every parameter set from the parent overwrites _shown with IsOn.
    /// </summary>
    protected override void OnParametersSet() => _shown = IsOn;

    private async Task ChangeAsync(ChangeEventArgs change)
    {
        // A checkbox change carries a bool, and any other value reads as off.
        var wanted = change.Value is true;
        _shown = wanted;
        StateHasChanged();   // Render before awaiting, or this only goes back at the task's end.
        Haptics.Play(Haptic.Light);
        await Task.Yield();  // The thumb moves before the answer comes back.
        await IsOnChanged.InvokeAsync(wanted);
        // If the parent did not adopt the value, _shown falls back to IsOn. For example, when IsOn
        // stays false after a tap to on, the thumb snaps back on the re-render that follows the
        // handler.
        _shown = IsOn;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "label");
        // Adding null to a string gives an empty string, so an enabled switch just gets an empty
        // class tail.
        __builder.AddAttribute(1, "class", "relative inline-flex h-[22px] w-[38px] shrink-0 phone:h-[25px] phone:w-[42.5px] "
                        + "cursor-pointer " + (IsDisabled ? "pointer-events-none opacity-35" : null));
        __builder.OpenElement(2, "input");
        __builder.AddAttribute(3, "type", "checkbox");
        __builder.AddAttribute(4, "role", "switch");
        __builder.AddAttribute(5, "class", "peer absolute inset-0 m-0 cursor-pointer appearance-none rounded-full");
        // Bound to _shown rather than IsOn, so the optimistic state is what shows.
        __builder.AddAttribute(6, "checked", _shown);
        __builder.AddAttribute(7, "disabled", IsDisabled);
        __builder.AddAttribute(8, "aria-label", Label);
        __builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeAsync));
        __builder.CloseElement();
        // The thumb geometry lines up with the track. With left-0.5 (2px) plus translate-x-4
        // (16px) plus an 18px thumb, the thumb ends at 36px of 38px. Pressed, with a 24px width
        // and a 10px shift, it also ends at 36px. On phone: 2 + 17.5 + 21 = 40.5 of 42.5, and
        // pressed 2 + 10.5 + 28 = 40.5.
        __builder.AddMarkupContent(10,
            "<span class=\"pointer-events-none absolute inset-0 rounded-full bg-tint/16 transition "
            + "peer-checked:bg-accent peer-[:hover:not(:checked)]:bg-tint/22 "
            + "peer-focus-visible:outline-2 peer-focus-visible:outline-offset-2 "
            + "peer-focus-visible:outline-accent\"></span>"
            + "<span class=\"pointer-events-none absolute top-0.5 left-0.5 h-[18px] w-[18px] rounded-full "
            + "bg-white shadow-[0_1px_3px_rgb(0_0_0/0.25)] transition-all "
            + "peer-checked:translate-x-4 peer-active:w-6 peer-checked:peer-active:translate-x-2.5 "
            + "phone:size-[21px] phone:peer-checked:translate-x-[17.5px] "
            + "phone:peer-active:w-7 phone:peer-checked:peer-active:translate-x-[10.5px]\"></span>");
        __builder.CloseElement();
    }
}
